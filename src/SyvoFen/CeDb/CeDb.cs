using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SyvoFen.CeDb
{   
	[ StructLayout( LayoutKind.Sequential ) ]
	public struct CENOTIFYREQUEST
	{
		public uint dwSize;
		public IntPtr hWnd;			// Window handle for notification message to be posted to
		public uint dwFlags;			// Operation mode
		public IntPtr hHeap;			// Heap to use during the entire notification
		public uint dwParam;			// ID of notification. Returned in the actual CENOTIFICATION structure, or used as a CEGetUserNotification parameter to get the notification data
	}

	public enum CeDbOpenFlags: uint
	{
        None = 0,
		AutoIncrement = 0x1
	}

	[Flags]
	public enum CeDbSeek: uint
	{
		SeekCEOID						= 0x1,
		SeekBeginning					= 0x2,
		SeekEnd							= 0x4,
		SeekCurrent						= 0x8,
		SeekValueSmaller				= 0x10,
		SeekValueFirstEqual				= 0x20,
		SeekValueGreater				= 0x40,
		SeekValueNextEqual				= 0x80,
	}

	public enum CeDbSortFlags: uint
	{
		Descending						= 0x1,
		CaseInsensitive					= 0x2,
		UnknownFirst					= 0x4,
		GenericOrder					= 0x8,
		IgnoreNonSpace					= 0x10,
		IgnoreSymbols					= 0x20,
		IgnoreKanaType					= 0x40,
		IgnoreWidth						= 0x80,
		StringSort						= 0x100,
		Unique							= 0x200,
		NonNull							= 0x400,
	}

	public enum CeDbType: ushort
	{
		Int16							= 2,
		UInt16							= 18,
		Int32							= 3,
		UInt32							= 19,
		FileTime						= 64,
		String							= 31,
		Blob							= 65,
		Bool							= 11,
		Double							= 5,
	}

	[Flags]
	public enum CeDbValidFlags: int
	{
		ValidName						= 0x1,
		ValidType						= 0x2,
		ValidSortSpec					= 0x4,
		ValidModTime					= 0x8,
		ValidDbFlags					= 0x10,
		ValidCreate						= (ValidName | ValidType | ValidSortSpec | ValidDbFlags),
	}

	public enum CeObjectType: ushort
	{
		Invalid							= 0,
		File							= 1,
		Directory						= 2,
		Database						= 3,
		Record							= 4,
	}

	public enum FileFlags: int
	{
		CreateNew						= 1,
		CreateAlways					= 2,
		OpenExisting					= 3,
		OpenAlways						= 4,
		TruncateExisting				= 5,
	}
}
