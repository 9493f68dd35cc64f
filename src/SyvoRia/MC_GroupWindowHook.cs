/*
 * Subclasses a set of child windows at once with a single managed window procedure and republishes
 * their messages, tagged with the owning Control, through GroupWndMessageHandler. Two tables keyed
 * by window handle hold each window's original procedure and its Control, and WndProc uses the
 * handle it receives to find both. Unless a subscriber marks a message handled, it is passed on to
 * the saved original procedure. Detach restores every saved procedure and empties both tables.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyvoRia 
{
    public class MC_GroupWindowHook
    {        
        #region constants
        internal delegate int WndMessageEventHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled);
        internal delegate int WndProcDelegate(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        #endregion

		#region P/Invoke Declaration 
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, WndProcDelegate newProc);
		#endregion 

        #region Private member variables
        private Hashtable   _oldWndProcHT = new Hashtable();
        private Hashtable   _hwnd2ControlHT = new Hashtable();
        /// <summary>
        /// One delegate serves every hooked window; keeping it in a field keeps it reachable while
        /// native code holds a pointer to it.
        /// </summary>
        private WndProcDelegate _newWndProc;

        #endregion

        #region Public API
        public MC_GroupWindowHook(Control.ControlCollection controls) 
        {
            _newWndProc = new WndProcDelegate(WndProc);
            Attach(controls);
        }

        public void Attach(Control.ControlCollection controls)
        {
            try 
            {
                // Any earlier hooks are undone first, so the tables only describe the controls of
                // this call.
                Detach();   // clear the existing hook
                IntPtr hwnd;
                IntPtr oldWndProc;
                int result;
                foreach (Control c in controls) {
                    // Controls with no handle, or whose handle is already in the table, are
                    // skipped, so a control listed twice is hooked once.
                    if (c != null && c.Handle != IntPtr.Zero && _oldWndProcHT.Contains(c.Handle) == false) 
                    {
                        hwnd = c.Handle;
                        // Grab the original wndproc
                        oldWndProc = (IntPtr)WinApi.GetWindowLong(hwnd, WinApi.GWL_WNDPROC);

                        if (oldWndProc == IntPtr.Zero) { throw new Win32Exception(); }

                        // Replace (subclass) the wndproc with mine
                        result = SetWindowLong(hwnd, WinApi.GWL_WNDPROC, _newWndProc);

                        // SetWindowLong returns the previous value, so 0 is read as failure; the
                        // parameterless Win32Exception picks up the last error code.
                        if (result == 0) { throw new Win32Exception(); }

                        // Keep it in the hashtable for future reference
                        _oldWndProcHT.Add(hwnd, oldWndProc);
                        // To find back the Control fast
                        _hwnd2ControlHT.Add(hwnd, c);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every window already recorded in this call is restored before the exception
                // propagates, so no child is left subclassed after a failure.
                Detach();
                throw;
            }
        }
        
        public void Detach()
        {
            try {
                IntPtr hwnd;

                foreach (IntPtr key in _oldWndProcHT.Keys)
                {
                    hwnd = key;
                    int result = WinApi.SetWindowLong(hwnd, WinApi.GWL_WNDPROC, (int)(IntPtr)_oldWndProcHT[hwnd]);
                }

                // The tables are cleared only after all windows are restored; if a restore throws,
                // the exception is rethrown and the entries remain.
                _oldWndProcHT.Clear();
                _hwnd2ControlHT.Clear();
            }
            catch (Exception ex)
            {
                throw;
            }
        }
		#endregion

        #region Custom WndProc Event (.NET-style event)
        public event GroupWndMessageHandler GroupWndMessageHandler;
        #endregion

        #region Events

        /// <summary> 
        /// The central event handler that executes when a windows message received (C# friendly WndProc). 
        /// </summary> 
        protected virtual int OnWndProcMessage( IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled) 
        {
            bHandled = false;
            // Messages for a handle not in the table, or arriving with no subscriber, are reported
            // unhandled with result 0.
            if (GroupWndMessageHandler != null && _hwnd2ControlHT.Contains(hWnd))
            {
                return GroupWndMessageHandler(((Control)_hwnd2ControlHT[hWnd]), uMsg, wParam, lParam, ref bHandled);
            }
            return 0;
        }

		#endregion

        #region  WndProc
        protected int WndProc( IntPtr hWnd, uint msg, IntPtr wparam, IntPtr lparam ) 
		{
            bool bHandled = false;
            int iResult = OnWndProcMessage(hWnd, msg, wparam, lparam, ref bHandled );

            if (bHandled) 
            {
                return iResult;
            }

            // The original procedure is called only while the window still exists; otherwise the
            // handler's result is returned as is.
            if (WinApi.IsWindow(hWnd) ) 
            {
                iResult = WinApi.CallWindowProc((IntPtr)_oldWndProcHT[hWnd], hWnd, msg, wparam, lparam);
            }
            return iResult;
        }
        #endregion
    }
}
