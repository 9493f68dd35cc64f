/*
 * Wraps one named database on a CE database volume. Open makes sure the database exists, creating
 * it with the given sort property and flags when CeOpenDatabaseEx2 cannot open it, then opens it
 * and hands the handle to a new CeDbRecordSet. Exists and DeleteTable probe by name through a
 * temporary handle, and each probe raises CeDbRecordSet.TableHandleCount for that handle and
 * lowers it again only after a successful close.
 */
using System;

namespace SyvoFen.CeDb
{
	public class CeDbTable
	{
		private CeDbVolume m_volume;
		private string m_strName;
		private int	m_nFlags;
		/// <summary>
		/// Object id written by the open call in Open; it stays 0 until Open has run.
		/// </summary>
		private int m_oid;

		public CeDbTable(CeDbVolume volume, string strName, int nFlags)
		{
			m_volume	= volume;
			m_strName	= strName;
			m_nFlags	= nFlags;
		}

		public CeDbTable(CeDbVolume volume, string strName)
		{
			m_volume	= volume;
			m_strName	= strName;
			m_nFlags	= 0;
		}

		/// <summary>
		/// Create a CE database table with specified sort property name
		/// </summary>
		/// <param param name="strName">table name</param>
		/// <param param name="sortPropId">sort property name</param>
		/// <param param name="sortFlags">sort order such as descending</param>
		/// <returns></returns>
		public int Create(uint sortPropId, uint sortFlags)
		{
			CeDbInfoEx dbInfo = new CeDbInfoEx();
			dbInfo.Version = 2;
			dbInfo.SortOrderCount = 0;
			dbInfo.Flags = CeDbValidFlags.ValidName | CeDbValidFlags.ValidType | CeDbValidFlags.ValidSortSpec;
			dbInfo.Name = m_strName;
			dbInfo.Type = 30583;

			CEGUID guid = m_volume.CeGuid;

			// The call returns the new object id; zero or a negative value counts as failure and
			// is reported with the thread's last Win32 error.
			int oid = CeDbApi.DratarelDBCreateDatabase(ref guid, m_strName, sortPropId, sortFlags);

			if (oid <= 0)
			{
				uint i = SyvoRia.WinApi.GetLastError();
				string msg = String.Format("Failed to create table: {0}, LastError: {1}", m_strName, i);
				throw new CeDbException(msg);
			}
			
			return oid;			
		}

		public CeDbRecordSet Open(CeDbOpenFlags flags)
		{
			// Zero sort property and zero sort flags are passed both to any create and to the
			// open.
			return Open(flags, 0 , 0);
		}
		
		public CeDbRecordSet Open(CeDbOpenFlags flags, uint sortPropId, uint sortFlags)
		{
			IntPtr intPtrDb = IntPtr.Zero;            		
	
			CEGUID guid = m_volume.CeGuid;

			// A missing database is created first, so a new table opens on the first call; a
			// failing create throws CeDbException before the open is tried.
			if (!Exists(guid, m_strName))	
			{		
				Create(sortPropId, sortFlags);				
			}						
			
			// m_oid is passed by ref and receives the object id that Id later returns; a handle of
			// -1 means the open failed.
			intPtrDb = CeDbApi.DratarelDBOpenDatabase(ref guid, m_strName, (uint)flags, sortPropId, sortFlags, ref m_oid);

			if (intPtrDb == (IntPtr)(-1))
			{				
				throw (new CeDbException("Failed to open table"));
			}
			else
			{
				return (new CeDbRecordSet(intPtrDb));
			}
		}

		public static bool Exists(CEGUID guidVolume, string strName)
		{
			int oid = 0;

			IntPtr intPtrDb = CeDbApi.CeOpenDatabaseEx2(ref guidVolume, ref oid, strName, null, 0, IntPtr.Zero);						

			if (intPtrDb != (IntPtr)(-1))
			{
				// The count is lowered only when CloseHandle succeeds, so a handle that could not
				// be closed stays counted.
				CeDbRecordSet.TableHandleCount ++;
				if (!CeDbApi.CloseHandle(intPtrDb))
				{
					SyvoRia.MC_Logger.logit("Failed to close database handle");
				}
				else
				{
					CeDbRecordSet.TableHandleCount --;
				}
				return true;
			}
			
			return false;
		}


		/// <summary>
		/// When modify CeDbMessageTable,CeDbSmsTable,CeDbMmsTable colloums in newer version, use this to delete old table
		/// </summary>
		/// <param param name="guidVolume">Volume flash</param>
		/// <param param name="strName">Name of table to be deleted</param>
		/// <returns></returns>
		public static bool DeleteTable(CEGUID guidVolume, string strName)
		{	
			int oid = 0;

			// The open is used to learn the object id, which arrives through the ref oid, because
			// the delete call takes an id and not a name.
			IntPtr intPtr = CeDbApi.CeOpenDatabaseEx2(ref guidVolume, ref oid, strName, null, 0, IntPtr.Zero);

			if (intPtr != (IntPtr)(-1))
			{			
				CeDbRecordSet.TableHandleCount ++;
				if (!CeDbApi.CloseHandle(intPtr))
				{
					SyvoRia.MC_Logger.logit("Failed to close database handle");
				}
				else
				{
					CeDbRecordSet.TableHandleCount --;
				}

				if (!CeDbApi.CeDeleteDatabaseEx(ref guidVolume, oid))
				{
					SyvoRia.MC_Logger.logit("Failed to delete database: " + strName);
					return false;
				}
				// True only when the database was found and deleted; a name that cannot be opened
				// gives false without logging.
				return true;				
			}
			return false;
		}

		public string Name
		{
			get {return m_strName;}
		}

		public int Flags
		{
			get {return m_nFlags;}
		}

		public int Id
		{
			get {return m_oid;}
		}

	}
}
