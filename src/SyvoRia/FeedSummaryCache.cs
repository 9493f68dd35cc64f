/*
 * Keeps feed summaries in memory as a singleton table keyed by feed id and persists them to a
 * device database. The database has a "Feeds" table of summary records and a "metaTable" that
 * holds the data format version. Load reads the version and every record; for versions 1.0 and 1.1
 * it moves the files to newly computed paths and then rewrites the database. Save replaces the
 * version record, deletes records whose feed id is no longer a key, and rewrites dirty summaries.
 * Load and Save hold recsetMonitor while they use the shared recordsets and record buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SyvoFen.CeDb;
using System.Data;

namespace SyvoRia
{
	public class FeedSummaryCache : Hashtable
	{
		/// <summary>
		/// The values become property ids, which are stored with each record and used to look
		/// properties up on load, so existing numbers must stay stable.
		/// </summary>
		enum DataFields : ushort {
			FeedId = 0,
			Title,
			ItemCount,
			UnreadCount,
			HasNewContent,
			RssPath,
			ChannelSummaryPath,
			RssUrl,
			MediaType,
			TitleHash,
			SubscriptionId,
			IsProtected
		}
		
		/// <summary>
		/// Written to the meta table by every Save; Load treats a missing version record as "1.0".
		/// </summary>
		private const string dataVersion = "1.2";
		/// <summary>
		/// Uses the same property id as feedIdProp; it is stored only in the separate meta table.
		/// </summary>
		private CeDbProperty dataVersionProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.FeedId);
		
		private CeDbProperty feedIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.FeedId);
		private CeDbProperty titleProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.Title);
		private CeDbProperty itemCountProp = new CeDbProperty(CeDbType.Int32, (ushort)DataFields.ItemCount);
		private CeDbProperty unreadCountProp = new CeDbProperty(CeDbType.Int32, (ushort)DataFields.UnreadCount);
		private CeDbProperty hasNewContentProp = new CeDbProperty(CeDbType.Int32, (ushort)DataFields.HasNewContent);
		private CeDbProperty rssPathProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.RssPath);
		private CeDbProperty channelSummaryPathProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.ChannelSummaryPath);
		private CeDbProperty rssUrlProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.RssUrl);
		private CeDbProperty mediaTypeProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.MediaType);
		private CeDbProperty titleHashProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.TitleHash);
		private CeDbProperty subscriptionIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.SubscriptionId);
		private CeDbProperty isProtectedProp = new CeDbProperty(CeDbType.Bool, (ushort)DataFields.IsProtected);

		private CeDbRecordSet recset;
		/// <summary>
		/// Shared by every record from GetNewDBRecord, so records from separate calls reuse the
		/// same bytes.
		/// </summary>
		private byte[] recordBuffer = new byte[8000];
		private CeDbVolume volume = new CeDbVolume();
		private object recsetMonitor = new object();
        /// <summary>
        /// Holds summaries removed by RemoveUnusedFeedSummaries so that GetFeedSummary can still
        /// return them. Save never writes them.
        /// </summary>
        private Hashtable unusedHT = new Hashtable();
        
        private CeDbRecordSet metaRecset;

        public string DataVersion {
        get {return dataVersion;}
        }
        
        /// <summary>
        /// Adds the same property instances on every call, so values set on one returned record
        /// show in any other record built by this method.
        /// </summary>
        private CeDbRecord GetNewDBRecord()
        {
            CeDbRecord fs = new CeDbRecord(recordBuffer);
			fs.Properties.Add(feedIdProp); 
			fs.Properties.Add(titleProp);
			fs.Properties.Add(itemCountProp);
			fs.Properties.Add(unreadCountProp);
			fs.Properties.Add(rssPathProp);
			fs.Properties.Add(channelSummaryPathProp);
			fs.Properties.Add(rssUrlProp);
			fs.Properties.Add(mediaTypeProp);
			fs.Properties.Add(titleHashProp);
			fs.Properties.Add(subscriptionIdProp);
			fs.Properties.Add(isProtectedProp);
            fs.Properties.Add(hasNewContentProp);
            return fs;
        }
        
        #region constructor and singleton access
        private FeedSummaryCache() {}
			
		static readonly FeedSummaryCache instance = new FeedSummaryCache();
		
		public static FeedSummaryCache Instance {
			get {
				return instance; 
			}
		}
		#endregion
		
		/// <summary>
		/// An empty title hash is computed from the title, and an empty summary path is built from
		/// rssUrl. Add throws on a duplicate feed id, and during Load that becomes a DataException.
		/// MarkAsClean keeps a freshly loaded entry from being rewritten by the next Save.
		/// </summary>
		private void AddFeedSummaryItem(string title, string titleHash, int count, int unreadCount, string rssFilePath, 
            string channelSummaryPath, string mediaType, string rssUrl, string subscriptionId, bool isProtected, bool hasNewContent, string feedId)
		{
			if(titleHash == null || titleHash.Length == 0)
				titleHash = DataTools.GetHash(title);
			
			if(channelSummaryPath == null || channelSummaryPath.Length == 0)
				channelSummaryPath = DataTools.CreateItemSummaryFilePath(rssUrl);
				
			FeedSummary fs = new FeedSummary(title, titleHash, count, unreadCount, 
                                    mediaType, rssFilePath, channelSummaryPath, rssUrl, feedId,subscriptionId, isProtected, hasNewContent);
                                    
			Add(feedId, fs);
			fs.MarkAsClean();
		}

		public bool IsCacheDBOpened {
			get { return volume.IsMounted; }
		}

		/// <summary>
		/// Does nothing when the volume is already mounted. OpenAlways lets Save reopen the
		/// database after it has been deleted. Each table is opened sorted on its key property.
		/// </summary>
		public void OpenCacheDB()
		{
		    if(!IsCacheDBOpened)
		    {
				volume.Mount(MC_Cache.ConfigObj.FeedSummariesDBPath, FileFlags.OpenAlways);
				CeDbTable recsetTable = new CeDbTable(volume, "Feeds");
                CeDbTable metaTable = new CeDbTable(volume, "metaTable");
				recset = recsetTable.Open(
				    CeDbOpenFlags.AutoIncrement, /*sort order*/ feedIdProp.PropID, 
				    /*Database partner id. Can be safely set to zero*/ 0);
				    
                metaRecset = metaTable.Open(
                    CeDbOpenFlags.AutoIncrement, 
                    dataVersionProp.PropID, 0);
               
            }
		}
		
		/// <summary>
		/// Closes only what was opened, so it can run before OpenCacheDB or run twice.
		/// </summary>
		public void CloseCacheDB()
		{
			if (metaRecset != null)
				metaRecset.Close();
		    if(recset != null)
				recset.Close();

			if(volume != null && volume.IsMounted)
				volume.Unmount();
		}
		
		
		public void Load()
		{
			try {
				lock(recsetMonitor)
				{
				    if(!IsCacheDBOpened)
				        OpenCacheDB();
				        
					// Discards every in-memory entry, including those added by Insert before Load.
					Clear();
					CeDbRecord fs = GetNewDBRecord();
					CeDbRecord vr = metaRecset.Read();
				    string version = "1.0";
				    // A missing meta record or id 0 leaves the version at "1.0".
				    if(vr != null && vr.Id != 0)
				    {
				        version = (string)vr.Properties[dataVersionProp.PropID].GetValue();
				    }
				    bool convertFile = false;
                    bool convertPath = false;
                    bool addHasNewContent = true;
				    // Versions 1.0 and 1.1 are treated alike: the paths move, the database is
				    // rewritten, and HasNewContent is not read, so newItems stays false for those
				    // records.
				    if(String.Compare(version, "1.0") == 0)
				    {
				        convertPath = true;
				        convertFile = true;
                        addHasNewContent = false;
				    } 
                    if(String.Compare(version, "1.1") == 0)
                    {
                        convertPath = true;
                        convertFile = true;
                        addHasNewContent = false;
                    } 
				    				        
					// fs is reused on every pass; the loop ends on the first read that yields id
					// 0.
					do {
						recset.Read( ref fs );
						if(fs.Id != 0) {
                            string fid = (string)fs.Properties[feedIdProp.PropID].GetValue();
                            string title = (string)fs.Properties[titleProp.PropID].GetValue();
                            int count = (int)fs.Properties[itemCountProp.PropID].GetValue();
			                int unreadCount = (int)fs.Properties[unreadCountProp.PropID].GetValue();
			                string rssFile = (string)fs.Properties[rssPathProp.PropID].GetValue();
                            string summaryPath = (string)fs.Properties[channelSummaryPathProp.PropID].GetValue();
                            string rssUrl = (string)fs.Properties[rssUrlProp.PropID].GetValue();
                            string mediaType = (string)fs.Properties[mediaTypeProp.PropID].GetValue();
                            string titleHash = (string)fs.Properties[titleHashProp.PropID].GetValue();
                            string subscriptionId = (string)fs.Properties[subscriptionIdProp.PropID].GetValue();
                            bool prot = (bool)fs.Properties[isProtectedProp.PropID].GetValue();
                             
                            // The new paths come from rssUrl. A file is moved only when its path
                            // changes, but the entry always takes the new paths.
                            if(convertPath)
                            {
                                string newSummPath = DataTools.CreateItemSummaryFilePath(rssUrl);
                                string newFilePath = DataTools.MakeStoreFilePathWithBase(rssUrl, MC_Cache.ConfigObj.SummaryDir);
                                if(newSummPath.CompareTo(summaryPath) != 0)
                                {
                                    MC_StorageManager.SafeMove(summaryPath, newSummPath);
                                }
                                
                                if(newFilePath.CompareTo(rssFile) != 0)
                                {
                                    MC_StorageManager.SafeMove(rssFile, newFilePath);
                                }
                                summaryPath = newSummPath;
                                rssFile = newFilePath;
                                
                            }

                            bool newItems = false;
                            if (addHasNewContent)
                            {
                                newItems = (0 != (int)fs.Properties[hasNewContentProp.PropID].GetValue());
                            }
			                AddFeedSummaryItem(title, titleHash, count, unreadCount, 
                                    rssFile, summaryPath, mediaType, rssUrl, subscriptionId, prot, newItems, fid);
						}
					} while(fs.Id != 0);
					
					// After a conversion, Save(true) rewrites every loaded entry with the current
					// version.
					if(convertFile)
                        Save(true);
					    
                }
			}
			catch(Exception ex)
			{
				throw new DataException("Couldn't load feed summary cache", ex);
			}
			
		}
		
        /// <summary>
        /// Saves feed summaries to the database
        /// </summary>
		public void Save() {
            Save(false);
        }
        
		/// <summary>
		/// With forceNewFormat, the database file is closed and deleted first, and errors from that
		/// step are swallowed. The file is then reopened empty, and every summary is written, not
		/// just dirty ones. Volume.Flush runs even when saving fails.
		/// </summary>
		private void Save(bool forceNewFormat) {
			try {
				lock(recsetMonitor) {
			            if(forceNewFormat) {
			                try {
                                CloseCacheDB();
			                    MC_StorageManager.SafeDelete(MC_Cache.ConfigObj.FeedSummariesDBPath); 
			                } catch(Exception){}
			            }
				        if(!IsCacheDBOpened)
				            OpenCacheDB();

                        CeDbRecord fs = GetNewDBRecord();
                        CeDbRecord vr = new CeDbRecord();
                        vr.Properties.Add(dataVersionProp).SetValue(DataVersion);
			            // Deletes the current meta record and repeats while MoveFirst finds
			            // another, then inserts a single version record.
			            do {
		                    metaRecset.DeleteCurrRecord();
                        } while (metaRecset.MoveFirst());
		                metaRecset.Insert(vr);
                        
					    // Walk the current records in the db.
						recset.MoveFirst();
					    System.Collections.Generic.List<int> todelete = new System.Collections.Generic.List<int>();
						int numRecords = recset.RecordCount;
						// The loop runs RecordCount + 1 times; for example, 2 records give 3
						// reads. Reads that yield id 0 are skipped by the check below.
						do {
							recset.Read(ref fs);
							// Records whose feed id is no longer a key are collected first and
							// deleted only after the walk ends.
							if(fs.Id != 0 && !Contains((string)fs.Properties[feedIdProp.PropID].GetValue())) {
							    todelete.Add(fs.Id);
						    }
						} while(--numRecords >= 0);
						
				        // Delete any outdated records
				        foreach(int rid in todelete)
				        {
				            recset.Delete(rid);
				        }
			            // On the forced path this empties whatever remains before every summary is
			            // reinserted.
			            if(forceNewFormat) {
			                do {
			                    recset.DeleteCurrRecord();
                            } while (recset.MoveFirst());
			            }

						// Now walk the feed summaries for any dirty ones
						foreach (FeedSummary feedSummary in Values) {
							if(feedSummary.IsDirty || forceNewFormat) {
							    // An existing record for the feed is deleted before the insert, so
							    // each feed keeps one record.
							    if(recset.MoveFirstEqual(feedIdProp.PropID, feedSummary.FeedId))
							    {
							        recset.DeleteCurrRecord();
							    }
							    // Fill in the fs record
					            fs.Properties[feedIdProp.PropID].SetValue(feedSummary.FeedId);
								fs.Properties[titleProp.PropID].SetValue(feedSummary.Title);
								fs.Properties[itemCountProp.PropID].SetValue(feedSummary.Count);
								fs.Properties[unreadCountProp.PropID].SetValue(feedSummary.UnreadCount);
								fs.Properties[rssPathProp.PropID].SetValue(feedSummary.RssFilePath);
								fs.Properties[channelSummaryPathProp.PropID].SetValue(feedSummary.ChannelSummaryPath);
								fs.Properties[rssUrlProp.PropID].SetValue(feedSummary.RssUrl);
								fs.Properties[mediaTypeProp.PropID].SetValue(feedSummary.MediaType);
								fs.Properties[titleHashProp.PropID].SetValue(feedSummary.TitleHash);
								fs.Properties[subscriptionIdProp.PropID].SetValue(feedSummary.SubscriptionId);
								fs.Properties[isProtectedProp.PropID].SetValue(feedSummary.IsProtected);
                                // Stored as an Int32, so true becomes 1; Load reads any nonzero
                                // value back as true.
                                fs.Properties[hasNewContentProp.PropID].SetValue(Convert.ToInt32(feedSummary.HasNewContent));

                                recset.Insert(fs);
								// Marks the summary clean only after its insert, so a failed
								// insert leaves it dirty for the next Save.
								feedSummary.MarkAsClean();
							} 
						}
				}
			}
			catch(Exception ex)	{
				throw new DataException("Couldn't save feed summary cache", ex);
			} finally {
				volume.Flush();
			}
		}
		
		/// <summary>
		/// Looks in the live table first and then in the removed summaries; returns null when
		/// neither table has the feed id.
		/// </summary>
		public FeedSummary GetFeedSummary(string feedId)
		{
		    if(this.Contains(feedId))
                return (FeedSummary)this[feedId];
			if (unusedHT.Count > 0 && unusedHT.Contains(feedId))
			{
				return (FeedSummary)unusedHT[feedId];
			}
            return null;      
		}
		
		/// <summary>
		/// A null argument is ignored; an existing entry with the same FeedId is replaced.
		/// </summary>
		public void Insert(FeedSummary fs)
		{
			if(fs == null)
				return;
				
		    if(this.Contains(fs.FeedId))
		       this[fs.FeedId] = fs;
	        else
	            this.Add(fs.FeedId, fs);
		}
		
		
		
		/// <summary>
		/// A key is dropped when it is not playing now and is absent from newFeedSummaryHT. Its
		/// summary moves to unusedHT, overwriting any earlier copy.
		/// </summary>
		public void RemoveUnusedFeedSummaries(Hashtable newFeedSummaryHT)
		{
			try
			{
				// The keys are collected before removal because changing a Hashtable while
				// enumerating its keys throws.
				List<string> removeKeys = new List<string>();
				foreach (string key in this.Keys)
				{
					if (!Channel.IsNowPlaying(key) && !newFeedSummaryHT.Contains(key))
					{
						removeKeys.Add(key);
						if(unusedHT.Contains(key))
							unusedHT[key] = this[key];
						else
							unusedHT.Add(key, this[key]);
					}
				}
				foreach(string key in removeKeys)
				{
					this.Remove(key);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged rather than rethrown, and any keys already collected may stay
				// in the table.
				MC_Logger.logException(ex.ToString(), "Failed to remove unused feed summaries");
			}
		}
	}
}
