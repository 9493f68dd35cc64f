/*
 * The article descriptions of each channel, kept beside the channel file: the file of the same
 * name in the config's DescriptionDir. One description per article, keyed by the article's
 * NewHash and also naming its ArticleId:
 *
 * <descriptions feed_id="">
 *   <description key="new hash" id="article id">text</description>
 * </descriptions>
 *
 * Instance holds the descriptions of the feed last loaded with LoadFeedDescriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SyvoRia
{
	public class ChannelDescriptions
	{
		private static ChannelDescriptions instance;
		private Dictionary<string, string> descriptions = new Dictionary<string, string>();

		private ChannelDescriptions() { }

		public static ChannelDescriptions Instance
		{
			get
			{
				if (instance == null)
					instance = new ChannelDescriptions();
				return instance;
			}
		}

		public void LoadFeedDescriptions(string feedId)
		{
			descriptions = ReadDescriptions(feedId);
		}

		/// <summary>
		/// The article's description: the one it holds, else the one loaded for its channel, else
		/// the one in its own feed's file; "" when there is none.
		/// </summary>
		public string GetArticleDescription(Article article)
		{
			if (!string.IsNullOrEmpty(article.Description))
				return article.Description;
			string description;
			if (article.NewHash != null && descriptions.TryGetValue(article.NewHash, out description))
				return description;
			return LoadArticleDescription(article.OwnerFeedId, article.ArticleId);
		}

		public static string LoadArticleDescription(string feedId, string articleId)
		{
			XmlElement root = LoadFile(feedId);
			if (root != null)
			{
				foreach (XmlElement e in root.SelectNodes("description"))
				{
					if (e.GetAttribute("id") == articleId)
						return e.InnerText;
				}
			}
			return "";
		}

		#region File
		private static string GetFilePath(string feedId)
		{
			return Path.Combine(MC_Cache.ConfigObj.DescriptionDir, Path.GetFileName(DataTools.CreateChannelDBPath(feedId)));
		}

		private static XmlElement LoadFile(string feedId)
		{
			string path = GetFilePath(feedId);
			if (!File.Exists(path))
				return null;
			try
			{
				XmlDocument doc = new XmlDocument();
				using (FileStream file = File.OpenRead(path))
					doc.Load(file);
				return doc.DocumentElement;
			}
			catch (Exception e)
			{
				MC_Logger.logException(e.ToString(), "Couldn't load descriptions: " + feedId);
				return null;
			}
		}

		/// <summary>
		/// The feed's descriptions by article NewHash; empty when the file is missing.
		/// </summary>
		internal static Dictionary<string, string> ReadDescriptions(string feedId)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			XmlElement root = LoadFile(feedId);
			if (root != null)
			{
				foreach (XmlElement e in root.SelectNodes("description"))
					result[e.GetAttribute("key")] = e.InnerText;
			}
			return result;
		}

		/// <summary>
		/// Writes the descriptions of the articles; an article loaded without its description
		/// keeps the one already in the file.
		/// </summary>
		internal static void SaveDescriptions(string feedId, ArticleCollection articles)
		{
			Dictionary<string, string> old = ReadDescriptions(feedId);
			string path = GetFilePath(feedId);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string tmpPath = DataTools.CreateTmpFilePath(path);
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(tmpPath, settings))
			{
				writer.WriteStartElement("descriptions");
				writer.WriteAttributeString("feed_id", DataTools.GetValidXMLText(feedId));
				foreach (Article article in articles)
				{
					string key = article.NewHash == null ? "" : article.NewHash;
					string description = article.Description;
					if (string.IsNullOrEmpty(description) && !old.TryGetValue(key, out description))
						continue;
					writer.WriteStartElement("description");
					writer.WriteAttributeString("key", DataTools.GetValidXMLText(key));
					writer.WriteAttributeString("id", DataTools.GetValidXMLText(article.ArticleId));
					writer.WriteString(DataTools.GetValidXMLText(description));
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			if (File.Exists(path))
				File.Delete(path);
			File.Move(tmpPath, path);
		}
		#endregion
	}
}
