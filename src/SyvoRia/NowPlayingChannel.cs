using System.IO;
using System.Text;

namespace SyvoRia
{
	/// <summary>
	/// The channel of the downloaded media (feed id "Now Playing"). Removals save it at once,
	/// unless they happen between BeginUpdate and EndUpdate.
	/// </summary>
	public class NowPlayingChannel : Channel
	{
		private bool updating = false;

		public void AddArticle(Article article, bool save)
		{
			Articles.Add(article);
			if (save)
				Save();
		}

		public void RemoveArticle(Article article)
		{
			Articles.Remove(article);
			if (!updating)
				Save();
		}

		public void BeginUpdate()
		{
			updating = true;
		}

		public void EndUpdate(bool save)
		{
			updating = false;
			if (save)
				Save();
		}

		/// <summary>
		/// Hash over the hashes of the articles whose media file is on the device.
		/// </summary>
		public string GetMediaChannelFingerPrint()
		{
			StringBuilder sb = new StringBuilder();
			foreach (Article article in Articles)
			{
				if (File.Exists(article.MediaPath))
					sb.Append(article.Hash).Append('\n');
			}
			return DataTools.GetHash(sb.ToString());
		}
	}
}
