/*
 * Gives the client an object layer over the device's native record database. CeDbVolume mounts a
 * volume file and keeps its GUID and mount state. CeDbRecordSet takes a table handle that is
 * already open, counts its records once and then moves a cursor through them to read, write or
 * delete. Two static counters, one for mounted volumes and one for open table handles, are shared
 * by all instances and are written into the mount failure log. Each class releases its native
 * resource through Dispose or, if that is never called, from its finalizer.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using SyvoRia;


namespace SyvoFen.CeDb
{
    /// <summary>
    /// Tracks a single volume: m_ceguid identifies it to the native calls and m_bMount says whether
    /// Unmount has anything to release.
    /// </summary>
    public class CeDbVolume : IDisposable
    {
        /// <summary>
        /// Process-wide count of successful mounts minus successful unmounts, shared by every
        /// instance and reported when a mount fails.
        /// </summary>
        public static int       TotalMountDBCount = 0;
        private CEGUID          m_ceguid;
        private bool            m_bMount;
        private bool            m_bDisposed;
        /// <summary>
        /// Maps a mounted volume's GUID to its file name. Mount adds an entry only if that GUID is
        /// not already present, so mounting the same GUID twice still keeps a single entry.
        /// </summary>
        private static Hashtable MountedDBVolumes = new Hashtable();



        /// <summary>
        /// Starts with the invalid GUID so that nothing is treated as mounted until Mount or
        /// UseSystem sets a real one.
        /// </summary>
        public CeDbVolume()
        {
            m_ceguid = CEGUID.InvalidGuid();
            m_bMount = false;
            m_bDisposed = false;
        }

        ~CeDbVolume()
        {
            // The finalizer passes false but still unmounts, because Dispose(bool) does not check
            // bDisposing.
            Dispose(false);	// Failed to call Unmount
        }

        /// <summary>
        /// The m_bDisposed flag makes a second Dispose, or the finalizer after an explicit Dispose,
        /// do nothing.
        /// </summary>
        protected virtual void Dispose( bool bDisposing )
        {
            // If we haven't already been disposed, then call
            // the Unmount function...
            if ( !m_bDisposed )
                Unmount();			

            // Make sure we don't get called again...
            m_bDisposed = true;
        }

        /// <summary>
        /// IsMounted - Returns true if database is mounted.
        /// </summary>
        public bool IsMounted
        {
            get { return m_bMount; }
        }


        /// <summary>
        /// UseSystem - Changes the volume to be used to the System Volume.
        /// </summary>
        public void UseSystem()
        {
            // Any volume that is already mounted is unmounted first, so its count and map entry
            // are released before the GUID is replaced; if that fails the volume is kept.
            Unmount();
            if ( m_bMount )
                throw new CeDbException("Failed to unmount CeDBVolume");
            m_ceguid = CEGUID.SystemGuid();
            m_bMount = false;
        }

        /// <summary>
        /// Mount - Mounts the volume specified by 'strFileName'.
        /// </summary>
        /// <param name="strFileName">database file to mount</param>
        /// <param name="flags">flags to use when mounting</param>
        public void Mount( string strFileName, FileFlags flags )
        {
            // m_ceguid is passed by reference, so on success it holds the new volume's identifier.
            if ( CeDbApi.CeMountDBVolEx( ref m_ceguid, strFileName, null, flags ) )
            {
                // Only the plain success path records the file name; the recreate path below
                // increments the count without adding a map entry.
                if (!MountedDBVolumes.Contains(m_ceguid))
                {
                    MountedDBVolumes.Add(m_ceguid, strFileName);                
                }
                TotalMountDBCount++;
                m_bMount = true;
            }
            //handle the DB corruption exception MobileSync database file#15576
            else if (WinApi.GetLastError() == CeDbApi.ERROR_INTERNAL_DB_CORRUPTION)
            {
                string msg = "Warning : Failed to mount dbVolume: " + strFileName + ". ERROR_INTERNAL_DB_CORRUPTION. Deleting old DB file";
                MC_Logger.logit(msg);

                //delete this file since it is corrupted
                try
                {
                    // On database corruption the file is deleted and mounted again under the same
                    // name, which gives an empty volume in place of the old one.
                    System.IO.File.Delete(strFileName);
                    if (CeDbApi.CeMountDBVolEx(ref m_ceguid, strFileName, null, flags))
                    {
                        TotalMountDBCount++;
                        m_bMount = true;
                    }
                    else
                    {
                        // This exception is raised inside the try, so the catch below wraps it a
                        // second time with the message text.
                        throw new CeDbException("Failed to recreate CeDBVolume file");
                    }
                }
                catch (Exception ex)
                {
                    throw new CeDbException("Failed to recreate CeDBVolume file: " + ex.ToString());
                }
                

            }
            else
            {
                //Handle Out of Memory here.
                long totalMem = System.GC.GetTotalMemory(false);
                // Passing true makes the runtime run a garbage collection before it returns.
                System.GC.GetTotalMemory(true);
                string dbMountList = "";
                foreach (string mountedDb in MountedDBVolumes.Values)
                {
                    dbMountList += mountedDb;
                    dbMountList += "\r\n";
                }
                string msg = "Failed to mount dbVolume: " + strFileName + ". GetLastError: " + WinApi.GetLastError();
                // The log line gives both counters so that a failed mount can be read against the
                // number of volumes and table handles still open.
                msg += "\r\nTotal Mounted DBs: " + TotalMountDBCount + "\tTotal table handles: " + CeDbRecordSet.TableHandleCount;
                MC_Logger.logit(msg);
                throw new CeDbException(msg);
            }

        }

        /// <summary>
        /// Unmount - Unmounts the current database Volume.
        /// </summary>
        public void Unmount()
        {
            // Does nothing when not mounted, so repeated calls and calls from Dispose are
            // harmless.
            if ( m_bMount )
            {
                // If the native unmount fails, the state stays mounted and the GUID is kept, so a
                // later Unmount or Dispose tries again.
                if (CeDbApi.CeUnmountDBVol(ref m_ceguid))
                {
                    MountedDBVolumes.Remove(m_ceguid);
                    TotalMountDBCount--;
                    m_bMount = false;
                    m_ceguid = CEGUID.InvalidGuid();
                }
                else
                    MC_Logger.logit("Warning: Failed to unmount CeDB: " + m_ceguid.Data1);
            }
        }

        /// <summary>
        /// Flush - Forces Flush to disk of volume.
        /// </summary>
        public void Flush()
        {
            // A flush is only requested while a volume is mounted; otherwise the call is skipped.
            if ( m_bMount )
                CeDbApi.CeFlushDBVol( ref m_ceguid );
        }


        /// <summary>
        /// CeGuid - Returns GUID for database volume handle.
        /// </summary>
        public CEGUID CeGuid
        {
            get { return m_ceguid; }
        }


        /// <summary>
        /// Dispose - Unmount and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Call custom Dispose method to clean things up...
            Dispose( true );
            // Take yourself off of the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize( this );		
        }
    }


    


    #region CeDbRecordSet
    /// <summary>
    /// Encapsulates an object oriented interface to a CeDb RecordSet.
    /// </summary>
    public class CeDbRecordSet : IDisposable 
    {   
        /// <summary>
        /// Process-wide number of table handles wrapped minus those closed successfully. It is
        /// incremented in the constructor and decremented only when CloseHandle succeeds.
        /// </summary>
        public static int TableHandleCount = 0;
        public int RecordCount
        {
            get { return m_nNumRecords; }
        }
        private IntPtr    m_hTable = System.IntPtr.Zero;
        private uint    m_dwIndex;
        private int     m_oidRec;
        private bool    m_bDisposed;
        /// <summary>
        /// A count kept locally: it is set once by the constructor's walk and then adjusted by
        /// successful inserts and deletes, not queried again.
        /// </summary>
        private int     m_nNumRecords;

        /// <summary>
        /// The record set takes ownership of hTable and closes it on Close or Dispose.
        /// </summary>
        public CeDbRecordSet( IntPtr hTable )
        {
            TableHandleCount++;
            m_hTable = hTable;
            m_bDisposed = false;

            // If there is no first record, the table is treated as empty, for example when the
            // table is missing or unreadable.
            if (!MoveFirst())
            {
                //Handle Error if someone deletes table GUID before database handle is made.
                m_nNumRecords = 0;
            }
            else
            {            
                // Counts by stepping through the records. With three records, MoveFirst succeeds
                // (1), MoveNext succeeds twice (2, 3), then fails, so the count is 3.
                do
                {
                    m_nNumRecords++;
                }
                while (MoveNext());
            }
            // Puts the cursor back on the first record, so callers start at the beginning after
            // construction.
            MoveFirst();
        }

        ~CeDbRecordSet()
        {
            Dispose( false );	
        }

        protected virtual void Dispose( bool bDisposing )
        {
            // If we haven't already been disposed, then close the 
            // active handle...

            if ( !m_bDisposed && m_hTable != System.IntPtr.Zero )
                Close();				

            // Make sure we don't get called again...
            m_bDisposed = true;
        }


        /// <summary>
        /// Closes the current handle.
        /// </summary>
        public void Close()
        {
            // The counter goes down only if the native close succeeds; a failure is logged and not
            // thrown.
            if (CeDbApi.CloseHandle(m_hTable))
            {
                TableHandleCount--;
            }
            else
            {
                MC_Logger.logit("Failed to close CeDBRecordSet");
            }
            // The handle is cleared even after a failed close, so Dispose will not try to close it
            // again.
            m_hTable = System.IntPtr.Zero;
        }


        /// <summary>
        /// Moves to the first record in the set.
        /// </summary>
        /// <returns></returns>
        public bool MoveFirst()
        {
            // Each seek stores the returned record id in m_oidRec; zero means no record was found,
            // and that is the bool result.
            m_oidRec = CeDbApi.CeSeekDatabaseEx( m_hTable, CeDbApi.CEDB_SEEK_BEGINNING, 0, 0, ref m_dwIndex );
            return ( m_oidRec != 0 );
        }

        /// <summary>
        /// Puts the cursor on the first record whose property propId equals value, using the same
        /// zero-means-not-found rule.
        /// </summary>
        public bool MoveFirstEqual(uint propId, string value)
        {
            m_oidRec = CeDbApi.DratarelDBSeekFirstEqualString(m_hTable, propId, value);
            return (m_oidRec != 0);
        }

        /// <summary>
        /// Moves to the next record in the set.
        /// </summary>
        /// <returns></returns>
        public bool MoveNext()
        {
            // Moves one record forward from the current position; a zero id at the end of the
            // table ends loops such as the constructor's count.
            m_oidRec = CeDbApi.CeSeekDatabaseEx( m_hTable, CeDbApi.CEDB_SEEK_CURRENT, 1, 0, ref m_dwIndex );
            return ( m_oidRec != 0 );
        }

        /// <summary>
        /// Moves to the previous record in the set
        /// </summary>
        /// <returns></returns>
        public bool MovePrev()
        {
            // An offset of -1 from the current position moves one record back.
            m_oidRec = CeDbApi.CeSeekDatabaseEx( m_hTable, CeDbApi.CEDB_SEEK_CURRENT, -1, 0, ref m_dwIndex );
            return ( m_oidRec != 0 );
        }

        /// <summary>
        /// Moves recordpointer to the last record in the set
        /// </summary>
        /// <returns></returns>
        public bool MoveLast()
        {
            m_oidRec = CeDbApi.CeSeekDatabaseEx( m_hTable, CeDbApi.CEDB_SEEK_END, 0, 0, ref m_dwIndex );
            return ( m_oidRec != 0 );
        }

        /// <summary>
        /// Seeks directly to the record with id oid rather than to a position.
        /// </summary>
        public bool MoveTo(int oid) 
        {
            m_oidRec = CeDbApi.CeSeekDatabase(m_hTable, CeDbApi.CEDB_SEEK_CEOID, oid, ref m_dwIndex);
            return ( m_oidRec != 0 );
        }

        /// <summary>
        /// Reads data from the current record and returns it as a new object.
        /// </summary>
        /// <returns></returns>
        public CeDbRecord Read()
        {
            // Returns a new record filled from whatever record the cursor is on now.
            CeDbRecord record = new CeDbRecord();
            record.Read( m_hTable );
            return record;
        }


        /// <summary>
        /// Reads the properties from the current record into an existing record.
        /// </summary>
        /// <param name="record"></param>
        public void Read( ref CeDbRecord record )
        {
            // Fills the caller's record object in place, so no new one is created for each row.
            record.ReadExisting( m_hTable );
        }


        /// <summary>
        /// Updates a record from the specified properties.
        /// </summary>
        /// <param name="record"></param>
        public void Update( CeDbRecord record )
        {
            // Writes the record's properties back under its existing id, and a result of 0 is taken
            // as failure, as in Insert; the count does not change.
            if( record.Write( m_hTable, record.Id ) == 0 )
            {
                throw( new CeDbException( "Failed to write record to database. LastError: " + WinApi.GetLastError() ) );
            }
        }


        /// <summary>
        /// Inserts a new record into the recordset.
        /// </summary>
        /// <param name="record"></param>
        public void Insert( CeDbRecord record )
        {
            // An id of 0 is how a new record is requested, and a result of 0 is taken as failure.
            if( record.Write( m_hTable, 0 ) == 0 )
            {
                throw( new CeDbException( "Failed to write record to database. LastError: " + WinApi.GetLastError() ) );
            }
            // The local count goes up only after a successful write.
            m_nNumRecords++;
        }

        /// <summary>
        /// Deletes the specified record from the recordset.
        /// </summary>
        /// <param name="record"></param>
        public void Delete( CeDbRecord record )
        {
            // The count goes down only when the native delete succeeds, so a failed delete leaves
            // RecordCount unchanged.
            if (CeDbApi.CeDeleteRecord(m_hTable, record.Id))
            {
                m_nNumRecords--;
            }
        }


        /// <summary>
        /// Deletes the specified record from the recordset.
        /// </summary>
        /// <param name="id"></param>
        public void Delete( int id )
        {
            if (CeDbApi.CeDeleteRecord(m_hTable, id))
            {
                m_nNumRecords--;
            }
            
        }

        /// <summary>
        /// Deletes the record the last seek landed on, using the id stored in m_oidRec.
        /// </summary>
        public void DeleteCurrRecord(){
            if (CeDbApi.CeDeleteRecord(m_hTable, m_oidRec))
            {
                m_nNumRecords--;
            }
        }

        /// <summary>
        /// Dispose - Releases current resources by calling finalize method and canceling futur calls to finalize.
        /// </summary>
        public void Dispose()
        {
            // Call custom Dispose method to clean things up...
            Dispose( true );
            // Take yourself off of the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize( this );		
        }

    }
    #endregion
}
