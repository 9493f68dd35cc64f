/*
 * Declares the native Windows CE calls the program makes into coredll.dll, aygshell.dll and
 * NativeHelper, the message and system constants passed to them, and the structs they fill. A few
 * wrappers adapt native conventions: SetEvent and ResetEvent route through the private EventModify
 * import, the flash-card search maps the native invalid handle to IntPtr.Zero, and HiWord/LoWord
 * split packed message parameters. FindNextFlashCard takes the handle that FindFirstFlashCard
 * returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SyvoRia
{
	/// <summary>
	/// As a class, NMHDR is a reference type, so Marshal.PtrToStructure can fill an existing
	/// instance. Sequential layout maps the fields in declaration order, so that order must stay as
	/// it is.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class NMHDR
	{
		public IntPtr hwndFrom;
		public int idFrom;
		public int code;
	}

	/// <summary>
	/// Set cbSize to the struct's size (seven ints, 28 bytes) and set fMask before calling
	/// GetScrollInfo or SetScrollInfo.
	/// </summary>
	public struct SCROLLINFO
	{
		public int cbSize;
		public int fMask;
		public int nMin;
		public int nMax;
		public int nPage;
		public int nPos;
		public int nTrackPos;
	}

	/// <summary>
	/// This is the fixed head of a variable-length block. Each ...Offset counts bytes from the
	/// start of the block to a string of ...Size bytes. A dwNeededSize larger than dwTotalSize
	/// means the buffer was too small.
	/// </summary>
	public struct LINEGENERALINFO
	{
		public int dwTotalSize;
		public int dwNeededSize;
		public int dwUsedSize;
		public int dwManufacturerSize;
		public int dwManufacturerOffset;
		public int dwModelSize;
		public int dwModelOffset;
		public int dwRevisionSize;
		public int dwRevisionOffset;
		public int dwSerialNumberSize;
		public int dwSerialNumberOffset;
		public int dwSubscriberNumberSize;
		public int dwSubscriberNumberOffset;
	}

	/// <summary>
	/// This uses the same variable-length layout as LINEGENERALINFO, where
	/// dwAddressOffset/dwAddressSize locate the address string inside the block.
	/// </summary>
	public struct LINEADDRESSCAPS
	{
		public int dwTotalSize;
		public int dwNeededSize;
		public int dwUsedSize;
		public int dwLineDeviceID;
		public int dwAddressSize;
		public int dwAddressOffset;
	}

	public class WinApi
	{
		#region constants
		/// <summary>
		/// This is the capacity to give the StringBuilder passed to SHGetSpecialFolderPath.
		/// </summary>
		public const int MAX_PATH = 260;
		/// <summary>
		/// For this index, SetWindowLong returns the previous window procedure, which is what
		/// CallWindowProc expects as lpPrevWndFunc.
		/// </summary>
		public const int GWL_WNDPROC = -4;
		public const int GW_CHILD = 5;
		public const int MOD_KEYUP = 0x1000;
		public const int NM_CLICK = -2;

		/// <summary>
		/// A WM_NOTIFY lParam points to an NMHDR, whose code field carries values such as NM_CLICK.
		/// </summary>
		public const int WM_NOTIFY = 0x004E;
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_KEYUP = 0x0101;
		public const int WM_COMMAND = 0x0111;
		public const int WM_HSCROLL = 0x0114;
		public const int WM_VSCROLL = 0x0115;
		public const int WM_MOUSEMOVE = 0x0200;
		public const int WM_LBUTTONDOWN = 0x0201;
		public const int WM_LBUTTONUP = 0x0202;

		public const int VK_LEFT = 0x25;
		public const int VK_UP = 0x26;
		public const int VK_RIGHT = 0x27;
		public const int VK_DOWN = 0x28;

		public const int SB_HORZ = 0;
		public const int SB_VERT = 1;
		/// <summary>
		/// For WM_HSCROLL/WM_VSCROLL, LoWord(wParam) is the scroll code and HiWord(wParam) is the
		/// thumb position.
		/// </summary>
		public const int SB_THUMBPOSITION = 4;

		/// <summary>
		/// These notifications arrive in HiWord(wParam) of WM_COMMAND.
		/// </summary>
		public const int CBN_DROPDOWN = 7;
		public const int CBN_SELENDOK = 9;
		public const int CBN_SELENDCANCEL = 10;

		public const int SM_CXVSCROLL = 2;
		public const int SM_CYCAPTION = 4;
		public const int SM_CYMENU = 15;

		public const uint SPI_GETPLATFORMNAME = 257;
		public const uint SPI_GETOEMINFO = 258;
		public const uint SPI_GETPLATFORMMANUFACTURER = 300;

		public const int CSIDL_STARTUP = 0x0007;
		public const int CSIDL_PROGRAM_FILES = 0x0026;

		/// <summary>
		/// These values are private because callers go through SetEvent and ResetEvent, which pass
		/// them to EventModify.
		/// </summary>
		private const uint EVENT_RESET = 2;
		private const uint EVENT_SET = 3;

		/// <summary>
		/// These are the values passed as dwFlag to SipShowIM.
		/// </summary>
		public enum SIPor { SIPF_OFF = 0, SIPF_ON = 1 }
		#endregion

		#region Windows
		[DllImport("coredll.dll")]
		public static extern IntPtr GetFocus();
		[DllImport("coredll.dll")]
		public static extern IntPtr SetFocus(IntPtr hWnd);
		[DllImport("coredll.dll")]
		public static extern IntPtr GetParent(IntPtr hWnd);
		[DllImport("coredll.dll")]
		public static extern IntPtr GetWindow(IntPtr hWnd, int uCmd);
		[DllImport("coredll.dll")]
		public static extern bool IsWindow(IntPtr hWnd);
		/// <summary>
		/// With SetLastError = true, Marshal.GetLastWin32Error returns this call's error code after
		/// it fails.
		/// </summary>
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
		[DllImport("coredll.dll")]
		public static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
		[DllImport("coredll.dll")]
		public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
		[DllImport("coredll.dll")]
		public static extern bool GetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO lpsi);
		[DllImport("coredll.dll")]
		public static extern int SetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO lpsi, bool fRedraw);
		[DllImport("coredll.dll")]
		public static extern int GetSystemMetrics(int nIndex);
		[DllImport("coredll.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
		[DllImport("coredll.dll")]
		public static extern bool SipShowIM(int dwFlag);
		[DllImport("aygshell.dll")]
		public static extern IntPtr SHFindMenuBar(IntPtr hWnd);
		#endregion

		#region System
		[DllImport("coredll.dll")]
		public static extern uint GetLastError();
		[DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
		[DllImport("coredll.dll", SetLastError = true)]
		private static extern bool EventModify(IntPtr hEvent, uint func);
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);
		[DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
		/// <summary>
		/// EntryPoint binds the private name to the native export, so callers use the public
		/// wrappers below instead.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "FindFirstFlashCard", SetLastError = true)]
		private static extern IntPtr FindFirstFlashCardNative(out Win32FindData lpFindFlashData);
		[DllImport("coredll.dll", EntryPoint = "FindNextFlashCard", SetLastError = true)]
		private static extern bool FindNextFlashCardNative(IntPtr hFlashCard, out Win32FindData lpFindFlashData);
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool FindClose(IntPtr hFindFile);
		/// <summary>
		/// lpszPath must have a capacity of at least MAX_PATH before the call.
		/// </summary>
		[DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, bool fCreate);
		/// <summary>
		/// pvParam is filled in place, so its capacity must be set before the call.
		/// </summary>
		[DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int SystemParametersInfo(uint uiAction, int uiParam, StringBuilder pvParam, int fWinIni);
		#endregion

		#region NativeHelper
		/// <summary>
		/// The library name has no extension, and it is resolved on the first call, so a missing
		/// DLL fails there with DllNotFoundException.
		/// </summary>
		[DllImport("NativeHelper", CharSet = CharSet.Unicode)]
		public static extern void DratarelRemoveAllNotifications(string appName);
		/// <summary>
		/// Each StringBuilder is paired with the size argument that follows it, and that size
		/// should match the builder's capacity.
		/// </summary>
		[DllImport("NativeHelper", CharSet = CharSet.Unicode)]
		public static extern bool DratarelGetConnectionProxyString(IntPtr hConnection, StringBuilder proxyName, int proxyNameSize,
			StringBuilder userName, int userNameSize, StringBuilder password, int passwordSize);
		#endregion

		/// <summary>
		/// This returns EventModify's success flag unchanged.
		/// </summary>
		public static bool SetEvent(IntPtr hEvent)
		{
			return EventModify(hEvent, EVENT_SET);
		}

		public static bool ResetEvent(IntPtr hEvent)
		{
			return EventModify(hEvent, EVENT_RESET);
		}

		/// <summary>
		/// Returns IntPtr.Zero when there is no storage card, so callers loop while the handle is set.
		/// </summary>
		public static IntPtr FindFirstFlashCard(out Win32FindData findData)
		{
			IntPtr handle = FindFirstFlashCardNative(out findData);
			// Native failure yields -1, the invalid handle value, which this line turns into
			// IntPtr.Zero so callers test a single sentinel.
			return handle == new IntPtr(-1) ? IntPtr.Zero : handle;
		}

		/// <summary>
		/// Returns the same handle while there is another card, else IntPtr.Zero.
		/// </summary>
		public static IntPtr FindNextFlashCard(IntPtr handle, out Win32FindData findData)
		{
			// After the last card the result is IntPtr.Zero, so the caller must keep the first
			// handle to pass to FindClose.
			return FindNextFlashCardNative(handle, out findData) ? handle : IntPtr.Zero;
		}

		public static int HiWord(int number)
		{
			// Because >> on an int is arithmetic, the mask removes the sign bits. For example,
			// HiWord(0x12345678) is 0x1234 and HiWord(-1) is 0xFFFF (65535).
			return (number >> 16) & 0xFFFF;
		}

		public static ushort HiWord(uint number)
		{
			// The shift is logical on a uint, so no mask is needed, and the cast drops nothing
			// further.
			return (ushort)(number >> 16);
		}

		public static int LoWord(int number)
		{
			// The result is not sign-extended: LoWord(-2) is 0xFFFE (65534), so a signed 16-bit
			// value needs a (short) cast.
			return number & 0xFFFF;
		}

		public static ushort LoWord(uint number)
		{
			// The cast keeps only the low 16 bits, so LoWord(0x12345678u) is 0x5678.
			return (ushort)number;
		}
	}
}
