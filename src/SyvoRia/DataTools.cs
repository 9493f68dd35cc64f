using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SyvoRia
{
	/// <summary>
	/// Paths of the program's files, hashes, media and URL tests, text helpers and dates.
	/// Folders come from MC_Cache.ConfigObj; every path is built with Path.Combine.
	/// </summary>
	public class DataTools
	{
		private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private static readonly string[] audioExtensions = { "mp3", "m4a", "m4b", "aac", "wma", "wav", "ogg", "oga", "amr", "mid", "midi", "flac" };
		private static readonly string[] videoExtensions = { "mp4", "m4v", "wmv", "asf", "avi", "mov", "3gp", "3g2", "mpg", "mpeg", "ogv", "webm" };
		private static readonly string[] zoneNames = { "GMT", "UT", "UTC", "Z", "EDT", "EST", "CDT", "CST", "MDT", "MST", "PDT", "PST" };
		private static readonly int[] zoneHours = { 0, 0, 0, 0, -4, -5, -5, -6, -6, -7, -7, -8 };
		private static readonly byte[] statisticsKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("SyvoFen statistics"));

		#region Paths
		public static string CreateChannelDBPath(string feedId)
		{
			return Path.Combine(MC_Cache.ConfigObj.SummaryDir, "CHANNEL_" + SafeFileName(feedId) + ".xml");
		}

		public static string CreateItemSummaryFilePath(string rssUrl)
		{
			return Path.Combine(MC_Cache.ConfigObj.SummaryDir, "SUMMARY_" + SafeFileName(rssUrl) + ".html");
		}

		/// <summary>
		/// A path beside the given file for writing it anew; a file left there earlier is deleted.
		/// </summary>
		public static string CreateTmpFilePath(string filePath)
		{
			string tmpPath = filePath + ".tmp";
			if (File.Exists(tmpPath))
				File.Delete(tmpPath);
			return tmpPath;
		}

		/// <summary>
		/// The file under baseDir that holds the copy of url; it keeps the extension of the URL.
		/// </summary>
		public static string MakeStoreFilePathWithBase(string url, string baseDir)
		{
			return Path.Combine(baseDir, SafeFileName(url) + GetUrlExtension(url));
		}

		public static string GetFeedFavIconPath(string feedId)
		{
			return Path.Combine(MC_Cache.ConfigObj.FavIconsDir, SafeFileName(feedId) + ".ico");
		}

		public static string GetFeedImagesDir(string feedId)
		{
			return Path.Combine(MC_Cache.ConfigObj.ImagesDir, GetHash(feedId)) + Path.DirectorySeparatorChar;
		}

		public static string GetFeedThumbnailsDir(string feedId)
		{
			return Path.Combine(GetFeedImagesDir(feedId), "Thumbnails") + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Name of the file that holds the image of url inside a feed's images folder.
		/// </summary>
		public static string GetFeedImagePath(string url, out string fileNameOnly)
		{
			fileNameOnly = GetHash(url) + ".img";
			return fileNameOnly;
		}

		public static string GetFeedImagePath(string url)
		{
			string fileNameOnly;
			return GetFeedImagePath(url, out fileNameOnly);
		}

		/// <summary>
		/// Letters and digits of the text without its scheme, every other character as '_';
		/// a long name is cut and ends with the hash of the whole text.
		/// </summary>
		private static string SafeFileName(string text)
		{
			if (text == null)
				text = "";
			string name = Regex.Replace(text.Trim(), "^[a-zA-Z]+://", "");
			StringBuilder sb = new StringBuilder(name.Length);
			foreach (char c in name)
				sb.Append(c < 128 && char.IsLetterOrDigit(c) ? c : '_');
			if (sb.Length > 120)
				return sb.ToString(0, 80) + "_" + GetHash(text);
			return sb.ToString();
		}

		/// <summary>
		/// The extension (".mp3") of the last part of the URL's path, or "".
		/// </summary>
		internal static string GetUrlExtension(string url)
		{
			string path = Regex.Replace(url == null ? "" : url.Trim(), "^[a-zA-Z]+://[^/?#]*", "").Split('?', '#')[0];
			return Regex.Match(path, @"(?<=/[^/]*)\.[A-Za-z0-9]{1,5}$").Value;
		}
		#endregion

		#region Hashes
		public static string GetHash(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text == null ? "" : text));
				StringBuilder sb = new StringBuilder(32);
				foreach (byte b in hash)
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		/// <summary>
		/// The article's hash as the server knows it: feed URL and title.
		/// </summary>
		public static string GetArticleHash(string rssUrl, string title)
		{
			return GetHash((rssUrl == null ? "" : rssUrl) + title);
		}

		/// <summary>
		/// The hash an article got when its feed URL was not known.
		/// </summary>
		public static string GetEmptyArticleHash(string title)
		{
			return GetArticleHash("", title);
		}

		/// <summary>
		/// The article's own key (read state, descriptions): channel link and guid, or link and
		/// title when the item has no guid.
		/// </summary>
		public static string GetArticleNewHash(string channelLink, Article article)
		{
			string id = string.IsNullOrEmpty(article.GUID) ? article.Link + "\n" + article.Title : article.GUID;
			return GetHash(channelLink + "\n" + id);
		}

		public static string GetPasswordHash(string password)
		{
			return GetHash(password);
		}

		public static string GetServerToken(string salt)
		{
			return GetHash(salt);
		}

		/// <summary>
		/// Reserved bundles (their ids are their names) count as bundle "0" on the server.
		/// </summary>
		public static string GetReservedBundleServerId(string bundleId)
		{
			if (string.IsNullOrEmpty(bundleId))
				return "0";
			foreach (char c in bundleId)
			{
				if (!char.IsDigit(c))
					return "0";
			}
			return bundleId;
		}
		#endregion

		#region Media and URLs
		private static bool IsExtensionIn(string type, string[] extensions)
		{
			if (type == null)
				return false;
			type = type.Trim().TrimStart('.').ToLower(CultureInfo.InvariantCulture);
			return Array.IndexOf(extensions, type) >= 0;
		}

		public static bool IsAudioExtension(string type)
		{
			return IsExtensionIn(type, audioExtensions);
		}

		public static bool IsVideoExtension(string type)
		{
			return IsExtensionIn(type, videoExtensions);
		}

		public static bool IsMediaExtension(string type)
		{
			return IsAudioExtension(type) || IsVideoExtension(type);
		}

		/// <summary>
		/// True when the URL's path ends in an audio or video extension.
		/// </summary>
		public static bool IsMediaLink(string link)
		{
			return IsMediaExtension(GetUrlExtension(link));
		}

		/// <summary>
		/// The downloaded file of a media link, or null when it is not on the device.
		/// </summary>
		public static string IsMediaFileOnBoard(string mediaLink)
		{
			if (string.IsNullOrEmpty(mediaLink))
				return null;
			string path = MakeStoreFilePathWithBase(mediaLink, MC_Cache.ConfigObj.PodDir);
			return File.Exists(path) ? path : null;
		}

		public static string FixURL(string url)
		{
			if (url == null)
				return "";
			url = ConvertHTMLCharsToText(url.Trim()).Replace(" ", "%20");
			if (url.Length > 0 && url.IndexOf("://") < 0 && !url.StartsWith("/"))
				url = "http://" + url;
			return url;
		}

		/// <summary>
		/// The URL with the characters XML reserves written as entities, for attributes and text.
		/// </summary>
		public static string CreateXMLSafeURL(string url)
		{
			if (url == null)
				return "";
			return System.Security.SecurityElement.Escape(ConvertHTMLCharsToText(url));
		}

		public static bool IsValidEmailAddress(string email)
		{
			return email != null && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$");
		}

		/// <summary>
		/// Splits an http URL into host, port (80 when not given, 443 for https) and the rest of the
		/// URL (path and query); false when it has no host or a bad port.
		/// </summary>
		public static bool GetArgs(string url, out string host, out int port, out string path)
		{
			host = "";
			port = 80;
			path = "/";
			if (string.IsNullOrEmpty(url))
				return false;
			string rest = url.Trim();
			int scheme = rest.IndexOf("://");
			if (scheme >= 0)
			{
				if (string.Compare(rest.Substring(0, scheme), "https", true) == 0)
					port = 443;
				rest = rest.Substring(scheme + 3);
			}
			int pathStart = rest.IndexOfAny(new char[] { '/', '?', '#' });
			if (pathStart >= 0)
			{
				path = rest.Substring(pathStart);
				if (path[0] != '/')
					path = "/" + path;
				rest = rest.Substring(0, pathStart);
			}
			int colon = rest.LastIndexOf(':');
			if (colon >= 0)
			{
				if (!int.TryParse(rest.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0 || port > 65535)
					return false;
				rest = rest.Substring(0, colon);
			}
			host = rest;
			return host.Length > 0;
		}
		#endregion

		#region Text
		public static string ConvertHTMLCharsToText(string text)
		{
			return text == null ? "" : System.Net.WebUtility.HtmlDecode(text);
		}

		public static string ConvertHTMLCharsToText(StringBuilder text)
		{
			return ConvertHTMLCharsToText(text.ToString());
		}

		/// <summary>
		/// Removes every element of the tag (any case) together with what it holds.
		/// </summary>
		public static string RemoveTagWithContent(string html, string tag)
		{
			if (html == null)
				return "";
			string name = Regex.Escape(tag);
			return Regex.Replace(html, "<" + name + @"\b[^>]*?(/>|>.*?</" + name + @"\s*>)", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		/// <summary>
		/// The text without the characters XML 1.0 does not allow.
		/// </summary>
		public static string GetValidXMLText(string text)
		{
			if (text == null)
				return "";
			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c != 0xFFFE && c != 0xFFFF))
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The UTF-8 bytes of the text as hex digits.
		/// </summary>
		public static string ConvertToHex(string text)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(text == null ? "" : text))
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}
		#endregion

		#region Dates
		/// <summary>
		/// Seconds since 1970-01-01 UTC; a date that is not UTC counts as local time.
		/// </summary>
		public static string GetUTCTimestamp(DateTime date)
		{
			return ((long)(date.ToUniversalTime() - epoch).TotalSeconds).ToString(CultureInfo.InvariantCulture);
		}

		public static string GetUTCNowTimestamp()
		{
			return GetUTCTimestamp(DateTime.UtcNow);
		}

		public static DateTime GetArticlePublishDate(Article article)
		{
			return ParseDateTime(article.PubDate);
		}

		/// <summary>
		/// Reads RSS and HTTP dates ("Tue, 10 Jun 2003 04:00:00 GMT", "+0200", "EST", two-digit
		/// years) and ISO 8601 dates. A date with a zone comes back in local time, one without as
		/// written. DateTime.MinValue when the text is no date.
		/// </summary>
		public static DateTime ParseDateTime(string text)
		{
			if (string.IsNullOrEmpty(text))
				return DateTime.MinValue;
			string s = Regex.Replace(text.Trim(), @"\s+", " ");
			int comma = s.IndexOf(',');
			if (comma >= 0 && comma < 10)
				s = s.Substring(comma + 1).Trim();

			TimeSpan offset = TimeSpan.Zero;
			bool hasZone = false;
			Match zone = Regex.Match(s, @" ([+-])(\d\d):?(\d\d)$| ([A-Za-z]{1,5})$");
			if (zone.Success)
			{
				if (zone.Groups[1].Success)
				{
					offset = new TimeSpan(int.Parse(zone.Groups[2].Value), int.Parse(zone.Groups[3].Value), 0);
					if (zone.Groups[1].Value == "-")
						offset = offset.Negate();
					hasZone = true;
				}
				else
				{
					int i = Array.IndexOf(zoneNames, zone.Groups[4].Value.ToUpper());
					hasZone = i >= 0;
					if (hasZone)
						offset = TimeSpan.FromHours(zoneHours[i]);
				}
				s = s.Substring(0, zone.Index);
			}

			DateTime date;
			string[] formats = { "d MMM yyyy HH:mm:ss", "d MMM yyyy HH:mm", "d MMM yy HH:mm:ss", "d MMM yy HH:mm", "d MMM yyyy" };
			if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
			{
				if (!hasZone)
					return date;
				return DateTime.SpecifyKind(date - offset, DateTimeKind.Utc).ToLocalTime();
			}
			if (DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
				return date;
			return DateTime.MinValue;
		}
		#endregion

		#region Versions
		/// <summary>
		/// Compares dotted versions part by part (numbers as numbers, a missing part as 0):
		/// negative when a is older than b, 0 when equal, positive when newer.
		/// </summary>
		public static int CompareVersions(string a, string b)
		{
			string[] partsA = (a == null ? "" : a.Trim()).Split('.');
			string[] partsB = (b == null ? "" : b.Trim()).Split('.');
			for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
			{
				string pa = i < partsA.Length ? partsA[i].Trim() : "";
				string pb = i < partsB.Length ? partsB[i].Trim() : "";
				long na, nb;
				bool numA = long.TryParse(pa.Length == 0 ? "0" : pa, out na);
				bool numB = long.TryParse(pb.Length == 0 ? "0" : pb, out nb);
				int result = numA && numB ? na.CompareTo(nb) : string.CompareOrdinal(pa, pb);
				if (result != 0)
					return result < 0 ? -1 : 1;
			}
			return 0;
		}
		#endregion

		#region Statistics file
		/// <summary>
		/// Writes the text AES encrypted: a random IV, then the cipher text.
		/// </summary>
		public static void EncryptTextToFile(string text, string filePath)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = statisticsKey;
				aes.GenerateIV();
				using (FileStream file = new FileStream(filePath, FileMode.Create))
				{
					file.Write(aes.IV, 0, aes.IV.Length);
					using (CryptoStream crypto = new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write))
					{
						byte[] data = Encoding.UTF8.GetBytes(text);
						crypto.Write(data, 0, data.Length);
					}
				}
			}
		}

		public static string DecryptTextFromFile(string filePath)
		{
			byte[] data = File.ReadAllBytes(filePath);
			using (Aes aes = Aes.Create())
			{
				aes.Key = statisticsKey;
				byte[] iv = new byte[aes.BlockSize / 8];
				Array.Copy(data, iv, iv.Length);
				aes.IV = iv;
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
				{
					byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
					return Encoding.UTF8.GetString(plain);
				}
			}
		}
		#endregion
	}
}
