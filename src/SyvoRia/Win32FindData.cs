/*
 * Marshals a file-search result record: attributes, three timestamps, size halves, dwOID and a
 * fixed-size name.
 */
using System.Runtime.InteropServices ;

namespace SyvoRia
{
	[ StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode ) ]
	public struct Win32FindData
	{
		private const int MAX_PATH = 260;

		public uint		dwFileAttributes;
		public FileTime	ftCreationTime;
		public FileTime	ftLastAccessTime;
		public FileTime	ftLastWriteTime;
		public uint		nFileSizeHigh;
		public uint		nFileSizeLow;
		public uint		dwOID;
		/// <summary>
		/// Unicode ByValTStr stores the name inline as MAX_PATH (260) UTF-16 characters, 520 bytes.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = MAX_PATH ) ] public string	cFileName;
	}

}
