/*
 * Shows a settings dialog made of labelled drop-down lists. It fills each list from the cached
 * configuration and writes back the changed choices when the dialog closes with anything but
 * Cancel. FastInitializeComponent builds the controls and wires the handlers, OnResize stacks them
 * in one column, and the Closing handler reads them back through the Get...Value helpers. On the
 * Mobile5 platform, the panel's WM_COMMAND handler and the shared KeyDown handler share the
 * comboBoxListDown flag, so Up and Down move between fields only while no list is open. ComboBoxEx
 * delays a tap until release and sets item height through window messages.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using OpenNETCF.Win32;
using Microsoft.WindowsMobile.Status;
using Microsoft.Win32;

namespace SyvoRia
{
	public class MC_DratarelOptions : MC_BaseDialogForm
	{
		/// <summary>
		/// Set to true by FormPanel_WndMessageHandler when a list drops down, and back to false
		/// when a choice is accepted or cancelled. comboBox_KeyDown reads it, and only on Mobile5,
		/// the one platform where the flag is ever updated.
		/// </summary>
		bool comboBoxListDown = false;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label lblAutoUpdate;
		private ComboBoxEx cbxAutoUpdate;
        private System.Windows.Forms.Label lblUpdateOnRoaming;
        private ComboBoxEx cbxUpdateOnRoaming;
        private ComboBoxEx cbxHomeScreen;
        private System.Windows.Forms.Label lblHomeScreen;
        private ComboBoxEx cbxStartOnBoot;
        private System.Windows.Forms.Label lblStartOnBoot;
        private ComboBoxEx cbxShowExtendedView;
        private System.Windows.Forms.Label lblShowExtendedView;
        private ComboBoxEx cbxUseExternalBrowser;
        private System.Windows.Forms.Label lblUseExternalBrowser;
		private System.Windows.Forms.MenuItem menuItemDone;
		private System.Windows.Forms.MenuItem menuItemCancel;
		private Label labelNotifyAboutNewRelease;
		private ComboBoxEx comboBoxNotifyAboutNewRelease;

		public MC_DratarelOptions()
		{
			FastInitializeComponent();
		}

		protected override void OnResize(EventArgs e)
		{
			// Skips both the base layout and this one when the base form reports that no new
			// layout is needed.
			if(!NeedsNewLayout) return;
			
			base.OnResize (e);
			
			// The layout metrics below come from MC_UITools.ScreenLayout, so they must be
			// recalculated for the current client height before they are read.
			MC_UITools.CalculateScreenLayout(ClientSize.Height);

			int controlWidth = MC_UITools.ScreenLayout.ControlWidth;
			int controlHeight = MC_UITools.ScreenLayout.ControlHeight;
			int controlPadding = MC_UITools.ScreenLayout.ControlPadding;
			// Each label and its list share one full-width column, and every control advances
			// currentTop by height plus padding. With padding 4 and height 20, the first label
			// sits at 4, its list at 28 and the next label at 52.
			int currentTop = MC_UITools.ScreenLayout.ControlPadding;
			int controlWithPaddingHeight = controlHeight + MC_UITools.ScreenLayout.ControlPadding;

            // Tab indexes are reassigned here in top-to-bottom order, replacing those set in
            // FastInitializeComponent, so keyboard order follows the visible order.
            int tabIndex = 0;

            lblShowExtendedView.Bounds = new Rectangle(controlPadding, currentTop, 
                controlWidth, controlHeight);
            currentTop += controlWithPaddingHeight;
            cbxShowExtendedView.Bounds = new Rectangle(controlPadding, currentTop, 
                controlWidth, controlHeight);
            cbxShowExtendedView.TabIndex = tabIndex;
            currentTop += controlWithPaddingHeight;
            tabIndex++;

			lblAutoUpdate.Bounds = new Rectangle(controlPadding, currentTop, 
				controlWidth, controlHeight);
			currentTop += controlWithPaddingHeight;
			cbxAutoUpdate.Bounds = new Rectangle(controlPadding, currentTop, 
				controlWidth, controlHeight);
            cbxAutoUpdate.TabIndex = tabIndex;
			currentTop += controlWithPaddingHeight;
            tabIndex++;

            lblUpdateOnRoaming.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            currentTop += controlWithPaddingHeight;
            cbxUpdateOnRoaming.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            cbxUpdateOnRoaming.TabIndex = tabIndex;
            currentTop += controlWithPaddingHeight;
            tabIndex++;

            // The home plug-in pair is placed and counted only on Standard. Elsewhere it stays
            // hidden, and the later pairs move up into its place.
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                lblHomeScreen.Bounds = new Rectangle(controlPadding, currentTop,
                    controlWidth, controlHeight);
                currentTop += controlWithPaddingHeight;
                cbxHomeScreen.Bounds = new Rectangle(controlPadding, currentTop,
                    controlWidth, controlHeight);
                cbxHomeScreen.TabIndex = tabIndex;
                currentTop += controlWithPaddingHeight;
                tabIndex++;
            }

            lblUseExternalBrowser.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            currentTop += controlWithPaddingHeight;
            cbxUseExternalBrowser.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            cbxUseExternalBrowser.TabIndex = tabIndex;
            currentTop += controlWithPaddingHeight;
            tabIndex++;

            lblStartOnBoot.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            currentTop += controlWithPaddingHeight;
            cbxStartOnBoot.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            cbxStartOnBoot.TabIndex = tabIndex;
            currentTop += controlWithPaddingHeight;
            tabIndex++;

            labelNotifyAboutNewRelease.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            currentTop += controlWithPaddingHeight;
            comboBoxNotifyAboutNewRelease.Bounds = new Rectangle(controlPadding, currentTop,
                controlWidth, controlHeight);
            comboBoxNotifyAboutNewRelease.TabIndex = tabIndex;
            currentTop += controlWithPaddingHeight;
            tabIndex++;

            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5)
            {
                // The cast truncates, so a control height of 21 gives a list item height of 25.
                int height = (int)(1.2 * controlHeight);
                // Only ComboBoxEx children get the taller items, because ItemHeight is that
                // class's own setter.
                foreach (Control ctrl in FormPanel.Controls)
                {
                    if (ctrl is ComboBoxEx)
                    {
                        ((ComboBoxEx)ctrl).ItemHeight = height;
                    }
                }
            }
		}

        /// <summary>
        /// Watches the panel's WM_COMMAND notifications to track whether a combo box list is open.
        /// It leaves bHandled false and returns 0, so the message still takes its normal path.
        /// </summary>
        private int FormPanel_WndMessageHandler(UInt32 uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            bHandled = false;
            int res = 0;

            if (uMsg == (UInt32)WinApi.WM_COMMAND)
            {
                // For WM_COMMAND, the high word of wParam holds the notification code and lParam
                // holds the sending control's window handle.
                UInt16 hiParam = WinApi.HiWord((UInt32)wParam);
                UInt16 loParam = WinApi.LoWord((UInt32)wParam);
                IntPtr hWnd = lParam;

                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5)
                {
                    // Starting from Control means that a handle belonging to none of the panel's
                    // children fails the ComboBox test below and changes nothing.
                    Type controlType = typeof(Control);

                    foreach (Control ctrl in FormPanel.Controls)
                    {
                        if (ctrl.Handle == hWnd)
                        {
                            controlType = ctrl.GetType();
                            break;
                        }
                    }

                    // IsAssignableFrom also accepts subclasses, so ComboBoxEx notifications pass
                    // this test.
                    if (typeof(ComboBox).IsAssignableFrom(controlType))
                    {
                        if (hiParam == (UInt16)WinApi.CBN_DROPDOWN)
                        {
                            comboBoxListDown = true;
                        }
                        else if (hiParam == (UInt16)WinApi.CBN_SELENDOK)
                        {
                            comboBoxListDown = false;
                        }
                        else if (hiParam == (UInt16)WinApi.CBN_SELENDCANCEL)
                        {
                            comboBoxListDown = false;
                        }
                    }
                }
            }

            return res;
        }

		private void FastInitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.lblShowExtendedView = new System.Windows.Forms.Label();
            this.cbxShowExtendedView = new SyvoRia.ComboBoxEx();
			this.lblAutoUpdate = new System.Windows.Forms.Label();
			this.cbxAutoUpdate = new SyvoRia.ComboBoxEx();
            this.lblUpdateOnRoaming = new System.Windows.Forms.Label();
            this.cbxUpdateOnRoaming = new SyvoRia.ComboBoxEx();
            this.cbxHomeScreen = new SyvoRia.ComboBoxEx();
            this.lblHomeScreen = new System.Windows.Forms.Label();
            this.cbxStartOnBoot = new SyvoRia.ComboBoxEx();
            this.lblStartOnBoot = new System.Windows.Forms.Label();
            this.cbxUseExternalBrowser = new SyvoRia.ComboBoxEx();
            this.lblUseExternalBrowser = new System.Windows.Forms.Label();
			this.menuItemDone = new System.Windows.Forms.MenuItem();
			this.menuItemCancel = new System.Windows.Forms.MenuItem();
			this.labelNotifyAboutNewRelease = new System.Windows.Forms.Label();
			this.comboBoxNotifyAboutNewRelease = new SyvoRia.ComboBoxEx();
			
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItemDone);
			this.mainMenu1.MenuItems.Add(this.menuItemCancel);

            // lblShowExtendedView
            // 
            this.lblShowExtendedView.Text = "Default view for feeds:";

            // cbxShowExtendedView
            this.cbxShowExtendedView.Items.Add("List View");
            this.cbxShowExtendedView.Items.Add("Extended View");
            this.cbxShowExtendedView.Items.Add("All Extended View");
            this.cbxShowExtendedView.SelectedIndex = (int)MC_Cache.ConfigObj.ShowArticlesMode;
            this.cbxShowExtendedView.TabIndex = 0;
            this.cbxShowExtendedView.GotFocus += new EventHandler(cbxShowExtendedView_GotFocus);
            this.cbxShowExtendedView.KeyDown += new KeyEventHandler(comboBox_KeyDown);

			// lblAutoUpdate
			// 
			this.lblAutoUpdate.Text = "Enable auto update:";

			// cbxAutoUpdate
			this.cbxAutoUpdate.Items.Add("Yes");
			this.cbxAutoUpdate.Items.Add("No");
			this.cbxAutoUpdate.SelectedIndex = MC_Cache.ConfigObj.AutoUpdateDisabled ? 1 : 0;
            this.cbxAutoUpdate.TabIndex = 1;
            this.cbxAutoUpdate.GotFocus += new EventHandler(cbxAutoUpdate_GotFocus);
            this.cbxAutoUpdate.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // lblUpdateOnRoaming
            // 
            this.lblUpdateOnRoaming.Text = "Enable Auto Update while Roaming:";

            // cbxUpdateOnRoaming
            this.cbxUpdateOnRoaming.Items.Add("Yes");
            this.cbxUpdateOnRoaming.Items.Add("No");
            this.cbxUpdateOnRoaming.SelectedIndex = MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled ? 1 : 0;
            this.cbxUpdateOnRoaming.TabIndex = 2;
            this.cbxUpdateOnRoaming.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                // lblHomeScreen
                // 
                this.lblHomeScreen.Text = "Enable SyvoFen Home Plug-in:";

                // cbxHomeScreen
                this.cbxHomeScreen.Items.Add("No");
                this.cbxHomeScreen.Items.Add("Yes");
                this.cbxHomeScreen.SelectedIndex = MC_HomePlugin.IsPluginEnabled ? 1 : 0;
                this.cbxHomeScreen.TabIndex = 3;
            }
            else
            {
                this.lblHomeScreen.Visible = false;
                this.cbxHomeScreen.Visible = false;
            }

            // lblUseExternalBrowser
            // 
            this.lblUseExternalBrowser.Text = "View Read More links:";

            // cbxUseExternalBrowser
            this.cbxUseExternalBrowser.Items.Add("In SyvoFen");
            this.cbxUseExternalBrowser.Items.Add("In Default Web Browser");
            this.cbxUseExternalBrowser.SelectedIndex = MC_Cache.ConfigObj.UseExternalBrowser ? 1 : 0;
            this.cbxUseExternalBrowser.TabIndex = 4;
            this.cbxUseExternalBrowser.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // lblStartOnBoot
            // 
            this.lblStartOnBoot.Text = "Start SyvoFen when phone starts:";

            // cbxStartOnBoot
            this.cbxStartOnBoot.Items.Add("No");
            this.cbxStartOnBoot.Items.Add("Yes");

			if (!MC_StorageManager.IsBootStartEnabled())
			{
				this.cbxStartOnBoot.SelectedIndex = 0;
			}
			else
			{
				this.cbxStartOnBoot.SelectedIndex = 1;
			}

			this.cbxStartOnBoot.TabIndex = 4;
            this.cbxStartOnBoot.KeyDown += new KeyEventHandler(comboBox_KeyDown);

			this.labelNotifyAboutNewRelease.Text = "Notify about new release:";
			this.comboBoxNotifyAboutNewRelease.Items.Add("No");
			this.comboBoxNotifyAboutNewRelease.Items.Add("Yes");
			this.comboBoxNotifyAboutNewRelease.TabIndex = 5;
			this.comboBoxNotifyAboutNewRelease.SelectedIndex = MC_Cache.ConfigObj.CheckForLatestVersion ? 1 : 0;
            this.comboBoxNotifyAboutNewRelease.KeyDown += new KeyEventHandler(comboBox_KeyDown);

			// menuItemDone
			// 
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
			// 
			// menuItemCancel
			// 
			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);

            FormPanel.WndMessageHandler += new WndMessageEventHandler(FormPanel_WndMessageHandler);
			// 
			// MC_DratarelOptions
			// 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 266);

            this.cbxShowExtendedView.Parent = this.FormPanel;
            this.lblShowExtendedView.Parent = this.FormPanel;
            this.cbxStartOnBoot.Parent = this.FormPanel;
            this.lblStartOnBoot.Parent = this.FormPanel;
            this.cbxHomeScreen.Parent = this.FormPanel;
            this.lblHomeScreen.Parent = this.FormPanel;
            this.cbxUpdateOnRoaming.Parent = this.FormPanel;
            this.lblUpdateOnRoaming.Parent = this.FormPanel;
            this.cbxAutoUpdate.Parent = this.FormPanel;
            this.lblAutoUpdate.Parent = this.FormPanel;
            this.cbxUseExternalBrowser.Parent = this.FormPanel;
            this.lblUseExternalBrowser.Parent = this.FormPanel;
			this.comboBoxNotifyAboutNewRelease.Parent = this.FormPanel;
			this.labelNotifyAboutNewRelease.Parent = this.FormPanel;
			this.Menu = this.mainMenu1;
			this.Text = "Application Settings";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MC_DratarelOptions_Closing);
		}

		private void comboBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5)
			{
				// WM5 fix of focus control using keyboard when the list of ComboBox is opened
				ComboBox cb = (ComboBox)sender;
				if (!comboBoxListDown)
				{
					// Up or Down while no list is open moves focus to the next or previous tab
					// stop on the panel, with Down passed as true. Marking the key handled stops
					// further processing of it.
					if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
					{
						SetNewTabStopFocus(FormPanel.Controls, e.KeyCode == Keys.Down);
						e.Handled = true;
					}
				}
			}
		}

        private void cbxShowExtendedView_GotFocus(object sender, EventArgs e)
        {
            // This is the topmost list, so focusing it scrolls the form back to the top.
            AutoScrollPosition = new Point(0, 0);
        }

		/// <summary>
		/// Copies the chosen settings into the cached configuration and saves the configuration
		/// only if some setting changed.
		/// </summary>
		private void MC_DratarelOptions_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			bool changed = false;

			try
			{
				// Save changes
				if(this.DialogResult == DialogResult.Cancel) return;

				bool autoUpdateDisabled = !GetComboBoxBoolValue(cbxAutoUpdate);
                bool updateOnRoamingDisabled = !GetComboBoxBoolValue(cbxUpdateOnRoaming);
	            ArticleListMode showArticlesMode = GetArticleListModeValue(cbxShowExtendedView);
				bool checkForLatestVersion = GetComboBoxBoolValue(comboBoxNotifyAboutNewRelease);
                bool useExternalBrowser = GetUseExternalBrowserValue(cbxUseExternalBrowser);
				// Boot start is applied on every non-cancelled close, whether or not it changed,
				// and it does not set changed.
				int bootStart = GetBootStartValue(cbxStartOnBoot);

				MC_StorageManager.EnableBootStart(bootStart);

                if (MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled != updateOnRoamingDisabled)
                {
                    changed = true;
                    MC_Cache.ConfigObj.AutoUpdateOnRoamingDisabled = updateOnRoamingDisabled;

                    // Both auto-update settings reschedule the next update as soon as one of them
                    // changes, so the new value takes effect without a restart.
                    MC_AutoUpdater.Instance.ScheduleNextUpdate();
                }

                if (MC_Cache.ConfigObj.ShowArticlesMode != showArticlesMode)
                {
                    changed = true;
                    MC_Cache.ConfigObj.ShowArticlesMode = showArticlesMode;
                    // Only a change of article list mode refreshes the channel view.
                    MC_UITools.RefreshChannelView("");
                }

                if (MC_Cache.ConfigObj.AutoUpdateDisabled != autoUpdateDisabled)
				{
					changed = true;
					MC_Cache.ConfigObj.AutoUpdateDisabled = autoUpdateDisabled;

					MC_AutoUpdater.Instance.ScheduleNextUpdate();
				}

				if (MC_Cache.ConfigObj.CheckForLatestVersion != checkForLatestVersion)
				{
					changed = true;
					MC_Cache.ConfigObj.CheckForLatestVersion = checkForLatestVersion;
				}

                if (MC_Cache.ConfigObj.UseExternalBrowser != useExternalBrowser)
                {
                    changed = true;
                    MC_Cache.ConfigObj.UseExternalBrowser = useExternalBrowser;
                }

                // The home plug-in list is filled only on Standard, so it is read only there.
                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                {
                    bool useHomePlugin = GetComboBoxBoolValue(cbxHomeScreen);
                    if (useHomePlugin != MC_HomePlugin.IsPluginEnabled)
                    {
                        changed = true;
                        MC_HomePlugin.Enable(useHomePlugin);
                    }
                }
			}
			catch (Exception)
			{
			}
			finally
			{
				// The handler detaches itself unless the close was cancelled, so it runs at most
				// once for a close that goes through.
				if(!e.Cancel)
				{
					this.Closing -= new CancelEventHandler(MC_DratarelOptions_Closing);
				}

				if(changed)
				{
					// Serializing in finally saves whatever settings were already copied, even if
					// a later step threw.
					MC_Cache.ConfigObj.Serialize();
				}
			}
		}

        private void cbxAutoUpdate_GotFocus(object sender, EventArgs e)
        {
        }

        private void menuItemDone_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

		private bool GetComboBoxBoolValue(ComboBox comboBox)
		{
			// This needs a selection, and FastInitializeComponent gives every list one. The match
			// is case-insensitive: "Yes" gives true, and "No" or any other text gives false.
			string comboBoxValue = comboBox.Items[comboBox.SelectedIndex].ToString();

			if(String.Compare(comboBoxValue, "yes", true) == 0) return true;

			// Default - no
			return false;
		}

        private ArticleListMode GetArticleListModeValue(ComboBox comboBox)
        {
            // Relies on the item order matching the enum order, as set up in
            // FastInitializeComponent.
            return (ArticleListMode)comboBox.SelectedIndex;
        }

        private bool GetUseExternalBrowserValue(ComboBox comboBox)
        {
            string comboBoxValue = comboBox.Items[comboBox.SelectedIndex].ToString();

            // "In SyvoFen" contains the substring, so it gives false. "In Default Web Browser"
            // does not, so it gives true.
            if (comboBoxValue.IndexOf("syvofen", 0, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            // Default - use external
            return true;
        }

		private int GetBootStartValue(ComboBox comboBox)
		{
			string comboBoxValue = comboBox.Items[comboBox.SelectedIndex].ToString();

			// "No" maps to -1 and "Yes" maps to 0. That number is passed as-is to
			// MC_StorageManager.EnableBootStart.
			if(String.Compare(comboBoxValue, "no", true) == 0) return -1;
			if(String.Compare(comboBoxValue, "yes", true) == 0) return 0;

			// Default - no
			return -1;
		}

		private void menuItemCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
		#region Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion
	}

    /// <summary>
    /// A drop-down-list combo box that hooks its own window messages. It holds back a tap until the
    /// finger lifts, drops the tap if the control moved in between, and gets its drop state and
    /// item height through combo box messages.
    /// </summary>
    public class ComboBoxEx : System.Windows.Forms.ComboBox
    {
        private const int CB_SETITEMHEIGHT = 0x153;
        private const int CB_GETDROPPEDSTATE = 0x157;

        /// <summary>
        /// The hook is created in the constructor and detached in OnHandleDestroyed, after the
        /// handler has been removed.
        /// </summary>
        private MC_WindowHook wndHook;
        /// <summary>
        /// Non-null while a swallowed button-down is waiting for its button-up. Only its null state
        /// is tested.
        /// </summary>
        private MouseEventArgs lbd;
        /// <summary>
        /// The control bounds captured at button-down. If they differ at button-up, the control
        /// moved, for example through scrolling, and the tap is dropped.
        /// </summary>
        private Rectangle bounds = Rectangle.Empty;

        public ComboBoxEx()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            wndHook = new MC_WindowHook(this);
            wndHook.WndMessageHandler += new WndMessageEventHandler(wndHook_WndMessageHandler);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            wndHook.WndMessageHandler -= new WndMessageEventHandler(wndHook_WndMessageHandler);
            wndHook.Detach();
            base.OnHandleDestroyed(e);
        }

        private int wndHook_WndMessageHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            if (uMsg == (uint)WinApi.WM_LBUTTONDOWN || uMsg == (uint)WinApi.WM_LBUTTONUP ||
                uMsg == (uint)WinApi.WM_MOUSEMOVE)
            {
                MouseEventArgs e = new MouseEventArgs(
                    MouseButtons.None,
                    0,
                    WinApi.LoWord((uint)lParam),
                    WinApi.HiWord((uint)lParam),
                    0);

                if (uMsg == (uint)WinApi.WM_LBUTTONDOWN)
                {
                    if (lbd == null)
                    {
                        // The first button-down is swallowed and recorded. A second one while a
                        // press is pending falls through to normal handling.
                        bHandled = true;
                        lbd = e;
                        bounds = this.Bounds;
                    }
                }
                else if (uMsg == (uint)WinApi.WM_LBUTTONUP)
                {
                    if (lbd != null)
                    {
                        if (this.Bounds == bounds)
                        {
                            // SendMessage runs synchronously. The re-sent button-down reaches this
                            // hook while lbd is still set, so it is not swallowed and reaches the
                            // control as a real press.
                            OpenNETCF.Win32.Win32Window.SendMessage(this.Handle, WinApi.WM_LBUTTONDOWN, (int)wParam, (int)lParam);
                        }
                    }

                    // Cleared on every button-up, including after a dropped tap, so the next press
                    // starts fresh.
                    lbd = null;
                }
            }

            return 0;
        }

        public bool DroppedDown
        {
            get
            {
                IntPtr res = OpenNETCF.Win32.Win32Window.SendMessage(this.Handle, CB_GETDROPPEDSTATE, 0, 0);
                // CB_GETDROPPEDSTATE returns nonzero while the list is shown.
                if (res != IntPtr.Zero)
                    return true;
                return false;
            }
        }

        public int ItemHeight
        {
            set
            {
                // Sends CB_SETITEMHEIGHT with wParam 0 and the new height in lParam. A getter is
                // not provided.
                OpenNETCF.Win32.Win32Window.SendMessage(this.Handle, CB_SETITEMHEIGHT, 0, value);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
        }
    }
}
