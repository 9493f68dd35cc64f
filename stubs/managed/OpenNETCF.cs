/*
 * Stand-in for the parts of the OpenNETCF library this program calls (ApplicationEx and its message
 * filters, MarshalEx, Core, Win32Window and their constants). Filters added through ApplicationEx are
 * run by the Windows Forms message loop, in the main window and in every dialog it shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public interface IMessageFilter
	{
		bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m);
	}

	public static class ApplicationEx
	{
		private static Dictionary<IMessageFilter, FilterAdapter> filters = new Dictionary<IMessageFilter, FilterAdapter>();

		private class FilterAdapter : System.Windows.Forms.IMessageFilter
		{
			private IMessageFilter filter;

			public FilterAdapter(IMessageFilter filter)
			{
				this.filter = filter;
			}

			public bool PreFilterMessage(ref System.Windows.Forms.Message m)
			{
				Microsoft.WindowsCE.Forms.Message ce = new Microsoft.WindowsCE.Forms.Message();
				ce.HWnd = m.HWnd;
				ce.Msg = m.Msg;
				ce.WParam = m.WParam;
				ce.LParam = m.LParam;
				bool handled = filter.PreFilterMessage(ref ce);
				m.WParam = ce.WParam;
				return handled;
			}
		}

		public static DialogResult ShowDialog(Form form)
		{
			return form.ShowDialog();
		}

		public static void AddMessageFilter(IMessageFilter filter)
		{
			if (filters.ContainsKey(filter)) return;
			filters[filter] = new FilterAdapter(filter);
			Application.AddMessageFilter(filters[filter]);
		}

		public static void RemoveMessageFilter(IMessageFilter filter)
		{
			FilterAdapter adapter;
			if (!filters.TryGetValue(filter, out adapter)) return;
			filters.Remove(filter);
			Application.RemoveMessageFilter(adapter);
		}
	}
}

namespace OpenNETCF.Runtime.InteropServices
{
	public static class MarshalEx
	{
		public static IntPtr StringToHGlobalUni(string s)
		{
			return Marshal.StringToHGlobalUni(s);
		}

		public static void FreeHGlobal(IntPtr hglobal)
		{
			Marshal.FreeHGlobal(hglobal);
		}

		public static int GetLastWin32Error()
		{
			return Marshal.GetLastWin32Error();
		}

		public static string PtrToStringUni(IntPtr ptr, int offset, int length)
		{
			return Marshal.PtrToStringUni(new IntPtr(ptr.ToInt64() + offset * 2), length);
		}
	}
}

namespace OpenNETCF.Win32
{
	public enum GW { HWNDNEXT = 2, CHILD = 5 }

	public enum WinMsg { WM_ENTERMENULOOP = 0x0211, WM_EXITMENULOOP = 0x0212 }

	public enum Hardkey { WM_KEYDOWN = 0x0100, VK_ENTER = 0x0D, VK_SAPI_ENTER = 0x0D, VK_UP = 0x26, VK_DOWN = 0x28 }

	public static class Core
	{
		[Flags]
		public enum FormatMessageFlags { AllocateBuffer = 0x100, FromSystem = 0x1000 }

		public static void SendKeyboardKey(byte vk)
		{
			SendKeys.Send("{" + ((Keys)vk).ToString().ToUpper() + "}");
		}

		public static int FormatMessage(FormatMessageFlags flags, int source, int messageId, int languageId, out IntPtr buffer, int size, int[] arguments)
		{
			string text = new Win32Exception(messageId).Message;
			buffer = Marshal.StringToHGlobalUni(text);
			return text.Length;
		}
	}

	/// <summary>
	/// There is no native window tree here: no window has a child or a sibling, and messages sent
	/// this way are not answered.
	/// </summary>
	public static class Win32Window
	{
		public static IntPtr GetWindow(IntPtr hWnd, GW relationship)
		{
			return IntPtr.Zero;
		}

		public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
		{
			return IntPtr.Zero;
		}
	}
}
