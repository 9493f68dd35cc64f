/*
 * Subclasses one native window with a managed window procedure and raises WndMessageHandler for
 * each message it receives, passing unhandled messages on to the window's previous procedure.
 * Attach records the handle and the previous procedure before installing its own, and Detach
 * writes that previous procedure back. Each constructor creates the delegate before attaching, and
 * the Form constructor also stores the form in the Form property.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyvoRia 
{
	public class MC_WindowHook
	{
		#region constants
        public delegate int WndProcDelegate ( IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam );
        #endregion

		#region P/Invoke Declaration 
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int SetWindowLong ( IntPtr hWnd, int nIndex , WndProcDelegate newProc );
		#endregion 

        #region Private member variables
        private IntPtr _oldWndProc;
        private IntPtr _hwnd;
        /// <summary>
        /// Held in a field so the delegate given to native code stays referenced for the hook's
        /// lifetime.
        /// </summary>
        private WndProcDelegate _newWndProc;
        private Form m_Form;

        #endregion

        #region Properties
        public Form Form
        {
            get {return m_Form;}
            set {m_Form = value;}
        }
        #endregion

        #region Public API
        public MC_WindowHook ( Form form ) 
        {
            _newWndProc = new WndProcDelegate ( WndProc );
            Form = form;				
            Attach (Form);
        }

        public MC_WindowHook ( Control control ) 
        {
            _newWndProc = new WndProcDelegate ( WndProc );
            Attach(control);
        }

        public MC_WindowHook ( IntPtr hWnd ) 
        {
            _newWndProc = new WndProcDelegate ( WndProc );
            Attach( hWnd );
        }

        public void Attach ( Control c ) 
        {
            Attach(c.Handle);
        }


        public void Attach ( IntPtr hwnd ) 
        {
            // Only one window is tracked; calling Attach again overwrites the handle and the saved
            // procedure.
            _hwnd = hwnd;
            // Grab the original wndproc
            _oldWndProc = (IntPtr)WinApi.GetWindowLong(hwnd, WinApi.GWL_WNDPROC);

            // A zero previous procedure is treated as failure and turned into a Win32Exception
            // carrying the last error.
            if (_oldWndProc == IntPtr.Zero) 
            {
                throw new Win32Exception();
            }

            // Replace (subclass) the wndproc with mine
            int result = SetWindowLong(hwnd, WinApi.GWL_WNDPROC, _newWndProc);

            // SetWindowLong returns the previous value, so 0 means the replacement failed.
            if (result == 0) 
            {
                throw new Win32Exception();
            }
        }

        public void Detach () 
        {
            // Restore the original wndproc 
            int result = WinApi.SetWindowLong(_hwnd, WinApi.GWL_WNDPROC, (int)_oldWndProc );

            // Detach needs a prior successful Attach so that _hwnd and _oldWndProc are set; a
            // failed restore throws.
            if (result == 0) 
            {
                throw new Win32Exception();
            }
        }
		#endregion

        #region Custom WndProc Event (.NET-style event)
        public event	WndMessageEventHandler WndMessageHandler;
        #endregion

        #region Events

        /// <summary> 
        /// The central event handler that executes when a windows message received (C# friendly WndProc). 
        /// </summary> 
        protected virtual int OnWndProcMessage( uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled) 
        {
            // Starts unhandled, so the previous procedure runs unless a subscriber claims the
            // message.
            bHandled = false;
            if ( WndMessageHandler != null ) 
            {
                return WndMessageHandler ( uMsg, wParam, lParam, ref bHandled);
            }
            return 0;
        }

		#endregion

        #region  WndProc
        protected int WndProc( IntPtr hWnd, uint msg, IntPtr wparam, IntPtr lparam ) 
		{
            try
            {
                bool bHandled = false;
                int iResult = OnWndProcMessage( msg, wparam, lparam, ref bHandled );

                if ( bHandled ) 
                {
                    return iResult;
                }

                // The previous procedure is skipped once the window no longer exists.
                if ( WinApi.IsWindow( hWnd ) )
                {
                    iResult = WinApi.CallWindowProc(_oldWndProc, hWnd, msg, wparam, lparam);
                }
                return iResult;
            }
            catch (Exception ex)
            {

                // Any exception from a subscriber or the chained call is swallowed and the message
                // returns 0, so it never unwinds into the native message dispatch.
                return 0;
            }
        }
        #endregion
    }
}
