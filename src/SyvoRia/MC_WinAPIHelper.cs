/*
 * Static wrappers over Windows CE shell and core calls: showing or hiding the taskbar in two ways,
 * scheduling and clearing a timed start of an application, creating shortcuts, and reading a
 * device ID and system parameter strings. Failures come back as plain values: an empty string for
 * a failed lookup and 0 for a failed schedule, which DisableNotification then ignores. The nested
 * trigger class and the SYSTEMTIME struct are used only to pass data to CeSetUserNotificationEx.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SyvoRia
{
	public class MC_WinAPIHelper
	{
		#region constants
		private const int SHFS_SHOWTASKBAR = 0x0001;
		private const int SHFS_HIDETASKBAR = 0x0002;
		private const int SW_HIDE = 0;
		private const int SW_SHOW = 5;
		private const int CNT_TIME = 2;
		#endregion

		#region P/Invoke Declaration
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private class CE_NOTIFICATION_TRIGGER
		{
			public int dwSize;
			public int dwType;
			public int dwEvent;
			public string lpszApplication;
			public string lpszArguments;
			/// <summary>
			/// Embedded by value in the class layout, so they are marshaled as part of the trigger.
			/// </summary>
			public SYSTEMTIME stStartTime;
			public SYSTEMTIME stEndTime;
		}

		private struct SYSTEMTIME
		{
			public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;

			public SYSTEMTIME(DateTime time)
			{
				wYear = (short)time.Year; wMonth = (short)time.Month; wDayOfWeek = (short)time.DayOfWeek; wDay = (short)time.Day;
				// Milliseconds are dropped, so the time is cut down to the whole second. For
				// example, 10:00:00.700 plus 30 seconds becomes 10:00:30.
				wHour = (short)time.Hour; wMinute = (short)time.Minute; wSecond = (short)time.Second; wMilliseconds = 0;
			}
		}

		[DllImport("aygshell.dll")]
		private static extern bool SHFullScreen(IntPtr hwnd, int dwState);
		[DllImport("coredll.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
		[DllImport("coredll.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		[DllImport("coredll.dll", SetLastError = true)]
		private static extern int CeSetUserNotificationEx(int hNotification, CE_NOTIFICATION_TRIGGER trigger, IntPtr notification);
		[DllImport("coredll.dll", SetLastError = true)]
		private static extern bool CeClearUserNotification(int hNotification);
		[DllImport("coredll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SHCreateShortcut(string szShortcut, string szTarget);
		[DllImport("coredll.dll", SetLastError = true)]
		private static extern int GetDeviceUniqueID(byte[] appData, int cbApplictionData, int dwDeviceIDVersion, byte[] deviceIDOuput, ref int pcbDeviceIDOutput);
		#endregion

		/// <summary>
		/// Through the control's own border style, so its window is not made before the form's.
		/// </summary>
		public static void RemoveBorder(Control control)
		{
			if (control is TextBoxBase)
				((TextBoxBase)control).BorderStyle = BorderStyle.None;
			else if (control is Label)
				((Label)control).BorderStyle = BorderStyle.None;
			else if (control is UserControl)
				((UserControl)control).BorderStyle = BorderStyle.None;
		}

		public static void ShowTaskbar(IntPtr hWnd, bool show)
		{
			// Goes through the shell for the given window, whereas ShowTaskbarBrute finds the
			// taskbar window itself.
			SHFullScreen(hWnd, show ? SHFS_SHOWTASKBAR : SHFS_HIDETASKBAR);
		}

		public static void ShowTaskbarBrute(bool show)
		{
			IntPtr taskbar = FindWindow("HHTaskBar", null);
			// If the taskbar window is not found, the call does nothing.
			if (taskbar != IntPtr.Zero)
			{
				ShowWindow(taskbar, show ? SW_SHOW : SW_HIDE);
			}
		}

		/// <summary>
		/// Asks the system to start the application with the arguments after the delay; returns
		/// the notification handle, or 0 on failure.
		/// </summary>
		public static int ScheduleRunApplication(string application, string arguments, int delaySeconds)
		{
			CE_NOTIFICATION_TRIGGER trigger = new CE_NOTIFICATION_TRIGGER();
			// Marshal.SizeOf of the marshaled layout, which is the size the native call reads.
			trigger.dwSize = Marshal.SizeOf(trigger);
			trigger.dwType = CNT_TIME;
			trigger.lpszApplication = application;
			trigger.lpszArguments = arguments;
			trigger.stStartTime = new SYSTEMTIME(DateTime.Now.AddSeconds(delaySeconds));
			// Start and end are the same moment, so the trigger is a single point in time.
			trigger.stEndTime = trigger.stStartTime;
			// Handle 0 asks for a new notification, and a null notification pointer passes only
			// the trigger.
			return CeSetUserNotificationEx(0, trigger, IntPtr.Zero);
		}

		public static void DisableNotification(int hNotification)
		{
			// 0 is the failure value of ScheduleRunApplication, so passing a failed schedule is
			// harmless.
			if (hNotification != 0)
			{
				CeClearUserNotification(hNotification);
			}
		}

		public static bool CreateShortcut(string shortcutPath, string target)
		{
			return SHCreateShortcut(shortcutPath, target);
		}

		public static string GetDeviceUniqueID()
		{
			// Application bytes passed to the call together with the buffer, so the ID returned is
			// tied to this application.
			byte[] appData = Encoding.ASCII.GetBytes("SyvoFen");
			byte[] deviceId = new byte[20];
			// In, the buffer size; out, the number of bytes written, which limits the hex
			// conversion below.
			int size = deviceId.Length;
			if (GetDeviceUniqueID(appData, appData.Length, 1, deviceId, ref size) != 0)
			{
				return "";
			}
			// Hex digits without separators: bytes 0A 1B become "0A1B", and a full 20-byte ID
			// gives 40 characters.
			return BitConverter.ToString(deviceId, 0, size).Replace("-", "");
		}

		public static string GetOEMInfo()
		{
			return GetSystemParameter(WinApi.SPI_GETOEMINFO);
		}

		public static string GetPlatformName()
		{
			return GetSystemParameter(WinApi.SPI_GETPLATFORMNAME);
		}

		private static string GetSystemParameter(uint action)
		{
			// 256-character buffer, and its capacity is passed as the size limit.
			StringBuilder value = new StringBuilder(256);
			// A return of 0 means failure, which is reported as an empty string.
			if (WinApi.SystemParametersInfo(action, value.Capacity, value, 0) == 0)
			{
				return "";
			}
			return value.ToString();
		}
	}
}
