using System;

using Microsoft.WindowsMobile.PocketOutlook;
using System.Windows.Forms;

namespace SyvoRia
{
   //bHandled - set it to true to stop propagation of this message

	public delegate int GroupWndMessageHandler( Control control, uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled);

}
