/*
 * A feed's articles. CreateFromXMLFeed reads an RSS feed through XMLParser; Load and Save keep the
 * channel in its file, DataTools.CreateChannelDBPath(feedId), and the article descriptions in
 * ChannelDescriptions' file beside it. The channel file:
 *
 * <channel version="1" feed_id="" title="" link="" media_type="html" etag="" last_modified=""
 *          parsed_with_errors="0" all_images="0">
 *   <item id="" owner="" title="" link="" guid="" pub_date="" type="html" media_link=""
 *         media_length="" media_path="" media_server_id="" hash="" new_hash="" summary=""
 *         summary_image="" />
 * </channel>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace SyvoRia
{
	public class Channel
	{
		#region Fields
		private string title = "";
		private string link = "";
		private string feedId = "";
		private string mediaType = "html";
		private string httpETag = "";
		private string httpLastModifiedDate = "";
		private bool parsedWithErrors = false;
		private bool hasAllImagesDownloaded = false;
		private ArticleCollection articles = new ArticleCollection();
		#endregion

		#region Properties
		public string Title
		{
			get { return title; }
			set { title = value; }
		}
		public string Link
		{
			get { return link; }
			set { link = value; }
		}
		public string FeedId
		{
			get { return feedId; }
			set { feedId = value; }
		}
		/// <summary>
		/// "html", or the type of the feed's media (its first podcast's extension).
		/// </summary>
		public string MediaType
		{
			get { return mediaType; }
			set { mediaType = value; }
		}
		public string HttpETag
		{
			get { return httpETag; }
			set { httpETag = value; }
		}
		public string HttpLastModifiedDate
		{
			get { return httpLastModifiedDate; }
			set { httpLastModifiedDate = value; }
		}
		public bool ParsedWithErrors
		{
			get { return parsedWithErrors; }
		}
		public bool HasAllImagesDownloaded
		{
			get { return hasAllImagesDownloaded; }
			set { hasAllImagesDownloaded = value; }
		}
		public ArticleCollection Articles
		{
			get { return articles; }
		}
		public bool HasPodcasts
		{
			get
			{
				// Stops at the first article with a podcast; an empty channel gives false.
				foreach (Article article in articles)
				{
					if (article.HasPodcast)
						return true;
				}
				return false;
			}
		}
		#endregion

		public static bool IsNowPlaying(string feedId)
		{
			// Case is ignored, so any casing of the reserved Now Playing bundle name matches.
			return string.Compare(feedId, BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying), true) == 0;
		}

		#region CreateFromXMLFeed
		/// <summary>
		/// Fills the channel from an RSS feed (RSS 2.0, also RSS 1.0) and the feed summary from
		/// the channel. Articles read before a fault are kept and ParsedWithErrors is set.
		/// </summary>
		public void CreateFromXMLFeed(MemoryStream xmlStream, FeedSummary feedSummary)
		{
			// Resets what the feed will refill, so a reused Channel keeps no old articles; the
			// ETag and last-modified values are left as they were.
			feedId = feedSummary.FeedId;
			title = "";
			link = "";
			parsedWithErrors = false;
			hasAllImagesDownloaded = false;
			articles.Clear();

			XMLParser parser = new XMLParser(xmlStream, true);
			XMLParser.DataXML data = new XMLParser.DataXML();
			Article item = null;
			// Each depth is -1 while the parser is outside that element, and otherwise the depth
			// at which the element opened.
			int channelDepth = -1, itemDepth = -1, imageDepth = -1;
			try
			{
				do
				{
					// Elements come one at a time with their depth; an element no deeper than the
					// open item or image ends it.
					data = parser.GetDataXML();
					// A nameless node is skipped, but continue in a do-while still evaluates the
					// loop condition, so that node can still end the loop.
					string name = data.Name == null ? "" : data.Name;
					if (name.Length == 0)
						continue;
					// Closes the open item when a node arrives at or above its depth; with an item
					// at depth 2, the next item, also at depth 2, first adds the previous one.
					if (item != null && data.Depth <= itemDepth)
					{
						AddParsedItem(item);
						item = null;
					}
					if (imageDepth >= 0 && data.Depth <= imageDepth)
						imageDepth = -1;

					if (name == "channel")
						channelDepth = data.Depth;
					else if (name == "item")
					{
						// Items are recognised at any depth, inside a channel element or not; the
						// second argument sets the feed as owner, matching the owner attribute in
						// Load.
						item = new Article("", feedId, "", "", "", "", "", "", "", "", "", "", "", "");
						itemDepth = data.Depth;
					}
					else if (item != null)
					{
						// Only direct children of the item are read: with the item at depth 2,
						// fields at depth 3 are used and anything deeper is ignored.
						if (data.Depth == itemDepth + 1)
							ReadItemField(item, name, data);
					}
					else if (channelDepth >= 0 && data.Depth == channelDepth + 1)
					{
						// Only direct children of the channel set its title and link; the title is
						// decoded from HTML entities and trimmed, and an empty value keeps the
						// earlier one.
						if (name == "image")
							imageDepth = data.Depth;
						else if (imageDepth < 0 && name == "title" && data.Value.Length > 0)
							title = DataTools.ConvertHTMLCharsToText(data.Value).Trim();
						else if (imageDepth < 0 && name == "link" && data.Value.Length > 0)
							link = data.Value.Trim();
					}
				} while (!data.AllDone && !data.HadError);

				// Adds the last item when the document ends with no later node at its depth to
				// close it.
				if (item != null)
					AddParsedItem(item);
			}
			catch (Exception e)
			{
				// Articles added before the exception stay in the channel; the error only sets the
				// flag.
				MC_Logger.logException(e.ToString(), "Couldn't parse feed: " + feedSummary.RssUrl);
				parsedWithErrors = true;
			}
			// Placed after the try and catch so the parser is closed after a normal end and after
			// a caught exception.
			parser.Close();

			// A parser error or a feed with no channel element marks the result as parsed with
			// errors, even when items were read.
			if (data.HadError || channelDepth < 0)
				parsedWithErrors = true;
			if (title.Length == 0)
				title = feedSummary.Title;
			if (link.Length == 0)
				link = feedSummary.RssUrl;

			// mediaType is reset to "html" and then takes the Type of the first podcast article
			// whose Type is not "html".
			mediaType = "html";
			foreach (Article article in articles)
			{
				// Hash comes from the RSS URL and the title, NewHash from the channel link and the
				// article, so both are computed only after link has its final value.
				article.Hash = DataTools.GetArticleHash(feedSummary.RssUrl, article.Title);
				article.NewHash = DataTools.GetArticleNewHash(link, article);
				if (mediaType == "html" && article.HasPodcast)
					mediaType = article.Type;
			}
			FillFeedSummary(feedSummary);
		}

		private void ReadItemField(Article item, string name, XMLParser.DataXML data)
		{
			// An element with attributes may come twice: with its attributes, then with its text.
			string value = data.Value == null ? "" : data.Value;
			// The enclosure is read from its attributes and needs a url; length and type are null
			// when missing. Empty text changes no field. content:encoded always replaces the
			// description, while description is taken only if none is set, so content:encoded wins
			// in either order; pubDate wins over dc:date the same way.
			if (name == "enclosure")
			{
				if (data.AttrsHT["url"] != null)
				{
					item.MediaLink = ((string)data.AttrsHT["url"]).Trim();
					item.MediaLength = data.AttrsHT["length"] as string;
					// The MIME type waits in Type until the item ends.
					item.Type = data.AttrsHT["type"] as string;
				}
			}
			else if (value.Length == 0)
				return;
			else if (name == "title")
				item.Title = value;
			else if (name == "link")
				item.Link = value.Trim();
			else if ((name == "description" && item.Description.Length == 0) || name == "content:encoded")
				item.Description = value;
			else if (name == "pubDate" || (name == "dc:date" && item.PubDate.Length == 0))
				item.PubDate = value.Trim();
			else if (name == "guid")
				item.GUID = value.Trim();
		}

		private void AddParsedItem(Article item)
		{
			// The id is the article's position: the first added gets "0", the second "1".
			item.ArticleId = articles.Count.ToString();
			item.Title = DataTools.ConvertHTMLCharsToText(item.Title).Trim();
			// Until here Type holds the enclosure's MIME type; it is replaced by the resolved type
			// or "html". If the link's extension is not a media one, MIME "audio/mpeg" gives "mp3"
			// through GetMediaTypeFromMime.
			string type = "html";
			if (item.MediaLink.Length > 0)
			{
				type = DataTools.GetUrlExtension(item.MediaLink).TrimStart('.').ToLower();
				if (!DataTools.IsMediaExtension(type))
					type = GetMediaTypeFromMime(item.Type);
				// A media path under the podcast directory is set only for a media type; otherwise
				// the article becomes "html" though MediaLink is kept.
				if (DataTools.IsMediaExtension(type))
					item.MediaPath = DataTools.MakeStoreFilePathWithBase(item.MediaLink, MC_Cache.ConfigObj.PodDir);
				else
					type = "html";
			}
			item.Type = type;
			item.CreateSummaryDescription();
			articles.Add(item);
		}

		private static string GetMediaTypeFromMime(string mime)
		{
			if (mime == null)
				return "";
			mime = mime.Trim().ToLower();
			// Takes the subtype after '/' and strips "x-ms-" and "x-"; with no '/', IndexOf gives
			// -1 and the whole string is used. For example "audio/x-mpeg" gives "mpeg", then
			// "mp3", and "audio/x-ms-wma" gives "wma".
			string sub = mime.Substring(mime.IndexOf('/') + 1).Replace("x-ms-", "").Replace("x-", "");
			if (mime.StartsWith("audio/") && (sub == "mpeg" || sub == "mpeg3" || sub == "mpg"))
				return "mp3";
			if (mime.StartsWith("audio/") && sub == "mp4")
				return "m4a";
			if (sub == "quicktime")
				return "mov";
			if (sub == "3gpp")
				return "3gp";
			return sub;
		}
		#endregion

		#region FeedSummary and read state
		/// <summary>
		/// Copies title, media type, article count and unread count into the feed summary and
		/// hands the unread count to ReadItemsManager.
		/// </summary>
		public void FillFeedSummary(FeedSummary feedSummary)
		{
			// Unread means not marked as read in ReadItemsManager, so the count follows the
			// current read state.
			int unread = 0;
			foreach (Article article in articles)
			{
				if (!ReadItemsManager.Instance.IsArticleMarkedAsRead(article))
					unread++;
			}
			// The summary's title is replaced only by a non-empty channel title; the other fields
			// are always overwritten.
			if (title.Length > 0)
				feedSummary.Title = title;
			feedSummary.MediaType = mediaType;
			feedSummary.Count = articles.Count;
			feedSummary.UnreadCount = unread;
			ReadItemsManager.Instance.SetFeedUnreadCount(feedId, unread);
		}

		public void MarkAsRead(Bundle bundle)
		{
			foreach (Article article in articles)
				ReadItemsManager.Instance.MarkArticleAsRead(article, bundle);

			// After marking, the count is refreshed through the cached summary when there is one;
			// otherwise the feed's unread count is set straight to zero.
			FeedSummary feedSummary = FeedSummaryCache.Instance.GetFeedSummary(feedId);
			if (feedSummary != null)
				FillFeedSummary(feedSummary);
			else
				ReadItemsManager.Instance.SetFeedUnreadCount(feedId, 0);
		}
		#endregion

		#region Fingerprints and images
		/// <summary>
		/// Hash over the articles' hashes (NewHash when useNewHash); it changes when the articles
		/// do.
		/// </summary>
		public string GetChannelFingerPrint(bool useNewHash)
		{
			// Each hash is followed by a newline, so the fingerprint depends on article order as
			// well as content.
			StringBuilder sb = new StringBuilder();
			foreach (Article article in articles)
				sb.Append(useNewHash ? article.NewHash : article.Hash).Append('\n');
			return DataTools.GetHash(sb.ToString());
		}

		public string GetChannelFingerPrint()
		{
			return GetChannelFingerPrint(false);
		}

		/// <summary>
		/// Links of the images in the loaded descriptions, each once.
		/// </summary>
		public List<string> GetImageLinks()
		{
			List<string> links = new List<string>();
			foreach (Article article in articles)
			{
				// Articles without a loaded description are skipped, so after Load without
				// descriptions the list is empty.
				if (string.IsNullOrEmpty(article.Description))
					continue;
				List<string> articleLinks = article.GetImageLinks();
				if (articleLinks == null)
					continue;
				foreach (string imageLink in articleLinks)
				{
					// Keeps the first occurrence of each link, in article order.
					if (!links.Contains(imageLink))
						links.Add(imageLink);
				}
			}
			return links;
		}
		#endregion

		#region Load / Save
		public bool Load(FeedSummary feedSummary)
		{
			return Load(feedSummary, false);
		}

		/// <summary>
		/// Reads the channel file of the feed; descriptions only when asked, else they are "".
		/// False when there is no file or it cannot be read.
		/// </summary>
		public bool Load(FeedSummary feedSummary, bool loadDescriptions)
		{
			string path = DataTools.CreateChannelDBPath(feedSummary.FeedId);
			if (!File.Exists(path))
				return false;
			try
			{
				XmlDocument doc = new XmlDocument();
				// If the file cannot be opened or parsed, the exception comes before any field
				// changes, so the channel keeps its contents and false is returned.
				using (FileStream file = File.OpenRead(path))
					doc.Load(file);
				XmlElement root = doc.DocumentElement;
				// The feed id comes from the summary, not from the file's feed_id attribute; a
				// missing attribute reads as an empty string, so missing flags read as false.
				feedId = feedSummary.FeedId;
				title = root.GetAttribute("title");
				link = root.GetAttribute("link");
				mediaType = root.GetAttribute("media_type");
				httpETag = root.GetAttribute("etag");
				httpLastModifiedDate = root.GetAttribute("last_modified");
				parsedWithErrors = root.GetAttribute("parsed_with_errors") == "1";
				hasAllImagesDownloaded = root.GetAttribute("all_images") == "1";

				// Descriptions are looked up by NewHash, so an article whose NewHash is not in the
				// descriptions file gets none from it.
				Dictionary<string, string> descriptions = loadDescriptions ? ChannelDescriptions.ReadDescriptions(feedId) : null;
				articles.Clear();
				foreach (XmlElement e in root.SelectNodes("item"))
				{
					Article article = new Article(e.GetAttribute("id"), e.GetAttribute("owner"), e.GetAttribute("title"),
						e.GetAttribute("link"), e.GetAttribute("media_link"), e.GetAttribute("media_length"),
						e.GetAttribute("media_path"), e.GetAttribute("media_server_id"), e.GetAttribute("type"),
						e.GetAttribute("pub_date"), "", e.GetAttribute("guid"), e.GetAttribute("hash"), e.GetAttribute("new_hash"));
					article.SummaryDescription = e.GetAttribute("summary");
					article.SummaryImageLink = e.GetAttribute("summary_image");
					string description;
					if (descriptions != null && descriptions.TryGetValue(article.NewHash, out description))
						article.Description = description;
					articles.Add(article);
				}
				return true;
			}
			catch (Exception e)
			{
				MC_Logger.logException(e.ToString(), "Couldn't load channel: " + feedSummary.FeedId);
				return false;
			}
		}

		/// <summary>
		/// Writes the channel file anew and the descriptions beside it.
		/// </summary>
		public void Save()
		{
			string path = DataTools.CreateChannelDBPath(feedId);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The channel is written to a temporary file first, so an exception while writing
			// leaves the existing channel file as it was.
			string tmpPath = DataTools.CreateTmpFilePath(path);
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(tmpPath, settings))
			{
				writer.WriteStartElement("channel");
				WriteAttribute(writer, "version", "1");
				WriteAttribute(writer, "feed_id", feedId);
				WriteAttribute(writer, "title", title);
				WriteAttribute(writer, "link", link);
				WriteAttribute(writer, "media_type", mediaType);
				WriteAttribute(writer, "etag", httpETag);
				WriteAttribute(writer, "last_modified", httpLastModifiedDate);
				WriteAttribute(writer, "parsed_with_errors", parsedWithErrors ? "1" : "0");
				WriteAttribute(writer, "all_images", hasAllImagesDownloaded ? "1" : "0");
				foreach (Article article in articles)
				{
					writer.WriteStartElement("item");
					WriteAttribute(writer, "id", article.ArticleId);
					WriteAttribute(writer, "owner", article.OwnerFeedId);
					WriteAttribute(writer, "title", article.Title);
					WriteAttribute(writer, "link", article.Link);
					WriteAttribute(writer, "guid", article.GUID);
					WriteAttribute(writer, "pub_date", article.PubDate);
					WriteAttribute(writer, "type", article.Type);
					WriteAttribute(writer, "media_link", article.MediaLink);
					WriteAttribute(writer, "media_length", article.MediaLength);
					WriteAttribute(writer, "media_path", article.MediaPath);
					WriteAttribute(writer, "media_server_id", article.MediaServerId);
					WriteAttribute(writer, "hash", article.Hash);
					WriteAttribute(writer, "new_hash", article.NewHash);
					WriteAttribute(writer, "summary", article.SummaryDescription);
					WriteAttribute(writer, "summary_image", article.SummaryImageLink);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			// Descriptions are saved before the channel file is swapped in.
			ChannelDescriptions.SaveDescriptions(feedId, articles);
			// File.Move does not overwrite, so the existing file is deleted just before the
			// temporary one is moved into place.
			if (File.Exists(path))
				File.Delete(path);
			File.Move(tmpPath, path);
		}

		private static void WriteAttribute(XmlWriter writer, string name, string value)
		{
			// Every value goes through GetValidXMLText before it is written.
			writer.WriteAttributeString(name, DataTools.GetValidXMLText(value));
		}
		#endregion
	}
}
