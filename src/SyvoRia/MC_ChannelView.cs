/*
 * Shows the articles of one feed as a list under a carousel of the current bundle's feeds, and
 * carries out the article actions offered in the menus. LoadChannel is the entry point: it refills
 * the carousel when the bundle changes, picks the status text or fills the list, and keeps the
 * focused position when the same feed is reloaded. Selection events drive a two-second timer and a
 * flag that together decide when the focused article is marked as read in summary form. Menu
 * clicks go to the parent form, which calls back into PerformMenuAction or the public action
 * methods. Most handlers catch and log their exceptions instead of passing them on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

using OpenNETCF.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace SyvoRia
{
	public class MC_ChannelView : MC_ViewPanel
	{
		private System.Windows.Forms.ColumnHeader colNewsItemName;
		private MC_ArticleListView lvChannel;
		private MC_CaruselChannelList crslChannels;
		private ContextMenu articleListMenu;
		private MenuItem cmnuPerformAction;
		private MenuItem cmnuDeletePodcast;
		private MenuItem cmnuSaveArticle;
		/// <summary>
		/// One-shot timer: it is started when an unread article gets focus, and its tick sets
		/// setSelectedArticleAsRead.
		/// </summary>
		private Timer readSummaryTimer;
		
		/// <summary>
		/// Feed currently shown; stays null until the first LoadChannel, so the properties below
		/// that read it throw before then.
		/// </summary>
		private FeedSummary feedSummary;
		/// <summary>
		/// Bundle whose feeds the carousel holds; compared by reference so the carousel is refilled
		/// only when the parent form's current bundle changes.
		/// </summary>
		private Bundle loadedBundle = null;
		/// <summary>
		/// True once the focused article has kept focus for the timer interval; the read mark is
		/// written later, when selection moves away or the view is deactivated.
		/// </summary>
		private bool setSelectedArticleAsRead = false;

		/// <summary>
		/// Texts shown inside the empty list; LoadChannel picks one of these three by why no
		/// articles are shown.
		/// </summary>
		private string parsedWithErrorsMessage = @"Sorry, this feed appears to be invalid. Please check if the feed URL is correct or contact support@syvofen.com.

To Update: press Menu > Update Feed
To Manage: press Menu > Subscriptions
Help: press Menu > SyvoFen > Help
";
		private string nullFeedMessage = @"Sorry, no content available.

To Update: press Menu > Update Feed
To Manage: press Menu > Subscriptions
Help: press Menu > SyvoFen > Help
";
		private string emptyFeedMessage = @"Sorry, this feed contains no articles.

To Update: press Menu > Update Feed
To Manage: press Menu > Subscriptions
Help: press Menu > SyvoFen > Help
";

		#region Consructor
		public MC_ChannelView()
		{
			// Required for Windows CE Forms Designer support
			FastInitializeComponent();

			// FastInitializeComponent must run first, since it creates lvChannel.
			MC_WinAPIHelper.RemoveBorder(lvChannel);
			
			// The timer starts disabled with a 2000 ms interval, so an article must stay focused
			// for two seconds before it counts as read.
			readSummaryTimer = TimerManager.CreateTimer();
			readSummaryTimer.Enabled = false;
			readSummaryTimer.Interval = 2000;
			readSummaryTimer.Tick += new EventHandler(readSummaryTimer_Tick);
		}
		#endregion

		#region Initialization
		// Faster than InitializeComponent()
		protected void FastInitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MC_ChannelView));
			this.lvChannel = new MC_ArticleListView();
			crslChannels = new MC_CaruselChannelList();
			this.colNewsItemName = new System.Windows.Forms.ColumnHeader();
			this.articleListMenu = new ContextMenu();
			this.cmnuPerformAction = new MenuItem();
			this.cmnuSaveArticle = new MenuItem();
			this.cmnuDeletePodcast = new MenuItem();

			crslChannels.Bounds = new Rectangle(0, 0, ClientRectangle.Width, 80);
			crslChannels.Dock = System.Windows.Forms.DockStyle.None;
			crslChannels.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			crslChannels.BuddyControl = lvChannel;
			crslChannels.SelectedIndexChanged += new EventHandler(crslChannels_SelectedIndexChanged);
			crslChannels.Parent = this;

			// 
			// lvChannel
			// 
			this.lvChannel.BackColor = System.Drawing.Color.AliceBlue;
			this.lvChannel.Columns.Add(this.colNewsItemName);
			this.lvChannel.SmallImageList = MC_ResourceManager.Instance.ChannelImages;
			this.lvChannel.ItemActivate += new System.EventHandler(this.lvChannel_ItemActivate);
			this.lvChannel.SelectedIndexChanged += new EventHandler(lvChannel_SelectedIndexChanged);
			this.lvChannel.SelectedIndexChanging += new EventHandler(lvChannel_SelectedIndexChanging);
			
			this.lvChannel.Parent = this;

			// 
			// cmnuPerformAction
			// 
			this.cmnuPerformAction.Text = "Perform Action";
			this.cmnuPerformAction.Click += new System.EventHandler(this.cmnuPerformAction_Click);
			// 
			// cmnuSaveArticle
			// 
			this.cmnuSaveArticle.Text = "Save Article";
			this.cmnuSaveArticle.Click += new System.EventHandler(this.cmnuSaveArticle_Click);
			// 
			// cmnuDeletePodcast
			// 
			this.cmnuDeletePodcast.Text = "Delete Podcast";
			this.cmnuDeletePodcast.Click += new System.EventHandler(this.cmnuDeletePodcast_Click);
			// 
			// articleListMenu
			// 
			this.articleListMenu.MenuItems.Add(cmnuSaveArticle);
			this.articleListMenu.MenuItems.Add(cmnuPerformAction);
			lvChannel.ListMenu = articleListMenu;
			
			// 
			// MC_ChannelView
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
		}
		#endregion

		# region Event Handlers
		private void crslChannels_SelectedIndexChanged(object sender, EventArgs e)
		{
			// LoadChannel sets feedSummary before it moves the carousel, so if moving the carousel
			// raises this event again with the same instance, the feed is not loaded twice.
			if (crslChannels.SelectedChannel != null && crslChannels.SelectedChannel != FeedSummary) {
				ParentForm.SetBundleViewSelectedItem(crslChannels.SelectedChannel);
				LoadChannel(crslChannels.SelectedChannel);
			}
		}

		private void cmnuDeletePodcast_Click(object sender, System.EventArgs e)
		{
			ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.DeletePodcast);
		}

		private void cmnuSaveArticle_Click(object sender, System.EventArgs e)
		{
			ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.SaveArticle);
		}

		private void cmnuPerformAction_Click(object sender, System.EventArgs e)
		{
			ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.PerformItemAction);
		}

		private void lvChannel_ItemActivate(object sender, System.EventArgs e)
		{
			try {
				if (lvChannel.FocusedItem == null) {
					return;
				}
				// Opens the focused article; ShowNextArticle also calls this handler directly,
				// with null event args, after moving the selection.
				Article article = lvChannel.FocusedItem;
				MC_UITools.ShowArticle(article);
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "lvChannel_ItemActivate: Error");
			}
		}

		private void readSummaryTimer_Tick(object sender, EventArgs e)
		{
			readSummaryTimer.Enabled = false;
			setSelectedArticleAsRead = true;
		}
		#endregion

		#region Public Properties
		public string ChannelSummaryPath {
			get { return feedSummary.ChannelSummaryPath; }
		}

		public string ChannelURL {
			get { return feedSummary.RssUrl; }
		}

		public string FeedId {
			get { return feedSummary.FeedId; }
		}

		public FeedSummary FeedSummary
		{
			get { return feedSummary; }
		}

		/// <summary>
		/// Any exception while looking up the focused item's info, for example with nothing
		/// focused, yields None rather than being passed on.
		/// </summary>
		public MC_ArticleListView.ArticleItemAction SelectedArticleAction {

			get {
				try {
					return lvChannel.GetArticleItemInfo(lvChannel.FocusedItem).Action;
				} catch {
					return MC_ArticleListView.ArticleItemAction.None;
				}
			}
		}
		#endregion

		#region Public Methods
		public override void Show()
		{
			// The list animation is stopped before the panel is shown or hidden.
			lvChannel.AnimationStop();
			base.Show();
		}

		public override void Hide()
		{
			lvChannel.AnimationStop();
			base.Hide();
		}

		public bool LoadChannel(FeedSummary feedSummary)
		{
			try {
				// The carousel is rebuilt only when the parent form's bundle differs from the one
				// last loaded.
				if (ParentForm.CurBundle != loadedBundle) {
					crslChannels.LoadChannels(ParentForm.CurBundle.BundleItems);
					this.loadedBundle = ParentForm.CurBundle;
				}
				lvChannel.Mode = MC_Cache.ConfigObj.ShowArticlesMode;
				lvChannel.BeginUpdate();
				lvChannel.ErrorMessage = "";
				// A new load starts a fresh read-timing cycle, so a read flag earned on the
				// previous feed is dropped.
				this.setSelectedArticleAsRead = false;

				int preSelectionIndex = -1;
				// Reloading the same feed (exact, case-sensitive id match) keeps the focused row
				// index; any other feed resets the list state. The carousel search below compares
				// ids ignoring case.
				if (this.feedSummary != null && this.feedSummary.FeedId == feedSummary.FeedId) {
					if (lvChannel.FocusedItem != null) {
						preSelectionIndex = lvChannel.Items.IndexOf(lvChannel.FocusedItem);
					}
				} else {
					 lvChannel.ResetAll();
				}
				this.feedSummary = feedSummary;
				
				int i = 0;
				// Finds the feed in the carousel by id; if no entry matches, the carousel
				// selection is left as it was.
				foreach (FeedSummary channel in crslChannels.Channels) {
					if (String.Compare(channel.FeedId, feedSummary.FeedId, true) == 0) {
						crslChannels.SelectedIndex = i;
						break;
					}
					++i;
				}

				lvChannel.Items.Clear();

				lvChannel.Columns[0].Width = MC_UITools.ScreenLayout.ScreenWidth;

				Channel newsChannel = DataCache.Instance.LoadChannel(feedSummary.FeedId, feedSummary);
				// Status priority: a running update wins over everything, then a missing channel,
				// then a feed that parsed with errors, else an empty feed.
				if (newsChannel == null || newsChannel.Articles.Count == 0) {
					if (MC_RunQ.IsUpdateRunning) {
						lvChannel.ErrorMessage = "Updating...";
					} else if (newsChannel == null) {
						lvChannel.ErrorMessage = nullFeedMessage;
					} else if (newsChannel.ParsedWithErrors) {
						lvChannel.ErrorMessage = parsedWithErrorsMessage;
					} else {
						lvChannel.ErrorMessage = emptyFeedMessage;
					}
					lvChannel.Bounds = lvChannel.Bounds;
					lvChannel.SelectedIndex = 0;
					lvChannel.EndUpdate();
					lvChannel.Refresh();
				} else {
					// Articles are copied into a new collection before being handed to the list.
					ArticleCollection articleCollection = new ArticleCollection();
					bool adLoad = false;
					articleCollection.AddRange(newsChannel.Articles);
					lvChannel.ArticleCollection = articleCollection;
					
					lvChannel.Bounds = lvChannel.Bounds;

					// Example: with row 5 focused and a reload returning 8 articles, row 5 is
					// selected again; if it returns only 3, row 0 is selected instead.
					if (preSelectionIndex >= 0 && preSelectionIndex < lvChannel.Items.Count) {
						lvChannel.SelectedIndex = preSelectionIndex;
					} else if (lvChannel.Items.Count > 0) {
						int selectionIndex = adLoad ? 1 : 0;
						lvChannel.SelectedIndex = selectionIndex;
					}
					lvChannel.EndUpdate();
					
					lvChannel.Refresh();

					// After a successful fill, feed descriptions are loaded and the read-items and
					// feed-summary stores are saved to disk; the counter times these two saves.
					ChannelDescriptions.Instance.LoadFeedDescriptions(FeedId);
					MC_Counter c = new MC_Counter("");
					ReadItemsManager.Instance.Save();
					c.CheckPoint("1");
					FeedSummaryCache.Instance.Save();
					c.Stop();
				}
				
				// The new-content flag is cleared whether or not any articles were found.
				FeedSummary.HasNewContent = false;
				
				return true;

			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "LoadBundleList: Error Loading Bundle List");
			}
			// Reached only when an exception was caught and logged.
			return false;
		}

		public void PerformActionOnSelectedItem(bool simulate)
		{
			try {
				Article article = lvChannel.FocusedItem;
				MC_ArticleListView.ArticleItemInfo item = lvChannel.GetArticleItemInfo(article);

				switch (item.Action) {
					case MC_ArticleListView.ArticleItemAction.Download :
						// Check for roaming.
						if (MC_Cache.ConfigObj.PhoneRoaming) {
							// When roaming, a download needs explicit consent; answering No only
							// refreshes the description view.
							Int32 buttonResult = (Int32)MessageBox.Show("You're currently on roaming. Downloading media file can increase your data transfer costs. Do you want to proceed with the download?", "Roaming warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
							if (buttonResult != (Int32)DialogResult.Yes) {
								ParentForm.RefreshDescriptionView();
								return;
							}
						}
						PerformItemActionDownload(item);
						ParentForm.RefreshDescriptionView();
						break;

					case MC_ArticleListView.ArticleItemAction.Cancel :
						PerformItemActionCancel(item);
						ParentForm.RefreshDescriptionView();
						break;

					case MC_ArticleListView.ArticleItemAction.Play :
						PerformItemActionPlay(item);
						break;
				}
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "PerformActionOnSelectedItem: Error");
			}
		}

		public bool DeleteSelectedPodcast()
		{
			// Nothing is touched unless the user confirms; after confirming, the method returns
			// true even if deleting the file failed.
			int buttonResult = (Int32) MessageBox.Show("Are you sure you want to delete this media file?", "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			if (buttonResult != (Int32)DialogResult.Yes) {
				return false;
			}

			Article article = null;
			NowPlayingChannel nowPlayingChannel = null;
			
			string presentationBundleId;
			
			try {
				nowPlayingChannel = DataCache.Instance.LoadNowPlayingChannel();
				
				article = lvChannel.FocusedItem;
				
				if ( File.Exists(article.MediaPath)) {
					MC_StorageManager.SafeDelete(article.MediaPath);
				}
				
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "DeleteSelectedPodcast: Unknown Exception");
			} finally {
				// Runs even when loading or deleting threw, so the now-playing list and the view
				// are brought in line with the focused article when it was read before the
				// exception.
				presentationBundleId = ParentForm.CurBundle.BundleId;
				if (article != null && nowPlayingChannel != null) {
					Article articleFromChannel = nowPlayingChannel.Articles.GetArticleByMediaLink(article.MediaLink);
					if (articleFromChannel != null) {
						nowPlayingChannel.RemoveArticle(articleFromChannel);
					}
					Statistics.Instance.ActivityDeleteMedia(presentationBundleId, article.OwnerFeedId, article.Hash);

					// When the shown feed is the now-playing list itself: if it is now empty, the
					// view goes back one step, or two when the description view is open; otherwise
					// the list is refreshed and the next article is shown.
					if (Channel.IsNowPlaying(feedSummary.FeedId)) {
						presentationBundleId = "0";
						if (nowPlayingChannel.Articles.Count == 0) {
							if (ParentForm.ActiveView == MC_MainForm.ViewWindow.Description) {
								ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
							}
							ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
						} else {
							ParentForm.RefreshChannelView(feedSummary.Title);
							if (ParentForm.ActiveView == MC_MainForm.ViewWindow.Description) {
								ShowNextArticle(false);
							}
						}
					}
				}
				// The channel view is refreshed in every case, including after an exception.
				ParentForm.RefreshChannelView(feedSummary.Title);
			}
			
			return true;
		}

		public void ShowNextArticle(bool moveBack)
		{
			try {
				int selectedItem = lvChannel.SelectedIndex;
				// Example: with 10 rows and row 9 selected, moving forward leaves the description
				// view or returns to the channel view instead of moving past the end; row 0 does
				// the same when moving back.
				if ((moveBack == false && selectedItem == lvChannel.Items.Count-1) || (moveBack && selectedItem == 0)) {
					if (ParentForm.ActiveView == MC_MainForm.ViewWindow.Description) {
						ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
					} else {
						ParentForm.ShowView(MC_MainForm.ViewWindow.Channel);					
					}
				} else {
					if (moveBack) {
						--selectedItem;
					} else {
						++selectedItem;
					}
					lvChannel.SelectedIndex = selectedItem;
					// Moving the selection raises the selection events first, then the new article
					// is opened.
					lvChannel_ItemActivate(lvChannel, null);
				}
			} catch (Exception ex) {
				// Only the exception message is logged here, not the full stack trace.
				MC_Logger.logException(ex.Message, "ShowNextArticle: Error");
			}
		}
		#endregion

		#region Overrides
		protected override void OnGotFocus(EventArgs e)
		{
			// Focus is passed straight to the article list so key input reaches it.
			lvChannel.Focus();
		}
		#endregion

		#region Event Overrides
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			
			// Layout runs only when the panel has the top-panel width; resizes to any other width
			// are ignored.
			if (this.Width != MC_UITools.ScreenLayout.TopPanelWidth) {
				return;
			}

			if (crslChannels != null)
				crslChannels.Bounds = new Rectangle(0, 0, ClientRectangle.Width, crslChannels.DesiredHeight);
            
            // The list fills the space below the carousel; for example, a 240×320 client area with
            // a carousel height of 80 gives the list y = 80 and height 240.
            if (lvChannel != null)
				lvChannel.Bounds = new Rectangle(0, crslChannels.DesiredHeight, ClientRectangle.Width, ClientRectangle.Height - crslChannels.DesiredHeight);
		}
		#endregion

		#region Menu Actions Handler
		public override void UpdateMenuItems()
		{
			// Menus are set up only while the channel view is the active view.
			if (ParentForm.ActiveView != MC_MainForm.ViewWindow.Channel) {
				return;
			}
			bool isUpdateRunning = MC_RunQ.IsUpdateRunning;
			string statusWindowText = ParentForm.StatusWindowVisible ? "Hide Status" : "Show Status";
			string updateMenuText = "Update Feed";
			// A running feed update takes priority for the menu text over downloads still in
			// progress.
			if (MC_RunQ.IsUpdateRunning) {
				updateMenuText = "Cancel Update";
			} else if (MC_RunQ.isURIDownloading("")) {
				updateMenuText = "Cancel All Downloads";
			}

			ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.StatusScreen, statusWindowText);
			ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.UpdateFeed, updateMenuText);
			ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PolicyEdit, "Update Settings...");
			ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.NewFeed, "Edit Feed...");
			ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.LeftSoftKey, "Back");
			ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.LeftSoftKey, true);
		
			ParentForm.ClearMenu();
			
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.UpdateFeed);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Subscriptions);
			// Download, play and delete entries are offered only for feeds whose media type is a
			// media extension.
			if (DataTools.IsMediaExtension(FeedSummary.MediaType)) {
				ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.PerformItemAction);
				ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.DeletePodcast);
			}
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SaveArticle);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Send);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.StatusScreen);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Feed);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Settings);
			ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SyvoFen);

            // The context menu is rebuilt on each call to match the main menu, and
            // UpdateActionMenuItem then adjusts it for the focused article.
            articleListMenu.MenuItems.Clear();
			articleListMenu.MenuItems.Add(cmnuSaveArticle);
			if (DataTools.IsMediaExtension(FeedSummary.MediaType)) {
				articleListMenu.MenuItems.Add(cmnuPerformAction);
				articleListMenu.MenuItems.Add(cmnuDeletePodcast);
			}
			UpdateActionMenuItem();
		
			// Virtual bundles lose Settings, and lose the update entry unless an update is
			// running.
			if (BundleCollection.IsVirtualBundle(feedSummary.Title)) {
				ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.Settings);
				if (!isUpdateRunning) {
					ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.Update);
				}
			}
		}

		public override void PerformMenuAction(MC_MainForm.MenuItemAction menuAction)
		{
			// Only save and the two send targets are handled here; any other action passed in is
			// ignored.
			switch (menuAction) {

				case MC_MainForm.MenuItemAction.SaveArticle :
					SaveArticle();
					break;
				case MC_MainForm.MenuItemAction.SubSendToFriend:
					SendTo(SendDestination.Email);
					break;
				case MC_MainForm.MenuItemAction.SubSendToTwitter:
					SendTo(SendDestination.Twitter);
					break;
			}
		}
		#endregion

		#region IView Members

		public int SelectedIndex {
			get { return lvChannel.SelectedIndex; }
			set { lvChannel.SelectedIndex = value; }
		}


		public override void PerformLeftSoftKeyAction() {
			ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
		}

		/// <summary>
		/// Deactivation stops the timer and, if the focused article already earned its read flag,
		/// marks it, so leaving the view counts the same as moving the selection.
		/// </summary>
		public override void OnActivate(bool enable) {
			base.OnActivate(enable);
			if (enable == false) {
				readSummaryTimer.Enabled = false;
				if (setSelectedArticleAsRead && lvChannel != null && lvChannel.Mode != ArticleListMode.TitleListing
						&& lvChannel.FocusedItem != null
						&& lvChannel.FocusedItem.GetType() != typeof(AdArticle))
				{
						ReadItemsManager.Instance.MarkArticleAsReadSummary(lvChannel.FocusedItem, ParentForm.CurBundle);
				}
			} else {
				// Reactivation restarts the two-second timer for whatever article is focused.
				readSummaryTimer.Enabled = true;
			}
		}
		#endregion

		#region Internal Methods
		private void PerformItemActionDownload(MC_ArticleListView.ArticleItemInfo aii)
		{
			Article article = aii.ArticleItem;
			// The type is compared ignoring case, so "MP3" gets the podcast icons too.
			bool isMP3 = (String.Compare(article.Type, "mp3", true) == 0);
			aii.ImageIndex = isMP3 ? (int)MC_ArticleListView.ArticleListImages.podcastDownloading : (int)MC_ArticleListView.ArticleListImages.spreadsheetDownloading;
			MC_RunQ.ScheduleDownLoad(article.MediaLink, ParentForm.CurBundleId, article.OwnerFeedId, false);
			// The row's next action becomes Cancel, so a second press of the action cancels this
			// download.
			aii.Action = MC_ArticleListView.ArticleItemAction.Cancel;
			lvChannel.Refresh();
		}

		private void PerformItemActionCancel(MC_ArticleListView.ArticleItemInfo aii)
		{
			Article article = aii.ArticleItem;
			string downloadLink = article.MediaLink;
			string articleType = article.Type;
			
			MC_RunQ.SetDownloadCanceled(downloadLink);

			bool isMP3 = (String.Compare(articleType, "mp3", true) == 0);
			// Cancelling restores the idle icon: podcast for mp3, otherwise newspaper, and sets
			// the row back to Download.
			MC_ArticleListView.ArticleListImages imageIndex = isMP3 ? MC_ArticleListView.ArticleListImages.podcast : MC_ArticleListView.ArticleListImages.newspaper;
			aii.ImageIndex = (int)imageIndex;

			aii.Action = MC_ArticleListView.ArticleItemAction.Download;
			lvChannel.Refresh();
		}

		private void PerformItemActionPlay(MC_ArticleListView.ArticleItemInfo aii)
		{
			try {
				Article article = aii.ArticleItem;
				string downloadLink = article.MediaLink;
				string articleType = article.Type;
				
				string filename;
				if ((filename = DataTools.IsMediaFileOnBoard(downloadLink)) != null) {
					// Mono's shell execute opens no data file: the desktop's opener starts its player
					MC_Cache.WMPlayerProc = Process.Start("xdg-open", "\"" + filename + "\"");
					
					// Log the play action
					string presontationBundleId = ParentForm.CurBundleId;
					// A play from the now-playing list is counted against that list's id rather
					// than the current bundle's id.
					if (Channel.IsNowPlaying(FeedId)) {
						presontationBundleId = FeedId;
					}
					Statistics.Instance.ActivityPlayMedia(presontationBundleId, article.OwnerFeedId, article.Hash);
				} else {
					// The media file is gone from the device: its entry is dropped from the
					// now-playing list, which is then saved, and the row is set back to Download.
					NowPlayingChannel nowPlayingChannel = DataCache.Instance.LoadNowPlayingChannel();
					Article foundArticle = nowPlayingChannel.Articles.GetArticleByMediaLink(downloadLink);
					if (foundArticle != null) {
						nowPlayingChannel.Articles.Remove(foundArticle);
						nowPlayingChannel.Save();
					}

					// Here the icon is chosen by audio extension, not by a plain "mp3" comparison
					// as in the download and cancel paths.
					int nextImage = DataTools.IsAudioExtension(articleType) ? (int) MC_ArticleListView.ArticleListImages.podcast : (int) MC_ArticleListView.ArticleListImages.newspaper;
					aii.ImageIndex = nextImage;

					aii.Action = MC_ArticleListView.ArticleItemAction.Download;
					MessageBox.Show("The file you requested is missing from the device. Please download it again", "SyvoFen", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				}
				
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "PerformItemActionPlay: Error");
			}
		}

		private void UpdateActionMenuItem()
		{
			try {
				if (DataTools.IsMediaExtension(FeedSummary.MediaType)) {
					Article article = lvChannel.FocusedItem;
					// With no focused article, the item actions are removed from both the main and
					// the context menu.
					if (article == null) {
						ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.PerformItemAction);
						ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.DeletePodcast);
						articleListMenu.MenuItems.Remove(cmnuPerformAction);
						articleListMenu.MenuItems.Remove(cmnuDeletePodcast);
						return;
					}
					MC_ArticleListView.ArticleItemInfo aii = lvChannel.GetArticleItemInfo(article);
					string menuItemText = "Download Media";
					ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.PerformItemAction, true);
					cmnuPerformAction.Enabled = true;
					switch (aii.Action) {
						case MC_ArticleListView.ArticleItemAction.Download:
							menuItemText = "Download Media";
							break;
						case MC_ArticleListView.ArticleItemAction.Cancel:
							menuItemText = "Cancel Download";
							break;
						case MC_ArticleListView.ArticleItemAction.Play:
							menuItemText = "Play";
							break;
						// Any other action, such as None, disables the perform entry and leaves
						// the text "Download Media".
						default:
							ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.PerformItemAction, false);
							cmnuPerformAction.Enabled = false;
							break;
					}
					// Delete is enabled only when the file is on the device, which is shown by the
					// Play action.
					if (aii.Action != MC_ArticleListView.ArticleItemAction.Play) {
						ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.DeletePodcast, false);
						cmnuDeletePodcast.Enabled = false;
					} else {
						ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.DeletePodcast, true);
						cmnuDeletePodcast.Enabled = true;
					}
					ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PerformItemAction, menuItemText);
					cmnuPerformAction.Text = menuItemText;
				}
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "UpdateActionMenuItem: Error");
			}
		}

		private void lvChannel_SelectedIndexChanging(object sender, EventArgs e) {
			// Runs before the selection moves, so the article being left is the one marked, and
			// only when its two seconds have already passed.
			if (lvChannel.Mode != ArticleListMode.TitleListing
					&& lvChannel.FocusedItem != null
					&& lvChannel.FocusedItem.GetType() != typeof(AdArticle)
					&& setSelectedArticleAsRead)
			{
					ReadItemsManager.Instance.MarkArticleAsReadSummary(lvChannel.FocusedItem, ParentForm.CurBundle);
			}
		}

		/// <summary>
		/// Each new focus cancels a pending timer and clears the flag, so two seconds count from
		/// the last selection change.
		/// </summary>
		private void lvChannel_SelectedIndexChanged(object sender, EventArgs e) {
			if (lvChannel.FocusedItem != null)
			{
				readSummaryTimer.Enabled = false;
				setSelectedArticleAsRead = false;
				UpdateActionMenuItem();
				// Ad rows never start the timer, so they are never marked as read.
				if (lvChannel.FocusedItem.GetType() == typeof(AdArticle))
				{
					return;
				}
				// The timer is started only when the view is visible or the bundle view is active,
				// articles are not shown as titles only, and the article is not already marked.
				if (Visible || (ParentForm.ActiveView == MC_MainForm.ViewWindow.Bundle)) {
					if (MC_Cache.ConfigObj.ShowArticlesMode != ArticleListMode.TitleListing
							&& ReadItemsManager.Instance.IsArticleReadSummary(lvChannel.FocusedItem) == false)
					{
						readSummaryTimer.Enabled = true;
					}
				}
			}
		}

		private void SaveArticle()
		{
			try {
				Article article = lvChannel.FocusedItem;
				// Ad articles cannot be saved; an exception here, such as nothing being focused,
				// is logged rather than passed on.
				if (article.GetType() == typeof(AdArticle)) {
					return;
				}
				string ownerFeedId = article.OwnerFeedId;
				// Articles with an empty owner feed id are saved under the current feed's id.
				if (article.OwnerFeedId.Length == 0) {
					ownerFeedId = FeedId;
				}
	
				MC_SaveArticleForm saveArticleForm = new MC_SaveArticleForm(article, ownerFeedId);
				ApplicationEx.ShowDialog(saveArticleForm);
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "menuItemSaveArticle_Click: Error");
			}
		}

		private void SendTo(SendDestination destination) {
			try {
				Article article = lvChannel.FocusedItem;
				if (article.GetType() == typeof(AdArticle)) {
					return;
				}
				string ownerFeedId = article.OwnerFeedId;
				if (article.OwnerFeedId.Length == 0) {
					ownerFeedId = FeedId;
				}
	
				// Same ad and owner rules as SaveArticle; the form is shown modally and closed
				// once the dialog returns.
				MC_SendForm sendForm = new MC_SendForm(destination, article, ownerFeedId);
				sendForm.ShowDialog();
				sendForm.Close();
			} catch (Exception ex) {
				MC_Logger.logException(ex.ToString(), "menuItemSaveArticle_Click: Error");
			}
		}

		private bool InsertAd(ArticleCollection articleCollection) {
			try {
				AdArticle adArticle = DataCache.Instance.Ads.GetRandomAd();
				if (adArticle == null) {
					return false;
				}

				// An ad with an empty title or link is not added, yet the method still returns
				// true because an ad was found.
				if (adArticle.Title.Length > 0 && adArticle.Link.Length > 0) {
					articleCollection.Add(adArticle);
				}

				return true;
			} catch(Exception ex) {
				// Any exception while fetching or adding the ad is logged and reported as false.
				MC_Logger.logException(ex.ToString(), "Object disposed");
				return false;
			}
		}

		#endregion
	}
}
