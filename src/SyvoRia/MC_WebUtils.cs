/*
 * Downloads files over HTTP through the shared download manager and wraps failures as the
 * program's own download, cancel and update exceptions. Each fetch ends in FetchWebItemBinary,
 * which either streams to a temporary file and moves it into place, or fills an in-memory buffer
 * that may then be written to disk. The instance keeps HTTP validators, the in-memory buffer and
 * mode flags between calls. FetchImages and FetchFavIcon change those flags for their own work and
 * restore them afterwards. Requests to the subscription server carry a device query string built
 * once in the constructor, and a static flag lets another thread cancel the next fetch.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Net;
using System.Xml;
using System.Drawing;

namespace SyvoRia
{
	public class MC_WebUtils
	{
		/// <summary>
		/// Copy buffer used when writing the memory stream to disk; it is static, so every instance
		/// shares it.
		/// </summary>
		private static byte[] internalBuffer = new byte[16 * 1024];

		/// <summary>
		/// Timeout passed by the default fetch paths; FetchImages and FetchFavIcon pass their own
		/// values instead.
		/// </summary>
		private int DefaultTimeout = 10000;

		/// <summary>
		/// Host for subscription, token and action requests, read once from the SYVOFEN_SERVER
		/// environment variable, with a fallback host when the variable is unset.
		/// </summary>
		private static string dratarelServer = Environment.GetEnvironmentVariable("SYVOFEN_SERVER") ?? "syvofen.example";

		/// <summary>
		/// Guards updateCanceled, which SetCancelUpdate sets from any thread and
		/// CheckUpdateCanceled reads and clears.
		/// </summary>
		private static Object updateCanceledLock = new Object();
		private static bool updateCanceled = false;

		/// <summary>
		/// Set only when a fetch ends with a not-modified CancelDownloadException, and cleared at
		/// the start of each binary fetch.
		/// </summary>
		private bool _HttpPageNotModified = false;
		public bool HttpPageNotModified
		{
			get { return _HttpPageNotModified; }
			set { _HttpPageNotModified = value; }
		}
		/// <summary>
		/// Validators sent with the next fetch unless IgnoreHttpPageNotModified is set, and
		/// replaced by the download manager's values after each successful fetch.
		/// </summary>
		public String HttpLastModifiedDate
		{
			get { return _HttpLastModifiedDate; }
			set { _HttpLastModifiedDate = value; }
		}
		public String HttpETag
		{
			get { return _HttpETag; }
			set { _HttpETag = value; }
		}
		private String _FileNameFromUrl = "";
		private String _HttpLastModifiedDate = "";
		private String _HttpETag = "";

		/// <summary>
		/// When true, FetchWebItemBinary sends empty validators and clears the stored ones after
		/// the download.
		/// </summary>
		private bool _IgnoreHttpPageNotModified = false;
		public bool IgnoreHttpPageNotModified
		{
			get { return _IgnoreHttpPageNotModified; }
			set { _IgnoreHttpPageNotModified = value; }
		}

		/// <summary>
		/// Selects streaming to a _TMP file and moving it into place; when false the body goes to
		/// streamBuffer and is written straight to the target only if SaveStreamToDisk is set.
		/// </summary>
		private bool _UseFetchBigWebItem = false;
		public bool UseFetchBigWebItem
		{
			get { return _UseFetchBigWebItem; }
			set { _UseFetchBigWebItem = value; }
		}

		private bool _SaveStreamToDisk = true;
		public bool SaveStreamToDisk
		{
			get { return _SaveStreamToDisk; }
			set { _SaveStreamToDisk = value; }
		}

		public String FileNameFromUrl
		{
			get { return _FileNameFromUrl; }
			set { _FileNameFromUrl = value; }
		}
		private object saveMemoryBufferLock = new Object();
		/// <summary>
		/// Holds the body of the latest in-memory download. Each in-memory fetch closes it and
		/// replaces it, so a reference taken earlier through DownloadedData ends up closed.
		/// </summary>
		private MemoryStream streamBuffer = new MemoryStream();

		public MemoryStream DownloadedData
		{
			get { return streamBuffer; }
		}

		private MC_Config mcConfig;

		String xml_file;
		String args;

		/// <summary>
		/// Builds the device query string once, so later changes to the config's device fields do
		/// not reach server requests made by this instance.
		/// </summary>
		public MC_WebUtils(MC_Config _mcConfig)
		{
			mcConfig = _mcConfig;
			
			xml_file = mcConfig.SubscriptionsXmlFile;
			
			DefaultTimeout = 10000;
			InitPhoneProperties();
		}

		/// <summary>
		/// Always emits all seven parameters in a fixed order; a null field gives an empty value
		/// such as "&amp;phone=" rather than dropping the parameter.
		/// </summary>
		private void InitPhoneProperties()
		{
			if (mcConfig.Version != null)
			{
				// For example, Version "1.2 b" yields "v=1.2+b".
				args = "v=" + url_encode(mcConfig.Version);
			}
			else
			{
				args = "v=";
			}
			if (mcConfig.PhoneNumber != null)
			{
				args += "&phone=" + url_encode(mcConfig.PhoneNumber);
			}
			else
			{
				args += "&phone=";
			}
			if (mcConfig.EmailAddress != null)
			{
				args += "&email=" + url_encode(mcConfig.EmailAddress);
			}
			else
			{
				args += "&email=";
			}
			if (mcConfig.Manufacture != null)
			{
				args += "&manufacture=" + url_encode(mcConfig.Manufacture);
			}
			else
			{
				args += "&manufacture=";
			}
			if (mcConfig.Model != null)
			{
				args += "&model=" + url_encode(mcConfig.Model);
			}
			else
			{
				args += "&model=";
			}
			if (mcConfig.SubscriberID != null)
			{
				args += "&imsi=" + url_encode(mcConfig.SubscriberID);
			}
			else
			{
				args += "&imsi=";
			}
			if (mcConfig.SerialNumber != null)
			{
				args += "&imei=" + url_encode(mcConfig.SerialNumber);
			}
			else
			{
				args += "&imei=";
			}
		}

		// URL-encodes a query value, spaces as '+'
		private string url_encode(string input)
		{
			// EscapeDataString encodes a space as %20, and the replace turns it into '+'; for
			// example "a b&c" becomes "a+b%26c".
			return Uri.EscapeDataString(input).Replace("%20","+");
		}
		
		private string FetchWebItemInternal(string url, bool DeleteFile, CredentialCache credCache, int ReqTimeout, String destPath)
		{
			long BytesReceived = 0;
			return FetchWebItemInternalWithByteCount(url, DeleteFile, credCache, ReqTimeout, ref BytesReceived, destPath);
		}


		/// <summary>
		/// When DeleteFile is set, the target is removed before downloading. A failed delete is
		/// only logged, and the download goes ahead regardless.
		/// </summary>
		private string FetchWebItemInternalWithByteCount(string url, bool DeleteFile, CredentialCache credCache, int ReqTimeout, ref long ByteCount, String destPath)
		{
			if (DeleteFile)
			{
				String filename;
				
				// An empty destPath falls back to a path derived from the URL under the store
				// directory, the same rule FetchWebItemBinary applies.
				filename = (destPath.Length > 0) ? destPath : DataTools.MakeStoreFilePathWithBase(url, mcConfig.StoreDir);
				try
				{
					File.Delete(filename);
				}
				catch (Exception Ex)
				{
					MC_Logger.logException(Ex.ToString(), "GetXmlFromRssFeedurl <" + url + ">");
				}
			}

			return FetchWebItemBinary(url, credCache, ReqTimeout, ref ByteCount, destPath);
		}

		/// <param name="destPath">Full path to the destination file. If it's an empty string, the FileName is automatically generated using the URL</param>
		public String FetchWebItem(String url, String destPath)
		{
			return FetchWebItemInternal(url, false, null, DefaultTimeout, destPath);
		}

		/// <param name="destPath">Full path to the destination file. If it's an empty string, the FileName is automatically generated using the URL</param>
		public String FetchWebItemProtected(String subscriptionId, String destPath)
		{
			String url = subscriptionId;
			try
			{
				// Asks for exactly one token; an empty reply makes tokenList[0] throw, and the
				// generic catch below wraps that as an Unknown DownloadException.
				List<String> tokenList = GetTokensFromServer(1);
				String urlFormat = "http://" + dratarelServer + "/request.mobile.php?r=feed&sub_id={0}&token={1}";
				url = String.Format(urlFormat, subscriptionId, tokenList[0]);
			}
			catch (CancelDownloadException)
			{
				throw;
			}
			catch (CancelUpdateException)
			{
				throw;
			}
			catch (DownloadException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new DownloadException(DownloadException.ExceptionType.Unknown, url, "Error generating protected item request", e);
			}
					
			return FetchWebItemInternal(url, false, null, DefaultTimeout, destPath);
		}

		public String FetchWebItemWithByteCount(String url, ref long ByteCount)
		{
			// Unlike the other public fetches, the target path is built under the pod directory,
			// not the store directory.
			String destPath = DataTools.MakeStoreFilePathWithBase(url, mcConfig.PodDir);
			return FetchWebItemInternalWithByteCount(url, false, null, DefaultTimeout, ref ByteCount, destPath);
		}

		/// <summary>
		/// First delete the file specified in FullFilePath (if exists), and then use FetchWebItem 
		/// to get the file specified in URL and put it in FullFilePath
		/// </summary> 
		/// <param name="destPath">Full path to the destination file. If it's an empty string, the FileName is automatically generated using the URL</param>
		public String FetchWebItemDeleteOld(string url, String destPath)
		{
			return FetchWebItemInternal(url, true, null, DefaultTimeout, destPath);
		}

		/// <param name="destPath">Full path to the destination file. If it's an empty string, the FileName is automatically generated using the URL</param>
		public String FetchWebItemWithCredential(String url, String UserName, String Password, int ReqTimeout, String destPath)
		{
			// A null or empty user name falls back to a plain fetch, which uses DefaultTimeout and
			// ignores ReqTimeout.
			if ((UserName == null) || (UserName.Length == 0))
				return FetchWebItem(url, destPath);

			CredentialCache credCache = new CredentialCache();
			// The Basic credential is registered for this exact URI only.
			credCache.Add(new Uri(url), "Basic", new NetworkCredential(UserName, Password));
			
			return FetchWebItemInternal(url, false, credCache, ReqTimeout, destPath);
		}

		/// <summary>
		/// Download the file from "url" to "destPath"
		/// If destPath is an empty string, a path is automatically generated
		/// </summary>
		private String FetchWebItemBinary(String url, CredentialCache credCache, int Timeout, ref long ByteCount, String destPath)
		{
			return FetchWebItemBinary(url, credCache, Timeout, ref ByteCount, destPath, false);
		}

		private String FetchWebItemBinary(String url, CredentialCache credCache, int Timeout, ref long ByteCount, String destPath, bool silent)
		{
			// A download already cancelled in the run queue returns "" without touching the file,
			// ByteCount or the validators.
			if (MC_RunQ.isDownloadCanceled(url))
			{
				return "";
			}

			// Throws CancelUpdateException if an update cancel is pending, and consumes the flag
			// in doing so.
			CheckUpdateCanceled();

			String filename;
			filename = (destPath.Length > 0) ? destPath : DataTools.MakeStoreFilePathWithBase(url, mcConfig.StoreDir);

			String tempFile = filename + "_TMP";
			// Deletes a leftover _TMP file from an earlier attempt; while a file of that name
			// still exists, "10" is appended to the name and the delete is tried again, so "a_TMP"
			// can become "a_TMP10".
			for (int i = 10; File.Exists(tempFile) && (i > 0); tempFile += i.ToString())
				MC_StorageManager.SafeDelete(tempFile);

			bool otherException = false;

			EventHandler stateChangedHandler = null;
			EventHandler byteCountChangedHandler = null;
			// Silent fetches leave both handlers null, so the status bar is untouched; removing a
			// null handler in finally has no effect.
			if (!silent) {
			  MC_UITools.Status.ClearStatusTimer();
			  MC_UITools.Status.SetStatusBitsAndBytes(0, 0, 0);

			  // Zero forces the first byte-count event to read the average speed immediately.
			  prevDownloadSpeedUpdateTick = 0;
			  stateChangedHandler = new EventHandler(DownloadManager_DownloadStateChanged);
			  byteCountChangedHandler = new EventHandler(DownloadManager_DownloadByteCountChanged);

			  MC_DownloadManager.Instance.DownloadStateChanged += stateChangedHandler;
			  MC_DownloadManager.Instance.DownloadByteCountChanged += byteCountChangedHandler;
			}
			
			try
			{
				HttpPageNotModified = false;

				FileNameFromUrl = filename;
				
				// A file marked for deletion is taken off that list; if it still exists on disk it
				// is returned as is, with no download and no change to ByteCount.
				if (MC_Cache.ConfigObj.ToBeDeletedList.Contains(filename))
				{
					MC_Cache.ConfigObj.ToBeDeletedList.Remove(filename);
					if (File.Exists(filename))
					{
						return filename;
					}
				}
				
				if (IgnoreHttpPageNotModified == false)
				{
					MC_DownloadManager.Instance.HttpETag = HttpETag;
					MC_DownloadManager.Instance.HttpLastModifiedDate = HttpLastModifiedDate;
				}
				else
				{
					MC_DownloadManager.Instance.HttpETag = "";
					MC_DownloadManager.Instance.HttpLastModifiedDate = "";
				}

				if (UseFetchBigWebItem == true)
				{
					MC_DownloadManager.Instance.DownloadURL(url, tempFile);
				}
				else
				{
					// In-memory mode never uses the temp file, so it is set to null below to stop
					// finally from moving or deleting anything. An exception before that point
					// leaves it set, and finally then deletes it.
					streamBuffer.Close();
					streamBuffer = new MemoryStream();
					MC_DownloadManager.Instance.DownloadURLToMemory(url, streamBuffer, null);
					if (_SaveStreamToDisk)
					{
						SaveMemoryBufferToStorage(filename);
					}
					// don't need to save to a temporary location
					// setting to null will prevent that from happening
					tempFile = null;
				}
				// Reports the length the download manager counted for this download.
				ByteCount = MC_DownloadManager.Instance.DownloadedContentLenght;

				if (IgnoreHttpPageNotModified == false)
				{
					HttpETag = MC_DownloadManager.Instance.HttpETag;
					HttpLastModifiedDate = MC_DownloadManager.Instance.HttpLastModifiedDate;
				}
				else
				{
					HttpETag = "";
					HttpLastModifiedDate = "";
				}
			}
			catch (CancelUpdateException)
			{
				otherException = true;
				throw;
			}
			catch (CancelDownloadException Ex)
			{
				if (Ex.HttpNotModified)
				{
					HttpPageNotModified = true;
					otherException = true;
					if (!silent) {
					  MC_UITools.Status.SetStatusItemNotModified();
					}
				}
				else
				{
					otherException = true;
					throw;
				}
			}
			catch (System.Threading.ThreadAbortException Ex)
			{
				otherException = true;
				throw Ex;
			}
			catch (System.IO.IOException Ex)
			{
				otherException = true;
				throw new DownloadException(DownloadException.ExceptionType.IOError, url, Ex.Message, Ex);
			}
			catch (WebException Ex)
			{
				DownloadException.ExceptionType type = DownloadException.ExceptionType.Interrupted;
				if ((Ex.Status == WebExceptionStatus.NameResolutionFailure) || (Ex.Status == WebExceptionStatus.ConnectFailure)) {
					type = DownloadException.ExceptionType.NoConnection;
					try {
						Dns.GetHostEntry("google.com");
					} catch (Exception) {
						MC_Logger.logit("Testing google.com for DNS name resolution... FAILED (==NoDataConnection)");
						type = DownloadException.ExceptionType.NoDataConnection;
					}
				}

				otherException = true;
				throw new DownloadException(type, url, "FetchWebItemException: " + Ex.Message + ". Status: " + Ex.Status, Ex);
			}
			catch (DownloadException Ex)
			{
				MC_Logger.logException(Ex.GetType().ToString(), Ex.Message);
				otherException = true;
				throw;
			}
			catch (Exception Ex)
			{
				otherException = true;
				throw new DownloadException(DownloadException.ExceptionType.Unknown, url, "FetchWebItemException: " + Ex.Message, Ex);
			}
			finally
			{
				MC_DownloadManager.Instance.DownloadStateChanged -= stateChangedHandler;
				MC_DownloadManager.Instance.DownloadByteCountChanged -= byteCountChangedHandler;

				if (tempFile != null)
				{
					if (otherException)
					{
						MC_StorageManager.SafeDelete(tempFile);
					}
					else
					{
						MC_StorageManager.SafeMove(tempFile, filename);
					}
				}
			}

			return filename;
		}
		
		/// <summary>
		/// Writes streamBuffer from its start to filename in 16 KB chunks, replacing any existing
		/// file. A zero-length read before the expected byte count is reached is logged and ends
		/// the copy early.
		/// </summary>
		private void SaveMemoryBufferToStorage(String filename)
		{
			Monitor.Enter(saveMemoryBufferLock);
		  FileStream outputFileStream = null;
		  try {
			outputFileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
			streamBuffer.Seek(0, SeekOrigin.Begin);
			long BytesToRead = streamBuffer.Length;
			int BytesRead = 0;

			while (BytesToRead != 0)
			{
					BytesRead = streamBuffer.Read(internalBuffer, 0, internalBuffer.Length);
					outputFileStream.Write(internalBuffer, 0, BytesRead);
					BytesToRead -= BytesRead;
					if (BytesRead == 0)
					{
					  MC_Logger.logException("SaveMemoryBufferToStorage", "Couldn't read from stream buffer");
					  break;
					}
			}
		  } finally {
			if (outputFileStream != null) {
			  outputFileStream.Flush();
			  outputFileStream.Close();
			}
			Monitor.Exit(saveMemoryBufferLock);
		  }
		}

		int prevDownloadSpeedUpdateTick;
		private int currentDownloadSpeed;
		/// <summary>
		/// Tracks download progress for the status bar. The average speed is re-read at most once
		/// per second of TickCount, while downloaded and total bytes are pushed on every event.
		/// </summary>
		private void DownloadManager_DownloadStateChanged(object sender, EventArgs e)
		{
		}
		private void DownloadManager_DownloadByteCountChanged(object sender, EventArgs e)
		{
		  if ((prevDownloadSpeedUpdateTick == 0) || 
				  (Environment.TickCount - prevDownloadSpeedUpdateTick > 1000)) {
			currentDownloadSpeed = MC_DownloadManager.Instance.AverageDownloadSpeed;
			prevDownloadSpeedUpdateTick = Environment.TickCount;
		  }
		  MC_UITools.Status.SetStatusBitsAndBytes(currentDownloadSpeed,
				MC_DownloadManager.Instance.DownloadedContentLenght,
				MC_DownloadManager.Instance.TotalContentLenght);
		}

		public bool FetchImages(List<String> urlList, FeedImageCache imageCache, String feedId)
		{
			return FetchImages(urlList, imageCache, feedId, true);
		}

		/// <summary>
		/// Returns true only when every URL is either already cached or downloaded in this call.
		/// Downloads go to memory and into imageCache, never to disk, and the caller's mode flags
		/// are put back in finally.
		/// </summary>
		public bool FetchImages(List<String> urlList, FeedImageCache imageCache, String feedId, bool showDownloadStatus)
		{
			if (urlList.Count == 0)
				return true;
			
			if (showDownloadStatus) {
			  MC_UITools.Status.SetStatusDownloadingImages(0, urlList.Count);
			}

			HttpPageNotModified = false;
			bool backupSaveStreamToDisk = SaveStreamToDisk;
			bool backupUseFetchBigWebItem = UseFetchBigWebItem;
			SaveStreamToDisk = false;
			UseFetchBigWebItem = false;
			CheckUpdateCanceled();

			// Sorting brings URLs from the same host next to each other, so skipping one
			// unreachable host covers a run of consecutive entries.
			urlList.Sort();
			
			// urlToBeSkipped is used to skip the download of images coming from a host that was already unavailable when a previous image was fetched
			String host = "";
			String urlToBeSkipped = "";
			String url = "";

			int port = 80;
			int lastTick = Environment.TickCount;
			String filename = "";
			String fileNameOnly = "";
			String dir = "";
			long temp = 0;
			Hashtable hostHashTable = new Hashtable();

			bool notificationReceived = false; // Set whenever notification have been to prevent down of downloading (after a success)
			int imagesCounter = 0;

			HttpETag = "";
			HttpLastModifiedDate = "";
			try
			{
				String feedImagesDir = DataTools.GetFeedImagesDir(feedId);
				if (!Directory.Exists(feedImagesDir))
				{
					Directory.CreateDirectory(feedImagesDir);
				}
				for(int i=0; i<urlList.Count; i++)
				{
					try
					{
						url = urlList[i];
						filename = feedImagesDir + DataTools.GetFeedImagePath(url, out fileNameOnly);
						if (showDownloadStatus)
						{
							MC_UITools.Status.SetStatusDownloadingImages(i+1, urlList.Count);
						}
						if (DataTools.GetArgs(url, out host, out port, out dir))
						{
							
							// Cached images count as done; URLs on the skipped host do not count,
							// so skipping makes the result false.
							if (imageCache.HasImage(url) || (String.Compare(host, urlToBeSkipped) == 0))
							{
								if (String.Compare(host, urlToBeSkipped) != 0)
								{
									imagesCounter++;
								}
								continue;
							}
							// Reaching a URL that is not skipped clears the skip host, so later
							// URLs from that host are tried again.
							urlToBeSkipped = "";
							//different approach: download image and then save it to imageCache
							{
								FetchWebItemBinary(url, null, 15000, ref temp, filename, true);
								// Relies on FetchWebItemBinary having just refilled streamBuffer,
								// which holds because in-memory mode is forced above.
								imageCache.InsertImage(url, streamBuffer);
								imagesCounter++;
								notificationReceived = false;
							}
						}
					}
					catch (DownloadException Ex)
					{
						// After the first NoConnection, i-- retries the same URL once. A second
						// NoConnection with no success in between marks that host to be skipped.
						// Other download failures leave the image uncounted and the loop moves on.
						if (Ex.Type == DownloadException.ExceptionType.NoConnection)
						{
							if (notificationReceived == false)
							{
								notificationReceived = true; // Just after the notification set it to false (in order to allow a retry)
								i--;
							}
							else
							{
								urlToBeSkipped = host;
							}
						}
						else if (Ex.Type == DownloadException.ExceptionType.NoDataConnection)
						{
							// Having no data connection at all ends the whole batch at once with
							// false.
							return false;
						} 
					}
				}
			}
			catch (CancelUpdateException)
			{
				throw;
			}
			catch (CancelDownloadException)
			{
				throw;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Any other error ends the loop; it is logged and the method still returns the
				// count comparison below.
				DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError, "[FetchImages] url: " + url  + ". Unhandled System.Exception\r\nFileName " + filename, ex.ToString());
				//Report failed fetching of image
			}
			finally
			{
				SaveStreamToDisk = backupSaveStreamToDisk;
				UseFetchBigWebItem = backupUseFetchBigWebItem;
			}

			return (imagesCounter == urlList.Count);
		}

		/// <summary>
		/// Returns the icon path, or "" when the feed URL cannot be parsed or an unexpected error
		/// occurs. Validators are ignored so that an old ETag cannot cause a not-modified skip.
		/// </summary>
		public String FetchFavIcon(String rssUrl, String feedId)
		{
			bool backupUseFetchBigWebItem = UseFetchBigWebItem;
			bool backupSaveStreamToDisk = SaveStreamToDisk;
			bool backupIgnoreHttpPageNotModified = IgnoreHttpPageNotModified;
			String filename = "";
			
			try
			{
				IgnoreHttpPageNotModified = true;
				String host;
				String dir;
				int  port = 0;
				if (DataTools.GetArgs(rssUrl, out host, out port, out dir) == false)
					return "";

				String url = "";
				// A dot in the path means the feed URL names a file, so the icon is looked for at
				// the host root; otherwise /favicon.ico is appended to the feed URL. Ports 80 and
				// 443 are left out of the root URL.
				if (dir.IndexOf('.') != -1)
				  url = "http://" + host + (port == 80 || port == 443 ? "" : ":" + port) + "/favicon.ico";
				else
				  url = rssUrl + "/favicon.ico";

				long temp = 0;

				filename = DataTools.GetFeedFavIconPath(feedId);

				UseFetchBigWebItem = false;
				SaveStreamToDisk = true;

				bool redownload = false;
				
				if (File.Exists(filename) == false) {
				  redownload = true;
				} else {
				  DateTime LastWriteTime = File.GetLastWriteTime(filename);
				  // Compares day-of-year values; for example, a file written on day 100 and
				  // checked on day 108 gives 8, which is over 6, so it is downloaded again.
				  int deltaDays = Math.Abs(LastWriteTime.DayOfYear - DateTime.Now.DayOfYear);
				  if (deltaDays > 6) {
					redownload = true;
				  }
				}

				if (redownload == true) {
				  for (int tryCount = 0; tryCount < 2; tryCount++) {
					try {
					  String fn = FetchWebItemBinary(url, null, 10000, ref temp, filename, true);

					  MC_ResourceManager.Instance.ConvertToNonAlphaIcon(fn);

					  FeedSummary.LoadFavIcon(feedId);

					  break;
					} catch (Exception e) {
					  // Only the exact types DownloadException (unless NoDataConnection) and
					  // ResourceException lead to a retry, which uses the host-root URL.
					  if ((e.GetType() == typeof(DownloadException)) && (((DownloadException)e).Type != DownloadException.ExceptionType.NoDataConnection)
						 || (e.GetType() == typeof(ResourceException))) {
						url = "http://" + host + (port == 80 || port == 443 ? "" : ":" + port) + "/favicon.ico";

						// After the second failure an empty file is written, so the age check
						// stops further attempts for about a week.
						if (tryCount == 1) {
						  MC_StorageManager.SafeDelete(filename);
						  FileStream fs = File.Create(filename);
						  fs.Close();
						}
					  } else {
						throw;
					  }
					}
				  }
				}
				return filename;
			}
			catch (CancelUpdateException)
			{
				throw;
			}
			catch (CancelDownloadException)
			{
				throw;
			}
			catch (DownloadException)
			{
				throw;
			}
			catch (Exception Ex)
			{
				MC_Logger.logException(Ex.ToString(), "Unknown exception when fetching favIcon for feed: " + rssUrl);
			} finally {
				UseFetchBigWebItem = backupUseFetchBigWebItem;
				SaveStreamToDisk = backupSaveStreamToDisk;
				IgnoreHttpPageNotModified = backupIgnoreHttpPageNotModified;
			}

			return "";
		}

		/// <summary>
		/// Returns a thumbnail from the cache, or builds one from the cached full image; null if
		/// neither exists or on a logged error. The full-size bitmap is disposed in finally once
		/// the thumbnail has been made from it.
		/// </summary>
		public Bitmap  FetchThumbnail(String imgUrl, FeedImageCache imageCache, String feedId)
		{
			Bitmap bitmap = null;
			try
			{
				
				String feedImagesDir = DataTools.GetFeedImagesDir(feedId);
				String thumbnailFileName = "";
				String thumbnailsDir = DataTools.GetFeedThumbnailsDir(feedId);
				String thumbnailFilePath = thumbnailsDir + DataTools.GetFeedImagePath(imgUrl, out thumbnailFileName);
				String imagePath = feedImagesDir + DataTools.GetFeedImagePath(imgUrl);
				int thumbnailSize = MC_UITools.ScreenLayout.ThumbnailSize;
				
				if (!imageCache.HasThumbnail(imgUrl))
				{
					
					if (!imageCache.HasImage(imgUrl))
					{
						return null;
					}

					bitmap = imageCache.FetchImage(imgUrl);
					if (bitmap == null)
					{
						return null;
					}
					
				  return MC_ResourceManager.CreateThumbnail(bitmap, new Size(thumbnailSize, thumbnailSize));
				}
				else
				{
				  return imageCache.FetchThumbnail(imgUrl);
				}
			}
			catch (CancelDownloadException Ex)
			{
				throw Ex;
			}
			catch (CancelUpdateException Ex)
			{
				throw Ex;
			}
			catch (Exception Ex)
			{
				MC_Logger.logException(Ex.ToString(), "Error getting image thumbnail: " + imgUrl);
			} finally {
			  if (bitmap != null) {
				bitmap.Dispose();
			  }
			}
			return null;
		}

		public String FetchSubscriptionsFromServer()
		{
			try
			{
				// The device query string from the constructor identifies the client to the
				// server.
				String url = "http://" + dratarelServer + "/request.mobile.php?r=subscriptions&" + args;
				if ((mcConfig.Password != null) && (mcConfig.Password.Length > 0))
				{
					url += "&password=" + DataTools.GetPasswordHash(mcConfig.Password);
				}

				// fu=1 is added when no subscriptions file exists locally.
				if (!File.Exists(MC_Cache.ConfigObj.SubscriptionsXmlFile))
				{
					url += "&fu=1";
				}

				NowPlayingChannel channel = DataCache.Instance.LoadNowPlayingChannel();
				if (channel != null)
				{
					url += "&fp=" + channel.GetChannelFingerPrint();
					url += "&mfp=" + channel.GetMediaChannelFingerPrint();
				}
				
				// The response is written straight to the subscriptions XML path with a 45000
				// timeout.
				FetchWebItemWithCredential(url, "YOUR_SERVICE_USER", "YOUR_SERVICE_PASSWORD", 45000, xml_file);

				return xml_file;
			}
			catch (CancelDownloadException cEx)
			{
				if (cEx.HttpNotModified)
				{
					throw;
				} else {
					throw new CancelUpdateException();
				}
			}
			catch (DownloadException Ex)
			{
				MC_Logger.logException(Ex.GetType().ToString(), Ex.Message);
				// Only NoDataConnection is raised as an UpdateException. Other download errors are
				// logged and the method returns "".
				if (Ex.Type == DownloadException.ExceptionType.NoDataConnection)
				{
					throw new UpdateException(UpdateException.ExceptionType.NoConnection);
				}
			}
			return "";
		}

		/// <summary>
		/// Posts a token request and keeps one token per action element whose success attribute is
		/// "1", so the list can be shorter than tokenCount. A missing attribute or bad XML is
		/// logged and rethrown.
		/// </summary>
		public List<String> GetTokensFromServer(int tokenCount)
		{
			List<String> tokenList = new List<String>();
			try
			{
				String url = MC_ServerActionQueue.Instance.GetSALTRequest(tokenCount);
				String serverResponse = SendActionRequestToServer(url);

				XmlDocument xDoc = new XmlDocument();
				xDoc.LoadXml(serverResponse);
				
				XmlNodeList actionNodeList = xDoc.SelectNodes("//action");
				String response = "";
				foreach (XmlNode actionNode in actionNodeList)
				{
					if (actionNode.Attributes["success"].Value == "1")
					{
						response = actionNode.Attributes["response"].Value;
						tokenList.Add(DataTools.GetServerToken(response));
					}
				}
			}
			catch (Exception Ex)
			{
				MC_Logger.logException(Ex.GetType().ToString(), "Couldn't get the salt token");
				throw;
			}
			return tokenList;
		}

		public String SendActionRequestToServer(String SendData)
		{
			MC_Logger.logit("SendActionRequestToServer: posting subscription...");
			String url = "http://" + dratarelServer + "/request.mobile.php";

			// Clears the download manager's stored validators so that values left from an earlier
			// fetch are not reused for this post.
			MC_DownloadManager.Instance.HttpETag = "";
			MC_DownloadManager.Instance.HttpLastModifiedDate = "";
			return MC_DownloadManager.Instance.DownloadURL(url, null, SendData);
		}

		public static void SetCancelUpdate()
		{
			Monitor.Enter(updateCanceledLock);
			updateCanceled = true;
			Monitor.Exit(updateCanceledLock);
		}

		public static void ResetCancelUpdate()
		{
			Monitor.Enter(updateCanceledLock);
			updateCanceled = false;
			Monitor.Exit(updateCanceledLock);
		}

		/// <summary>
		/// Consumes the flag, so each SetCancelUpdate cancels only one check. The lock is released
		/// before throwing, because the throw would otherwise leave it held.
		/// </summary>
		private static void CheckUpdateCanceled()
		{
			Monitor.Enter(updateCanceledLock);
			if (updateCanceled == true)
			{
				updateCanceled = false;
				Monitor.Exit(updateCanceledLock);
				throw new CancelUpdateException();
			}
			Monitor.Exit(updateCanceledLock);
		}

		public AdArticle DownloadSingleAd()
		{
			String url = "";
			String failedWhere = "Start";
			try
			{
				MC_DownloadManager.Instance.HttpLastModifiedDate = "";
				MC_DownloadManager.Instance.HttpETag = "";
				AdArticle article = new AdArticle();

				url = "http://ads.admob.com/ad_source.php?s=YOUR_PUBLISHER_ID&rt=0&t="
					 + mcConfig.MobUA + "&i=";

				String xml = MC_DownloadManager.Instance.DownloadURL(url, null);
				int pos = 0;
				pos = xml.IndexOf("><");
				if (pos > 0)
				{
					String[] s;
					s = xml.Split(new char[]{'>', '<'});
					article.Title = DataTools.ConvertHTMLCharsToText(s[0]);
					article.Link = s[2];
					article.DownloadDate = DateTime.Now;
					return article;
				}
			}
			catch (CancelUpdateException)
			{
				throw;
			}
			catch (DownloadException)
			{
				throw;
			}
			catch (WebException Ex)
			{
				DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError, "[Fetch ads] url: " + url  + ". Unhandled System.Net.WebException\r\nStatus: " + Ex.Status.ToString(), Ex.ToString());
				throw new DownloadException(DownloadException.ExceptionType.NoConnection, url, failedWhere + "HttpWebStatus: " + Ex.Status.ToString(), Ex);
			}
			catch (Exception Ex)
			{
				DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError, "[Fetch ads] url: " + url  + ". Unhandled System.Exception", Ex.ToString());
				throw new DownloadException(DownloadException.ExceptionType.Unknown, url, failedWhere, Ex);
			}

			return null;
		}
	}
}
