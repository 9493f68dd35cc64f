/*
 * Stores a feed's images and thumbnails as binary chunks in a Windows CE database volume, one
 * volume file per feed. Records are keyed by a hash of the upper-cased URL, and thumbnails use a
 * prefixed variant of that hash. An image larger than one chunk becomes a linked chain: its first
 * record sits in the main table and names the key of the next record, and the remaining records go
 * into one numbered overflow table chosen so that table stays under a record limit. Fetching
 * follows the chain and rebuilds a Bitmap from a shared stream buffer, and insertion splits a
 * stream the same way. OpenCacheDB and CloseCacheDB are reference counted, and most public calls
 * reopen the volume on demand unless an earlier open failed.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using SyvoFen.CeDb;

namespace SyvoRia
{
    public class FeedImageCache 
    {
        /// <summary>
        /// GetFirstFreeRecordSet uses an overflow table only when its record count plus the chain's
        /// remaining records stays below this value.
        /// </summary>
        private const int MAX_RECORD_COUNT              = 980;

        #region Private Code
        /// <summary>
        /// Property IDs of each record: the key hash, the chunk length in bytes, the chunk bytes,
        /// and the key of the next chunk, which is empty at the end of a chain.
        /// </summary>
        private enum DataFields : ushort
        {
            URLHash = 0,
            DataSize = 1,
            Data = 2,
            NextURLHash = 3,
        }

        /// <summary>
        /// The main table holds the first chunk of every image and thumbnail. It is opened on the
        /// key property, which every lookup seeks with MoveFirstEqual.
        /// </summary>
        CeDbTable dbMainTable = null;
        CeDbRecordSet dbMainRecords = null;
        struct CeTableInfo
        {
            public CeDbTable dbTable;
            public CeDbRecordSet dbRecords;
        };

        /// <summary>
        /// Scratch stream used by fetches to assemble chunks and by InsertThumbnail to encode PNG
        /// data. Each use first resets it with SetLength(0).
        /// </summary>
        MemoryStream streamBuffer = new MemoryStream();
        CeDbVolume dbVolume = new CeDbVolume();
        /// <summary>
        /// Overflow tables in creation order. A table's position in the list matches the numeric
        /// suffix of its name, and GetFirstFreeRecordSet relies on this when it names a new table.
        /// </summary>
        List<CeTableInfo> dbAdditionalTables = new List<CeTableInfo>();

        String feedId;
        /// <summary>
        /// Counts OpenCacheDB calls not yet matched by CloseCacheDB; the volume is unmounted when
        /// it drops to zero.
        /// </summary>
        int openRefCount = 0;
        /// <summary>
        /// Once set, ReopenDBIfClosed stops trying to open, so later calls throw
        /// InvalidOperationException. Nothing in this class clears it.
        /// </summary>
        bool hadOpenDBError = false;
        /// <summary>
        /// The length of blobBuffer, 7680 bytes, is the chunk size used to split images;
        /// recordBuffer backs the records built by GetNewDBRecord.
        /// </summary>
        byte[] blobBuffer = new byte[ 7680 ];
        byte[] recordBuffer = new byte[ 8000 ];

        /// <summary>
        /// Fetch, insert and removal lock on this, because they share the records, buffers and
        /// record-set cursors above.
        /// </summary>
        object accessMonitor = new object();
        CeDbProperty urlHashProp = new CeDbProperty(CeDbType.String,(ushort)DataFields.URLHash);
        CeDbProperty dataSizeProp = new CeDbProperty(CeDbType.UInt32,(ushort)DataFields.DataSize);
        CeDbProperty dataProp = new CeDbProperty(CeDbType.Blob, (ushort)DataFields.Data);
        CeDbProperty nextRecordIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.NextURLHash);
        #endregion

        public FeedImageCache(String feedId)
        {
            this.feedId = feedId;
        }
        #region Internal API

        /// <summary>
        /// Builds a record with all four properties, backed by the shared record and blob buffers,
        /// for reading or writing chunk data.
        /// </summary>
        private CeDbRecord GetNewDBRecord()
        {
            CeDbRecord newRecord = new CeDbRecord(recordBuffer);
            newRecord.Properties.Add(urlHashProp);
            newRecord.Properties.Add(dataSizeProp);
            newRecord.Properties.Add(dataProp);
            newRecord.Properties.Add(nextRecordIdProp);

            newRecord.Properties[dataProp.PropID].SetValue(blobBuffer);

            return newRecord;
        }

        /// <summary>
        /// Builds a record without the data property, for scans that need only the key, size and
        /// next-key fields. It uses its own property objects and does not touch the shared buffers.
        /// </summary>
        private CeDbRecord GetNewSmallDBRecord()
        {
            CeDbRecord newRecord = new CeDbRecord();

            CeDbProperty urlHashProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.URLHash);
            CeDbProperty dataSizeProp = new CeDbProperty(CeDbType.UInt32, (ushort)DataFields.DataSize);
            CeDbProperty nextRecordIdProp = new CeDbProperty(CeDbType.String, (ushort)DataFields.NextURLHash);

            newRecord.Properties.Add(urlHashProp);
            newRecord.Properties.Add(dataSizeProp);
            newRecord.Properties.Add(nextRecordIdProp);

            return newRecord;
        }

        private void StoreBufferToDB(String imageURL)
        {
        }

        /// <summary>
        /// Upper-casing before hashing makes URLs that differ only in letter case map to the same
        /// record.
        /// </summary>
        private String GetURLHash(String url)
        {
            return DataTools.GetHash(url.ToUpper());
        }

        /// <summary>
        /// The prefix gives a thumbnail a key distinct from the full image of the same URL, so both
        /// can live in the main table.
        /// </summary>
        private String GetURLThumbnailHash(String url)
        {
            return DataTools.GetHash("THUMB_" + url.ToUpper());
        }
        #endregion

        /*
         *  Remove unused images
         */
        #region Public Interface
        public void RemoveUnusedImages(List<String> keepURLs)
        {
            // Removes every main-table chain whose head key is neither an image hash nor a
            // thumbnail hash of a URL in keepURLs; any exception is logged and swallowed. The scan
            // reads dbMainRecords directly, so the cache must already be open.
            try
            {
                // Delete all directories and start over again
                String absDir = DataTools.GetFeedImagesDir(feedId);
                if (Directory.Exists(absDir))
                {
                    String[] dirs = Directory.GetDirectories(absDir);
                    foreach (String dir in dirs)
                    {
                        Directory.Delete(dir, true);
                    }
                }

                // Two tables are needed because a head key can be in either hash form.
                Hashtable keepHT = new Hashtable();
                Hashtable keepThumbHT = new Hashtable();
                foreach( String url in keepURLs ) {
                    String urlHash = GetURLHash(url);
                    String urlThumb = GetURLThumbnailHash(url);
                    keepHT[urlHash] = url;
                    keepThumbHT[urlThumb] = url;
                }
                CeDbRecord record = GetNewSmallDBRecord();

                lock (accessMonitor)
                {
                    // Copy all the url hashes to a list because DeleteCurrRecord changes the table
                    List<String> deleteList = new List<String>();
                    String urlHash;
                    if (dbMainRecords.MoveFirst())
                    {
                        do
                        {
                            dbMainRecords.Read(ref record);
                            urlHash = (String)record.Properties[urlHashProp.PropID].GetValue();
                            if (!keepHT.Contains(urlHash) && !keepThumbHT.Contains(urlHash)) {
                                deleteList.Add(urlHash);
                            }
                        }
                        while (dbMainRecords.MoveNext());
                    }

                    // Now iterate over the delete list and delete the main records first.
                    foreach (String hash in deleteList)
                    {
                        RemoveImage(hash);     // This will check for & remove any "branched" records
                    }
                    deleteList.Clear();

                    // We always delete all the thumbnails because they will automatically get
                    // downloaded the next time we re-load the feed
                    CeDbTable.DeleteTable(dbVolume.CeGuid, ("THUMB"+feedId.ToUpper()));
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Failed to remove old images");
            }
        }

        /// <summary>
        /// Deletes the chain that starts at the given key. After the head is deleted from the main
        /// table, the next key is looked up once among the overflow tables. The rest of the chain
        /// is then followed in that same table, since insertion puts all later chunks of one image
        /// in a single overflow table. The loop ends when a key is not found or a record's next key
        /// is empty.
        /// </summary>
        private void RemoveImage(String urlHash)
        {
            if (!ReopenDBIfClosed()) {
				throw new InvalidOperationException("Database is not opened");
			}
            CeDbRecordSet dbCurrRecords = null;

            dbCurrRecords = dbMainRecords;
            CeDbRecord record = GetNewSmallDBRecord();
            bool checkForLongLinks = true;
            while (dbCurrRecords != null && dbCurrRecords.MoveFirstEqual(urlHashProp.PropID, urlHash))
            {
                dbCurrRecords.Read(ref record);
                urlHash = (String)record.Properties[nextRecordIdProp.PropID].GetValue();
                dbCurrRecords.DeleteCurrRecord();
                // An empty next key marks the last chunk, so nothing else needs deleting.
                if (urlHash.Length == 0) break;
                // If it's a long image file, then the rest of the fragments (i.e. the child records) could be in 
                // another table, so find the right table before the next iteration
                if (checkForLongLinks)
                {
                    dbCurrRecords = FindRecordSet(urlHash);
                    checkForLongLinks = false;
                }
            }
        }

        /// <summary>
        /// Zeroes the size of the head record; FetchImageInternal returns null for a head with size
        /// zero.
        /// </summary>
        private void MarkAsInvalid(String urlHash)
        {
            CeDbRecordSet dbCurrRecords = null;

            dbCurrRecords = dbMainRecords;
            if (dbCurrRecords.MoveFirstEqual(urlHashProp.PropID, urlHash))
            {
                CeDbRecord record = dbCurrRecords.Read();

                record.Properties[dataSizeProp.PropID].SetValue(0);
                dbCurrRecords.Update(record);
            }
        }

        /// <summary>
        /// Rebuilds the image by walking the chain, appending each record's bytes to streamBuffer
        /// in order. For example, a 20000-byte image stored as H (7680 bytes), H_1 (7680) and H_2
        /// (4640) is read like this: H comes from the main table, FindRecordSet locates the table
        /// holding H_1, and H_1 and H_2 are then read from that table. Returns null if the head is
        /// missing or marked invalid, or if the bytes can't be decoded as a bitmap.
        /// </summary>
        private Bitmap FetchImageInternal(String imageURL, bool thumbnail)
        {
            lock (accessMonitor)
            {
                if (!ReopenDBIfClosed()) {
				    throw new InvalidOperationException("Database is not opened");
			    }
                String urlToLook = "";
                // Determine the correct record set to query
                CeDbRecordSet currRecords;
                {
                    currRecords = dbMainRecords;
                }

                // Query the table for the image
                if (thumbnail)
                {
                    urlToLook = GetURLThumbnailHash(imageURL);
                }
                else
                {
                    urlToLook = GetURLHash(imageURL);
                }

                // Query the table for the image
                CeDbRecord rec = GetNewDBRecord();
                streamBuffer.SetLength(0);

                bool firstLookAtCurrRecords = true;
                while (currRecords != null && currRecords.MoveFirstEqual(urlHashProp.PropID, urlToLook))
                {
                    currRecords.Read(ref rec);

                    // Only the head carries a meaningful invalid marker, so the size check is
                    // skipped for later chunks.
                    if (firstLookAtCurrRecords)
                    {
                        uint dataSize = (uint)rec.Properties[dataSizeProp.PropID].GetValue();
                        // Check if this record somehow got marked as invalid before
                        if (dataSize == 0)
                        {
                            return null;
                        }
                    }

                    urlToLook = (String)rec.Properties[nextRecordIdProp.PropID].GetValue();
                    byte[] data = (byte[])(rec.Properties[dataProp.PropID].GetValue());
                    // Only DataSize bytes are copied, so a final chunk shorter than the buffer
                    // adds just its own bytes.
                    streamBuffer.Write(data, 0, rec.Properties[dataProp.PropID].DataSize);
                    if (urlToLook.Length == 0)
                    {
                        break;
                    }
                    // If it's a long image file, then the rest of the fragments (i.e. the child records) could be in 
                    // another table, so find the right table before the next iteration
                    if (firstLookAtCurrRecords)
                    {
                        currRecords = FindRecordSet(urlToLook);
                        firstLookAtCurrRecords = false;
                        // With no table found, currRecords is null, the loop stops, and only the
                        // bytes collected so far go to the Bitmap constructor.
                        if (currRecords == null)
                        {
                            MC_Logger.logit("Warning: didn't find image data table for: " + imageURL);
                        }
                    }
                }

                if (streamBuffer.Length == 0)
                {
                    return null;
                }
                // Rewinds the stream so the Bitmap decoder reads from the first byte.
                streamBuffer.Seek(0, System.IO.SeekOrigin.Begin);

                try
                {
                    return new Bitmap(streamBuffer);
                }
                catch (Exception)
                {
                    // The image data could not be loaded by netCF, so treat it as missing
                    if (thumbnail)
                    {
                        urlToLook = GetURLThumbnailHash(imageURL);
                    }
                    else
                    {
                        urlToLook = GetURLHash(imageURL);
                    }
                    return null;
                }
            }   // lock
        }   // FetchImageInternal()

        /*
         * Fetch
         */
        public Bitmap FetchImage(String imageURL)
        {
            if (!ReopenDBIfClosed())
            {
                throw new InvalidOperationException("Database is not opened");
            }

            return FetchImageInternal(imageURL, false);
        }

        public Bitmap FetchThumbnail(String imageURL)
        {
            if (!ReopenDBIfClosed())
            {
                throw new InvalidOperationException("Database is not opened");
            }

            return FetchImageInternal(imageURL, true);
        }

        /// <summary>
        /// Converts the fetched image to a GDI bitmap handle and disposes the managed Bitmap. The
        /// caller owns the returned handle. When no image exists, IntPtr.Zero is returned and
        /// imageSize is left unchanged.
        /// </summary>
        public IntPtr FetchImageHandle(String imageURL, ref Size imageSize)
        {
            Bitmap image = FetchImage(imageURL);
            if (image == null)
            {
                return IntPtr.Zero;
            }
            else
            {
                IntPtr bmp = image.GetHbitmap();
                imageSize = image.Size;
                image.Dispose();

                return bmp;
            }
        }

        /// <summary>
        /// Searches the overflow tables in list order and returns the first one holding the key, or
        /// null if none does.
        /// </summary>
        private CeDbRecordSet FindRecordSet(String urlHash)
        {
            foreach (CeTableInfo info in dbAdditionalTables)
            {
                if (info.dbRecords.MoveFirstEqual(urlHashProp.PropID, urlHash))
                {
                    return info.dbRecords;
                }
            }
            return null;
        }

        public void InsertThumbnail(String imageURL, Bitmap thumbnail)
        {
            lock (accessMonitor)
            {
                streamBuffer.SetLength(0);
                // Thumbnails are stored as PNG whatever their source format, so FetchThumbnail decodes
                // PNG data.
                thumbnail.Save(streamBuffer, System.Drawing.Imaging.ImageFormat.Png);
                InsertImageInternal(imageURL, streamBuffer, true);
            }
        }

        public void InsertImage(String imageURL, MemoryStream stream)
        {
            InsertImageInternal(imageURL, stream, false);
        }

        /// <summary>
        /// Does nothing if the head key already exists, so re-inserting a URL keeps the first copy.
        /// Otherwise it splits the stream into 7680-byte chunks. For example, 20000 bytes gives 2
        /// full chunks plus 4640, so nNeededRecords is 3. H goes into the main table with next key
        /// H_1. GetFirstFreeRecordSet(2) then picks an overflow table, which receives H_1 (next key
        /// H_2) and H_2 (next key empty).
        /// </summary>
        private void InsertImageInternal(String imageURL, MemoryStream stream, bool thumbnail)
        {
            lock (accessMonitor)
            {
                if (!ReopenDBIfClosed())
                {
                    throw new InvalidOperationException("Database is not opened");
                }
                String currURL = "";
                if (thumbnail)
                {
                    if (HasThumbnail(imageURL))
                    {
                        return;
                    }
                    currURL = GetURLThumbnailHash(imageURL);
                }
                else
                {
                    if (HasImage(imageURL))
                    {
                        return;
                    }
                    currURL = GetURLHash(imageURL);
                }

                // Populate the record from the stream.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                long bytesLeft = stream.Length;
                int numReadBytes = 0;

                CeDbRecord rec = GetNewDBRecord();

                CeDbRecordSet currRecords = null;
                currRecords = dbMainRecords;
                int index = 0;
                // Ceiling division of the stream length by the chunk size.
                int nNeededRecords = (int)(bytesLeft / blobBuffer.Length);
                if (bytesLeft % blobBuffer.Length != 0)
                {
                    nNeededRecords++;
                }
                while (bytesLeft != 0)
                {
                    // Read the maximum bufferSize and insert into DB
                    numReadBytes = stream.Read(blobBuffer, 0, blobBuffer.Length);
                    bytesLeft -= numReadBytes;

                    // A zero read while bytes remain means the stream held less than its Length.
                    // The method logs this and returns, keeping any chunks already inserted.
                    if (numReadBytes == 0)
                    {
                        MC_Logger.logException("SaveMemoryBufferToStorage", "Couldn't read from stream buffer");
                        return;
                    }

                    // Populate the record
                    if (index == 0)
                    {
                        // The head keeps the bare hash so that HasImage and fetches find it in the
                        // main table; later chunks get an "_index" suffix.
                        rec.Properties[urlHashProp.PropID].SetValue(currURL);
                    }
                    else
                    {
                        rec.Properties[urlHashProp.PropID].SetValue(currURL + "_" + index.ToString());
                    }
                    rec.Properties[dataSizeProp.PropID].SetValue(numReadBytes);
                    rec.Properties[dataProp.PropID].SetValue(blobBuffer, numReadBytes );

                    index++;
                    if (bytesLeft != 0)
                    {
                        rec.Properties[nextRecordIdProp.PropID].SetValue(currURL + "_" + index.ToString());
                    }
                    else
                    {
                        rec.Properties[nextRecordIdProp.PropID].SetValue("");
                    }

                    currRecords.Insert(rec);
                    if (index == 1)
                    {
                        // After the head is written, every remaining chunk goes to one overflow
                        // table with room for nNeededRecords - 1 more records.
                        currRecords = GetFirstFreeRecordSet(nNeededRecords - 1);
                    }
                }
            }   // lock
        }   // InsertImageInternal()

        /// <summary>
        /// A call while the volume is mounted only raises the reference count. Otherwise it creates
        /// the feed's image directory if needed, mounts the volume file named after the feed, and
        /// opens the main table named by the upper-cased feed ID. It then opens overflow tables
        /// numbered from 0 until a number is missing, so the numbering must stay contiguous. On
        /// failure it marks the cache as failed, closes, deletes the volume file and rethrows.
        /// </summary>
        public void OpenCacheDB()
        {
            String fullPath = null;
            lock (accessMonitor)
            {
                try
                {
                    if (IsDBOpened)
                    {
                        openRefCount++;
                        return;
                    }

                    String directory = DataTools.GetFeedImagesDir(feedId);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    fullPath = directory + "\\" + feedId + ".cdb";
                    dbVolume.Mount(fullPath, FileFlags.OpenAlways);

                    openRefCount++;

                    dbMainTable = new CeDbTable(dbVolume, feedId.ToUpper());
                    dbMainRecords = dbMainTable.Open(CeDbOpenFlags.None, urlHashProp.PropID, 0);

                    // Now open any additional "overflow" db tables for this feed
                    for (int count = 0; CeDbTable.Exists(dbVolume.CeGuid, (feedId + "_" + count.ToString())); count++)
                    {
                        CeDbTable newTable = new CeDbTable(dbVolume, (feedId.ToUpper() + "_" + count.ToString()));
                        CeDbRecordSet newRecords = newTable.Open(CeDbOpenFlags.None, urlHashProp.PropID, 0);
                        CeTableInfo info = new CeTableInfo();
                        info.dbTable = newTable;
                        info.dbRecords = newRecords;
                        dbAdditionalTables.Add(info);
                    }
                }
                catch (Exception e)
                {
                    this.hadOpenDBError = true;     // don't try to reopen the db after this failed
                    MC_Logger.logException(e.ToString(), "Failed to open image cache DB");
                    // If the mount succeeded, the reference count is 1 here, so this close
                    // unmounts the volume before its file is deleted.
                    this.CloseCacheDB();
                    // if we weren't able to open it, then the file could be corrupted, so delete it
                    MC_StorageManager.SafeDelete(fullPath);
                    throw;
                }
            }   // lock
        }

        /// <summary>
        /// Returns the first overflow table whose record count plus nNeededRecords stays below
        /// MAX_RECORD_COUNT. For example, a table holding 975 records can't take 5 more (980 is not
        /// below 980) but can take 4. If no table qualifies, a new one is created, named with the
        /// current list count as its suffix, and appended.
        /// </summary>
        private CeDbRecordSet GetFirstFreeRecordSet(int nNeededRecords)
        {
            foreach (CeTableInfo info in dbAdditionalTables)
            {
                if (info.dbRecords.RecordCount + nNeededRecords < MAX_RECORD_COUNT)
                {
                    return info.dbRecords;
                }
            }
            /* Didn't find one, add another table */
            MC_Logger.logit("ImageCache: Constructing new dbTable");
            CeDbTable newTable = new CeDbTable(dbVolume, (feedId.ToUpper() + "_" + dbAdditionalTables.Count.ToString()));
            CeDbRecordSet newRecords = newTable.Open(CeDbOpenFlags.None, urlHashProp.PropID, 0);
            newRecords.MoveFirst();
            CeTableInfo newInfo = new CeTableInfo();
            newInfo.dbTable = newTable;
            newInfo.dbRecords = newRecords;
            dbAdditionalTables.Add(newInfo);
            return newInfo.dbRecords;
        }

        /// <summary>
        /// Flushes on every call, but closes the record sets and unmounts only when the count
        /// reaches zero. A call while not mounted does nothing, and errors are logged rather than
        /// thrown.
        /// </summary>
        public void CloseCacheDB()
        {
            lock (accessMonitor)
            {
                try
                {
                    if (IsDBOpened)
                    {
						dbVolume.Flush();
                        openRefCount--;
                        if (openRefCount == 0)
                        {
                            if (dbMainRecords != null)
                            {
                                dbMainRecords.Close();
                                dbMainRecords = null;
                            }
                            dbMainTable = null;
                            foreach (CeTableInfo info in dbAdditionalTables)
                            {
                                info.dbRecords.Close();
                            }
                            dbAdditionalTables.Clear();
                            dbVolume.Unmount();
                        }
                        // Keeps the count from going negative after unbalanced closes.
                        if (openRefCount < 0)
                        {
                            openRefCount = 0;
                        }
                    }
                }
                catch (Exception e)
                {
                    MC_Logger.logException(e.GetType().ToString(), "Failed to close image cache db");
                }
            }   // lock
        }

        /// <summary>
        /// Reflects whether the volume is mounted, not the reference count.
        /// </summary>
        public bool IsDBOpened { get { return dbVolume.IsMounted; } }
        public String FeedId {
            get { return feedId; }
        }

        // Mimix MC_Cache.Items.IsEmpty
        public bool IsEmpty
        {
            // Reports empty while closed instead of reopening the database, and counts only
            // main-table records.
            get
            {
                if (!IsDBOpened || dbMainRecords == null)
                {
                    return true;
                }
                else
                {
                    return dbMainRecords.RecordCount == 0;
                }
            }
        }

        /// <summary>
        /// Checks only for the head key in the main table, reopening the database if needed. A head
        /// marked invalid still counts as present.
        /// </summary>
        public bool HasImage(String url)
        {
            if (!ReopenDBIfClosed())
            {
                throw new InvalidOperationException("Database is not opened");
            }
            String urlHash = GetURLHash(url);

            lock (accessMonitor)
            {
                if (dbMainRecords.MoveFirstEqual(urlHashProp.PropID, urlHash))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasThumbnail(String url)
        {
            if (!ReopenDBIfClosed())
            {
                throw new InvalidOperationException("Database is not opened");
            }
            String urlHash = GetURLThumbnailHash(url);

            lock (accessMonitor)
            {
                if (dbMainRecords.MoveFirstEqual(urlHashProp.PropID, urlHash))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opening here also adds a reference, so a reopen triggered by a fetch or insert keeps the
        /// volume mounted until a matching CloseCacheDB. Exceptions from OpenCacheDB reach the
        /// caller. Returns whether the volume is mounted afterwards.
        /// </summary>
        private bool ReopenDBIfClosed()
        {
            if (!IsDBOpened && !hadOpenDBError)
            {
                // if the database doesn't exist (i.e. hasn't been created yet), create it
                OpenCacheDB();
            }
            return IsDBOpened;
        }
        #endregion
    }
}
