/*
 * Shows and saves the download and update policy for one feed, or for the global policy stored
 * under id "0". The constructor builds the controls and FillFields loads the stored Policy into
 * combo boxes. Each combo's item order matches the index-mapping helpers, and its item text
 * matches the parsers used on save. Show All swaps the form to a list of feeds that have policies;
 * picking one replaces feedId and reloads the fields. Closing with OK parses the combo texts back
 * into seconds, counts, percentages and enum values, writes only what changed, queues server
 * updates and reschedules the auto-updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace SyvoRia
{
    /// <summary>
    /// Single-page dialog on FormPanel with two views, the policy editor and the feed list, toggled
    /// by menuItemShowAll_Click.
    /// </summary>
    public class MC_PolicyEditForm : MC_BaseDialogForm
    {
        /// <summary>
        /// Id of the policy being edited, with "0" meaning the global policy. It is replaced when a
        /// feed is picked from the list, so Closing saves to whichever feed was loaded last.
        /// </summary>
        string feedId;
        /// <summary>
        /// True from CBN_DROPDOWN until CBN_SELENDOK or CBN_SELENDCANCEL arrives. While it is true,
        /// comboBox_KeyDown leaves Up and Down to the open list.
        /// </summary>
        bool comboBoxListDown = false;

        #region UI Components

        private MC_BundleListView lvPolicyFeeds;
        private MC_ImageLabel lblFeedName;
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu;
        private MenuItem menuItemDone;
        private MenuItem menuItemEdit;
        private MenuItem menuItemMenu;
        private Label labelEnabled;
        private Label labelFrequency;
        private Label labelQuota;
        private Label labelKeepLast;
        private Label labelShowFeedSummary;
        private Label labelShowAll;
        private ComboBoxEx comboBoxPolicyEnabled;
        private ComboBoxEx comboBoxPolicyFrequency;
        private ComboBoxEx comboBoxUpdateTime;
        private ComboBoxEx comboBoxPolicyKeepLast;
        private ComboBoxEx comboBoxPolicyShowFeedSummary;
        private ComboBoxEx comboBoxPolicyQuota;
        private Label labelUpdateStartTime;
        private ComboBoxEx comboBoxDownloadImages;
        private Label labelDownloadImages;
        private MenuItem menuItemCancel;
        private MenuItem menuItemUseGlobal;
        private MenuItem menuItemShowAll;

        #endregion

        /// <summary>
        /// feedId must be set before FastInitializeComponent, which reads it to fill fields and
        /// decide visibility; a null id would fail at feedId.Length.
        /// </summary>
        public MC_PolicyEditForm(string feedId)
        {
            this.feedId = feedId;

            FastInitializeComponent();

            this.Closing += new System.ComponentModel.CancelEventHandler(this.MC_PolicyEditForm_Closing);
        }

        /// <summary>
        /// Disposes the component container before the base dialog disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out every editor control once per new layout in a single column at the same x and
        /// width. Each row sits one control height plus padding below the previous one. Example:
        /// height 20 and padding 4 give the feed name at y 4, the frequency label at 28 and its
        /// combo at 52. Any exception is swallowed so a layout failure doesn't end the form.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            try
            {
                if (!NeedsNewLayout)   // Make sure we only move and size once
                    return;

                base.OnResize(e);

                FormPanel.SuspendLayout();

                // Figure out screen sizes
                MC_UITools.CalculateScreenLayout(this.ClientSize.Height);

                // These sizes are valid only after CalculateScreenLayout has run for the current
                // client height.
                int width = MC_UITools.ScreenLayout.ControlWidth;
                int height = MC_UITools.ScreenLayout.ControlHeight;
                int pad = MC_UITools.ScreenLayout.ControlPadding;
                int xpad = MC_UITools.ScreenLayout.ControlPadding;
                int yoffset = 0;

                int offset = height + MC_UITools.ScreenLayout.ControlPadding;

                // Feed and Category names
                yoffset = xpad;
                this.lblFeedName.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelFrequency.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                // Combo boxes
                yoffset += offset;
                this.comboBoxPolicyFrequency.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelUpdateStartTime.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxUpdateTime.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelDownloadImages.Bounds = new Rectangle(pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxDownloadImages.Bounds = new Rectangle(pad, yoffset, width, height);

                yoffset += offset;
                this.labelEnabled.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxPolicyEnabled.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelKeepLast.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxPolicyKeepLast.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelQuota.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxPolicyQuota.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.labelShowFeedSummary.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;
                this.comboBoxPolicyShowFeedSummary.Bounds = new Rectangle(
                    pad, yoffset, width, height);

                yoffset += offset;

                // Make item size bigger on CE, so they are readable
                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Compact)
                {
                    // The cast truncates, so a control height of 21 gives an item height of 25 and
                    // 20 gives 24.
                    int itemHeight = (int)(height * 1.2);
                    foreach (Control ctrl in FormPanel.Controls)
                    {
                        if (ctrl is ComboBoxEx)
                            ((ComboBoxEx)ctrl).ItemHeight = itemHeight;
                    }
                }

                FormPanel.ResumeLayout();
            }
            catch (Exception) { }
        }

        #region Utility Routines

        /// <summary>
        /// Maps a media type to an index in BundleImages: audio gives 2, video gives 1 and anything
        /// else gives 0. Audio is tested first, so a type that counts as both gets 2.
        /// </summary>
        private int GetImageIndexFromType(string mediaType)
        {
            if (DataTools.IsAudioExtension(mediaType))
            {
                return 2;
            }

            if (DataTools.IsVideoExtension(mediaType))
            {
                return 1;
            }

            return 0;
        }

        #endregion

        #region UI Code

        /// <summary>
        /// Creates the menus and controls, fills each combo with its items, wires the handlers and
        /// parents everything to FormPanel, then calls FillFields. The PolicyEditGet* helpers
        /// return positions in these lists, and GetComboValue, GetFrequencyInSecs,
        /// GetAutoUpdateValue and GetBoolValue parse the item text. Reordering or rewording items
        /// changes what is loaded and saved; for example "30 Min" is saved as 30 * 60 seconds. The
        /// update-time combo gets 24 hourly entries from midnight, so its index equals the hour.
        /// </summary>
        private void FastInitializeComponent()
        {
            this.mainMenu = new MainMenu();
            this.menuItemDone = new MenuItem();
            this.menuItemMenu = new MenuItem();
            this.menuItemEdit = new MenuItem();
            this.menuItemShowAll = new MenuItem();
            this.lblFeedName = new MC_ImageLabel();
            this.labelEnabled = new Label();
            this.labelFrequency = new Label();
            this.labelQuota = new Label();
            this.labelKeepLast = new Label();
            this.labelShowFeedSummary = new Label();
            this.labelShowAll = new Label();
            this.comboBoxPolicyEnabled = new ComboBoxEx();
            this.comboBoxPolicyFrequency = new ComboBoxEx();
            this.comboBoxPolicyKeepLast = new ComboBoxEx();
            this.comboBoxPolicyShowFeedSummary = new ComboBoxEx();
            this.comboBoxPolicyQuota = new ComboBoxEx();
            this.labelUpdateStartTime = new Label();
            this.comboBoxUpdateTime = new ComboBoxEx();
            this.comboBoxDownloadImages = new ComboBoxEx();
            this.labelDownloadImages = new Label();
            this.menuItemCancel = new MenuItem();
            this.menuItemUseGlobal = new MenuItem();
            this.lvPolicyFeeds = new MC_BundleListView();
            this.SuspendLayout();

            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemMenu);

            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);

            // 
            // menuItemEdit
            // 
            this.menuItemEdit.Text = "Edit";
            this.menuItemEdit.Click += new System.EventHandler(this.menuItemShowAll_Click);

            // 
            // menuItemShowAll
            // 
            this.menuItemShowAll.Text = "Show All";
            this.menuItemShowAll.Click += new System.EventHandler(this.menuItemShowAll_Click);

            // 
            // menuItemMenu
            // 
            this.menuItemMenu.MenuItems.Add(this.menuItemCancel);
            this.menuItemMenu.MenuItems.Add(this.menuItemUseGlobal);
            this.menuItemMenu.MenuItems.Add(this.menuItemShowAll);
            this.menuItemMenu.Text = "Menu";

            // 
            // lblFeedName
            // 
            UpdateFeedNameLabel();

            // Frequency Caption
            this.labelFrequency.Text = "Update feed content every:";
            // 
            // comboBoxPolicyFrequency
            // 
            this.comboBoxPolicyFrequency.TabIndex = 0;
            this.comboBoxPolicyFrequency.Items.Clear();
            this.comboBoxPolicyFrequency.Items.Add("5 Min");
            this.comboBoxPolicyFrequency.Items.Add("30 Min");
            this.comboBoxPolicyFrequency.Items.Add("1 Hour");
            this.comboBoxPolicyFrequency.Items.Add("4 Hours");
            this.comboBoxPolicyFrequency.Items.Add("6 Hours");
            this.comboBoxPolicyFrequency.Items.Add("12 Hours");
            this.comboBoxPolicyFrequency.Items.Add("1 Day");
            this.comboBoxPolicyFrequency.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Update Time Caption
            this.labelUpdateStartTime.Text = "Update before:";
            // 
            // comboBoxUpdateTime
            // 
            this.comboBoxUpdateTime.TabIndex = 1;
            DateTime dt = new DateTime(1, 1, 1, 0, 0, 0);
            for (int i = 0; i < 24; i++)
            {
                string dtZone = dt.ToShortTimeString();
                this.comboBoxUpdateTime.Items.Add(dtZone);
                dt = dt.AddHours(1);
            }
            this.comboBoxUpdateTime.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Downloads Images in Description Caption
            this.labelDownloadImages.Text = "Download images in description:";
            // 
            // comboBoxDownloadImages
            // 
            this.comboBoxDownloadImages.TabIndex = 2;
            this.comboBoxDownloadImages.Items.Clear();
            this.comboBoxDownloadImages.Items.Add("Yes");
            this.comboBoxDownloadImages.Items.Add("No");
            this.comboBoxDownloadImages.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Auto Update Caption
            this.labelEnabled.Text = "Download Audio / Video:";
            // 
            // comboBoxPolicyEnabled
            // 
            this.comboBoxPolicyEnabled.TabIndex = 3;
            this.comboBoxPolicyEnabled.Items.Clear();
            this.comboBoxPolicyEnabled.Items.Add("Automatically");
            this.comboBoxPolicyEnabled.Items.Add("When Connected To PC");
            this.comboBoxPolicyEnabled.Items.Add("When Connected To Power");
            this.comboBoxPolicyEnabled.Items.Add("Only When I Choose");
            this.comboBoxPolicyEnabled.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Keep Last Caption
            this.labelKeepLast.Text = "How many last podcasts to keep:";
            // 
            // comboBoxPolicyKeepLast
            // 
            this.comboBoxPolicyKeepLast.TabIndex = 4;
            this.comboBoxPolicyKeepLast.Items.Clear();
            this.comboBoxPolicyKeepLast.Items.Add("1 Latest Podcast");
            this.comboBoxPolicyKeepLast.Items.Add("2 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("3 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("4 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("5 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("6 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("7 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("8 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("9 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("10 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("15 Latest Podcasts");
            this.comboBoxPolicyKeepLast.Items.Add("20 Latest Podcasts");
            this.comboBoxPolicyKeepLast.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Display Quota Caption
            this.labelQuota.Text = "Percent Usage Of Storage Card:";
            // 
            // comboBoxPolicyQuota
            // 
            this.comboBoxPolicyQuota.TabIndex = 5;
            this.comboBoxPolicyQuota.Items.Clear();
            this.comboBoxPolicyQuota.Items.Add("25 % Of Storage Card");
            this.comboBoxPolicyQuota.Items.Add("50 % Of Storage Card");
            this.comboBoxPolicyQuota.Items.Add("75 % Of Storage Card");
            this.comboBoxPolicyQuota.Items.Add("80 % Of Storage Card");
            this.comboBoxPolicyQuota.Items.Add("90 % Of Storage Card");
            this.comboBoxPolicyQuota.KeyDown += new KeyEventHandler(comboBox_KeyDown);

            // Show Feed Summary Caption
            this.labelShowFeedSummary.Text = "Display feed summary on home screen:";
            // 
            // comboBoxPolicyShowFeedSummary
            // 
            this.comboBoxPolicyShowFeedSummary.TabIndex = 6;
            this.comboBoxPolicyShowFeedSummary.Items.Clear();
            this.comboBoxPolicyShowFeedSummary.Items.Add("Yes");
            this.comboBoxPolicyShowFeedSummary.Items.Add("No");

            if (MC_Cache.ConfigObj.PluginFeedList.Contains(feedId))
                this.comboBoxPolicyShowFeedSummary.SelectedIndex = 0;
            else
                this.comboBoxPolicyShowFeedSummary.SelectedIndex = 1;

            if (feedId.Length > 0 && feedId != "0" && MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                labelShowFeedSummary.Visible = true;
                this.comboBoxPolicyShowFeedSummary.Visible = true;
            }
            else
            {
                labelShowFeedSummary.Visible = false;
                this.comboBoxPolicyShowFeedSummary.Visible = false;
            }

            // 
            // menuCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);

            // 
            // menuItemUseGlobal
            // 
            this.menuItemUseGlobal.Text = "Use Global Settings";
            this.menuItemUseGlobal.Click += new System.EventHandler(this.menuItemUseGlobal_Click);


            // Process messages
            this.FormPanel.WndMessageHandler += new WndMessageEventHandler(FormPanel_WndMessageHandler);

            // 
            // PolicyEditForm
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.comboBoxDownloadImages.Parent = this.FormPanel;
            this.labelDownloadImages.Parent = this.FormPanel;
            this.comboBoxUpdateTime.Parent = this.FormPanel;
            this.labelUpdateStartTime.Parent = this.FormPanel;
            this.comboBoxPolicyQuota.Parent = this.FormPanel;
            this.comboBoxPolicyShowFeedSummary.Parent = this.FormPanel;
            this.comboBoxPolicyEnabled.Parent = this.FormPanel;
            this.comboBoxPolicyFrequency.Parent = this.FormPanel;
            this.comboBoxPolicyKeepLast.Parent = this.FormPanel;
            this.labelEnabled.Parent = this.FormPanel;
            this.labelFrequency.Parent = this.FormPanel;
            this.labelQuota.Parent = this.FormPanel;
            this.labelKeepLast.Parent = this.FormPanel;
            this.labelShowFeedSummary.Parent = this.FormPanel;

            this.lblFeedName.Parent = this.FormPanel;

            this.Menu = this.mainMenu;

            this.KeyPreview = true;
            this.labelShowAll.Text = "Feeds with custom download policy:";
            this.labelShowAll.Visible = false;
            this.labelShowAll.Parent = this.FormPanel;

            this.lvPolicyFeeds.BackColor = System.Drawing.Color.White;
            this.lvPolicyFeeds.SmallImageList = MC_ResourceManager.Instance.BundleImages;
            this.lvPolicyFeeds.ItemActivate += new System.EventHandler(this.lvPolicyFeeds_ItemActivate);
            this.lvPolicyFeeds.SimpleListMode = true;
            this.lvPolicyFeeds.Visible = false;
            this.lvPolicyFeeds.Parent = this.FormPanel;

            FormPanel.Resize += new EventHandler(FormPanel_Resize);

            Load += new EventHandler(this.MC_PolicyEditForm_Load);

            FillFields();
            FormPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// For the global policy it shows a fixed caption and the default icon. Otherwise it looks
        /// up the cached feed summary: the favicon is preferred, then an icon for the media type.
        /// If no summary exists, the raw feed id is shown as the caption.
        /// </summary>
        private void UpdateFeedNameLabel()
        {
            if(Policy.IsGlobalPolicy(feedId))
            {
                lblFeedName.DisplayText = "Global update settings";

                // An empty media type is neither audio nor video, so this resolves to index 0.
                int imageIndex = this.GetImageIndexFromType("");

                // Set the correct node image
                lblFeedName.LabelIcon = MC_ResourceManager.Instance.BundleImages.Images[imageIndex];
            }
            else
            {
                // Returns null when the feed has no cached summary.
                FeedSummary fs = FeedSummaryCache.Instance.GetFeedSummary(feedId);

                if (fs != null)
                {
                    if (fs.FavIcon != null)
                    {
                        lblFeedName.LabelIcon = fs.FavIcon;
                    }
                    else
                    {
                        // A failed image lookup leaves the previous icon in place rather than
                        // aborting the caption update.
                        try
                        {
                            int imageIndex = this.GetImageIndexFromType(fs.MediaType);

                            // Set the correct node image
                            lblFeedName.LabelIcon = MC_ResourceManager.Instance.BundleImages.Images[imageIndex];
                        }
                        catch (Exception)
                        { }
                    }

                    lblFeedName.DisplayText = fs.Title;
                }
                else
                {
                    // No summary is cached, so the id itself is shown as the caption.
                    lblFeedName.DisplayText = feedId;
                }
            }
        }

        /// <summary>
        /// Places the feed list to fill the panel below one row reserved for labelShowAll. Example:
        /// panel height 300, control height 20 and padding 4 put the list at y 24 with height 276.
        /// It reads the shared ScreenLayout values that OnResize computes.
        /// </summary>
        private void FormPanel_Resize(object sender, EventArgs e)
        {
            lvPolicyFeeds.Bounds = new Rectangle(
                0, MC_UITools.ScreenLayout.ControlHeight + MC_UITools.ScreenLayout.ControlPadding, this.ClientRectangle.Width, this.FormPanel.ClientRectangle.Height - MC_UITools.ScreenLayout.ControlHeight - MC_UITools.ScreenLayout.ControlPadding);

            labelShowAll.Bounds = new Rectangle(MC_UITools.ScreenLayout.ControlPadding, 
                MC_UITools.ScreenLayout.ControlPadding, 
                MC_UITools.ScreenLayout.ControlWidth, 
                MC_UITools.ScreenLayout.ControlHeight);
        }
        #endregion UI Code

        #region Data to UI

        /// <summary>
        /// Loads the policy for feedId and the global policy into the combos. The quota always
        /// comes from the global policy, matching Closing, which writes the quota only to the
        /// global policy. The update-time index is the stored hour, so minutes are not shown. It
        /// runs again each time a feed is picked from the list, overwriting any unsaved choices.
        /// </summary>
        private void FillFields()
        {
            UpdateFeedNameLabel();

            // Closing treats a returned policy whose FeedId differs from feedId as meaning the
            // feed has no policy of its own, so the fields shown here come from that returned
            // policy.
            Policy policy = DataCache.Instance.Policies.GetPolicyById(this.feedId);
            Policy globalPolicy = DataCache.Instance.Policies.GetPolicyById("0");

            comboBoxPolicyFrequency.SelectedIndex = PolicyEditGetFrequencySetting(policy.UpdateFrequency);
            comboBoxDownloadImages.SelectedIndex = (policy.DownloadImages) ? 0 : 1;
            comboBoxPolicyEnabled.SelectedIndex = PolicyEditGetAutoUpdateSettings(policy.DownloadPolicy);
            comboBoxPolicyKeepLast.SelectedIndex = PolicyEditGetKeepRecentSetting(policy.KeepRecentPodcastsCount);
            comboBoxPolicyQuota.SelectedIndex = PolicyEditGetQuotaSetting(globalPolicy.MemoryQuota);
            // Items are hourly from 00:00, so hour 13 selects the fourteenth entry.
            comboBoxUpdateTime.SelectedIndex = policy.UpdateBaseTime.Hour;

            // The summary choice is offered only for a non-global feed on the Standard platform.
            // It is re-read here because feedId may have changed since construction.
            if (feedId.Length > 0 && feedId != "0" && MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                if (MC_Cache.ConfigObj.PluginFeedList.Contains(feedId))
                    this.comboBoxPolicyShowFeedSummary.SelectedIndex = 0;
                else
                    this.comboBoxPolicyShowFeedSummary.SelectedIndex = 1;
            }

            // Using global settings makes no sense for the global policy itself, so that menu item
            // is disabled.
            if(Policy.IsGlobalPolicy(feedId))
            {
                this.Text = "Update Settings";
                this.menuItemUseGlobal.Enabled = false;
            }
            else
            {
                this.Text = "Feed Settings";
                this.menuItemUseGlobal.Enabled = true;
            }
        }

        /// <summary>
        /// Toggles between the editor and the feed list; Show All, Edit and list activation all
        /// lead here. Entering the list selects its first row and swaps the soft keys to Edit and
        /// Cancel. Leaving it takes the focused row's feed id, reloads the fields and restores the
        /// editor menus, discarding any unsaved combo changes for the earlier feed.
        /// </summary>
        private void menuItemShowAll_Click(object sender, EventArgs e)
        {
            this.SuspendLayout();
            this.FormPanel.SuspendLayout();

            // Scroll back to the top before swapping views so the newly shown controls start at
            // the top.
            this.FormPanel.AutoScrollPosition = new Point(0, 0);

            bool showList = false;
            if (!lvPolicyFeeds.Visible)
            {
                showList = true;
            }
            else
            {
                showList = false;
            }

            lvPolicyFeeds.Visible = showList;
            labelShowAll.Visible = showList;

            lblFeedName.Visible = !showList;
            comboBoxDownloadImages.Visible = !showList;
            labelDownloadImages.Visible = !showList;
            comboBoxUpdateTime.Visible = !showList;
            labelUpdateStartTime.Visible = !showList;
            comboBoxPolicyQuota.Visible = !showList;
            comboBoxPolicyEnabled.Visible = !showList;
            comboBoxPolicyFrequency.Visible = !showList;
            comboBoxPolicyKeepLast.Visible = !showList;
            labelEnabled.Visible = !showList;
            labelFrequency.Visible = !showList;
            labelQuota.Visible = !showList;
            labelKeepLast.Visible = !showList;

            // The summary row stays hidden for the global policy and on non-Standard platforms,
            // whichever view is shown.
            if(!Policy.IsGlobalPolicy(feedId) && MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                labelShowFeedSummary.Visible = !showList;
                this.comboBoxPolicyShowFeedSummary.Visible = !showList;
            }
            else
            {
                labelShowFeedSummary.Visible = false;
                this.comboBoxPolicyShowFeedSummary.Visible = false;
            }

            // Both menus are emptied and rebuilt because the two views use different soft-key
            // sets.
            this.menuItemMenu.MenuItems.Clear();
            this.mainMenu.MenuItems.Clear();
            if (lvPolicyFeeds.Visible)
            {
                lvPolicyFeeds.SelectedIndex = 0;
                this.lvPolicyFeeds.Focus();
                this.mainMenu.MenuItems.Add(this.menuItemEdit);
                this.mainMenu.MenuItems.Add(this.menuItemCancel);
            }
            else
            {
                // From here on, this feed's policy is the one loaded and later saved by Closing.
                this.feedId = lvPolicyFeeds.FocusedItem.FeedId;

                FillFields();

                this.menuItemMenu.MenuItems.Add(this.menuItemCancel);
                this.menuItemMenu.MenuItems.Add(this.menuItemUseGlobal);
                this.menuItemMenu.MenuItems.Add(this.menuItemShowAll);
                this.mainMenu.MenuItems.Add(this.menuItemDone);
                this.mainMenu.MenuItems.Add(this.menuItemMenu);
                this.comboBoxPolicyFrequency.Focus();
            }

            this.FormPanel.ResumeLayout();
            this.ResumeLayout();
        }

        /// <summary>
        /// Activating a row acts like Edit: it leaves the list and opens that feed's settings.
        /// </summary>
        private void lvPolicyFeeds_ItemActivate(object sender, EventArgs e)
        {
            menuItemShowAll_Click(sender, e);
        }

        /// <summary>
        /// On the Compact platform, while no dropdown is open, Up and Down move focus to the next
        /// or previous tab stop instead of changing the selected item. Marking the key handled
        /// keeps the combo's value unchanged.
        /// </summary>
        private void comboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Compact)
            {
                if (comboBoxListDown == false)
                {
                    if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
                    {
                        SetNewTabStopFocus(FormPanel.Controls, e.KeyCode == Keys.Down);

                        e.Handled = true;
                    }
                }
            }
        }

        #endregion


        #region UI to Data

        /// <summary>
        /// Saves only when the dialog ends with OK. Quota and keep count take the leading number of
        /// the item text, so "15 Latest Podcasts" gives 15 and "80 % Of Storage Card" gives 80. The
        /// update time is parsed from the short time string, and only its hour and minute are
        /// compared. Errors are logged and the form is closed in every case.
        /// </summary>
        private void MC_PolicyEditForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (this.DialogResult != DialogResult.OK)
                    return;

                DateTime dtValue;
                Policy.DownloadMediaPolicy dlPolicy;

                int dl_frequency = GetFrequencyInSecs();
                dtValue = DateTime.Parse((string)comboBoxUpdateTime.SelectedItem);
                int dl_quota = GetComboValue(comboBoxPolicyQuota);
                int dl_keep_recent = GetComboValue(comboBoxPolicyKeepLast);
                dlPolicy = GetAutoUpdateValue(comboBoxPolicyEnabled);
                bool downloadImages = GetBoolValue(this.comboBoxDownloadImages);
                bool showSummary = false;

				// The home-screen summary list is changed, and the unread count refreshed, only
				// when the choice differs from current membership.
				if(feedId.Length > 0 && feedId != "0" && MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
				{
                    showSummary = GetBoolValue(comboBoxPolicyShowFeedSummary);
                    if (showSummary != MC_Cache.ConfigObj.PluginFeedList.Contains(feedId))
                    {
                        if (showSummary)
                        {
                            MC_Cache.ConfigObj.PluginFeedList.Add(feedId);
                        }
                        else
                        {
                            MC_Cache.ConfigObj.PluginFeedList.Remove(feedId);
                        }
                        MC_HomePlugin.SetUnreadFeedsCount();
                    }
                }

                // See if we have a policy or create one
                Policy policy = DataCache.Instance.Policies.GetPolicyById(this.feedId);
                
                bool changed = false;
                // A returned policy with a different FeedId means the feed had none, so a new
                // policy is built from every field and marked changed. Otherwise each field is
                // compared and only differences are written.
                if (feedId.Length > 0 && String.Compare(feedId, policy.FeedId) != 0)
                {
                    policy = new Policy(feedId, downloadImages, dlPolicy, dl_frequency, dtValue, dl_quota, dl_keep_recent, DateTime.Now);
                    DataCache.Instance.Policies.Add(policy);

                    changed = true;
                }
                else
                {
                    if (policy.DownloadImages != downloadImages)
                    {
                        policy.DownloadImages = downloadImages;
                        changed = true;
                    }

                    if (policy.DownloadPolicy != dlPolicy)
                    {
                        policy.DownloadPolicy = dlPolicy;
                        changed = true;
                    }

                    if (policy.UpdateFrequency != dl_frequency)
                    {
                        policy.UpdateFrequency = dl_frequency;
                        changed = true;
                    }

                    if(policy.UpdateBaseTime.Hour != dtValue.Hour || policy.UpdateBaseTime.Minute != dtValue.Minute)
                    {
                        policy.UpdateBaseTime = dtValue;
                        changed = true;
                    }

                    if (policy.KeepRecentPodcastsCount != dl_keep_recent)
                    {
                        policy.KeepRecentPodcastsCount = dl_keep_recent;
                        changed = true;
                    }
                }

                // The quota lives only on the global policy. If the edited policy is the global
                // one and also changed, the queue call below already sends it, so it is queued
                // here only in the other cases.
                Policy globalPolicy = DataCache.Instance.Policies.GetPolicyById("0");
                if(globalPolicy.MemoryQuota != dl_quota)
                {
                    globalPolicy.MemoryQuota = dl_quota;

                    if(policy != globalPolicy || (policy == globalPolicy && !changed))
                        MC_ServerActionQueue.Instance.AddUpdateServerPolicy(globalPolicy.FeedId, globalPolicy);

                    if(!changed)   // else the save below writes all policies
                        DataCache.Instance.Policies.Save();
                }

                if(changed)
                {
                    MC_ServerActionQueue.Instance.AddUpdateServerPolicy(policy.FeedId, policy);

                    DataCache.Instance.Policies.Save();

                    // When the auto-update offset didn't come from the server, a fresh one is
                    // generated and the configuration is persisted.
                    if (!MC_Cache.ConfigObj.IsAutoUpdateOffsetFromServer)
                    {
                        MC_Cache.ConfigObj.GenerateNewAutoUpdateOffset();
                        MC_Cache.ConfigObj.Serialize();
                    }
                }

                // Rescheduled on every OK close, changed or not, so the updater picks up the
                // current policies.
                MC_AutoUpdater.Instance.ScheduleNextUpdate();
            }
            catch (Exception ex)
            {
                // Any parse or save failure lands here; the change detection above may have
                // applied part of the edits to the in-memory policy already.
                MC_Logger.logException(ex.ToString(), "PolicyEdit_DoneClick: Error");
            }
            finally
            {
                Close();
            }

        }

        /// <summary>
        /// Builds the list's contents. The global entry is added to the collection during the loop
        /// and the other feeds only after it, so Global is always first. Feeds are sorted by title,
        /// and feeds with a policy but no cached summary are left out.
        /// </summary>
        private void MC_PolicyEditForm_Load(object sender, EventArgs e)
        {
            System.Collections.Generic.List<FeedSummary> fslist = new List<FeedSummary>();
            FeedSummaryCollection c = new FeedSummaryCollection();

            foreach (Policy item in DataCache.Instance.Policies)
            {
                if (Policy.IsGlobalPolicy(item.FeedId))
                {
                    c.Add(new FeedSummary("Global", "Global", 0, 0, "", "", "", "", "", "", false, false));
                    continue;
                }

                FeedSummary fs = FeedSummaryCache.Instance.GetFeedSummary(item.FeedId);
                if (fs != null)
                {
                    fslist.Add(fs);
                }
            }

            // string.Compare orders culture-sensitively, and a null title sorts before any other.
            fslist.Sort(delegate(FeedSummary fs1, FeedSummary fs2)
            {
                return string.Compare(fs1.Title, fs2.Title);
            });

            c.AddRange(fslist);

            lvPolicyFeeds.FeedSummaryCollection = c;
        }

        /// <summary>
        /// Maps the enum to positions in comboBoxPolicyEnabled. Any unlisted value shows as "Only
        /// When I Choose" at index 3.
        /// </summary>
        private int PolicyEditGetAutoUpdateSettings(Policy.DownloadMediaPolicy downloadPolicy)
        {
            switch (downloadPolicy)
            {
                case Policy.DownloadMediaPolicy.Automatically:
                    return 0;

                case Policy.DownloadMediaPolicy.WhenConnectedToPC:
                    return 1;

                case Policy.DownloadMediaPolicy.WhenConnectedToPower:
                    return 2;

                case Policy.DownloadMediaPolicy.Manually:
                    return 3;

                default:
                    return 3;
            }
        }

        /// <summary>
        /// Returns 1 for true and 0 for false.
        /// </summary>
        private int PolicyEditGetShowFeedSummary(bool enabled)
        {
            if (enabled)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Maps seconds to the frequency combo index. Any value not in the list, for example 7200,
        /// falls back to 0, which is "5 Min".
        /// </summary>
        private int PolicyEditGetFrequencySetting(int dl_frequency)
        {
            if (dl_frequency == 300) //5 mins
                return 0;
            if (dl_frequency == 1800) //30 mins
                return 1;
            else if (dl_frequency == 3600) //hour
                return 2;
            else if (dl_frequency == 14400) //4 hours
                return 3;
            else if (dl_frequency == 21600) //6 hours
                return 4;
            else if (dl_frequency == 43200) //12 hours
                return 5;
            else if (dl_frequency == 86400) //1 day
                return 6;

            return 0;
        }

        /// <summary>
        /// Maps a quota percentage to its combo index. An unlisted value such as 60 falls back to
        /// 4, which is 90 %.
        /// </summary>
        private int PolicyEditGetQuotaSetting(int dl_quota)
        {
            if (dl_quota == 25)
                return 0;
            else if (dl_quota == 50)
                return 1;
            else if (dl_quota == 75)
                return 2;
            else if (dl_quota == 80)
                return 3;
            else if (dl_quota == 90)
                return 4;

            return 4;
        }

        /// <summary>
        /// Counts 1 to 10 map to index count - 1; 11 to 15 map to 10 ("15") and anything larger
        /// maps to 11 ("20"). Example: 12 shows "15 Latest Podcasts" and saves as 15 if left
        /// unchanged.
        /// </summary>
        private int PolicyEditGetKeepRecentSetting(int dl_keep_recent)
        {
            if (dl_keep_recent <= 10)
                return dl_keep_recent - 1;
            else if (dl_keep_recent <= 15)
                return 10;

            return 11;
        }

        /// <summary>
        /// Requires a selection and item text that begins with an integer followed by a space; "25
        /// % Of Storage Card" gives 25.
        /// </summary>
        private int GetComboValue(ComboBoxEx ComboBox)
        {
            string selText = ComboBox.Items[ComboBox.SelectedIndex].ToString();
            string[] words = selText.Split(' ');

            return Int32.Parse(words[0]);
        }

        /// <summary>
        /// Picks the unit by substring, then multiplies by the leading number. "30 Min" gives 1800,
        /// "4 Hours" gives 14400 because it contains "Hour", and "1 Day" gives 86400. Text matching
        /// "never" in any case returns 0 before parsing, and text with no known unit yields 0
        /// because interval stays 0.
        /// </summary>
        private int GetFrequencyInSecs()
        {
            string selText = comboBoxPolicyFrequency.Items[comboBoxPolicyFrequency.SelectedIndex].ToString();
            int interval = 0;

            if (selText.IndexOf("Min") != -1)
            {
                interval = 60;
            }
            else if (selText.IndexOf("Hour") != -1)
            {
                interval = 60 * 60;
            }
            else if (selText.IndexOf("Day") != -1)
            {
                interval = 60 * 60 * 24;
            }
            else if (String.Compare(selText, "never", true) == 0)
            {
                return 0;
            }

            string[] words = selText.Split(' ');

            int num = Int32.Parse(words[0]);

            return num * interval;
        }

        /// <summary>
        /// Matches the exact item text; any other text maps to Manually, the same as "Only When I
        /// Choose".
        /// </summary>
        private Policy.DownloadMediaPolicy GetAutoUpdateValue(ComboBoxEx ComboBox)
        {
            string SelText = ComboBox.Items[ComboBox.SelectedIndex].ToString();
            if (SelText.CompareTo("Automatically") == 0)
                return Policy.DownloadMediaPolicy.Automatically;
            else if (SelText.CompareTo("When Connected To PC") == 0)
                return Policy.DownloadMediaPolicy.WhenConnectedToPC;
            else if (SelText.CompareTo("When Connected To Power") == 0)
                return Policy.DownloadMediaPolicy.WhenConnectedToPower;
            else if (SelText.CompareTo("Only When I Choose") == 0)
                return Policy.DownloadMediaPolicy.Manually;
            else
                return Policy.DownloadMediaPolicy.Manually;
        }

        /// <summary>
        /// Case-insensitive: only "Yes" counts as true.
        /// </summary>
        private bool GetBoolValue(ComboBoxEx comboBox)
        {
            string text = comboBox.Items[comboBox.SelectedIndex].ToString();
            if (String.Compare(text, "Yes", true) == 0)
                return true;
            else return false;

        }
        /// <summary>
        /// For a modal dialog, setting DialogResult closes it and raises Closing, which performs
        /// the save.
        /// </summary>
        private void menuItemDone_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Removes the feed's own policy locally and on the server, then reschedules. It ends with
        /// Cancel so Closing skips saving; otherwise Closing would find no policy for the feed and
        /// create a new one from the fields.
        /// </summary>
        private void menuItemUseGlobal_Click(object sender, EventArgs e)
        {
            if(!Policy.IsGlobalPolicy(feedId))
            {
                if (MessageBox.Show("Are you sure you want to use global settings for this feed?",
                    "SyvoFen",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    DataCache.Instance.Policies.RemovePolicyById(feedId);
                    DataCache.Instance.Policies.Save();
                    MC_ServerActionQueue.Instance.AddRemoveServerPolicy(feedId);
                    MC_AutoUpdater.Instance.ScheduleNextUpdate();

                    DialogResult = DialogResult.Cancel;
                }
            }
        }
        #endregion

        #region Window (WM_) Message Handling

        /// <summary>
        /// On the Compact platform it watches WM_COMMAND. The low word of wParam is the control id,
        /// the high word is the notification code and lParam is the control handle. For a combo box
        /// it records whether the dropdown is open. It never marks a message handled and always
        /// returns 0, so normal processing continues.
        /// </summary>
        private int FormPanel_WndMessageHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            bHandled = false;
            int intReturnValue = 0;

            if (uMsg == WinApi.WM_COMMAND)
            {
                ushort wNotifyCode = WinApi.HiWord((uint)wParam.ToInt32());
                ushort lItem = WinApi.LoWord((uint)wParam.ToInt32());
                IntPtr hControl = lParam;

                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Compact)
                {
                    // If no panel control owns the handle, the type stays Control, so the combo
                    // check below fails and the message is ignored.
                    Type objControlType = typeof(Control);
                    foreach (Control ctrlCurrent in FormPanel.Controls)
                    {
                        if (ctrlCurrent.Handle == hControl)
                        {
                            objControlType = ctrlCurrent.GetType();
                            break;
                        }
                    }

                    if (typeof(ComboBox).IsAssignableFrom(objControlType))
                    {
                        if (wNotifyCode == WinApi.CBN_DROPDOWN)
                        {
                            comboBoxListDown = true;
                        }
                        else if (wNotifyCode == WinApi.CBN_SELENDOK)
                        {
                            comboBoxListDown = false;
                        }
                        else if (wNotifyCode == WinApi.CBN_SELENDCANCEL)
                        {
                            comboBoxListDown = false;
                        }
                    }
                }
            }

            return intReturnValue;
        }
        #endregion Windows (WM_) Message Handling
    }
}
