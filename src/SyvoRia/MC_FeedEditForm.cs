/*
 * Either adds a feed URL to one of the user's own bundles or changes the URL of an existing
 * user-owned feed, depending on whether the constructor's feed id is empty.
 * FastInitializeComponent builds the controls inside the base FormPanel, and OnResize stacks them
 * vertically. Load either fills the bundle list or loads the feed's current URL, closing with
 * Cancel when the user has nothing to act on. Done and Cancel only set DialogResult. All saving
 * happens in the Closing handler, which writes to DataCache, FeedSummaryCache and the server
 * action queue, then detaches itself once closing is not cancelled.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Xml.Serialization;
using System.ComponentModel;

namespace SyvoRia
{
    /// <summary>
    /// Dialog for adding a feed to a personal bundle or editing a user-created feed.
    /// </summary>
    public class MC_FeedEditForm : MC_BaseDialogForm
    {
        /// <summary>
        /// Combo box entry that carries the bundle ids; ToString returns Title so the list shows
        /// the bundle name.
        /// </summary>
        private struct BundleItem
        {
            public string Title;
            public string BundleId;
            public string BundleOwnerId;

            public BundleItem(string title, string bundleId, string bundleOwnerId)
            {
                Title = title;
                BundleId = bundleId;
                BundleOwnerId = bundleOwnerId;
            }

            public override string ToString()
            {
                return Title;
            }
        }

        /// <summary>
        /// Set by the Closing handler to the new subscription in add mode, or to the first
        /// rewritten one in edit mode; otherwise it stays null.
        /// </summary>
        private Subscription editedSubscription = null;
        public Subscription EditedSubscription
        {
            get { return editedSubscription; }
        }

        private System.ComponentModel.IContainer components;
		private MainMenu mainMenu;
		private MenuItem menuItemDone;
		private MenuItem menuItemCancel;
		private Label lblFeedUrl;
		private Label lblUserId;
		private Label lblUserPassword;
		private Label lblBundle;
		private ComboBoxEx cbxBundle;
		private TextBox tbxUrl;
		private TextBox tbxUserId;
		private TextBox tbxUserPassword;

		public MC_FeedEditForm() : this("")
		{
        }
        /// <summary>
        /// An empty string selects add mode; a null constructor argument is kept as empty, so later
        /// Length checks need no null test.
        /// </summary>
        private string feedId = "";
		/// <summary>
		/// Filled by Load in edit mode; the Closing handler compares the new URL against it.
		/// </summary>
		private string originalUrl = "";
		private string originalUserId = "";
		private string originalUserPassword = "";
	    public MC_FeedEditForm(string feedId)
		{
            if (feedId != null)
            {
                this.feedId = feedId;
            }

            FastInitializeComponent();
		}

        /// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Overrides
        /// <summary>
        /// Lays out only when the base class accepts the new bounds. base.OnResize runs first so
        /// FormPanel is sized before the controls are placed. Rows step by height plus padding:
        /// height 20 and padding 4 put label, URL box, label and combo at Y 4, 28, 52 and 76.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (NeedsNewLayout)
            {
                base.OnResize(e);

                #region Layout
                // Recomputes ScreenLayout from the current client height before its values are
                // read below.
                MC_UITools.CalculateScreenLayout(ClientSize.Height);

                int controlWidth = MC_UITools.ScreenLayout.ControlWidth;
                int controlHeight = MC_UITools.ScreenLayout.ControlHeight;
                int globalX = MC_UITools.ScreenLayout.ControlPadding;
                int globalY = MC_UITools.ScreenLayout.ControlPadding;

                int globalYIncrement = MC_UITools.ScreenLayout.ControlHeight + MC_UITools.ScreenLayout.ControlPadding;

                lblFeedUrl.Bounds = new Rectangle(globalX, globalY, controlWidth, controlHeight);
                globalY += globalYIncrement;
                tbxUrl.Bounds = new Rectangle(globalX, globalY, controlWidth, controlHeight);
                globalY += globalYIncrement;

                lblBundle.Bounds = new Rectangle(globalX, globalY, controlWidth, controlHeight);
                globalY += globalYIncrement;
                cbxBundle.Bounds = new Rectangle(globalX, globalY, controlWidth, controlHeight);
                globalY += globalYIncrement;
                
                #region ItemHeight
                // On Professional, the combo item height is 1.2 times the control height (20 gives
                // 24), with the int cast dropping any fraction.
                if(MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
                {
                    int itemHeight = (int)(1.2 * controlHeight);

                    foreach (Control control in FormPanel.Controls)
                    {
                        if (control is ComboBoxEx)
                        {
                            ((ComboBoxEx)control).ItemHeight = itemHeight;
                        }
                    }
                }
                #endregion
                #endregion
            }
        }
        #endregion
        
        #region Initialize and CleanUp
        /// <summary>
        /// Builds the controls and parents them to FormPanel. This must happen in the constructor,
        /// before Load, because the base Load handler wires focus and key handling only to controls
        /// already in FormPanel. The base constructor subscribed its Load handler first, so that
        /// handler runs before MC_FeedEditForm_Load.
        /// </summary>
        private void FastInitializeComponent()
        {
            this.mainMenu = new MainMenu();
            this.menuItemDone = new MenuItem();
            this.menuItemCancel = new MenuItem();
            this.lblFeedUrl = new System.Windows.Forms.Label();
            this.lblUserId = new System.Windows.Forms.Label();
            this.lblUserPassword = new System.Windows.Forms.Label();
            this.lblBundle = new System.Windows.Forms.Label();
            this.tbxUrl = new System.Windows.Forms.TextBox();
            this.tbxUserId = new System.Windows.Forms.TextBox();
            this.tbxUserPassword = new System.Windows.Forms.TextBox();
            this.cbxBundle = new ComboBoxEx();

            this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemCancel);
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            this.lblFeedUrl.Text = "Feed URL (XML URL):";
            this.tbxUrl.TabIndex = 0;
            this.tbxUrl.Text = "http://";
            this.tbxUrl.GotFocus += new System.EventHandler(this.tbxUrl_GotFocus);
            MC_WinAPIHelper.RemoveBorder(tbxUrl);
            this.lblBundle.Text = "Add to bundle:";
            this.cbxBundle.TabIndex = 3;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.tbxUrl.Parent = this.FormPanel;
            this.cbxBundle.Parent = this.FormPanel;
            this.lblBundle.Parent = this.FormPanel;
            this.lblFeedUrl.Parent = this.FormPanel;
            this.Menu = mainMenu;
            this.Load += new EventHandler(MC_FeedEditForm_Load);
            this.Closing += new CancelEventHandler(MC_FeedEditForm_Closing);

            if(feedId != null && feedId.Length>0)
                this.Name = "Edit feed";
            else
                this.Name = "Add feed";
        }

        /// <summary>
        /// Builds a fixed-position layout that adds the controls directly to the form rather than
        /// to FormPanel; the constructors use FastInitializeComponent instead.
        /// </summary>
        private void InitializeComponent() 
		{
			this.mainMenu = new MainMenu();
			this.menuItemDone = new MenuItem();
			this.menuItemCancel = new MenuItem();
			this.lblFeedUrl = new System.Windows.Forms.Label();
			this.lblBundle = new System.Windows.Forms.Label();
			this.cbxBundle = new ComboBoxEx();
			this.tbxUrl = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuItemDone);
			this.mainMenu.MenuItems.Add(this.menuItemCancel);
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
			// 
			// lblFeedUrl
			// 
			this.lblFeedUrl.Location = new System.Drawing.Point(3, 20);
			this.lblFeedUrl.Name = "lblFeedUrl";
			this.lblFeedUrl.Size = new System.Drawing.Size(100, 20);
			this.lblFeedUrl.Text = "label1";
			// 
			// lblBundle
			// 
			this.lblBundle.Location = new System.Drawing.Point(3, 40);
			this.lblBundle.Name = "lblBundle";
			this.lblBundle.Size = new System.Drawing.Size(100, 20);
			this.lblBundle.Text = "label1";
			// 
			// cbxBundle
			// 
			this.cbxBundle.Location = new System.Drawing.Point(3, 63);
			this.cbxBundle.Name = "cbxBundle";
			this.cbxBundle.Size = new System.Drawing.Size(100, 22);
			this.cbxBundle.TabIndex = 1;
			// 
			// tbxUrl
			// 
			this.tbxUrl.Location = new System.Drawing.Point(3, 91);
			this.tbxUrl.Name = "tbxUrl";
			this.tbxUrl.Size = new System.Drawing.Size(100, 21);
			this.tbxUrl.TabIndex = 0;
			this.tbxUrl.Text = "textBox1";
			// 
			// MC_FeedEditForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.tbxUrl);
			this.Controls.Add(this.cbxBundle);
			this.Controls.Add(this.lblBundle);
			this.Controls.Add(this.lblFeedUrl);
			this.Menu = this.mainMenu;
			this.Name = "MC_FeedEditForm";
			this.Text = "EditFeed";
			this.Load += new EventHandler(MC_FeedEditForm_Load);
			this.ResumeLayout(false);

		}
        #endregion

        #region Event Handlers
        /// <summary>
        /// Commits the dialog, and does nothing when the result is Cancel. Add mode creates the
        /// bundle in DataCache if it is missing, inserts a feed summary keyed by a hash of the URL,
        /// adds it to the bundle and the reserved bundle, and appends a subscription. Edit mode
        /// rewrites only when the trimmed URL differs from the loaded one; otherwise DialogResult
        /// becomes Cancel so the caller sees no change.
        /// </summary>
        private void MC_FeedEditForm_Closing(object sender, CancelEventArgs e)
		{
			try
			{
				if (DialogResult == DialogResult.Cancel)
				{
					// do not care
					return;
				}

                if (feedId.Length == 0)
                {
                    //add mode
                    BundleItem lbBundleItem = (BundleItem) cbxBundle.SelectedItem;

                    Bundle bundle = DataCache.Instance.GetBundle(lbBundleItem.BundleId);

                    if (bundle == null)
                    {
                        bundle = new Bundle(lbBundleItem.BundleId, lbBundleItem.BundleOwnerId, lbBundleItem.Title, "");
                        DataCache.Instance.Bundles.Add(bundle);
                    }

                    FeedSummary feedSummary;

                    feedSummary = new FeedSummary(tbxUrl.Text, DataTools.GetHash(tbxUrl.Text),
                        0, 0, "html", "", "", tbxUrl.Text, tbxUrl.Text, tbxUrl.Text, false, false);
                    FeedSummaryCache.Instance.Insert(feedSummary);

                    bundle.BundleItems.Add(feedSummary);
                    DataCache.Instance.Bundles.Save();
                    DataCache.Instance.Bundles.InsertToReservedBundle(feedSummary);

                    // The order number follows the current count, so 5 subscriptions give 6.
                    int newOrderNum = DataCache.Instance.Subscriptions.Count + 1;

                    Subscription subscription =
                        new Subscription(newOrderNum, tbxUrl.Text, DataTools.GetHash(tbxUrl.Text), tbxUrl.Text,
                        "", "", bundle.Title, true, false, false, tbxUrl.Text, tbxUrl.Text, false, bundle.BundleId, bundle.BundleOwnerId);

                    this.editedSubscription = subscription;
                    DataCache.Instance.Subscriptions.Add(subscription);

                    DataCache.Instance.Subscriptions.Save();
                }
                else
                {
                    //edit mode
                    string newUrl = tbxUrl.Text.Trim();
                    string newUserId = tbxUserId.Text;
                    string newUserPassword = tbxUserPassword.Text;

                    bool isPublished = false;
                    // The comparison ignores case, so changing only the letter case counts as
                    // unchanged and cancels.
                    if (string.Compare(originalUrl, newUrl, true) != 0)
                    {
                        foreach (Subscription subscription in DataCache.Instance.Subscriptions)
                        {
                            // Matches every subscription of this feed owned by the configured user
                            // outside "All Feeds", so a feed in several bundles is rewritten in
                            // each.
                            if (subscription.BundleName != "All Feeds" &&
                                string.Compare(subscription.FeedId, feedId, true) == 0 &&
                                string.Compare(subscription.BundleOwnerId, MC_Cache.ConfigObj.DratarelUserId, true) == 0
                                )
                            {
                                //change only user maintained feeds
                                if (string.Compare(subscription.Title, subscription.RssUrl, true) == 0)
                                {
                                    //if title was the same as the url, change the ID as well - as URL (pk ID) was changed
                                    subscription.FeedId = newUrl;
                                }

                                //set original title only equal to the URL!!!
                                subscription.Title = newUrl;
                                subscription.RssUrl = newUrl;

                                // The first rewritten subscription is kept as the dialog's result.
                                if (editedSubscription == null)
                                {
                                    this.editedSubscription = subscription;
                                }

                                // The delete of the old feed id is queued once however many
                                // bundles match, while a subscribe of the new URL is queued for
                                // each bundle.
                                if (!isPublished)
                                {
                                    MC_ServerActionQueue.Instance.AddDeleteFeed(feedId);
                                    isPublished = true;
                                }

                                MC_ServerActionQueue.Instance.AddSubscribeURL(subscription.BundleId, newUrl);
                            }
                        }

                        DataCache.Instance.Subscriptions.Save();

                        // The summary is looked up under the old feedId, and its title and URL are
                        // updated in place before the cache is saved.
                        FeedSummary feedSummary = FeedSummaryCache.Instance.GetFeedSummary(feedId);
                        feedSummary.Title = newUrl;
                        feedSummary.RssUrl = newUrl;

                        // The server queue is written to disk only when at least one action was
                        // queued.
                        if (isPublished)
                        {
                            MC_ServerActionQueue.Instance.SaveToDisk();
                        }

                        FeedSummaryCache.Instance.Save();
                    }
                    else
                    {
                        this.DialogResult = DialogResult.Cancel;
                    }
                }
            }
            catch(Exception exc)
			{
                // Exceptions are only logged; nothing sets e.Cancel, so closing goes ahead.
                MC_Logger.logException(exc.ToString(), "Error adding/editing feed");
			}
			finally
			{
				// remove handler
				// so that it is possible to cancel just once
				// user cannot re-add the feed after a failure
				if (e.Cancel == false)
				{
					this.Closing -= new CancelEventHandler(MC_FeedEditForm_Closing);
				}
			}
		}

		private void tbxUrl_GotFocus(object sender, EventArgs e)
		{
			this.tbxUrl.Select(this.tbxUrl.Text.Length, 0);
		}

        /// <summary>
        /// Setting DialogResult closes a modally shown form, which runs the save in
        /// MC_FeedEditForm_Closing.
        /// </summary>
        private void menuItemDone_Click(object sender, EventArgs e)
		{
			// DO NOT use e.Cancel for dismissing
			this.DialogResult = DialogResult.OK;
		}

		private void menuItemCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}

        /// <summary>
        /// In edit mode, finds the user-owned subscription with this feed id, ignoring case, and
        /// loads its URL; if several match, the last URL is kept, and the bundle picker is hidden.
        /// In add mode, lists each of the user's non-reserved bundles other than "All Feeds" once,
        /// de-duplicated by BundleId through the Hashtable. Either mode shows a message and closes
        /// with Cancel when nothing qualifies.
        /// </summary>
        private void MC_FeedEditForm_Load(object sender, EventArgs e)
        {
            try
            {
                if (feedId.Length > 0)
                {
                    bool found = false;
                    foreach (Subscription subscription in DataCache.Instance.Subscriptions)
                    {
                        if (string.Compare(subscription.FeedId, feedId, true) == 0 &&
                            string.Compare(subscription.BundleOwnerId, MC_Cache.ConfigObj.DratarelUserId, true) == 0)                    
                        {
                            found = true;
                            originalUrl = subscription.RssUrl;
                            tbxUrl.Text = originalUrl;
                            tbxUserId.Text = originalUserId;
                            tbxUserPassword.Text = originalUserPassword;
                        }
                    }

                    cbxBundle.Visible = false;
                    lblBundle.Visible = false;

                    if (found == false)
                    {
                        MessageBox.Show("You can only edit the feeds " +
                            "created in your personal bundles. For more information visit SyvoFen.com", "SyvoFen");
                        DialogResult = DialogResult.Cancel;
                        this.Close();
                    }
                }
                else
                {
                    //Find new bundles/folders to insert in the drop down
                    Hashtable htUserBundles = new Hashtable();

                    foreach (Subscription subscription in DataCache.Instance.Subscriptions)
                    {
                        if(BundleCollection.IsReservedBundle(subscription.BundleName) == false &&
                            subscription.BundleName != "All Feeds" &&         
                            string.Compare(subscription.BundleOwnerId, MC_Cache.ConfigObj.DratarelUserId, true) == 0 &&                   
                            htUserBundles.Contains(subscription.BundleId) == false)
                        {
                            htUserBundles.Add(subscription.BundleId, true);
                            cbxBundle.Items.Add(new BundleItem(subscription.BundleName, subscription.BundleId, subscription.BundleOwnerId));
                        }
                    }

                    if (cbxBundle.Items.Count == 0)
                    {
                        MessageBox.Show("You can't add new feed, because there are no " +
                            "user defined bundles. Please visit SyvoFen.com and create your personal bundles", "SyvoFen");
                        this.DialogResult = DialogResult.Cancel;

                        this.Close();
                    }
                }

                // Preselects the first bundle so the Closing handler has a SelectedItem in add
                // mode.
                if (this.cbxBundle.Items.Count > 0)
                {
                    this.cbxBundle.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the form stays open with whatever was loaded.
                MC_Logger.logException(ex.ToString(), "MC_FeedEditForm_Load: Couldn't load custom folders");
            }
        }
        #endregion
    }
}
