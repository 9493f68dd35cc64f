/*
 * Keeps the ordered list of bundles and stores the user-made ones in a CeDb table at
 * MC_Cache.ConfigObj.BundleDBPath. Each load path first clears the list and rebuilds four reserved
 * bundles (All, Articles, Podcasts, Now Playing) held in reservedBundleHT, then appends user
 * bundles sorted by title. Load reads the database, rebuilds from subscriptions when only those
 * exist, or installs default content when neither exists. LoadFromSubscriptions and
 * InsertToReservedBundle route each subscribed feed summary into its user bundle, into All, and
 * into either Articles or Podcasts. Save rewrites the table without the reserved bundles and
 * deletes the database file if writing fails.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using SyvoFen.CeDb;
using System.Data;

namespace SyvoRia
{
	public class BundleCollection : List<Bundle>
	{
		#region Fields
		private const string dataVersion = "1.01";
        public string DataVersion
        {
            get { return BundleCollection.dataVersion; }
        }
        
		/// <summary>
		/// All records built by GetNewDBRecord share this 8000-byte buffer.
		/// </summary>
		private byte[] recordBuffer = new byte[8000];

		/// <summary>
		/// Property ids come from DataFields, so ids 0 to 3 fix the column layout of the stored
		/// table. Changing them would stop these properties from matching records written with the
		/// old ids.
		/// </summary>
		private CeDbProperty bundleIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.BundleId);
		private CeDbProperty bundleTitleProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.BundleTitle);
		private CeDbProperty bundleOwnerIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.BundleOwnerId);        
		private CeDbProperty bundleFeedsProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.BundleFeeds);
		/// <summary>
		/// Maps ReservedBundle values to the four reserved Bundle objects. InsertReservedBundles
		/// rebuilds it, and InsertToReservedBundle, ReloadReservedBundles and GetReservedBundle
		/// read it, so those methods need it filled first.
		/// </summary>
		private Hashtable reservedBundleHT = new Hashtable();

		private enum DataFields : ushort
		{
			BundleId = 0,
			BundleTitle = 1,
			BundleOwnerId = 2,
			BundleFeeds = 3
		}

		/// <summary>
		/// Adds the four string properties in DataFields order. Load and Save rely on this when
		/// they index Properties by property id.
		/// </summary>
		private CeDbRecord GetNewDBRecord()
		{
			CeDbRecord record = new CeDbRecord(this.recordBuffer);

			record.Properties.Add(this.bundleIdProp);
			record.Properties.Add(this.bundleTitleProp);
			record.Properties.Add(this.bundleOwnerIdProp);
			record.Properties.Add(this.bundleFeedsProp);
	
			return record;
		}
		// Populates the collection with reserved bundles
		private void InsertReservedBundles()
		{
            // Each reserved bundle uses its display name as both id and title, owner "0", and a
            // summary-file path in the place where user bundles keep their feed-id string.
            reservedBundleHT[ReservedBundle.All] =
				  new Bundle(GetReservedBundleName(ReservedBundle.All), "0",
							 GetReservedBundleName(ReservedBundle.All), MC_Cache.ConfigObj.SummaryDir + "SUMMARY_all.xml");
			
            reservedBundleHT[ReservedBundle.Articles] =
				new Bundle(GetReservedBundleName(ReservedBundle.Articles), "0",
						   GetReservedBundleName(ReservedBundle.Articles), MC_Cache.ConfigObj.SummaryDir + "SUMMARY_articles.xml");

            reservedBundleHT[ReservedBundle.Podcasts] =
                new Bundle(GetReservedBundleName(ReservedBundle.Podcasts), "0",
                           GetReservedBundleName(ReservedBundle.Podcasts), MC_Cache.ConfigObj.SummaryDir + "SUMMARY_podcasts.xml");

            reservedBundleHT[ReservedBundle.NowPlaying] =
                  new Bundle(GetReservedBundleName(ReservedBundle.NowPlaying), "0",
							 GetReservedBundleName(ReservedBundle.NowPlaying), MC_Cache.ConfigObj.SummaryDir + "SUMMARY_nowplaying.xml");

			string channelTitle = GetReservedBundleName(ReservedBundle.NowPlaying);
            // The Now Playing bundle gets one synthetic summary whose title and feed id are both
            // the reserved name, with a hash taken from that name, so the caches can find the
            // channel by name.
            FeedSummary f = new FeedSummary(channelTitle, DataTools.GetHash(channelTitle), 0, 0, "mp3", "", MC_Cache.ConfigObj.SummaryDir + "SUMMARY_nowplayingChannel.xml", "", channelTitle, "", false, false);

			// Registered in FeedSummaryCache so LoadFromSubscriptions can fetch it back under the
			// reserved name.
			FeedSummaryCache.Instance.Insert(f);
            (reservedBundleHT[ReservedBundle.NowPlaying] as Bundle).BundleItems.Add(f);

			NowPlayingChannel nowChannel = new NowPlayingChannel();

			nowChannel.Articles.KeepSortedByDate = true;

			bool saveNow = false;
			// When Load fails, the identity fields are filled from the reserved name and the
			// channel is flagged so it gets written out.
			if (!nowChannel.Load(f, true))
			{
				// Channel file hasn't been created yet
				nowChannel.Title = channelTitle;
                nowChannel.FeedId = channelTitle;
				nowChannel.Link = "http://" + channelTitle;
				nowChannel.MediaType = "mp3";
				saveNow = true;
			}
			// Replace ghost articles with new Item Hash
			foreach (Article a in nowChannel.Articles)
			{
				// An article counts as a placeholder when its hash equals the empty-article hash
				// of its title. It is then rehashed with the RSS URL of the subscription whose
				// FeedId matches its OwnerFeedId. With no matching subscription, newHash stays
				// empty and the article keeps its old hash.
				string articleHash = DataTools.GetEmptyArticleHash(a.Title);
				if (articleHash.Equals(a.Hash))
				{
					string newHash = "";
					foreach (Subscription s in DataCache.Instance.Subscriptions)
					{
						if (string.Compare(s.FeedId, a.OwnerFeedId) == 0)
						{
							newHash = DataTools.GetArticleHash(s.RssUrl, a.Title);
							break;
						}
					}
					if (newHash.Length > 0)
					{
						a.Hash = newHash;
						saveNow = true;
					}
				}
			}

			// Writes only when defaults were set or a hash changed, so an unchanged channel is not
			// rewritten on every load.
			if (saveNow) nowChannel.Save();

			// Cached whether or not the channel file existed beforehand.
			DataCache.Instance.StoreChannelInCache(nowChannel);
            
			// Add bundles to this BundleCollection
			this.Add((Bundle)reservedBundleHT[ReservedBundle.All]);
			// The list was just cleared, so these four sit at indices 0 to 3, ahead of any user
			// bundles the callers append.
			this.Add((Bundle)reservedBundleHT[ReservedBundle.Articles]);
            this.Add((Bundle)reservedBundleHT[ReservedBundle.Podcasts]);
            this.Add((Bundle)reservedBundleHT[ReservedBundle.NowPlaying]);
        }
        #endregion

        #region Reserved Bundles
        public enum ReservedBundle
        {
			All = 0,
			Articles = 1,
            Podcasts = 2,
            NowPlaying = 3
        }
        /// <summary>
        /// Returns the display name that serves as both id and title, and "Not defined" for any
        /// value outside the enum.
        /// </summary>
        public static string GetReservedBundleName(BundleCollection.ReservedBundle bundle)
		{
			switch (bundle)
			{
				case BundleCollection.ReservedBundle.All:  return "All";
				case BundleCollection.ReservedBundle.Articles:  return "Articles";
				case BundleCollection.ReservedBundle.Podcasts:  return "Audio/Video Podcasts";
				case BundleCollection.ReservedBundle.NowPlaying:  return "Now Playing";
				default: return "Not defined";
			}
		}
		/// <summary>
		/// Uses a case-sensitive, culture-sensitive match against the four reserved names, so "all"
		/// is not reserved. IsVirtualBundle, by contrast, ignores case.
		/// </summary>
		public static bool IsReservedBundle(string bundleName)
		{
			if (bundleName == null)
				return false;

			if (bundleName.CompareTo(GetReservedBundleName(ReservedBundle.All)) == 0
				|| bundleName.CompareTo( GetReservedBundleName(ReservedBundle.Articles)) == 0
				|| bundleName.CompareTo( GetReservedBundleName(ReservedBundle.Podcasts)) == 0
				|| bundleName.CompareTo( GetReservedBundleName(ReservedBundle.NowPlaying)) == 0)
				return true;

			return false;
		}
		/// <summary>
		/// Only Now Playing counts as virtual, compared ignoring case. A null name returns false
		/// because string.Compare orders null before any string.
		/// </summary>
		public static bool IsVirtualBundle(string bundleName)
		{
			string np = GetReservedBundleName(ReservedBundle.NowPlaying);
			if (string.Compare(bundleName, np, true) == 0)
				return true;

			return false;
		}
		#endregion


		#region PopulateWithDefaultContent
		/// <summary>
		/// Load calls this when there is no database and no subscriptions. It copies the default
		/// content directory into the store, fills FeedSummaryCache with three preset feeds, and
		/// builds two owner-"1" bundles from them. It then saves the bundle table, loads each
		/// cached channel and saves ReadItemsManager.
		/// </summary>
		private void PopulateWithDefaultContent()
		{
			MC_StorageManager.CopyDirectory(MC_Cache.ConfigObj.DefaultContentDir, MC_Cache.ConfigObj.StoreDir, true);

			FeedSummary defRss1 = new FeedSummary("BBC News | News Front Page | World Edition",
				"9be419507e0f5c03db3be27ccbac4f8f", 30, 30, "html", "",
				MC_Cache.ConfigObj.StoreDir + "/DratarelFeeds/SUMMARY_newsrss_bbc_co_uk_rss_newsonline_world_edition_front_page_rss_xml.html",
				"http://newsrss.bbc.co.uk/rss/newsonline_world_edition/front_page/rss.xml","6","588",false,true);
            FeedSummary defRss2 = new FeedSummary("Yahoo! News: Most Recommended",
                "a8c6ff34f97bbd97dda175ff0df71b84", 18, 18, "html", "",
                MC_Cache.ConfigObj.StoreDir + "/DratarelFeeds/SUMMARY_rss_news_yahoo_com_rss_highestrated.html",
                "http://rss.news.yahoo.com/rss/highestrated", "335", "2235", false, true);
            FeedSummary defRss3 = new FeedSummary("Engadget",
                "b16125d48b4e7432c1d4b241a22970a7", 40, 40, "html", "",
                MC_Cache.ConfigObj.StoreDir + "/DratarelFeeds/SUMMARY_www_engadget_com_rss_xml.html",
				"http://www.engadget.com/rss.xml", "55", "624", false, true);
	
			// After this Clear only the three presets are added back before saving, so the Now
			// Playing summary inserted earlier by InsertReservedBundles is not in the saved cache
			// or in the LoadChannel loop below.
			FeedSummaryCache.Instance.Clear();

			FeedSummaryCache.Instance.Add(defRss1.FeedId, defRss1);
			FeedSummaryCache.Instance.Add(defRss2.FeedId, defRss2);
			FeedSummaryCache.Instance.Add(defRss3.FeedId, defRss3);
			FeedSummaryCache.Instance.Save();

            BundleCollection defaultCollection = new BundleCollection();
			
            // These bundles get fixed ids and an empty feed-id string because their items are
            // added directly below rather than through LoadBundleSummary.
            Bundle b1 = new Bundle("372", "1", "News", "");
            Bundle b2 = new Bundle("382", "1", "Technology", "");

			b1.BundleItems.Add(defRss1);
			b1.BundleItems.Add(defRss2);
			b2.BundleItems.Add(defRss3);
			
			defaultCollection.Add(b1);
			defaultCollection.Add(b2);
			// Sorted by title, so News comes before Technology, and appended after the reserved
			// bundles. Save then writes only these two.
			defaultCollection.Sort(new BundleComparer());
			// Add bundles (bundles not yet inserteds)
			this.AddRange(defaultCollection);
			// Save bundles
			Save();
          
            foreach (FeedSummary f in FeedSummaryCache.Instance.Values)
            {
                DataCache.Instance.LoadChannel(f.FeedId);
            }
            ReadItemsManager.Instance.Save();            
		}
		#endregion

        #region Load
        /// <summary>
        /// Rebuilds the whole list and wraps any failure in a DataException, while the finally
        /// block closes the record set and unmounts the volume whichever branch ran. Bundles read
        /// from the table hold only their feed-id string, and their items stay empty until
        /// LoadBundleSummary is called.
        /// </summary>
        public void Load()
		{
			CeDbVolume vol = null;
            CeDbRecordSet rs = null;
            try
            {
                //
                // Clear and insert default bundles
                //
                Clear();
                InsertReservedBundles();

                // No Bundle-DB and no feeds subscribed....
                if (!File.Exists(MC_Cache.ConfigObj.BundleDBPath) && DataCache.Instance.Subscriptions.Count == 0)
                    PopulateWithDefaultContent();
                else if (File.Exists(MC_Cache.ConfigObj.BundleDBPath))
                {
                    // Records are collected separately so they can be sorted by title before being
                    // appended after the reserved bundles.
                    BundleCollection tmpCollect = new BundleCollection();

                    // mount volume
                    vol = new CeDbVolume();
                    vol.Mount(MC_Cache.ConfigObj.BundleDBPath, FileFlags.OpenAlways);

                    // open table
                    CeDbTable bundleTable = new CeDbTable(vol, "BundlesDB");
                    rs = bundleTable.Open(CeDbOpenFlags.AutoIncrement, bundleIdProp.PropID, 0);

                    // read records sequentially
                    CeDbRecord record = GetNewDBRecord();
                    // Reads until a record comes back with Id 0, which the loop treats as the end
                    // of the table. That final read adds nothing.
                    do
                    {
                        rs.Read(ref record);

                        // Record has data
                        if (record.Id != 0)
                        {
                            // Get property values
                            string bundleId = (string)record.Properties[bundleIdProp.PropID].GetValue();
                            string title = (string)record.Properties[bundleTitleProp.PropID].GetValue();
                            string bundleOwnerId = (string)record.Properties[bundleOwnerIdProp.PropID].GetValue();

                            string bundleIds = (string)record.Properties[bundleFeedsProp.PropID].GetValue();

                            Bundle bundle = new Bundle(bundleId, bundleOwnerId, title, bundleIds);
                            tmpCollect.Add(bundle);
                        }
                    } while (record.Id != 0);
                    tmpCollect.Sort(new BundleComparer());
                    this.AddRange(tmpCollect);
                }
                else
                {
                    // Reached only when the database file is missing but subscriptions exist.
                    // LoadFromSubscriptions clears and rebuilds the reserved bundles again, and
                    // the Save that follows creates the database for the next Load.
                    LoadFromSubscriptions(DataCache.Instance.Subscriptions);
                    Save();
                }
            }
            catch (Exception e)
			{
				throw new DataException("Error loading Bundle DataBase", e);
			}
			finally
			{
				//
				// must close the record set else you'll have a memory leak
				//
				if (rs != null) rs.Close();
				if (vol != null) vol.Unmount();
			}
        }
        #endregion

        #region ReloadReservedBundles()
        /// <summary>
        /// Empties All, Podcasts and Articles, then refills them from every non-reserved bundle's
        /// items, leaving Now Playing untouched. A feed listed in several bundles still appears
        /// once per reserved bundle, because InsertToReservedBundle removes by feed id before
        /// adding.
        /// </summary>
        public void ReloadReservedBundles()
        {
            // Clear bundles
            (reservedBundleHT[ReservedBundle.All] as Bundle).BundleItems.Clear();
            (reservedBundleHT[ReservedBundle.Podcasts] as Bundle).BundleItems.Clear();
            (reservedBundleHT[ReservedBundle.Articles] as Bundle).BundleItems.Clear();

            // Insert into reserved bundles
            foreach(Bundle b in this)
            {
                if (IsReservedBundle(b.Title)) continue;
                
                foreach(FeedSummary fs in b.BundleItems)
                    InsertToReservedBundle(fs);
            }
        }
        #endregion

        #region LoadFromSubscriptions
        /// <summary>
        /// Groups subscriptions into bundles by BundleId, and the first subscription seen for an id
        /// supplies that bundle's owner and name. Unsubscribed entries still create their bundle
        /// but add no feed. Each subscribed FeedId gets one FeedSummary, shared by every bundle
        /// that lists it and seeded from the cached summary if there is one. Unused cache entries
        /// are then pruned and the cache saved.
        /// </summary>
        public void LoadFromSubscriptions(SubscriptionCollection subscriptions)
		{
			try
			{
				// Clear and insert default bundles
				this.Clear();
				InsertReservedBundles();
                // For all subscriptions create a Bundle
				BundleCollection tempCollection = new BundleCollection();
				// Collection only used for indexing purposes
				Hashtable subscriptionBundlesHT = new Hashtable();

				FeedSummary fSummary = null;

				// Get cached feedsummaries
				FeedSummary nowPlaying = FeedSummaryCache.Instance.GetFeedSummary(
					GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying));
				FeedSummaryCache.Instance.Insert(nowPlaying);

				Bundle theBundle = null;

                // Maps feed id to FeedSummary for this run. It removes duplicate summaries across
                // bundles and tells RemoveUnusedFeedSummaries which ids are still in use.
                Hashtable feeds = new Hashtable();

				FeedSummary tmpFs = null;


				foreach (Subscription s in subscriptions)
				{
					tmpFs = null;

					if (subscriptionBundlesHT.ContainsKey(s.BundleId))
					{
						theBundle = (Bundle)subscriptionBundlesHT[s.BundleId];
					}
					else
					{
						theBundle = new Bundle(s.BundleId, s.BundleOwnerId, s.BundleName, "");
						subscriptionBundlesHT.Add(s.BundleId, theBundle);
						tempCollection.Add(theBundle);
					}

					// Only store Feedsummary for Subscribedfeeds
					if (s.SubscribedTo)
					{
						string rssFilePath = DataTools.MakeStoreFilePathWithBase(s.RssUrl, MC_Cache.ConfigObj.SummaryDir);
						string channelSummaryPath = DataTools.CreateItemSummaryFilePath(s.RssUrl);

                        // Example: subscriptions (A, bundle 5), (B, bundle 5) and (A, bundle 7)
                        // give bundle 5 holding A and B, and bundle 7 holding the same A summary
                        // object.
                        if (feeds.Contains(s.FeedId))
                        {
                            tmpFs = (FeedSummary)feeds[s.FeedId];
                        }
                        else
                        {
                            // The title hash is passed empty so the constructor hashes the title.
                            // Media type starts null and is copied from the cached summary when
                            // one exists.
                            tmpFs = new FeedSummary(s.Title, "", 0, 0, null,
                                rssFilePath, channelSummaryPath, s.RssUrl,
                                s.FeedId, s.SubscriptionId, s.IsProtected, false);
                            feeds.Add(s.FeedId, tmpFs);
                            fSummary = FeedSummaryCache.Instance.GetFeedSummary(tmpFs.FeedId);
                            if (fSummary != null)
                            {
                                tmpFs.MediaType = fSummary.MediaType;
                                tmpFs.Count = fSummary.Count;
                                tmpFs.UnreadCount = fSummary.UnreadCount;
                                tmpFs.ChannelSummaryPath = fSummary.ChannelSummaryPath;
                                tmpFs.HasNewContent = fSummary.HasNewContent;
                            }
                        }
						theBundle.BundleItems.Add(tmpFs);
						FeedSummaryCache.Instance.Insert(tmpFs);
						// Runs for every subscription, even a repeated feed.
						// InsertToReservedBundle removes the feed id before re-adding it, so no
						// duplicates build up.
						this.InsertToReservedBundle(tmpFs);
					}
				}
				// Resolves to the title-comparer Sort override, giving the same order as Load.
				tempCollection.Sort();
				this.AddRange(tempCollection);
                FeedSummaryCache.Instance.RemoveUnusedFeedSummaries(feeds);
                FeedSummaryCache.Instance.Save();
			}
			catch (Exception e)
			{
				throw new DataException("Couldn't load BundleCollection from subscriptions", e);
			}
		}
		#endregion


		#region InsertToReserverBundle
		/// <summary>
		/// Puts a summary into All, and into Podcasts when DataTools.IsMediaExtension accepts its
		/// media type, otherwise into Articles. It first removes the feed id from all three, so a
		/// feed never appears twice and a changed media type moves it between Podcasts and
		/// Articles. Each list is re-sorted by title after adding. Summaries whose feed id is a
		/// reserved name, such as Now Playing, are ignored.
		/// </summary>
		public void InsertToReservedBundle(FeedSummary fs)
		{
			try
			{
				if (IsReservedBundle(fs.FeedId))
					return;
                
				(reservedBundleHT[ReservedBundle.Podcasts] as Bundle).BundleItems.RemoveByFeedId(fs.FeedId);
                (reservedBundleHT[ReservedBundle.All] as Bundle).BundleItems.RemoveByFeedId(fs.FeedId);
                (reservedBundleHT[ReservedBundle.Articles] as Bundle).BundleItems.RemoveByFeedId(fs.FeedId);
				if (DataTools.IsMediaExtension(fs.MediaType))
				{
					(reservedBundleHT[ReservedBundle.Podcasts] as Bundle).BundleItems.Add(fs);
                    (reservedBundleHT[ReservedBundle.Podcasts] as Bundle).BundleItems.Sort();
				}
				else
				{
					(reservedBundleHT[ReservedBundle.Articles] as Bundle).BundleItems.Add(fs);
                    (reservedBundleHT[ReservedBundle.Articles] as Bundle).BundleItems.Sort();
				}

                (reservedBundleHT[ReservedBundle.All] as Bundle).BundleItems.Add(fs);
                (reservedBundleHT[ReservedBundle.All] as Bundle).BundleItems.Sort();
			}
			catch (Exception e)
			{
				throw new DataException("Error inserting into reserved bundles. MediaType: " + fs.MediaType, e);
			}
		}
		#endregion

		#region Save
		/// <summary>
		/// Deletes existing records, then inserts one record per non-reserved bundle. Errors are
		/// logged rather than thrown. After the database is closed, the file is deleted if anything
		/// failed, so the next Load finds no database and rebuilds from subscriptions or defaults.
		/// </summary>
		public void Save()
		{
			CeDbVolume vol = null;
			CeDbRecordSet rs = null;
			bool hasFailed = false;

			try
			{
					vol = new CeDbVolume();
					vol.Mount(MC_Cache.ConfigObj.BundleDBPath, FileFlags.OpenAlways);
                    
					CeDbTable feedsTable = new CeDbTable(vol, "bundlesDB");
					rs = feedsTable.Open(CeDbOpenFlags.AutoIncrement, this.bundleIdProp.PropID, 0);

					CeDbRecord record = GetNewDBRecord();
					StringBuilder feedIds = new StringBuilder();

					// Remove previous records
					do
					{
						// Deletes the current record and moves back to the first, repeating until
						// MoveFirst reports false, which the loop takes to mean the table is
						// empty.
						rs.DeleteCurrRecord();
					} while (rs.MoveFirst());

						foreach (Bundle bundle in this)
						{
							if (IsReservedBundle(bundle.Title))
								continue;
							else
							{
								// Removes any record already holding this bundle id, so when two
								// bundles share an id only the later one stays stored.
								if (rs.MoveFirstEqual(this.bundleIdProp.PropID, bundle.BundleId))
									rs.DeleteCurrRecord();

								// Set values
								record.Properties[this.bundleIdProp.PropID].SetValue(bundle.BundleId);
								record.Properties[this.bundleTitleProp.PropID].SetValue(bundle.Title);
								record.Properties[this.bundleOwnerIdProp.PropID].SetValue(bundle.BundleOwnerId);
								// The builder is reused across bundles, so it is emptied first.
								// Example: items a, b, c produce "a;b;c", which LoadBundleSummary
								// splits back apart, and an empty bundle stores an empty string.
								feedIds.Remove(0, feedIds.Length);
								for (int i = 0; i < bundle.BundleItems.Count; i++)
								{
									if (i != 0)
										feedIds.Append(';');
									feedIds.Append(bundle.BundleItems[i].FeedId);
								}
								record.Properties[this.bundleFeedsProp.PropID].SetValue(feedIds.ToString());
								
								// insert record
								rs.Insert(record);
							}
						}
			}
			catch (Exception e)
			{
				hasFailed = true;
				MC_Logger.logException(e.ToString(), "Couldn't save bundle collection");
			}
			finally
			{
				if (rs != null) rs.Close();
				if (vol != null) vol.Unmount();

				if (hasFailed) MC_StorageManager.SafeDelete(MC_Cache.ConfigObj.BundleDBPath);
			}
        }
		#endregion

		#region Sort
		/// <summary>
		/// Hides List.Sort() so a parameterless call orders by title ignoring case. This applies
		/// only through a BundleCollection-typed reference; a List&lt;Bundle&gt; reference still
		/// calls the base method.
		/// </summary>
		public new void Sort()
		{
			base.Sort(new BundleComparer());
        }
		#endregion

		#region GetReservedBundle
        /// <summary>
        /// Returns null for a value not in the table, or before the reserved bundles are built.
        /// </summary>
        public Bundle GetReservedBundle(ReservedBundle reservedBundle)
		{
			return reservedBundleHT[reservedBundle] as Bundle;
		}
		#endregion

		#region BundleComparer

		private class BundleComparer : IComparer<Bundle>
		{
			#region IComparer<Bundle> Members

			public int Compare(Bundle x, Bundle y)
			{
				// Orders titles ignoring case and culture-sensitively, with null titles first.
				return string.Compare(x.Title, y.Title, true);
			}

			#endregion
		}

		#endregion
	}
}
