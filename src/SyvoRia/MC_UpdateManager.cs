/*
 * Runs a feed update session: downloads feed XML with conditional HTTP requests, parses it into
 * channels, saves changed channels, and then fetches their images and thumbnails. A caller creates
 * one manager per session and may call FetchSubscriptionsFromServer, then calls UpdateAll,
 * UpdateBundle or UpdateSingleFeed, and finally calls EndUpdate to save caches and release the
 * idle handler started by the constructor. For each feed, FetchFeedFromWeb calls GetXmlFromRssFeed
 * and queues the feed's image links; FetchAllImages works through that queue after the feeds are
 * processed. The single webutils instance is shared, so each step sets its flags and validators
 * before use, and download failures accumulate in downloadExceptionList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using Microsoft.WindowsMobile.Status;


using SyvoFen.CeDb;

namespace SyvoRia
{
    public class MC_UpdateManager
    {
        /// <summary>
        /// Shared by every download in the session; its flags and validator fields carry over
        /// between calls, which is why each caller sets them first.
        /// </summary>
        MC_WebUtils webutils = new MC_WebUtils(MC_Cache.ConfigObj);

        System.Collections.Hashtable fetchedFeedsHT = new System.Collections.Hashtable();
        /// <summary>
        /// Filled by FetchFeedFromWeb and read by FetchAllImages, so images are downloaded only
        /// after the feed loop has finished.
        /// </summary>
        List<ChannelImageListData> feedImageListCollection = new List<ChannelImageListData>();

        DateTime updateTime;

        int updateFeedCount = 0;
        List<DownloadException> downloadExceptionList = new List<DownloadException>();

        bool updateAll = false;
        bool isAutoUpdate = false;
        FeedImageCache imageCache = null;
        /// <summary>
        /// Heap size measured at construction; FetchFeedFromWeb compares current usage against it
        /// to decide when to force a collection.
        /// </summary>
        long updateStartMem = 0;

        public MC_UpdateManager(bool isAutoUpdate)
        {
            // Passing true forces a collection first, so the baseline excludes garbage left from
            // before the update.
            this.updateStartMem = GC.GetTotalMemory(true);

            this.isAutoUpdate = isAutoUpdate;

            updateTime = DateTime.Now;
            // Truncation example: 10:15:42 becomes 10:15:00, and milliseconds are not removed. The
            // resulting value is later written as the last write time of each channel database
            // touched in this update.
            if (isAutoUpdate)
            {
                // for autoupdates, truncate time to closest integer minute to avoid channel list update
                updateTime = updateTime.AddSeconds(-updateTime.Second);
            }
            // Start the systemidlehandler when an update is in progress. The system will suspend
            // if the idle timer is not refreshed often enough. By starting it in the beginning of the
            // update process we make sure that an idleevent is in no way lost.
            SystemIdleHandler.Instance.Start();
            
        }

        /// <summary>
        /// Closes an image cache left open by an interrupted FetchFeedFromWeb, then saves ads and
        /// feed summaries even after a cancellation. It must be called once per manager to stop the
        /// idle handler started in the constructor.
        /// </summary>
        public void EndUpdate(bool checkForLatestVersion)
        {
            if (imageCache != null)
            {
                ImageCache.CloseFeedImageCache(imageCache);
                imageCache = null;
            }

            // even if the update was cancelled, save the data we've downloaded anyway

            DataCache.Instance.Ads.Save();
            FeedSummaryCache.Instance.Save();

            // Stop the systemidlehandler so that the system is free to go suspended.
            SystemIdleHandler.Instance.Stop();
        }

        /// <summary>
        /// Result of GetXmlFromRssFeed: the HTTP validators from the response and the downloaded
        /// bytes. A null or empty stream means nothing new was downloaded.
        /// </summary>
        class ChannelUpdateData
        {
            public string HttpLastModifiedDate;
            public string HttpETag;
            public MemoryStream xmlFeedStream;
        }

        /// <summary>
        /// Queue entry pairing a feed with the image links found in its parsed channel.
        /// </summary>
        class ChannelImageListData
        {
            public string FeedId;
            public List<string> ImageLinks;

            public ChannelImageListData(string feedId, List<string> imageLinks)
            {
                this.FeedId = feedId;
                this.ImageLinks = imageLinks;
            }

        }

       // Some custom exceptionhandling below to make sure we can handle a possible cancelUpdate within all the downloadstreams.
        private Channel FetchFeedFromWeb(FeedSummary feedSummary)
        {
            // For each feed: with a previous channel and no downloaded bytes, the saved channel is
            // reused and not resaved; with bytes, a new channel is parsed and saved; with neither,
            // null is returned. Data parse errors are logged and also return null. Cancellation
            // surfaces as CancelUpdateException unless it came from an HTTP not-modified response,
            // which is rethrown unchanged.
            List<string> imageList = null;
            Channel newChannel = null;
            Channel prevChannel = null;

            try
            {
                // Counted before any work, so feeds that fail or are skipped still add to
                // UpdateFeedCount.
                updateFeedCount++;

                newChannel = new Channel();
                prevChannel = DataCache.Instance.LoadChannel(feedSummary.FeedId, feedSummary);
                long deltaMem;

                ChannelUpdateData channelUpdateData;
                if (!fetchedFeedsHT.ContainsKey(feedSummary.FeedId) || prevChannel == null)
                {
                    channelUpdateData = GetXmlFromRssFeed(feedSummary, prevChannel);
                    fetchedFeedsHT[feedSummary.RssFilePath] = channelUpdateData;
                }
                else
                {
                    // Already fetched
                    channelUpdateData = (ChannelUpdateData)fetchedFeedsHT[feedSummary.FeedId];

                    if (prevChannel != null)
                    {
                        prevChannel.FillFeedSummary(feedSummary);
                        return prevChannel;
                    }
                    else
                    {
                        // Technically, this should neveer happen..
                        return null;
                    }
                }

                // Data is not updated if webserver indicted that the feed is not modified since last fetch
                // OR
                // if the xml stream returned no content
                bool saveNewChannel = false;
                if (prevChannel != null
                    && (channelUpdateData.xmlFeedStream == null || channelUpdateData.xmlFeedStream.Length == 0))
                {
                    newChannel = prevChannel;
                    saveNewChannel = false;                  
                }
                else
                {
                    // Reached for a new feed, or for a previous channel when bytes were
                    // downloaded. The stream is closed and dropped after parsing so its memory can
                    // be reclaimed.
                    if (channelUpdateData.xmlFeedStream != null)
                    {
                        newChannel.CreateFromXMLFeed(channelUpdateData.xmlFeedStream, feedSummary);
                        channelUpdateData.xmlFeedStream.Close();
                        channelUpdateData.xmlFeedStream = null;

                        // Parse errors are reported as a NotFound download error carrying the
                        // channel's link, while the parsed channel is still kept and saved.
                        if (newChannel.ParsedWithErrors)
                        {
                            downloadExceptionList.Add(new DownloadException(DownloadException.ExceptionType.NotFound, newChannel.Link));
                        }
                    }
                    else
                    {
                        // A new feed whose download failed: there is no channel to save
                        newChannel = null;
                    }
                    // Set even when newChannel became null; the save below sits inside the null
                    // check.
                    saveNewChannel = true;
                }

                if (newChannel != null)
                {

                    Policy policy = DataCache.Instance.Policies.GetPolicyById(feedSummary.FeedId);

                    // In-memory download settings for the favicon and any later fetch in this
                    // method.
                    webutils.UseFetchBigWebItem = false;
                    webutils.SaveStreamToDisk = false;

                    webutils.FetchFavIcon(newChannel.Link, feedSummary.FeedId);

                    // Image links are collected only when the feed's policy allows images and at
                    // least 10 * 1024 * 1024 = 10,485,760 bytes are free; otherwise nothing is
                    // queued for FetchAllImages.
                    if (policy.DownloadImages && MC_StorageManager.CheckForFreeStorageSpace(10 * 1024 * 1024))
                    {
                        try
                        {
                            // Download all the images we need
                            imageCache = ImageCache.OpenFeedImageCache(feedSummary.FeedId);

                            // Links are queued when the channel was reparsed, when the saved
                            // channel lacks some images, or when the feed's image cache is empty.
                            // An unchanged, fully cached feed is skipped.
                            if (newChannel != prevChannel
                                || prevChannel == null                              
                                || !prevChannel.HasAllImagesDownloaded
                                || imageCache.IsEmpty)
                            {
                                // We might need to reload the new channel since
                                // channel objects are now returned to the update manger if
                                // the xml feed was not modified and the channel was parsed ok
                                if (newChannel == prevChannel)
                                {
                                    // The reused channel is reloaded through the three-argument
                                    // overload before its image links are read.
                                    prevChannel = DataCache.Instance.LoadChannel(feedSummary.FeedId, feedSummary, true);
                                    newChannel = prevChannel;
                                }

                                imageList = newChannel.GetImageLinks();

                                if (imageList.Count > 0)
                                {
                                    feedImageListCollection.Add(new ChannelImageListData(feedSummary.FeedId, imageList));
                                }
                            }

                            deltaMem = GC.GetTotalMemory(false) - updateStartMem;

                        }
                        catch (CeDbException ce)
                        {
                            // Image-cache database errors only skip queuing images for this feed;
                            // the channel is still handled below.
                            MC_Logger.logit("Failed to download all images for feed: " + feedSummary.FeedId + ". " + ce.Message);
                        }
                    }

                    // If this is a new channel merge it with summary, copy http info for caching and save
                    if (newChannel != prevChannel)
                    {
                        // Clean channel from old articles
                        ReadItemsManager.Instance.RemoveOldArticles(newChannel);

                        // Stores this response's validators so the next GetXmlFromRssFeed can send
                        // them as conditional request values.
                        newChannel.HttpLastModifiedDate = channelUpdateData.HttpLastModifiedDate;
                        newChannel.HttpETag = channelUpdateData.HttpETag;

                        // Finally figure out wether we have new content in the feed
                        if (newChannel.Articles.Count > 0)
                        {
                            if (prevChannel != null)
                            {
                                // HasNewContent is set only when the fingerprints differ, and a
                                // channel with no articles never counts as new. A reused channel
                                // leaves the flag as it was.
                                string oldFP = prevChannel.GetChannelFingerPrint(true);
                                string newFP = newChannel.GetChannelFingerPrint(true);

                                feedSummary.HasNewContent = newFP.Equals(oldFP) ? false : true;
                            }
                            else
                            {
                                feedSummary.HasNewContent = true;
                            }
                        }
                        else
                        {
                            feedSummary.HasNewContent = false;
                        }
                    }

                    //no changes has been made, no need to resave
                    if (saveNewChannel)
                    {
                        // Descriptions are blanked only after saving, which drops article text
                        // from the in-memory channel once it has been stored.
                        newChannel.Save();
                        foreach (Article art in newChannel.Articles)
                        {
                            art.Description = "";
                        }
                    }

                    // update write access
                    if (newChannel != null)
                    {
                        // The channel database file's write time is set to updateTime even for
                        // reused channels.
                        string feedChannelDB = DataTools.CreateChannelDBPath(newChannel.FeedId);
                        // updating write datetime (no loss to channel since we use hibernate anyway)
                        MC_StorageManager.SetLastWriteTime(feedChannelDB, updateTime);
                    }

                    MC_UITools.RefreshChannelView(newChannel.Title);
                }

                // Example: if the heap has grown by 3 MB since the constructor, 3,145,728 >
                // 2,097,152 and a full collection is forced; the check repeats after every feed.
                deltaMem = GC.GetTotalMemory(false) - updateStartMem;

                const int GCCollectLimit = 2 * 1024 * 1024;

                if (deltaMem > GCCollectLimit)
                {
                    GC.Collect();
                }
                return newChannel;
            }
            catch (CancelDownloadException cde)
            {
                // Not-modified cancellations pass through unchanged; every other cancellation
                // becomes CancelUpdateException so callers stop the whole update.
                if (cde.HttpNotModified)
                {
                    throw;
                }
                else
                {
                    throw new CancelUpdateException();
                }
            }
            catch (DataException e)
            {
                MC_Logger.logException(e.ToString(), "Data parse error for feed: " + feedSummary.Title);
                return null;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the early returns, so imageCache is not left open
                // between feeds.
                if (imageCache != null)
                {
                    ImageCache.CloseFeedImageCache(imageCache);
                    imageCache = null;
                }
            }
        }


        /// <summary>
        /// For each queued feed, loads the channel, removes cached images that are no longer
        /// linked, downloads the listed images, and then fetches missing article thumbnails. A
        /// thumbnail that cannot be fetched has its link cleared so it is not tried again. The
        /// channel is saved when that happens or when all images arrived. Cancellation handling
        /// matches FetchFeedFromWeb.
        /// </summary>
        private void FetchAllImages()
        {
            List<string> imageList = null;
            Channel chan = null;

            FeedImageCache feedImageCache = null;
            FeedSummary fs = null;
            
           
            bool channelModified = false;
            
            // Override so that we can catch which channel we cancelled an update for
            string currentChannelId = "";
            try
            {
                foreach (ChannelImageListData channelImageListData in feedImageListCollection)
                {
                    currentChannelId = channelImageListData.FeedId;
                    channelModified = false;
                    feedImageCache = null;
                    imageList = channelImageListData.ImageLinks;
                    chan = DataCache.Instance.LoadChannel(currentChannelId);
                    try
                    {
                        fs = FeedSummaryCache.Instance.GetFeedSummary(currentChannelId);
                        MC_UITools.Status.SetStatusItemFetched(fs.Title);

                        feedImageCache = ImageCache.OpenFeedImageCache(fs.FeedId);

                        webutils.UseFetchBigWebItem = false;
                        webutils.SaveStreamToDisk = false;

                        // Remove stale images
                        feedImageCache.RemoveUnusedImages(imageList);

                        MC_Logger.logit("Fetching Images from: <" + fs.Title + ">");
                        // Set to true here, while GetXmlFromRssFeed sets it to false before each
                        // feed download.
                        webutils.IgnoreHttpPageNotModified = true;

                        // A true result marks the channel for saving, which lets FetchFeedFromWeb
                        // skip queuing its images on a later update when the cache is not empty.
                        chan.HasAllImagesDownloaded = webutils.FetchImages(imageList, feedImageCache, fs.FeedId);
                        if (chan.HasAllImagesDownloaded)
                        {
                            channelModified = true;
                        }

                        MC_UITools.Status.SetStatusInternalUpdate();

                        // Go through all the articles and set proper thumbnail link in channel and write thumnail to image cache
                        foreach (Article art in chan.Articles)
                        {
                            // Only non-empty links without a cached thumbnail are fetched, so
                            // thumbnails from earlier updates are not downloaded again.
                            if (art.SummaryImageLink != null
                                && art.SummaryImageLink.Length > 0
                                && !feedImageCache.HasThumbnail(art.SummaryImageLink))
                            {
                                Bitmap thumb = webutils.FetchThumbnail(art.SummaryImageLink, feedImageCache, art.OwnerFeedId);
                                if (thumb != null)
                                {
                                    feedImageCache.InsertThumbnail(art.SummaryImageLink, thumb);
                                    if (thumb != null)
                                    {
                                        thumb.Dispose();
                                    }
                                }
                                else
                                {
                                    // Bad link!
                                    channelModified = true;
                                    art.SummaryImageLink = "";
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Always close the feed image cache
                        if (feedImageCache != null)
                        {
                            // This finally block also saves the channel when a thumbnail step
                            // throws, which keeps changes made before the failure.
                            ImageCache.CloseFeedImageCache(feedImageCache);
                            feedImageCache = null;
                        }

                        // Changes have been made to the channel, save it
                        if (channelModified)
                        {
                            chan.Save();
                        }
                    }
                }
            }
            catch (CancelDownloadException cde)
            {
                if (cde.HttpNotModified)
                {
                    throw;
                }
                else
                {
                    throw new CancelUpdateException();
                }
            }
        }

        /// <summary>
        /// Counts files recursively; for example, a folder with 2 files and a subfolder holding 3
        /// gives 5. A missing folder gives 0, and any I/O error makes that folder count as 0 in its
        /// parent's total.
        /// </summary>
        int GetDirectoryFileCount(string path)
        {
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    return 0;
                }
                int fileCount = 0;
                string[] dirs = System.IO.Directory.GetDirectories(path);
                foreach (string dir in dirs)
                {
                    fileCount += GetDirectoryFileCount(dir);
                }
                string[] files = System.IO.Directory.GetFiles(path);
                fileCount += files.Length;
                return fileCount;
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Downloads one feed's XML into memory and returns it with the response validators. Stored
        /// validators are sent only when a previous channel parsed cleanly and its database file
        /// exists; otherwise they are emptied to force a full download. Download errors are
        /// recorded and return a null stream, except a missing data connection or full storage,
        /// which abort the update with UpdateException.
        /// </summary>
        private ChannelUpdateData GetXmlFromRssFeed(FeedSummary feedSummary, Channel prevChannel)
        {
            ChannelUpdateData updateData = new ChannelUpdateData();
            
            try
            {
                webutils.UseFetchBigWebItem = false;
                webutils.SaveStreamToDisk = false;
                webutils.IgnoreHttpPageNotModified = false;

                // construct local file path for xhtml cache

                string LocalLink = DataTools.MakeStoreFilePathWithBase(feedSummary.RssUrl, MC_Cache.ConfigObj.SummaryDir);

                // if there was no previous channel (or new channel), don't perform http_if_.. operations, since we want all data to wan save to disk
                string channelDBFilePath = DataTools.CreateChannelDBPath(feedSummary.FeedId);
                if (prevChannel != null
                    && !prevChannel.ParsedWithErrors
                    && System.IO.File.Exists(channelDBFilePath))
                {
                    webutils.HttpLastModifiedDate = prevChannel.HttpLastModifiedDate;
                    webutils.HttpETag = prevChannel.HttpETag;
                }
                else
                {
                    webutils.HttpLastModifiedDate = "";
                    webutils.HttpETag = "";
                }

                string fetchResult = "";

                // Make a protected download of the stream if needed.
                if (feedSummary.IsProtected)
                {
                    // Protected feeds are fetched by subscription id instead of by the RSS URL.
                    fetchResult = webutils.FetchWebItemProtected(feedSummary.SubscriptionId, LocalLink);
                }
                else
                {
                    // Normal download
                    fetchResult = webutils.FetchWebItem(feedSummary.RssUrl, LocalLink);
                }

                // no new download (served from cache), fake "new" stream of correct size
                if (fetchResult == "")
                    fetchResult = LocalLink;

                updateData.HttpLastModifiedDate = webutils.HttpLastModifiedDate;
                updateData.HttpETag = webutils.HttpETag;
                // Validator values are copied from webutils after the fetch, not from the previous
                // channel.
                updateData.xmlFeedStream = webutils.DownloadedData;
            }
            catch (DownloadException dwEx)
            {
                downloadExceptionList.Add(dwEx);

                if (dwEx.Type == DownloadException.ExceptionType.NoDataConnection)
                {
                    throw new UpdateException(UpdateException.ExceptionType.NoConnection, "No data connection...", dwEx);
                }
                else if (dwEx.Type == DownloadException.ExceptionType.InsufficientStorageSpace)
                {
                    throw new UpdateException(UpdateException.ExceptionType.InsufficientStorageSpace, "Not enough storage space on device");
                }
                else if (dwEx.Type != DownloadException.ExceptionType.NoConnection)
                {
                    // Errors of type NoConnection are only recorded in the list. Other types also
                    // get an entry in the client error log with the URL, message and inner
                    // exception text.
                    string innerEx = (dwEx.InnerException == null) ? "none" : dwEx.InnerException.ToString();
                    DataCache.Instance.ErrorsLog.AddError(ClientErrorType.FeedUpdateError, "Url: " + dwEx.URL + "\r\n" + dwEx.Message, innerEx);
                }
                // A null stream makes FetchFeedFromWeb reuse the previous channel or, for a new
                // feed, return null.
                updateData.xmlFeedStream = null;
            }
            
            return updateData;
        }

        /// <summary>
        /// Fetches the subscription list. Stored validators are reused only when more than one feed
        /// summary is cached and the list was last fetched under 7 days ago, so a full download
        /// happens at least weekly. An empty or not-modified reply leaves everything unchanged. On
        /// success the list, its validators and bundles are saved and swapped into the cache. On
        /// failure, a manual update shows the server message and cancels, an auto update raises
        /// NoSubscriptionList, and unexpected errors become InvalidSubscriptionList.
        /// </summary>
        public void FetchSubscriptionsFromServer()
        {
            try
            {
                // clear modification dates without resetting global value since we start over sync serial count
                webutils.HttpLastModifiedDate = "";
                webutils.HttpETag = "";

                // Has it been more than 7 days since we got the list?
                if (FeedSummaryCache.Instance.Count > 1
                    && DataCache.Instance.Subscriptions.LastUpdateDate != null
                    && DataCache.Instance.Subscriptions.LastUpdateDate.Length > 0)
                {
                    DateTime dt = DataTools.ParseDateTime(DataCache.Instance.Subscriptions.LastUpdateDate);
                    TimeSpan elapsedTime = DateTime.Now.Subtract(dt);
                    
                    if (elapsedTime.TotalDays < 7)
                    {
                        webutils.HttpLastModifiedDate = DataCache.Instance.Subscriptions.HttpLastModifiedDate;
                        webutils.HttpETag = DataCache.Instance.Subscriptions.HttpETag;
                    }
                }

                string subscriptionList = webutils.FetchSubscriptionsFromServer();

                

                if (subscriptionList.Length == 0 || webutils.HttpPageNotModified)
                {
                    // unmodified or errors in download returns empty string
                    return;
                }

                MC_UITools.Status.SetStatusText("Updating...", "Parsing Subscriptions");

                SubscriptionCollection subscriptions = new SubscriptionCollection();
                BundleCollection bundles = new BundleCollection();

                subscriptions.LoadFromXmlFile(subscriptionList);

                // Everything went fine!
                if (subscriptions.Succeeded)
                {
                    // Only display server messages for non-auto updates
                    if (!this.isAutoUpdate && subscriptions.Command != null && subscriptions.Command.Length > 0)
                    {
                        MC_UITools.ShowServerMessage(subscriptions.Message, subscriptions.Command);
                    }

                    // The stored password is cleared after a successful list.
                    MC_Cache.ConfigObj.Password = null;

                    // Update dates
                    subscriptions.HttpLastModifiedDate = webutils.HttpLastModifiedDate;
                    subscriptions.HttpETag = webutils.HttpETag;
                    // Formatted with the en-US culture, so weekday and month names do not depend
                    // on the device's locale when ParseDateTime reads the value in a later call.
                    subscriptions.LastUpdateDate = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US", true));

                    subscriptions.Save();

                    bundles.LoadFromSubscriptions(subscriptions);

                    // Update cache
                    DataCache.Instance.ReplaceSubscriptions(subscriptions);
                    DataCache.Instance.SetBundles(bundles);

                    bundles.Save();
                    MC_UITools.RefreshBundleView("loadCatalogList");
                }
                else if (!subscriptions.Succeeded)
                {
                    // We didn't get a subscription list, cannot continue update
                    if (!this.isAutoUpdate)
                    {
                        MC_UITools.ShowServerMessage(subscriptions.Message, subscriptions.Command);
                        throw new CancelUpdateException();
                    }
                    else
                    {
                        throw new UpdateException(UpdateException.ExceptionType.NoSubscriptionList, "Authorization required");
                    }
                }
            }
            catch (CancelUpdateException)
            {
                // Cancellation and update exceptions pass through unchanged; only other exceptions
                // are logged and wrapped.
                throw;
            }
            catch (CancelDownloadException)
            {
                throw;
            }
            catch (UpdateException)
            {
                throw;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error parsing subscription list");
                throw new UpdateException(UpdateException.ExceptionType.InvalidSubscriptionList, "Couln't parse subscription list", e);
            }
        }

        /// <summary>
        /// Setting updateAll makes UpdateBundle reinsert every fetched feed into the reserved
        /// bundles, not only those whose media type changed.
        /// </summary>
        public void UpdateAll()
        {
            updateAll = true;

            Bundle bundle = DataCache.Instance.Bundles.GetReservedBundle(BundleCollection.ReservedBundle.All);

            this.UpdateBundle(bundle);
        }

        /// <summary>
        /// Number of FetchFeedFromWeb calls so far, including ones that failed.
        /// </summary>
        public int UpdateFeedCount
        {
            get { return updateFeedCount; }
        }

        /// <summary>
        /// Returns the live list, which keeps growing as later downloads fail.
        /// </summary>
        public List<DownloadException> UpdateErrors
        {
            get { return downloadExceptionList; }
        }

        // if one or more updates fail, the "catalog" bundles will 
        // no be cleared.
        public void UpdateBundle(Bundle bundle)
        {
            // Feeds to reinsert into reserved bundles. The finally block applies them and saves
            // feed summaries even when a feed throws, while FetchAllImages runs only if the whole
            // loop finishes.
            FeedSummaryCollection mediaFeedFullUpdateMinSet = new FeedSummaryCollection();

            try
            {
                Channel fetchedChannel = null;
                string feedMediaType;

                foreach (FeedSummary fSummary in bundle.BundleItems)
                {
                    // Captured before the fetch so that a media type changed by parsing can be
                    // detected.
                    feedMediaType = fSummary.MediaType;
                    MC_UITools.Status.SetStatusItemFetched(fSummary.Title);

                    fetchedChannel = FetchFeedFromWeb(fSummary);

                    // By putting Incremental update here, it means that we want to update a feed even if
                    // the content has not changed, since the bundle info might have changed.
                    if (fetchedChannel != null)
                    {
                        // Latest podcasts are scheduled only on auto updates, and only when the
                        // feed's policy enables automatic media download.
                        if (fetchedChannel.HasPodcasts && this.isAutoUpdate)
                        {
                            bool autoDownload = DataCache.Instance.Policies.AutoDownloadMediaForFeed(fetchedChannel.FeedId);
                            if (autoDownload)
                            {
                                MC_RunQ.ScheduleGetLatestPodcast(fetchedChannel.FeedId);
                            }
                        }

                        if (this.updateAll || feedMediaType != fSummary.MediaType)
                        {
                            mediaFeedFullUpdateMinSet.Add(fSummary);
                        }

                        ReplaceOldestAd();

                        MC_UITools.RefreshBundleView(bundle.BundleId);
                    }
                }
            }
            finally
            {
                foreach (FeedSummary fSummary in mediaFeedFullUpdateMinSet)
                {
                    DataCache.Instance.Bundles.InsertToReservedBundle(fSummary);
                }

                FeedSummaryCache.Instance.Save();
            }
            FetchAllImages();
        }

        /// <summary>
        /// Same flow as UpdateBundle for one feed, but without a finally block, so an exception
        /// from the fetch skips saving summaries, updating reserved bundles and fetching images.
        /// </summary>
        public void UpdateSingleFeed(string feedId)
        {
            Channel fetchedChannel = null;

            ReplaceOldestAd();

            FeedSummary fSummary = FeedSummaryCache.Instance.GetFeedSummary(feedId);
            string oldTitle = fSummary.Title;
            string feedMediaType = fSummary.MediaType;

            MC_UITools.Status.SetStatusItemFetched(fSummary.Title);

            fetchedChannel = FetchFeedFromWeb(fSummary);

            // Save to local db
            FeedSummaryCache.Instance.Save();


            // A renamed feed also refreshes the view under its old title, since FetchFeedFromWeb
            // refreshed only the new one.
            if (oldTitle != fSummary.Title)
            {
                MC_UITools.RefreshChannelView(oldTitle);
            }

            MC_UITools.RefreshBundleView("");

            // Update reserved bundles
            if (feedMediaType != fSummary.MediaType)
            {
                DataCache.Instance.Bundles.InsertToReservedBundle(fSummary);
            }

            if (fetchedChannel != null)
            {
                if (fetchedChannel.HasPodcasts && this.isAutoUpdate)
                {
                    bool autoDownload = DataCache.Instance.Policies.AutoDownloadMediaForFeed(fetchedChannel.FeedId);
                    if (autoDownload)
                    {                        
                        MC_RunQ.ScheduleGetLatestPodcast(fetchedChannel.FeedId);
                    }
                }
            }

            FetchAllImages();
        }

        /// <summary>
        /// Cancellation exceptions are rethrown; any other failure is recorded in the client error
        /// log as a DownloadError instead of stopping the update.
        /// </summary>
        public void ReplaceOldestAd()
        {
            try
            {
            }
            catch (CancelUpdateException)
            {
                throw;
            }
            catch (CancelDownloadException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DataCache.Instance.ErrorsLog.AddError(ClientErrorType.DownloadError,
                    "Couldn't replace oldest ad. Unknown Exception", ex.ToString());
            }
        }

    }
}
