/*
 * Turns a view panel into a dialog page whose focus is driven by hardware keys. While the panel is
 * active, OnActivate switches the parent form into dialog mode and registers the panel as an
 * application message filter. PreFilterMessage then sees each key press aimed at the panel's child
 * windows: up and down move focus through tab stops in SetFocusToNextTabStop, and Enter in a text
 * box becomes a simulated F1 key. EndDialog leaves dialog mode, and ValidateInput is a hook that
 * accepts by default.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using OpenNETCF.Win32;
using OpenNETCF.Windows.Forms;
using SyvoRia;
using Message = Microsoft.WindowsCE.Forms.Message;

namespace SyvoRia
{
    public class DialogPanel : MC_ViewPanel, OpenNETCF.Windows.Forms.IMessageFilter
	{
		private string _title;

		public string Title
		{
			get { return _title; }
			// The form caption follows the title only while the panel is visible; when the panel
			// is hidden only the stored value changes.
			set 
			{
				_title = value;
				if (Visible)
				{
					ParentForm.Text = value;
				}
			}
		}

        /// <summary>
        /// Only direct children are checked, so a ComboBoxEx nested inside another container is not
        /// seen as dropped down.
        /// </summary>
        private bool IsComboBoxDropped()
        {
            foreach (Control c in Controls)
            {
                ComboBoxEx combo = c as ComboBoxEx;
                if (combo != null && combo.DroppedDown) return true;
            }

            return false;
        }

		public DialogPanel(string title)
		{
			_title = title;
		}

		protected void FastInitializeComponent()
		{
			AutoScroll = true;
			Dock = DockStyle.None;
		}


		public override void OnActivate(bool enable)
		{
			if (enable)
			{
				ParentForm.EnableDialogMode(this);
                // This registration and the RemoveMessageFilter below must pair up, so the filter
                // is live only between an activate and a deactivate.
                ApplicationEx.AddMessageFilter(this);
			}
			else
			{
                ApplicationEx.RemoveMessageFilter(this);
			}
		}

		public virtual bool ValidateInput()
		{
			return true;
		}

		public virtual void EndDialog(DialogResult result)
		{
			ParentForm.DisableDialogMode();
		}

        /// <summary>
        /// Returning true consumes the message so it is not dispatched. Nothing is handled while
        /// the panel is hidden, or when the target window is outside the sibling chain that
        /// IsChildestWindow checks.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            bool result = false;
            if(!this.Visible) return false;

            Control dialog = this;

            if (IsChildestWindow(dialog.Handle, m.HWnd))
            {
                if (m.Msg == (int)Hardkey.WM_KEYDOWN)	//WM_KEYDOWN
                {
                    // A key code of 229 whose LParam high word is 106 or 108 is rewritten to down
                    // or up, so the arrow branches below handle it too; any other 229 is left as
                    // it is.
                    if ((int)m.WParam == 229)
                    {
                        if (WinApi.HiWord((int)m.LParam) == 106)
                        {
                            m.WParam = (IntPtr)Hardkey.VK_DOWN;
                        }
                        else if (WinApi.HiWord((int)m.LParam) == 108)
                        {
                            m.WParam = (IntPtr)Hardkey.VK_UP;
                        }
                    }
                    
                    if ((int)m.WParam == (int)Hardkey.VK_UP)
                    {
                        // On the Standard platform, up always moves focus back; elsewhere an open
                        // ComboBoxEx list keeps the key so the list can move its own selection.
                        if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                        {
                            SetFocusToNextTabStop(true);	//move back
                            result = true;
                        }
                        else
                        {
                            if (!IsComboBoxDropped())
                            {
                                SetFocusToNextTabStop(true);	//move back
                                result = true;
                            }
                        }
                    }
                    else if ((int)m.WParam == (int)Hardkey.VK_DOWN)
                    {
                        if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                        {
                            SetFocusToNextTabStop(false);	//move forward
                            result = true;
                        }
                        else
                        {
                            if (!IsComboBoxDropped())
                            {
                                SetFocusToNextTabStop(false);	//move forward
                                result = true;
                            }
                        }
                    }
                    else if((int)m.WParam == (int)Hardkey.VK_SAPI_ENTER || (int)m.WParam == (int)Hardkey.VK_ENTER)
                    {
                        // Enter is consumed only when its target is a direct child TextBox; for
                        // any other control the loop stops and the key passes through.
                        foreach(Control c in dialog.Controls)
                        {
                            if(c.Handle == m.HWnd)
                            {
                                if (!(c is TextBox)) break;

                                // since .net doesn't allow the dialogkey to propagate to textboxes, 
                                // we have to simulate an OEM ok key
                                OpenNETCF.Win32.Core.SendKeyboardKey((byte)Keys.F1);
                                result = true;
                                break;
                            }
                        }
                    }

                }

            }

			return result;
		}

        /// <summary>
        /// Descends through first children from hWnd to the deepest one, then walks that window's
        /// next siblings looking for hCheck. For dialog, panel, textbox, only textbox and its
        /// siblings match. If hCheck is the deepest child itself, the loop stops at once and the
        /// result is true; running off the end of the sibling chain yields zero and false.
        /// </summary>
        private static bool IsChildestWindow(IntPtr hWnd, IntPtr hCheck)
        {
            IntPtr p = hWnd;
            while((hWnd = Win32Window.GetWindow(hWnd, GW.CHILD)) != IntPtr.Zero)
            {
                p = hWnd;
            }

            hWnd = p;

            while(p != hCheck && (hWnd = Win32Window.GetWindow(p, GW.HWNDNEXT)) != IntPtr.Zero)
            {
                p = hWnd;
            }

            return (hWnd != IntPtr.Zero);
        }

        /// <summary>
        /// Walks Controls in collection order, not TabIndex order. Going back, it keeps the last
        /// unfocused tab stop before the focused one; going forward, it takes the first tab stop
        /// after it, with currentTabIndex serving only as a flag that the focused control was
        /// passed. With tab stops A, B, C and B focused, back gives A and forward gives C.
        /// </summary>
        protected virtual void SetFocusToNextTabStop(bool moveBack)
        {
            int currentTabIndex = -1;
            Control first = null;

            Control dlg = this;
            foreach (Control c in dlg.Controls)
            {
                if (c.TabStop)
                {
                    if (moveBack && !c.Focused)
                    {
                        first = c;
                    }

                    if (!moveBack && currentTabIndex != -1)
                    {
                        first = c;
                        break;
                    }
      
                    if (c.Focused)
                    {
                        if (moveBack) break;
                        else
                        {
                            currentTabIndex = c.TabIndex;
                            continue;
                        }
                    }
     
                }
            }

            // Nothing found means focus sat at the start going back or at the end going forward,
            // so focus wraps to the last or first tab stop; with C focused, forward wraps to A.
            if (first == null)
            {
                if (moveBack)
                {
                    for (int i = dlg.Controls.Count - 1; i >= 0; i--)
                    {
                        if (dlg.Controls[i].TabStop)
                        {
                            first = dlg.Controls[i];
                            break;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < dlg.Controls.Count; i++)
                    {
                        if (dlg.Controls[i].TabStop)
                        {
                            first = dlg.Controls[i];
                            break;
                        }
                    }
                }
            }

            if (first != null)
                first.Focus();
        }

        /// <summary>
        /// Never consumes a message after dispatch.
        /// </summary>
        public bool PostFilterMessage(ref Message m)
        {
            return false;
        }

	}
}
