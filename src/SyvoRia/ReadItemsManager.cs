/*
 * Keeps per-feed read flags for articles in memory and mirrors them into an on-device CE database
 * table. Each feed gets one head record, plus numbered continuation records when its entries
 * exceed one record's buffer. ReadItemsManager is a lazily created singleton: Load reads all
 * records into a table of FeedReadStateData keyed by feed id, the Mark and Set methods change that
 * table and flag feeds dirty, and Save rewrites only dirty feeds before flushing the volume. Each
 * FeedReadStateData owns ReadItemData entries, each a 16-byte article hash plus one byte of
 * read-state bits, stored on disk as 17-byte entries. Unread counts are kept per feed and summed
 * into a total; first-time reads go to statistics, and description reads are also queued for the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections;

using SyvoFen.CeDb;

namespace SyvoRia
{
    /// <summary>
    /// All state lives in the one instance reached through Instance. Load and Save work on the
    /// database under recsetMonitor, while the query and Mark methods work only on the in-memory
    /// feed table.
    /// </summary>
    public class ReadItemsManager
    {
        #region Constants

        #region Data version

        private const string dataVersion = "1.02";

        public string DataVersion
        {
            get
            {
                return dataVersion;
            }
        }

        #endregion

        #region DataField

        /// <summary>
        /// Each value, paired with a CeDbType, forms the property id of a stored column, so
        /// renumbering these changes which stored column is read. FeedReadStateData's constructor
        /// rebuilds the same type and value pairs when reading, so both places must agree.
        /// </summary>
        enum DataFields : ushort
        {
            FeedId,
            UnreadCount,
            ReadItemsCount,
            ReadItemData,
            NextOid
        };

        #endregion

        #endregion

        #region Private Fields

        private CeDbProperty dataVersionProp = new CeDbProperty(CeDbType.String,
            (ushort)0);

        /// <summary>
        /// Feed id column. The table is opened on this property, so MoveFirstEqual can seek a head
        /// record by its feed id and continuation records by keys of the form feedId__n.
        /// </summary>
        private CeDbProperty feedIdProp = new CeDbProperty(CeDbType.String,
            (ushort)DataFields.FeedId);

        private CeDbProperty unreadCountProp = new CeDbProperty(CeDbType.UInt32,
            (ushort)DataFields.UnreadCount);

        /// <summary>
        /// Number of read entries for the whole feed. Save writes the same value on every record of
        /// the series, but only the head record's value is read back.
        /// </summary>
        private CeDbProperty itemCountProp = new CeDbProperty(CeDbType.UInt32,
            (ushort)DataFields.ReadItemsCount);

        /// <summary>
        /// Packed 17-byte entries, each 16 bytes of article hash followed by one read-state byte.
        /// </summary>
        private CeDbProperty readArticlesDataProp = new CeDbProperty(CeDbType.Blob,
            (ushort)DataFields.ReadItemData);

        /// <summary>
        /// Series number of the next continuation record, or 0 on the last record; continuation n
        /// is stored under the key feedId__n.
        /// </summary>
        private CeDbProperty nextRecordIdProp = new CeDbProperty(CeDbType.UInt32,
            (ushort)DataFields.NextOid);

        /// <summary>
        /// Staging area for one record's entries: 450 entries of 17 bytes, 7650 bytes in all, so
        /// Save splits a feed with more entries across several records.
        /// </summary>
        private byte[] readItemDataBuffer = new byte[17 * 450];

        /// <summary>
        /// Maps feed id to its FeedReadStateData. This is the working copy that the queries read
        /// and that Save writes back.
        /// </summary>
        private Hashtable feedDataHT = new Hashtable();

        /// <summary>
        /// OpenDB replaces this with a fresh volume whenever it is not mounted.
        /// </summary>
        private CeDbVolume volume = new CeDbVolume();

        /// <summary>
        /// Load and Save hold this for their whole pass, since both move the shared record set
        /// cursor and reuse the shared buffers.
        /// </summary>
        private object recsetMonitor = new object();

        // buffer backing the database record
        private byte[] dbDataBuffer = new byte[8000];

        #endregion

        #region Constructor

        /// <summary>
        /// Singleton constructor
        /// </summary>
        private ReadItemsManager() { }

        #endregion

        #region Properties

        /// <summary>
        /// Created on first access and reused afterwards; the private constructor leaves this as
        /// the only way to get an instance.
        /// </summary>
        public static ReadItemsManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ReadItemsManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns the sum last computed by UpdateTotalUnreadCount, and stays 0 until that method
        /// runs.
        /// </summary>
        public int TotalUnreadCount
        {
            get
            {
                return totalUnreadCount;
            }
        }

        /// <summary>
        /// Reflects only whether the volume is mounted, not whether the record set was opened.
        /// </summary>
        public bool IsDBOpened
        {
            get
            {
                return volume.IsMounted;
            }
        }

        #endregion

        #region Load / Save related

        /// <summary>
        /// Open read items DB database
        /// </summary>
        public void OpenDB()
        {
            // Mounts the volume at the configured path and opens the ReadItemsDB table on the
            // feed-id property, so Load and Save can seek records by key. Does nothing when the
            // volume is already mounted.
            if (IsDBOpened == false)
            {
                volume = new SyvoFen.CeDb.CeDbVolume();
                volume.Mount(MC_Cache.ConfigObj.ReadDBFilePath,
                    FileFlags.OpenAlways);

                CeDbTable table = new CeDbTable(volume, "ReadItemsDB");
                recset = table.Open(CeDbOpenFlags.AutoIncrement, feedIdProp.PropID, 0);
            }
        }

        /// <summary>
        /// Close DB
        /// </summary>
        public void CloseDB()
        {
            // Closes the record set before unmounting the volume it belongs to. recset keeps its
            // reference, and a later OpenDB opens a new one.
            if (recset != null)
            {
                recset.Close();
            }
            if ((volume != null) &&
                (volume.IsMounted))
            {
                volume.Unmount();
            }
        }

        /// <summary>
        /// Load read items data
        /// </summary>
        public void Load()
        {
            // Reads every record in sequence and builds one FeedReadStateData per head record,
            // gathering its continuation records by key. Any exception is logged, and feeds
            // already added stay in the table.
            try
            {
                lock (recsetMonitor)
                {
                    if (IsDBOpened == false)
                    {
                        OpenDB();
                    }

                    List<CeDbRecord> itemRecords = new List<CeDbRecord>();
                    // One record is reused for every Read; it is backed by the shared buffers from
                    // GetNewDBRecord.
                    CeDbRecord record = GetNewDBRecord();

                    do
                    {
                        itemRecords.Clear();

                        recset.Read(ref record);

                        string savedFeedId = (string)record.Properties[feedIdProp.PropID].GetValue();

                        // ensure we're reading a first record of series
                        int pos = savedFeedId.IndexOf("__");
                        // Continuation records have keys containing __ and are skipped here,
                        // because they are collected when their head record is read. An Id of 0
                        // means Read returned no record, which also ends the outer loop.
                        if (record.Id != 0 
                            && pos < 0)
                        {
                            itemRecords.Add(record);

                            // find the rest of the records, if any
                          uint nextOid = (uint)record.Properties[nextRecordIdProp.PropID].GetValue();
                            // Follows the chain by key. For a head record with NextOid 2 it seeks
                            // feedId__2, reads it and takes that record's NextOid, stopping when a
                            // key such as feedId__0 is not found.
                            if (nextOid > 0)
                            {
                                string multitonKey = "";
                                    do
                                    {
                                        multitonKey = savedFeedId + "__" + nextOid;

                                        if (recset.MoveFirstEqual(feedIdProp.PropID, multitonKey) == true)
                                        {
                                            CeDbRecord nextOidRecord = recset.Read();

                                            itemRecords.Add(nextOidRecord);
                                            nextOid = (uint)nextOidRecord.Properties[nextRecordIdProp.PropID].GetValue();
                                        }
                                    } while (recset.MoveFirstEqual(feedIdProp.PropID, multitonKey) == true);
                            }


                            // Throws ArgumentException on an empty list or a repeated article
                            // hash, which ends the load through the catch below.
                            FeedReadStateData data = new FeedReadStateData(itemRecords);
                            // When a feed id is seen twice, the first loaded state is kept.
                            if (!feedDataHT.Contains(savedFeedId))
                            {
                                feedDataHT.Add(data.FeedId, data);
                            }
                        }
                    } while (record.Id != 0);
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Couldn't load ReadManager data" + MC_Cache.ConfigObj.ReadDBFilePath + ">");
            }

        }

        /// <summary>
        /// Save read items data
        /// </summary>
        public void Save()
        {
            // Rewrites each dirty feed: deletes its head record and continuation chain, inserts
            // fresh records holding its entries in buffer-sized pieces, then marks the feed clean.
            // Clean feeds are not touched.
            try
            {
                lock (recsetMonitor)
                {
                    if (IsDBOpened == false)
                    {
                        OpenDB();
                    }

                    CeDbRecord record = GetNewDBRecord();

                    int itemOffset = 0;

                    // flushing volume only when we write anything new to db
                    bool triggerFlush = false;

                    foreach (FeedReadStateData feedReadData in feedDataHT.Values)
                    {
                        if (feedReadData.IsDirty)
                        {
                            triggerFlush = true;
                            // The offset counts entries already written for this feed, so it must
                            // restart at 0 for each feed.
                            itemOffset = 0;

                            // first kill reccord with given Feed Oid
                            while (recset.MoveFirstEqual(feedIdProp.PropID, feedReadData.FeedId) == true)
                            {
                                // Reads the head record to learn its NextOid, then seeks it again
                                // before deleting, so the delete applies to the head record.
                                recset.Read(ref record);
                                recset.MoveFirstEqual(feedIdProp.PropID, feedReadData.FeedId);
                                recset.DeleteCurrRecord();

                                // check if this is part of series, if yes then delete
                           uint nextOid = (uint)record.Properties[nextRecordIdProp.PropID].GetValue();

                                CeDbRecord nextRecord = null;
                                // Walks the continuation chain feedId__2, feedId__3 and so on,
                                // deleting each record after reading its NextOid; a missing link
                                // ends the walk.
                                while (nextOid != 0)
                                {
                                    string searchOid = feedReadData.FeedId + "__" + nextOid;

                                    if (recset.MoveFirstEqual(feedIdProp.PropID,
                                        searchOid) == false)
                                    {
                                        break;
                                    }
                                    nextRecord = recset.Read();
                               nextOid = (uint)nextRecord.Properties[nextRecordIdProp.PropID].GetValue();

                                    recset.MoveFirstEqual(feedIdProp.PropID, searchOid);
                                    recset.DeleteCurrRecord();
                                }
                            }

                            // i is the series number of the record being written. The head record
                            // keeps the bare feed id, and later records get feedId__i.
                            int i = 1;
                            // Runs at least once, so a feed with no entries still gets one head
                            // record with its counts and an empty blob, because
                            // StoreReadArticlesToBuffer returns 0.
                            do
                            {
                                if (i == 1)
                                {
                                    record.Properties[feedIdProp.PropID].SetValue(feedReadData.FeedId);
                                }
                                else
                                {
                                    record.Properties[feedIdProp.PropID].SetValue(feedReadData.FeedId + "__" + i);
                                }
                                // The counts are repeated on every record of the series, though
                                // Load reads them only from the head.
                                record.Properties[unreadCountProp.PropID].SetValue(feedReadData.UnreadCount);
                                record.Properties[itemCountProp.PropID].SetValue(feedReadData.ItemCount);

                                // this is ugly: but we want to store this all in buffer pre-allocation
                                int count = feedReadData.StoreReadArticlesToBuffer(
                                    readItemDataBuffer,
                                    itemOffset);

                                // Only count entries, count * 17 bytes, are stored.
                                // StoreReadArticlesToBuffer reports one fewer entry than it wrote
                                // when the buffer fills, so 1000 entries give records of 449, 449
                                // and 102, and each later call rewrites the entry that was cut
                                // off.
                                record.Properties[readArticlesDataProp.PropID].SetValue(
                                    readItemDataBuffer, count * 17);

                                itemOffset += count;

                                i++;
                                // A following record is announced only while entries remain. i has
                                // already been advanced, so in a three-record series the head
                                // points to 2, the second record to 3, and the last stores 0.
                                if (itemOffset != feedReadData.ItemCount)
                                {
                                    record.Properties[nextRecordIdProp.PropID].SetValue(i);
                                }
                                else
                                {
                                    record.Properties[nextRecordIdProp.PropID].SetValue(0);
                                }

                                recset.Insert(record);
                            } while (itemOffset != feedReadData.ItemCount);

                            // Cleared only after every record of the feed is inserted, so an
                            // exception before this point keeps the feed dirty for the next Save.
                            feedReadData.MarkAsClean();
                        }
                    }

                    if (triggerFlush)
                    {
                        volume.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Couldn't save read items collection");
            }
        }

        #endregion

        #region Unread Count Related Handling

        /// <summary>
        /// Update total unread count
        /// </summary>
        public void UpdateTotalUnreadCount()
        {
            // Sums the stored unread count of every feed in the reserved All bundle, so feeds
            // outside that bundle add nothing, and feeds with no read state count as 0.
            try
            {
                int totalUnread = 0;
                Bundle allBundle = DataCache.Instance.Bundles.GetReservedBundle(
                    BundleCollection.ReservedBundle.All);
                foreach (FeedSummary feed in allBundle.BundleItems)
                {
                    totalUnread += GetFeedUnreadCount(feed.FeedId);
                }

                totalUnreadCount = totalUnread;

                // Refreshes the home plugin after the new total is stored, so it reads the updated
                // value.
                MC_HomePlugin.SetUnreadFeedsCount();
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "UpdateUnreadArticlesCount: error calculating unread articles");
            }
        }

        /// <summary>
        /// Return true if article has been read
        /// </summary>
        /// <param name="article"></param>
        /// <returns></returns>
        public bool IsArticleReadSummary(Article article)
        {
            // Returns false when the article, its NewHash or its feed id is null, and when no read
            // state exists for that feed or hash.
            if (article == null
                || article.NewHash == null
                || article.OwnerFeedId == null)
            {
                return false;
            }

            if (feedDataHT.Contains(article.OwnerFeedId))
            {
                FeedReadStateData feedData =
                    feedDataHT[article.OwnerFeedId] as FeedReadStateData;
                ReadItemData itemData = feedData.GetReadItemData(article.NewHash);
                if (itemData != null)
                {
                    return itemData.ReadSummary;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same lookup as IsArticleReadSummary, but returns true when the article counts
        /// as read in any way.
        /// </summary>
        public bool IsArticleMarkedAsRead(Article article)
        {
            if (article == null
                || article.NewHash == null
                || article.OwnerFeedId == null)
            {
                return false;
            }

            if (feedDataHT.Contains(article.OwnerFeedId))
            {
                FeedReadStateData feedData =
                    feedDataHT[article.OwnerFeedId] as FeedReadStateData;
                ReadItemData itemData = feedData.GetReadItemData(article.NewHash);
                if (itemData != null)
                {
                    // Any of description, summary or an explicit mark counts as read. A ReadMore
                    // flag alone does not, matching the flags that lower the unread count in
                    // SetReadItemData.
                    return itemData.ReadDescription
                        || itemData.ReadSummary
                        || itemData.MarkedAsRead;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same lookup and reports only the description flag.
        /// </summary>
        public bool IsArticleReadDescription(Article article)
        {
            if (article == null
                || article.NewHash == null
                || article.OwnerFeedId == null)
            {
                return false;
            }

            if (feedDataHT.Contains(article.OwnerFeedId))
            {
                FeedReadStateData feedData =
                    feedDataHT[article.OwnerFeedId] as FeedReadStateData;
                ReadItemData itemData = feedData.GetReadItemData(article.NewHash);
                if (itemData != null)
                {
                    return itemData.ReadDescription;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same lookup and reports only the ReadMore flag, which by itself never lowers
        /// the unread count.
        /// </summary>
        public bool IsArticleReadMore(Article article)
        {
            if (article == null
                || article.NewHash == null
                || article.OwnerFeedId == null)
            {
                return false;
            }

            if (feedDataHT.Contains(article.OwnerFeedId))
            {
                FeedReadStateData feedData =
                    feedDataHT[article.OwnerFeedId] as FeedReadStateData;
                ReadItemData itemData = feedData.GetReadItemData(article.NewHash);
                if (itemData != null)
                {
                    return itemData.ReadMore;
                }
            }

            return false;
        }

        /// <summary>
        /// Get feed unread count not taking bundle in mind as this is bundle independent
        /// </summary>
        /// <param name="feedId"></param>
        /// <returns></returns>
        public int GetFeedUnreadCount(string feedId)
        {
            // Returns the stored count for a tracked feed, and 0 for an unknown feed or on any
            // error, so callers cannot tell those cases apart.
            try
            {
                if (feedDataHT.Contains(feedId))
                {
                    return (feedDataHT[feedId] as FeedReadStateData).UnreadCount;
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Couldn't get feed unread count. FeedId: " + feedId);
            }
            return 0;
        }

        /// <summary>
        /// Mark this article as read (not handle NP bundle for it as we do not show 
        /// unread count for it)
        /// </summary>
        /// <param name="article"></param>
        /// <param name="bundle"></param>
        public void MarkArticleAsRead(Article article, Bundle bundle)
        {
            // Each public wrapper sets exactly one flag: this one the explicit mark, the next
            // three summary, description and ReadMore in turn.
            MarkArticleAsRead(article, bundle, false, false, false, true);
        }
        public void MarkArticleAsReadSummary(Article article, Bundle bundle)
        {
            MarkArticleAsRead(article, bundle, true, false, false, false);
        }
        public void MarkArticleAsReadDescription(Article article, Bundle bundle)
        {
            MarkArticleAsRead(article, bundle, false, true, false, false);
        }
        public void MarkArticleAsReadMore(Article article, Bundle bundle)
        {
            MarkArticleAsRead(article, bundle, false, false, true, false);
        }
        /// <summary>
        /// Finds or creates the feed's state and sets the requested flag. Only when that flag was
        /// newly set does it report: summary and ReadMore go to statistics, and description goes to
        /// the server queue and statistics. Repeated calls for the same article and flag report
        /// nothing.
        /// </summary>
        private void MarkArticleAsRead(Article article, Bundle bundle, bool readSummary,
            bool readDescription, bool readMore, bool markedAsRead)
        {
            try
            {
                // Rejects an article whose NewHash is missing or empty, or whose feed id is empty;
                // it logs the title and stores nothing.
                if (article.NewHash == null
                    || article.NewHash.Length == 0
                    || article.OwnerFeedId.Length == 0)
                {
                    MC_Logger.logit("Invalid article hash. Article title: "
                        + article.Title);
                    return;
                }

                FeedReadStateData feedReadData = null;
                string bundleName = "";
                string bundleId = "";
                // Without a bundle, the name and id stay empty and are passed that way to
                // statistics and the server queue.
                if (bundle != null)
                {
                    bundleName = bundle.Title;
                    bundleId = bundle.BundleId;
                }

                // do not track this
                if (String.Compare(bundleName,
                    BundleCollection.GetReservedBundleName(
                    BundleCollection.ReservedBundle.NowPlaying)) == 0)
                {
                    // Reads within the reserved NowPlaying bundle, matched by title, leave no read
                    // state and produce no reports.
                    return;
                }

                // record doesn't exist
                if (feedDataHT.Contains(article.OwnerFeedId) == false)
                {
                    // A new feed state starts dirty with an unread count of 0, so the next Save
                    // stores it.
                    feedReadData = new FeedReadStateData(article.OwnerFeedId);
                    feedDataHT[article.OwnerFeedId] = feedReadData;
                }
                else
                {
                    feedReadData = feedDataHT[article.OwnerFeedId] as FeedReadStateData;
                }

                // res is true only when the requested flag was not set before, so each kind of
                // read is reported once per article.
                bool res = feedReadData.SetReadItemData(article.NewHash, readSummary,
                    readDescription, readMore, markedAsRead);

                // only case where we track was explicitly reading
                if (res == true)
                {
                    if (readSummary)
                    {
                        // Statistics and the server queue receive article.Hash, while the read
                        // state is keyed by NewHash.
                        Statistics.Instance.ActivityReadArticleSummary(bundleId,
                            article.OwnerFeedId, article.Hash);
                    }
                }

                // Submit read item only when "Read" was clicked
                if (res == true)
                {
                    if (readDescription)
                    {
                        MC_ServerActionQueue.Instance.AddReadArticle(bundleName,
                            bundleId, article.OwnerFeedId, article.Hash);

                        // log to GA
                        Statistics.Instance.ActivityReadArticleDescription(bundleId,
                            article.OwnerFeedId, article.Hash);
                    }
                }


                if (res == true)
                {
                    if (readMore)
                    {
                        //log to GA
                        Statistics.Instance.ActivityReadArticleMore(bundleId,
                            article.OwnerFeedId, article.Hash);
                    }
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Couldn't mark article as read: " + article.Title);
            }
        }

        /// <summary>
        /// Increase total unread count
        /// </summary>
        /// <param name="increaseValue"></param>
        private void IncreaseTotalUnreadCount(int increaseValue)
        {
            if (increaseValue != 0)
            {
                // Applies the delta to the static counter on FeedReadStateData, the same counter
                // SetReadItemData lowers by one per newly read article, then refreshes the home
                // plugin. A zero delta does neither.
                FeedReadStateData.TotalUnreadCount += increaseValue;
                MC_HomePlugin.SetUnreadFeedsCount();
            }
        }

        /// <summary>
        /// Set unread count for feed (called when marking all articles as read, or when 
        /// updating feed)
        /// </summary>
        /// <param name="feedId"></param>
        /// <param name="unreadCount"></param>
        public void SetFeedUnreadCount(string feedId, int unreadCount)
        {
            // For an untracked feed, the whole count is added to the total. For a known feed only
            // the difference is added; for example, going from 5 to 2 passes -3. A known feed
            // becomes dirty only when its count actually changes.
            try
            {
                if (feedDataHT.Contains(feedId) == false)
                {
                    FeedReadStateData feedData = new FeedReadStateData(feedId);
                    feedData.UnreadCount = unreadCount;
                    feedDataHT.Add(feedId, feedData);

                    IncreaseTotalUnreadCount(unreadCount);
                }
                else
                {
                    FeedReadStateData feedData = feedDataHT[feedId] as FeedReadStateData;

                    int change = unreadCount - feedData.UnreadCount;
                    if (change != 0)
                    {
                        IncreaseTotalUnreadCount(change);
                    }

                    feedData.UnreadCount = unreadCount;
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Coudln't set unread count. FeedId: " + feedId);
            }
        }

        #endregion

        /// <summary>
        /// Keeps only the read entries of articles still present in the new channel and drops the
        /// rest, so stored state tracks the feed's current articles. A null channel or an untracked
        /// feed is left alone.
        /// </summary>
        public void RemoveOldArticles(Channel newChannel)
        {
            if (newChannel == null)
            {
                return;
            }

            try
            {
                if (feedDataHT.ContainsKey(newChannel.FeedId)==true)
                {
                    FeedReadStateData feedData =
                        feedDataHT[newChannel.FeedId] as FeedReadStateData;

                    // copy all read item data we need to keep
                    Hashtable newReadItemsHT = new Hashtable();
                    // Articles without read state are skipped, and when two articles resolve to
                    // the same entry, one copy is kept.
                    foreach (Article article in newChannel.Articles)
                    {
                        ReadItemData itemData = feedData.GetReadItemData(
                            article.NewHash);

                        if (itemData != null
                            && newReadItemsHT.ContainsKey(itemData.ItemHash)==false)
                        {
                            newReadItemsHT.Add(itemData.ItemHash, itemData);
                        }
                    }

                    // overwrite everything
                    feedData.ReplaceReadItems(newReadItemsHT);
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(),
                    "Failed to remove old read articles data");
            }
        }
        #region private methods

        #region CeDB

        /// <summary>
        /// Return new database record initialized with 
        /// multiple dynamic length property buffers
        /// </summary>
        /// <returns></returns>
        private CeDbRecord GetNewDBRecord()
        {
            // Each call builds a record over the same dbDataBuffer and points its blob at the same
            // readItemDataBuffer, so records from different calls share storage. The property
            // order matches the DataFields columns that Load, Save and FeedReadStateData use.
            CeDbRecord record =
                new CeDbRecord(dbDataBuffer);
            record.Properties.Add(feedIdProp);
            record.Properties.Add(unreadCountProp);
            record.Properties.Add(itemCountProp);
            record.Properties.Add(readArticlesDataProp);
            record.Properties.Add(nextRecordIdProp);

            record.Properties[readArticlesDataProp.PropID].SetValue(readItemDataBuffer);

            return record;
        }

        #endregion

        #endregion

        #region Feed read state representation

        /// <summary>
        /// Holds one feed's unread count and its read entries keyed by hash string. isDirty marks
        /// state that differs from the stored records, and Save clears it after rewriting them.
        /// </summary>
        private class FeedReadStateData
        {
            /// <summary>
            /// Shared by all feeds: each newly read article lowers it by one, and
            /// IncreaseTotalUnreadCount adds deltas to it.
            /// </summary>
            static int totalUnreadCount = 0;

            string feedId = "";
            int unreadCount = 0;

            // used when kill record in db
            string nextRecordOid = "";

            Hashtable readArticlesHT = new Hashtable();
            private bool isDirty = false;

            #region Constructors

            /// <summary>
            /// Used for feeds not yet stored; it starts dirty so the first Save writes it.
            /// </summary>
            public FeedReadStateData(string feedId)
            {
                this.feedId = feedId;
                this.isDirty = true;
            }

            /// <summary>
            /// Create Feed Read State object initialized from the database records;
            /// item data in the records is:
            /// 16 bytes - article hash
            /// 1 byte - read data
            /// </summary>
            /// <param name="records"></param>
            public FeedReadStateData(List<CeDbRecord> records)
            {
                // Feed id and counts come from the first record only. Entries are read 17 bytes at
                // a time across the records in order. Reading stops inside a record once fewer
                // than 17 of its DataSize bytes remain, and stops overall at the stored count; a
                // count of 1000 over blobs of 449, 449 and 102 entries reads all three. A
                // shortfall is only logged, and the entries found are kept.
                if (records == null || records.Count == 0)
                {
                    throw new ArgumentException("Invalid item format");
                }

                this.feedId = (string)records[0].Properties[
                    CeDbPropertyID.Create(CeDbType.String, (ushort)DataFields.FeedId)].GetValue();

                this.unreadCount = (int)(uint)records[0].Properties[
                    CeDbPropertyID.Create(CeDbType.UInt32, (ushort)DataFields.UnreadCount)].GetValue();

                int itemsCount = (int)(uint)records[0].Properties[
                    CeDbPropertyID.Create(CeDbType.UInt32, (ushort)DataFields.ReadItemsCount)].GetValue();

                int actualItemsCount = 0;
                // steps by 17
                const int itemLength = 17;
                if (itemsCount > 0)
                {
                    foreach (CeDbRecord record in records)
                    {
                        byte[] data = (byte[])record.Properties[CeDbPropertyID.Create(CeDbType.Blob,
            (ushort)DataFields.ReadItemData)].GetValue();
                        int dataSize = record.Properties[CeDbPropertyID.Create(CeDbType.Blob,
            (ushort)DataFields.ReadItemData)].DataSize;

                        // create a memory stream from buffer
                        MemoryStream inputBuffer = new MemoryStream(data);
                        BinaryReader rawItemHashReader = new BinaryReader(inputBuffer);

                        int eatenBytes = 0;

                        // then create data objects
                        while (rawItemHashReader.BaseStream.Position + itemLength
                            <= dataSize
                            && actualItemsCount < itemsCount)
                        {
                            ReadItemData itemData = new ReadItemData(
                                rawItemHashReader.ReadBytes(16), rawItemHashReader.ReadByte());
                            // Add throws on a repeated hash, which aborts the whole constructor.
                            readArticlesHT.Add(itemData.ItemHash, itemData);

                            eatenBytes += itemLength;
                            actualItemsCount++;
                        }

                        if (actualItemsCount == itemsCount)
                        {
                            break;
                        }
                    }
                }

                if (actualItemsCount != itemsCount)
                {
                    MC_Logger.logit("Warning: corrupted read data for feed: " + this.FeedId);
                }
            }

            #region Settors & Gettors

            #region Feed Related

            /// <summary>
            /// FeedId is key
            /// </summary>
            public string FeedId
            {
                get
                {
                    return feedId;
                }
            }

            /// <summary>
            /// Setting the same value leaves the feed clean; any change marks it dirty so Save
            /// rewrites it.
            /// </summary>
            public int UnreadCount
            {
                get
                {
                    return unreadCount;
                }
                set
                {
                    if (unreadCount != value)
                    {
                        unreadCount = value;
                        isDirty = true;
                    }
                }
            }

            #endregion

            public static int TotalUnreadCount
            {
                get
                {
                    return totalUnreadCount;
                }
                set
                {
                    totalUnreadCount = value;
                }
            }

            public string NextRecordOid
            {
                get
                {
                    return nextRecordOid;
                }
                set
                {
                    nextRecordOid = value;
                }
            }

            /// <summary>
            /// Counts every stored entry, including those whose only flag is ReadMore. This is the
            /// count Save writes and splits by.
            /// </summary>
            public int ItemCount
            {
                get
                {
                    return readArticlesHT.Count;
                }
            }

            public bool IsDirty
            {
                get
                {
                    return isDirty;
                }
            }

            #endregion

            #endregion

            #region Interface usage related

            /// <summary>
            /// Return read item data associated with this article hash; null if not found
            /// </summary>
            /// <param name="articleHash"></param>
            /// <returns></returns>
            public ReadItemData GetReadItemData(string articleHash)
            {
                // Returns null for an unknown hash. Any exception from the lookup, such as one
                // raised for a null key, also yields null.
                try
                {
                    if (readArticlesHT.Contains(articleHash))
                    {
                        return (ReadItemData)readArticlesHT[articleHash];
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }

            /// <summary>
            /// Set read item data
            /// </summary>
            /// <param name="articleHash"></param>
            /// <param name="readDescription"></param>
            public bool SetReadItemData(string articleHash, bool readSummary, 
                bool readDescription, bool readMore, bool markedAsRead)
            {
                // Creates an empty entry for a new hash, then sets each requested flag not yet
                // set. The unread counts drop by one only on the first change from unread (no
                // summary, description or mark) to any of those three; ReadMore never changes
                // them. For example, ReadMore then summary on a fresh article lowers the count
                // once, at the summary call.
                bool result = false;
                ReadItemData itemData = null;

                if (readArticlesHT.Contains(articleHash) == false)
                {
                    itemData = new ReadItemData();
                    itemData.ItemHash = articleHash;
                    readArticlesHT[articleHash] = itemData;
                }
                else
                {
                    itemData = (ReadItemData)readArticlesHT[articleHash];
                }

                if (itemData.ReadSummary == false
                    && itemData.ReadDescription == false
                    && itemData.MarkedAsRead == false)
                {
                    if (readSummary == true
                        || readDescription == true
                        || markedAsRead == true)
                    {
                        UnreadCount--;
                        TotalUnreadCount--;
                    }
                }
                if (readSummary == true
                    && itemData.ReadSummary == false)
                {
                    result = true;
                    itemData.ReadSummary = readSummary;
                }
                if (readDescription == true
                    && itemData.ReadDescription == false)
                {
                    result = true;
                    itemData.ReadDescription = readDescription;
                }
                if (readMore == true
                    && itemData.ReadMore == false)
                {
                    result = true;
                    itemData.ReadMore = readMore;
                }
                if (markedAsRead == true
                    && itemData.MarkedAsRead == false)
                {
                    result = true;
                    itemData.MarkedAsRead = markedAsRead;
                }

                // Only a newly set flag dirties the feed; a repeated call returns false and leaves
                // the feed clean.
                if (result == true)
                {
                    this.isDirty = true;
                }

                return result;
            }

            /// <summary>
            /// Store read items to preallocated buffer
            /// </summary>
            /// <param name="array">Preallocated buffer</param>
            /// <param name="itemOffset">Offset into hashtable (number of elems)</param>
            public int StoreReadArticlesToBuffer(byte[] array, int itemOffset)
            {
                // Writes entries starting at index itemOffset in table enumeration order, so calls
                // with growing offsets line up only while the table is unchanged between them. The
                // loop breaks before counting the entry just written when the next one would not
                // fit, so with the 7650-byte buffer it writes 450 entries but returns 449.
                if (itemOffset >= this.ItemCount)
                {
                    return 0;
                }

                int currentBytes = 0;
                int actualItemsDone = 0;
                Stream outputStream = new MemoryStream(array);
                BinaryWriter outputWriter = new BinaryWriter(outputStream);

                // storing 17 bytes per item
                const int itemLength = 17;

                foreach (ReadItemData itemData in readArticlesHT.Values)
                {
                    if (actualItemsDone >= itemOffset)
                    {
                        outputWriter.Write(itemData.RawItemHash);
                        outputWriter.Write(itemData.ReadState);
                        currentBytes += itemLength;

                        // Breaking here keeps the fixed-size memory stream from being written past
                        // the end of array.
                        if (currentBytes + itemLength > array.Length)
                        {
                            break;
                        }
                    }
                    actualItemsDone++;
                }

                // Closing the writer and stream leaves the written bytes in array for the caller.
                outputWriter.Close();
                outputStream.Close();

                return (actualItemsDone - itemOffset);
            }

            /// <summary>
            /// Write read items to preallocated buffer
            /// </summary>
            /// <param name="array">Preallocated buffer</param>
            /// <param name="itemOffset">Offset into hashtable (number of elems)</param>
            public int LoadReadArticlesFromBuffer(byte[] array, int itemOffset)
            {
                if (itemOffset >= this.ItemCount)
                {
                    return 0;
                }

                int currentBytes = 0;
                int actualItemsDone = 0;
                Stream outputStream = new MemoryStream(array);
                BinaryWriter outputWriter = new BinaryWriter(outputStream);

                // storing 17 bytes per item
                const int itemLength = 17;

                foreach (ReadItemData itemData in readArticlesHT.Values)
                {
                    if (actualItemsDone >= itemOffset)
                    {
                        outputWriter.Write(itemData.RawItemHash);
                        outputWriter.Write(itemData.ReadState);
                        currentBytes += itemLength;

                        if (currentBytes + itemLength > array.Length)
                        {
                            break;
                        }
                    }
                    actualItemsDone++;
                }

                outputWriter.Close();
                outputStream.Close();

                return (actualItemsDone - itemOffset);
            }

            /// <summary>
            /// Delete all existing ReadItemsData entries and copy new ones 
            /// to keep garbage from accumulating
            /// </summary>
            /// <param name="newItems"></param>
            public void ReplaceReadItems(Hashtable newItems)
            {
                // Takes the given table as is, without copying it, and marks the feed dirty so
                // Save rewrites the reduced set.
                readArticlesHT.Clear();
                readArticlesHT = newItems;

                isDirty = true;
            }

            /// <summary>
            /// Called by Save once the feed's records are rewritten.
            /// </summary>
            public void MarkAsClean()
            {
                isDirty = false;
            }

            #endregion
        }


        #endregion

        #region Read Item Data

        /// <summary>
        /// Each article when marked as ready has the data field associated with it
        /// </summary>
        private class ReadItemData
        {
            // 16-byte hash array; we don't need to store it as string
            byte[] itemHash = null;
            /// <summary>
            /// Lazily built hex form of itemHash; a zero length means it has not been built yet.
            /// </summary>
            string itemHashCache = "";

            // bit flags of the read state
            byte readState = 0;

            /// <summary>
            /// One builder is shared by all instances, and the getter holds a Monitor on
            /// itemHashBuilderLock while filling it.
            /// </summary>
            static StringBuilder itemHashBuilder = new StringBuilder(4);
            static object itemHashBuilderLock = new object();

            #region Constructor

            public ReadItemData()
            {
            }

            /// <summary>
            /// Used when loading from the database. The hash bytes are kept as given, and the hex
            /// form is built on the first use of ItemHash.
            /// </summary>
            public ReadItemData(byte[] itemHash, byte readState)
            {
                if (itemHash == null || itemHash.Length == 0)
                {
                    throw new ArgumentException("Invalid item hash format");
                }
                this.readState = readState;
                this.itemHash = itemHash;
            }

            #endregion

            /// <summary>
            /// Allocates 16 zero bytes when no hash was set, so every entry written by Save still
            /// takes 17 bytes.
            /// </summary>
            public byte[] RawItemHash
            {
                get
                {
                    if (this.itemHash == null)
                    {
                        this.itemHash = new byte[16];
                    }
                    return this.itemHash;
                }
            }

            /// <summary>
            /// Holds the bit flags: 1 summary, 2 description, 4 ReadMore, 8 explicit mark. It is
            /// stored as the 17th byte of each entry.
            /// </summary>
            public byte ReadState
            {
                get
                {
                    return readState;
                }
            }

            /// <summary>
            /// Item hash string form
            /// </summary>
            public string ItemHash
            {
                get
                {
                    // item hash is always 16 bytes long
                    if (this.itemHash == null)
                    {
                        this.itemHash = new byte[16];
                    }

                    // Builds two lowercase hex digits per byte, so 16 bytes give a 32-character
                    // string; for example, bytes 0x0a and 0xff start it with 0aff.
                    if (itemHashCache.Length == 0)
                    {
                        Monitor.Enter(itemHashBuilderLock);
                        itemHashBuilder.Remove(0, itemHashBuilder.Length);
                        for (int i = 0; i < this.itemHash.Length; ++i)
                        {
                            itemHashBuilder.Append(this.itemHash[i].ToString("x2"));
                        }

                        itemHashCache = itemHashBuilder.ToString();

                        Monitor.Exit(itemHashBuilderLock);
                    }

                    return itemHashCache;
                }
                set
                {
                    if (this.itemHash == null)
                    {
                        this.itemHash = new byte[16];
                    }

                    // The cache takes the given string unchanged, so ItemHash later returns
                    // exactly what was set.
                    itemHashCache = value;

                    // ensure valid value passed, else throw exeption (!)
                    if (value == null)
                    {
                        for (int i = 0; i < itemHash.Length; ++i)
                        {
                            itemHash[i] = 0;
                        }
                    }
                    else
                    {
                        // Parses two hex digits per byte; for example, 0aff gives bytes 0x0a and
                        // 0xff. A trailing odd digit is ignored, bytes past the string keep their
                        // earlier values, and a non-hex pair makes Byte.Parse throw
                        // FormatException.
                        for (int i = 0; i < value.Length / 2 && i < itemHash.Length; ++i)
                        {
                            itemHash[i] = Byte.Parse(
                                itemHashCache.Substring(i * 2, 2),
                                System.Globalization.NumberStyles.HexNumber);
                        }
                    }
                }
            }

            public bool ReadSummary
            {
                get
                {
                    return (readState & 1) != 0;
                }
                set
                {
                    if (value)
                    {
                        readState |= 1;
                    }
                    else
                    {
                        // Clears bit 1 and keeps the others; the later setters use 0xfd, 0xfb and
                        // 0xf7 the same way for bits 2, 4 and 8.
                        readState &= 0xfe;
                    }
                }
            }

            public bool ReadDescription
            {
                get
                {
                    return (readState & 2) != 0;
                }
                set
                {
                    if (value)
                    {
                        readState |= 2;
                    }
                    else
                    {
                        readState &= 0xfd;
                    }
                }
            }

            public bool ReadMore
            {
                get
                {
                    return (readState & 4) != 0;
                }
                set
                {
                    if (value)
                    {
                        readState |= 4;
                    }
                    else
                    {
                        readState &= 0xfb;
                    }
                }
            }

            public bool MarkedAsRead
            {
                get
                {
                    return (readState & 8) != 0;
                }
                set
                {
                    if (value)
                    {
                        readState |= 8;
                    }
                    else
                    {
                        readState &= 0xf7;
                    }
                }
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Set only by UpdateTotalUnreadCount and returned by TotalUnreadCount.
        /// </summary>
        private int totalUnreadCount;
        /// <summary>
        /// Opened by OpenDB and used by Load and Save while they hold recsetMonitor.
        /// </summary>
        private CeDbRecordSet recset;
        private static ReadItemsManager instance;

        #endregion
    }
}
