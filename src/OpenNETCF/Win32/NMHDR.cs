/*
 * Mirrors the Win32 NMHDR notification header: sending window, sender id and notification code.
 */
using System;

namespace OpenNETCF.Win32
{
	public struct NMHDR
	{
		public IntPtr hwndFrom;
		public int idFrom;
		public int code;
	}
}
