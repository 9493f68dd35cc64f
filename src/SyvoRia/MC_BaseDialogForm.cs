/*
 * Lays out a dialog whose controls sit in a scrolling MC_FormPanel that fills the client area. On
 * the Professional platform the panel shrinks to the space above the soft input panel while that
 * panel is enabled. The constructor builds the panel and hooks the shared InputPanel. Load then
 * attaches focus and key handlers to the controls already in FormPanel, so subclasses must parent
 * their controls before Load. OnResize reruns the layout only when NeedsNewLayout reports new
 * full-width bounds, and input-panel toggles go through OnInputPanelEnabledChanged, which resizes
 * the panel and scrolls the focused control into view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Windows;

namespace SyvoRia
{
	public class MC_BaseDialogForm : MC_BaseForm
	{
		/// <summary>
		/// Bounds at the last accepted layout; NeedsNewLayout compares against it, so a resize to
		/// the same bounds is ignored.
		/// </summary>
		private Rectangle previousBounds = Rectangle.Empty;
		private Panel sipPanel;
		/// <summary>
		/// Static, so one InputPanel is shared by every dialog instance; each instance subscribes
		/// its own EnabledChanged handler and removes it in OnHandleDestroyed.
		/// </summary>
		private static InputPanel inputPanel;
		private MC_FormPanel formPanel;
		/// <summary>
		/// Text box and caret position from the previous Up/Down key event, with -1 meaning no
		/// pending comparison; the key handlers use them to tell whether the caret moved.
		/// </summary>
		private TextBox lastTbx = null;
		private int lastMultilineSelectionStart = -1;

		protected InputPanel InputPanel
		{
			get { return inputPanel; }
		}

		protected MC_FormPanel FormPanel
		{
			get { return formPanel; }
		}

		/// <summary>
		/// True only when Bounds differ from previousBounds, the client area spans the full screen
		/// width, and it is shorter than the screen below the form's top. Example: a 240x320 screen
		/// with Bounds.Top 26 gives availableHeight 294, so a 240x268 client area passes and a
		/// 200-wide one does not.
		/// </summary>
		protected bool NeedsNewLayout
		{
			get
			{
				bool retVal = false;
				int availableHeight = Screen.PrimaryScreen.Bounds.Height - Bounds.Top;
				
				if (Bounds != previousBounds)
				{
					if (ClientSize.Width == Screen.PrimaryScreen.Bounds.Width && ClientSize.Height < availableHeight)
					{
						retVal = true;
					}
				}

				return retVal;
			}
		}

		public MC_BaseDialogForm()
		{
            // The input-panel hookup and sipPanel exist only on the Professional platform; on
            // other platforms sipPanel stays null and no handler is added.
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
            {
                if (inputPanel == null)
                {
                    inputPanel = new InputPanel();
                }

                inputPanel.EnabledChanged += new EventHandler(inputPanel_EnabledChanged);

                sipPanel = new Panel();
                sipPanel.Bounds = Rectangle.Empty;
                sipPanel.Parent = this;
                sipPanel.Visible = false;
                sipPanel.Dock = DockStyle.Bottom;
            }

            Load += new EventHandler(MC_BaseDialogForm_Load);
			
            formPanel = new MC_FormPanel();            
            formPanel.AutoScroll = true;
			formPanel.Dock = DockStyle.None;
			formPanel.Parent = this;
            formPanel.AutoScrollMargin = new Size(0,MC_UITools.ScreenLayout.ControlPadding);
            KeyPreview = true;            
        }

		private int FormPanel_WndMessageHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
		{
			
			return 0;
		}

		#region EventHandlers
		/// <summary>
		/// Only controls directly in FormPanel when Load runs get the focus and key handlers;
		/// controls added later or nested in other containers are not wired.
		/// </summary>
		private void MC_BaseDialogForm_Load(object sender, EventArgs e)
		{
			foreach (Control control in FormPanel.Controls)
			{
				control.GotFocus += new EventHandler(control_GotFocus);
				control.LostFocus += new EventHandler(control_LostFocus);
				control.KeyDown += new KeyEventHandler(control_KeyDown);
				control.KeyUp += new KeyEventHandler(control_KeyUp);
			}

			formPanel.StartMonitoringChildren();
		}

		/// <summary>
		/// Moves focus on Up/Down. A single-line text box moves focus at once. A multiline box
		/// moves focus only on a repeated press on the same box whose caret has not moved since the
		/// previous press; otherwise the caret position is recorded for control_KeyUp to compare.
		/// </summary>
		private void control_KeyDown(object sender, KeyEventArgs e)
		{
			if (sender == null)
			{
				return;
			}

			if (sender is TextBox)
			{
				TextBox tbx = (TextBox)sender;

				bool allow = false;

				if (tbx.Multiline == false)
				{
					allow = true;
				}
				else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
				{
					if (tbx.Multiline)
					{
						if (lastTbx == tbx && lastMultilineSelectionStart == tbx.SelectionStart)
						{
							allow = true;
						}

						lastMultilineSelectionStart = tbx.SelectionStart;
					}
				}

				if (allow && e.KeyCode == Keys.Up)
				{
					SetNewTabStopFocus(FormPanel.Controls, false);
				}
				else if (allow && e.KeyCode == Keys.Down)
				{
					SetNewTabStopFocus(FormPanel.Controls, true);
				}

				lastTbx = tbx;
			}
		}

		/// <summary>
		/// Finishes the multiline check: if the caret is still where KeyDown recorded it once the
		/// key has been processed, the press did not move it, so focus moves instead. The state is
		/// then cleared, so the next KeyDown starts a fresh comparison.
		/// </summary>
		private void control_KeyUp(object sender, KeyEventArgs e)
		{
			if (sender == null)
			{
				return;
			}

			if (sender is TextBox)
			{
				TextBox tbx = (TextBox)sender;

				bool allow = false;

				if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
				{
					if (lastTbx == tbx && tbx.Multiline)
					{
						if (lastMultilineSelectionStart == tbx.SelectionStart)
						{
							allow = true;
						}

						if (allow && e.KeyCode == Keys.Up)
						{
							SetNewTabStopFocus(FormPanel.Controls, false);
						}
						else if (allow && e.KeyCode == Keys.Down)
						{
							SetNewTabStopFocus(FormPanel.Controls, true);
						}
					}
				}

				lastTbx = null;
				lastMultilineSelectionStart = -1;
			}
		}

		private void control_GotFocus(object sender, System.EventArgs e)
		{
			if (sender == null)
			{
				return;
			}

			if (sender is TextBox)
			{
				TextBox tbx = (TextBox)sender;

				// Puts the caret after the last character whenever a text box gains focus.
				tbx.SelectionStart = tbx.Text.Length;
			}
		}

		/// <summary>
		/// While the panel is scrolled, a focused control whose top lies above its own height is
		/// brought back into view by adjusting the scroll offset.
		/// </summary>
		private void control_LostFocus(object sender, EventArgs e)
		{
			foreach (Control control in FormPanel.Controls)
			{
				if (control.Focused)
				{
					Point p = FormPanel.AutoScrollPosition;
					if (p.Y != 0)
					{
						if (control.Bounds.Top < control.Bounds.Height)
						{
							// Example: AutoScrollPosition.Y -100, Top 10 and Height 20 give 100 -
							// 10 - 26 = 64 as the new scroll offset.
							int val = -FormPanel.AutoScrollPosition.Y - Math.Abs(control.Bounds.Top) - (int)(control.Bounds.Height * 1.3);
							FormPanel.AutoScrollPosition = new Point(0, val);
						}
					}
				}
			}
		}
		#endregion

		#region OnHandleCreated/OnHandleDestroyed
		/// <summary>
		/// Unsubscribes from the static InputPanel, which stays referenced across forms, and stops
		/// child monitoring before the base class detaches its window hook.
		/// </summary>
		protected override void OnHandleDestroyed(EventArgs e)
		{
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
            {
                inputPanel.EnabledChanged -= new EventHandler(inputPanel_EnabledChanged);
            }

			formPanel.StopMonitoringChildren();
			base.OnHandleDestroyed(e);
		}
		#endregion

		#region OnResize
		/// <summary>
		/// Layout runs, and base.OnResize raises Resize, only when NeedsNewLayout is true.
		/// previousBounds is stored first, so a repeat call with the same bounds is skipped. The
		/// panel first fills the client area and, on Professional, is then resized for the input
		/// panel.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			if (NeedsNewLayout)
			{
				previousBounds = Bounds;

				formPanel.Bounds = ClientRectangle;

                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
                {
                    inputPanel_EnabledChanged(this, e);
                }

				base.OnResize(e);
			}

			
		}
		#endregion

		#region GetChildrenHeight
		/// <summary>
		/// Returns the height from the topmost child edge (clamped to at most 0) to the lowest
		/// child bottom. Example: children spanning 5..25 and 30..60 give top 0 and bottom 60, so
		/// the result is 60. An empty container returns -1 - 0 = -1.
		/// </summary>
		internal static int GetChildrenHeight(Control container)
		{
			int bottom = -1;
			int top = int.MaxValue;

			foreach (Control control in container.Controls)
			{
				if (control.Bottom > bottom)
				{
					bottom = control.Bottom;
				}

				if (control.Top < top)
				{
					top = control.Top;
				}
			}

			if (top > 0)
			{
				top = 0;
			}

			return (bottom - top);
		}
		#endregion

		#region HandleInputPanelEnabledChanged
        /// <summary>
        /// Sets FormPanel to the client width. While the input panel is enabled, its height runs
        /// from the form's top to the input panel's top (input panel top 268 and form Top 26 give
        /// 242). The first focused child then decides the scroll: a control above the view scrolls
        /// by its top minus its height and padding, and one below it by the overflow plus padding
        /// (Bottom 300, view bottom 242 and padding 4 give 62).
        /// </summary>
        protected virtual void OnInputPanelEnabledChanged()
		{
			SuspendLayout();

			formPanel.Width = ClientSize.Width;

			formPanel.SuspendLayout();
			if (inputPanel.Enabled)
			{
				formPanel.Height = inputPanel.Bounds.Top - this.Top;
			}
			else
			{
				formPanel.Height = ClientSize.Height;
			}
			formPanel.ResumeLayout();

			foreach (Control control in formPanel.Controls)
			{
				if (control.Focused)
				{
					if (control.Bounds.Top < 0)
					{
                        this.formPanel.AutoScrollPosition = new Point(0, control.Bounds.Top - (control.Bounds.Height) - MC_UITools.ScreenLayout.ControlPadding);
						break;
					}
					else if (control.Bounds.Bottom > formPanel.ClientRectangle.Bottom)
					{
						int val = control.Bounds.Bottom - formPanel.ClientRectangle.Bottom + MC_UITools.ScreenLayout.ControlPadding;
						this.formPanel.AutoScrollPosition = new Point(0, val);
						break;
					}
					else
					{
						break;
					}
				}
			}
			
			ResumeLayout();
		}
		#endregion
        
        #region EventHandlers
        /// <summary>
        /// Also called directly from OnResize with the form as sender, so both paths share one
        /// layout routine.
        /// </summary>
        private void inputPanel_EnabledChanged(object sender, EventArgs e)
		{
			OnInputPanelEnabledChanged();
		}
		#endregion

		#region Event Handler
		private void UseDockingForm_Activated(object sender, EventArgs e)
		{
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
            {
                inputPanel_EnabledChanged(sender, e);
            }
        }
		#endregion
	}
}
