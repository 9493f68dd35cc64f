using System;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsCE.Forms;

using System.Windows.Forms ;

namespace SyvoRia
{
   //
   // Signature follows the WindowProc function.
   //bHandled - set it to true to stop propagation of this message
  public delegate int WndMessageEventHandler(uint uMsg, IntPtr wParam,IntPtr lParam, ref bool bHandled);   
}
