/*
 * Routes native window messages to overridable handlers. OnHandleCreated attaches an MC_WindowHook
 * and subscribes WndMessageHandler, and OnHandleDestroyed unsubscribes and detaches it, so the
 * hook follows the lifetime of the native handle. WndMessageHandler turns list-view click
 * notifications into OnNotifyClicked and Escape hotkey messages into OnBackKeyPress.
 * SetNewTabStopFocus gives subclasses wrap-around focus movement by TabIndex.
 */
using System;
using System.Windows.Forms;
using System.Windows;
using System.Runtime.InteropServices;

namespace SyvoRia
{
	public class MC_BaseForm : Form
	{
		public class ShowWindowEventArgs :EventArgs
		{
			private bool handled = false;

			public bool Handled
			{
				get { return handled; }
				set { handled = value; }
			}

			private bool isShown = false;

			public bool IsShown
			{
				get { return isShown; }
				set { isShown = value; }
			}
		}

		private MC_WindowHook m_WindowHook = null;

		public MC_BaseForm()
		{
		}

		private MC_WindowHook WindowHook
		{
			get { return m_WindowHook; }
			set { m_WindowHook = value; }
		}

		#region OnHandleCreated/OnHandleDestroyed
		protected override void OnHandleCreated(EventArgs e)
		{
			// A new hook is created each time a handle is created, so a recreated handle gets a
			// fresh hook.
			WindowHook = new MC_WindowHook(this);
			WindowHook.WndMessageHandler += new WndMessageEventHandler(WndMessageHandler);
			base.OnHandleCreated (e);
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			// A new delegate for the same method removes the existing subscription, because
			// delegate equality compares target and method. Unsubscribing comes before Detach.
			WindowHook.WndMessageHandler -= new WndMessageEventHandler(WndMessageHandler);
			WindowHook.Detach();
			base.OnHandleDestroyed(e);
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Empty virtual hooks for subclasses to override; of these, only OnBackKeyPress and
		/// OnNotifyClicked are raised by WndMessageHandler.
		/// </summary>
		protected virtual void OnBackKeyPress(object sender, KeyPressEventArgs e){}
		protected virtual void OnNotifyClicked(object sender, NMLISTVIEW nmlv) {}
		protected virtual void OnShowWindow(object sender, EventArgs e) {}
		protected virtual void OnSIPInfoChanged(object sender, EventArgs e) {}
		protected virtual void OnHibernate(object sender, EventArgs e) {}
		#endregion

		#region WindowMessageHandler
		/// <summary>
		/// Always returns 0, and reports consumption through bHandled. bHandled is false for every
		/// message except an Escape hotkey press, or an Escape release whose handler set Handled.
		/// </summary>
		protected virtual int WndMessageHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
		{
			bool bhandled = false;
			switch (uMsg)
			{
				case WinApi.WM_NOTIFY:
				{ 
					// The header is read first to check the notification code; only for NM_CLICK
					// is lParam reinterpreted as the larger NMLISTVIEW.
					NMHDR nmh = new NMHDR();
					Marshal.PtrToStructure(lParam, nmh);
					if(nmh.code == WinApi.NM_CLICK)
					{
						NMLISTVIEW nmlv = (NMLISTVIEW)Marshal.PtrToStructure(lParam, typeof(NMLISTVIEW));
						OnNotifyClicked(this, nmlv);
					}
					break;
				}
				case 0x0312 /*WM_HOTKEY*/:
				{
					// For WM_HOTKEY the low word of lParam holds the modifier flags and the high
					// word holds the virtual-key code.
					int lParamInt = lParam.ToInt32();
					int VK_KeyCode = WinApi.HiWord(lParamInt);
					int VK_Flags = WinApi.LoWord(lParamInt);
					
					// The Escape key-down is swallowed and only the release, flagged by MOD_KEYUP,
					// reaches OnBackKeyPress, so one press raises it once.
					if (VK_KeyCode == (int)Keys.Escape)
					{
						if((VK_Flags & WinApi.MOD_KEYUP) != 0)
						{
							KeyPressEventArgs kp = new KeyPressEventArgs((Char)VK_KeyCode);
							OnBackKeyPress(this, kp);
							bhandled = kp.Handled;
						}
						else
							bhandled = true;
					}
					break;
				}

			}
			bHandled = bhandled;

			return 0;
		}
        #endregion

        #region TabOrder
        /// <summary>
        /// Moves focus to the next (bDown) or previous visible TabStop control by TabIndex,
        /// wrapping at the ends. If nothing is focused, the lowest-index control gets focus, and if
        /// no control qualifies nothing happens. Example: indexes 0, 1 and 3 with 3 focused and
        /// bDown true find no higher index, so focus wraps to 0.
        /// </summary>
        protected void SetNewTabStopFocus(Control.ControlCollection controls, bool bDown)
        {
            Control focusedControl = null;
            Control controlWithLowestTabIndex = null;
            Control controlWithHighestTabIndex = null;
            Control newFocusedControl = null;

            // The focused control need not be a tab stop; it only supplies the starting TabIndex.
            // When indexes are equal, the first control found is kept, because the comparisons are
            // strict.
            foreach (Control control in controls)
            {
                if (control.Focused)
                {
                    focusedControl = control;
                }

                if (control.TabStop && control.Visible)
                {
                    if ((controlWithLowestTabIndex == null) || (control.TabIndex < controlWithLowestTabIndex.TabIndex))
                    {
                        controlWithLowestTabIndex = control;
                    }

                    if ((controlWithHighestTabIndex == null) || (control.TabIndex > controlWithHighestTabIndex.TabIndex))
                    {
                        controlWithHighestTabIndex = control;
                    }
                }
            }

            if (controlWithLowestTabIndex == null || focusedControl == null)
            {
                if (controlWithLowestTabIndex != null)
                {
                    controlWithLowestTabIndex.Focus();
                }

                return;
            }

            foreach (Control control in controls)
            {
                if (control.TabStop && control.Visible)
                {
                    if (bDown)
                    {
                        if (control.TabIndex > focusedControl.TabIndex)
                        {
                            if (newFocusedControl == null || control.TabIndex < newFocusedControl.TabIndex)
                            {
                                newFocusedControl = control;
                            }
                        }
                    }
                    else
                    {
                        if (control.TabIndex < focusedControl.TabIndex)
                        {
                            if ((newFocusedControl == null) || (control.TabIndex > newFocusedControl.TabIndex))
                            {
                                newFocusedControl = control;
                            }
                        }
                    }
                }
            }

            if (newFocusedControl != null)
            {
                newFocusedControl.Focus();
            }
            else
            {
                if (bDown)
                {
                    controlWithLowestTabIndex.Focus();
                }
                else
                {
                    controlWithHighestTabIndex.Focus();
                }
            }
        }
        #endregion

        /// <summary>
        /// Delegate with the same signature as OnNotifyClicked.
        /// </summary>
        public delegate void NotifyClickedEventHandler(object sender, NMLISTVIEW nmlv);
	}
}
