/*
 * Declares the managed P/Invoke bindings for a device database layer: the CEGUID volume
 * identifier, the seek-type constants, and extern entry points into the platform's coredll plus a
 * NativeHelper library. Volume calls take a CEGUID by ref, and the database calls work on an
 * IntPtr handle returned by an open call. Every import sets SetLastError, so a caller can read
 * Marshal.GetLastWin32Error after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace SyvoFen.CeDb
{
	/// <summary>
	/// Four ints laid out in sequence, passed by ref to the native volume functions so they can
	/// read or fill the identifier in place.
	/// </summary>
	public struct CEGUID
	{
		public int Data1;
		public int Data2;
		public int Data3;
		public int Data4;

		/// <summary>
		/// All four fields set to -1, a marker distinct from the all-zero value below.
		/// </summary>
		public static CEGUID InvalidGuid()
		{
			CEGUID ceGuid;
			ceGuid.Data1 = -1;
			ceGuid.Data2 = -1;
			ceGuid.Data3 = -1;
			ceGuid.Data4 = -1;
			return ceGuid;
		}
		/// <summary>
		/// All four fields zero; a caller picks between this and a mounted volume's identifier
		/// before passing it by ref.
		/// </summary>
		public static CEGUID SystemGuid()
		{
			CEGUID ceGuid;
			ceGuid.Data1 = 0;
			ceGuid.Data2 = 0;
			ceGuid.Data3 = 0;
			ceGuid.Data4 = 0;
			return ceGuid;
		}
	}
	public class CeDbApi
	{
		/// <summary>
		/// The enum values are cast to uint because the native seek functions take the seek type as
		/// an unsigned argument.
		/// </summary>
		public const uint CEDB_SEEK_CEOID = (uint)CeDbSeek.SeekCEOID;
		public const uint CEDB_SEEK_BEGINNING = (uint)CeDbSeek.SeekBeginning;
		public const uint CEDB_SEEK_END = (uint)CeDbSeek.SeekEnd;
		public const uint CEDB_SEEK_CURRENT = (uint)CeDbSeek.SeekCurrent;
		/// <summary>
		/// Win32 error code 1358, for comparison against the last error after a failed call.
		/// </summary>
		public const int ERROR_INTERNAL_DB_CORRUPTION = 1358;

		/// <summary>
		/// Win32 LocalFree; on success it returns IntPtr.Zero.
		/// </summary>
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LocalFree(IntPtr hMem);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hHandle);

		// Database volumes
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeMountDBVolEx(ref CEGUID ceguid, string strDbVol, Byte[] ceVolumeOptions, FileFlags flags);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeUnmountDBVol(ref CEGUID ceguid);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeFlushDBVol(ref CEGUID ceguid);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeOidGetInfoEx2(ref CEGUID ceguid, int oid, Byte[] info);

		// Database internals
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeGetDBInformationByHandle(IntPtr hDbase, Byte[] lpDBInfo);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CeCreateDatabaseWithProps(ref CEGUID ceguid, Byte[] info, int cProps, byte[] rgProps);
		/// <summary>
		/// The oid is passed by ref, so the native call can write an object id back into the
		/// caller's variable as well as returning a handle.
		/// </summary>
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CeOpenDatabaseEx2(ref CEGUID ceguid, ref int oid, string strName, Byte[] sortOrderSpec, uint flags, IntPtr pRequest);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeDeleteDatabaseEx(ref CEGUID ceguid, int oid);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CeSeekDatabase(IntPtr hDbase, uint dwSeekType, int dwValue, ref uint dwIndex);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CeSeekDatabaseEx(IntPtr hDbase, uint dwSeekType, int dwValue, short wNumVals, ref uint dwIndex);
		[DllImport("coredll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CeDeleteRecord(IntPtr hDbase, int oid);

		// DratarelDB helper functions
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool DratarelDBMountDBVolume(ref CEGUID ceguid, string strDbVol, FileFlags flags);
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int DratarelDBCreateDatabase(ref CEGUID pGUIDVolume, string strName, uint dwSortPropId, uint dwSortFlags);
		/// <summary>
		/// dbCeOid is by ref, so the helper can report the opened database's object id beside the
		/// returned handle.
		/// </summary>
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr DratarelDBOpenDatabase(ref CEGUID pGUIDVolume, string strName, uint dwFlags, uint dwSortPropId, uint dwSortFlags, ref int dbCeOid);
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int DratarelDBWriteRecord(IntPtr hDbase, int oid, UInt16 nProps, byte[] pPropVal);
		/// <summary>
		/// nProps, pBuffer and nSize are all by ref, so the native side can return a property
		/// count, a pointer and a byte size through them.
		/// </summary>
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int DratarelDBReadRecord(IntPtr hDbase, ref Int16 nProps, ref IntPtr pBuffer, ref int nSize);
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern void DratarelDBLocalToArray(IntPtr hLocal, Byte[] data, int nSize);
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int DratarelDBSeekFirstEqualString(IntPtr hDbase, uint propId, string value);
		[DllImport("NativeHelper", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int DratarelDBSeekFirstEqualLong(IntPtr hDbase, uint propId, Int64 value);

	}
}
