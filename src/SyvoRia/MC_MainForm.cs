/*
 * Main window of a Windows Mobile app that hosts three stacked view panels (bundle list, channel
 * item list and article description) plus an optional two-line status panel. The static
 * GetInitializationData builds the menu items and panels before the form exists, and its result
 * must be handed to the constructor, which wires events and fills viewPanelsHT. ShowView switches
 * between the panels and records a back history, and Load shows the bundle view first. Menu items
 * sit in a table keyed by MenuItemAction, and the active panel rebuilds the right soft key menu
 * through AddMenuItem and the SetMenuItem methods. Activation and deactivation switch the download
 * manager's interactive mode, statistics and timers.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using OpenNETCF.Win32;
using OpenNETCF.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.IO;

namespace SyvoRia
{

	public class MC_MainForm : MC_BaseForm
	{
		#region public variables and enums
		/// <summary>
		/// Keys for menuItemHT. View, ViewList and ViewExtended get no entry in
		/// GetInitializationData, so GetMenuItem returns null for them.
		/// </summary>
		public enum MenuItemAction
		{
			LeftSoftKey,
			RightSoftKey,
			Update,
			UpdateFeed,
			Subscriptions,
			Settings,
			PolicyEdit,
			ApplicationSettings,
			MemoryInfo,
			StatusScreen,
			Help,
			Log,
			About,
			Exit,
			PerformItemAction,
			DeletePodcast,
			SaveArticle,
			Send,
			SubSendToFriend,
			SubSendToTwitter,
			SyvoFen,
			View,
			ViewList,
			ViewExtended,
			NewFeed,
			SubUpdateAll,
			SubUpdateBundle,
			SubUpdateFeed,
			SubUpdatePodcasts,
			UserInfo,
			Feed,
			SubFeedSettings,
			SubFeedMarkRead,
			Separator1,
		}

		/// <summary>
		/// Bundle, Channel and Description are stored in each panel's Tag and matched by ShowView.
		/// Previous is a request to pop the history, not a view of its own, and None is the state
		/// before Load. No panel in viewPanelsHT carries SubscriptionsDialog or EnumCount.
		/// </summary>
		public enum ViewWindow
		{
			None,
			Previous,
			Bundle,
			Channel,
			Description,
			SubscriptionsDialog,
			EnumCount
		}

		/// <summary>
		/// Holds every control that can be built before the form exists. Menu items are created
		/// when this object is created, while the three view panels stay null until
		/// GetInitializationData constructs them.
		/// </summary>
		public class MainFormControls
		{
			public MC_BundleView mcBundleView = null;
			public MC_ChannelView mcChannelView = null;
			public MC_DescriptionView mcDescriptionView = null;
			public System.Windows.Forms.MenuItem menuItemLeftSoftKey = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemRightSoftKey = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemUpdate = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemUpdateFeed = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemUpdateAll = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemUpdateBundle = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemUpdateFeed = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemUpdatePodcasts = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSubscriptions = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemPolicyEdit = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemHelp = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemLog = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemStatusScreen = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemExit = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemPerformAction = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemDeletePodcast = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSaveArticle = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSend = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemSendToFriend = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemSendToTwitter = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSyvoFen = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemAbout = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemApplicationSettings = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemMemoryInfo = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSettings = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemUserInfo = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemNewFeed = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemFeed = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemFeedSettings = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem subMenuItemFeedMarkRead = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MenuItem menuItemSeparator1 = new System.Windows.Forms.MenuItem();
			public System.Windows.Forms.MainMenu mainMenu = new System.Windows.Forms.MainMenu();
			/// <summary>
			/// Maps MenuItemAction to its MenuItem; every menu lookup in the form goes through this
			/// table.
			/// </summary>
			public Hashtable menuItemHT = new Hashtable();
			/// <summary>
			/// Parent of the two status labels; EnableStatusWindow sizes and places it below
			/// pnlView and toggles its visibility.
			/// </summary>
			public System.Windows.Forms.Panel pnlStatus = new System.Windows.Forms.Panel();
			public MC_StatusLabel lblStatusLine2 = new MC_StatusLabel();
			public MC_StatusLabel lblStatusLine1 = new MC_StatusLabel();
			/// <summary>
			/// All three view panels are docked Fill inside this panel, so the one that ShowView
			/// leaves visible is the one the user sees.
			/// </summary>
			public System.Windows.Forms.Panel pnlView = new System.Windows.Forms.Panel();

		}

		#endregion

		#region private member variables
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Assigned once in FastInitializeComponent; members that read it assume the constructor
		/// has finished.
		/// </summary>
		private MainFormControls formControls = null;
		/// <summary>
		/// Set and cleared by WndMessageHandler on menu loop enter and exit messages; ClearMenu
		/// reads it.
		/// </summary>
		private bool isMenuLoopActive = false;
		/// <summary>
		/// Set when closing starts, so the deactivate paths stop scheduling cache preservation.
		/// </summary>
		private bool isExiting = false;
		/// <summary>
		/// True only when the Exit menu item closed the form.
		/// </summary>
		private bool exitOptionSelected = false;
		/// <summary>
		/// While true, OnResize returns at once; it is set for the length of the constructor and
		/// cleared again on each activation.
		/// </summary>
		private bool ignoreResize = false;
		/// <summary>
		/// Current key into viewPanelsHT; it changes only inside ShowView.
		/// </summary>
		private ViewWindow activeView = ViewWindow.None;
		private Hashtable viewPanelsHT = new Hashtable();
		/// <summary>
		/// Views left behind by ShowView, popped when ViewWindow.Previous is requested.
		/// </summary>
		private Stack<ViewWindow> viewHistory = new Stack<ViewWindow>();
		/// <summary>
		/// Both one-shot dialog timers are created through TimerManager, whereas deactivateTimer is
		/// a plain Timer.
		/// </summary>
		Timer showFirstUpdateDialogTimer = TimerManager.CreateTimer();
		Timer askForLatestVersionUpdateTimer = TimerManager.CreateTimer();
		/// <summary>
		/// Armed for 60 seconds on deactivation; when it fires while the form is still in the
		/// background, cache preservation is scheduled.
		/// </summary>
		Timer deactivateTimer = new Timer();
		/// <summary>
		/// Created only on the Professional platform, so it is null elsewhere and its
		/// EnabledChanged handler is attached only there.
		/// </summary>
		InputPanel inputPanel = null;

		/// <summary>
		/// Set by EnableDialogMode and cleared by DisableDialogMode.
		/// </summary>
		private DialogPanel _activeDialogPanel;
		#endregion

		#region Dispose and DynamicInitializeComponent
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion
		#region MC_MainForm properties
		/// <summary>
		/// Lets the caller tell, after the form has closed, whether the user picked Exit or the
		/// form closed some other way.
		/// </summary>
		public bool ExitedByUserAction
		{
			get
			{
				return exitOptionSelected;
			}
		}

		public DialogPanel ActiveDialogPanel
		{
			get { return _activeDialogPanel; }
			set { _activeDialogPanel = value; }
		}

		#endregion
		#region MC_MainForm main methods
		/// <summary>
		/// Expects the object returned by GetInitializationData. The form stays disabled until
		/// MC_MainForm_Load has shown the bundle view, so no input arrives before a panel is
		/// visible.
		/// </summary>
		public MC_MainForm( MC_MainForm.MainFormControls controls )
		{
			Enabled = false;
			// Suppresses OnResize while controls are attached and ClientSize is set, because
			// OnResize reads formControls and recomputes the screen layout.
			ignoreResize = true;
			Activated += new EventHandler( MC_MainForm_Activated );
			Deactivate += new EventHandler( MC_MainForm_Deactivate );
			this.KeyPreview = true;

			MC_Counter c = new MC_Counter("MC_MainForm()");
			FastInitializeComponent(controls);
			c.CheckPoint("InitializeComponent");
			c.Stop();
			c.LogTimer();
			// The Hibernate event is raised when the device runs low on memory; the handler
			// releases the channel cache.
			Microsoft.WindowsCE.Forms.MobileDevice.Hibernate += new System.EventHandler(this.MobileDevice_Hibernate);
			// Only MC_MainForm_Deactivate enables this timer, and it sets the interval to 60000
			// first, so this 15-second value is replaced every time the timer is armed.
			deactivateTimer.Interval = 15000;
			deactivateTimer.Enabled = false;
			deactivateTimer.Tick += new EventHandler( this.deactivateTimer_Tick );
			// activeView is still None here and viewPanelsHT has no None key, so this call changes
			// nothing until a view has been shown.
			this.RefreshMenu();
			ignoreResize = false;
		}

		/// <summary>
		/// Runs once per deactivation: it turns itself and the first-update timer off, then
		/// schedules cache preservation unless the form is closing.
		/// </summary>
		private void deactivateTimer_Tick( object sender, System.EventArgs e )
		{
			deactivateTimer.Enabled = false;
			showFirstUpdateDialogTimer.Enabled = false;
			if( !isExiting )
				MC_RunQ.SchedulePreserveCache();
		}

		void askForLatestVersionUpdate_Tick(object sender, System.EventArgs e)
		{
			// Reading Enabled before turning the timer off makes the tick one-shot: any later tick
			// or extra handler call sees false and does nothing, as does a tick that arrives after
			// the timer was stopped elsewhere.
			bool execute = askForLatestVersionUpdateTimer.Enabled;
			askForLatestVersionUpdateTimer.Enabled = false;
			if (execute) {
				MC_UITools.AskForLatestVersionUpdate();
			}
		}

		private void showFirstUpdateDialogTimer_Tick( object sender, System.EventArgs e )
		{
			// Same one-shot guard as in askForLatestVersionUpdate_Tick.
			bool execute = showFirstUpdateDialogTimer.Enabled;
			showFirstUpdateDialogTimer.Enabled = false;
			if (execute) {
				Rectangle bounds = this.Bounds;
		        // The dialog gets the form's top edge and the space left below the form's bottom;
		        // for example, a screen height of 320 and a form bottom of 294 pass 26.
		        MC_FirstUpdateForm mc_firstUpdateDialog = new MC_FirstUpdateForm(bounds.Top, Screen.PrimaryScreen.Bounds.Height - this.Bounds.Bottom);
		        DialogResult dialogResult = ApplicationEx.ShowDialog(mc_firstUpdateDialog);
		        // Only Yes or No records the dialog as answered and saves the config, so any other
		        // result leaves the flag false and the dialog is offered again on the next
		        // activation while the subscriptions file is still missing. Yes also schedules a
		        // full update.
		        if( dialogResult == DialogResult.Yes || dialogResult == DialogResult.No )
		        {
			        MC_Cache.ConfigObj.FirstUpdateDialogShowed = true;
			        if( dialogResult == DialogResult.Yes )
			        {
				        MC_RunQ.ScheduleUpdate( MC_Cache.ConfigObj, false );
			        }
			        MC_Cache.ConfigObj.Serialize();
		        }
				// Restores the taskbar once the dialog is done.
				MC_WinAPIHelper.ShowTaskbar(this.Handle, true);
			}
		}

		/// <summary>
		/// Ends the statistics session, stops TimerManager timers, drops the download manager to
		/// non-interactive mode, arms the 60-second timer and tells the active panel it lost focus.
		/// Any exception is logged and not rethrown.
		/// </summary>
		private void MC_MainForm_Deactivate( object sender, System.EventArgs e )
		{
			try
			{
				Statistics.Instance.ClientEnd();
 				TimerManager.StopAllTimers();
				if( !isExiting )
				{
					// Even though the download activate its ignore state here, it might already be closed down
					MC_DownloadManager.Instance.SetUserInteractiveMode( false );

					// Sixty seconds in the background before deactivateTimer_Tick schedules cache
					// preservation.
					deactivateTimer.Interval = 60000;
					deactivateTimer.Enabled = true;
					// The null check covers a deactivation before Load, when activeView is None
					// and no panel matches.
					if( viewPanelsHT[ActiveView] != null )
						( (MC_ViewPanel)viewPanelsHT[ActiveView] ).OnActivate( false );
				}
			}
			catch( Exception ex )
			{
				MC_Logger.logException( ex.ToString(), "Couldn't store end information on lost focus" );
			}
		}

		/// <summary>
		/// Counterpart of Deactivate: it closes the splash, starts statistics and interactive
		/// downloading, possibly arms one of two startup dialogs, cancels the pending deactivate
		/// timer and tells the active panel it has focus.
		/// </summary>
		private void MC_MainForm_Activated( object sender, System.EventArgs e )
		{
			Program.CloseSplash();

			Statistics.Instance.ClientStart();
			// The user is in front of the phone, so start the download process
			// If the download is already active - this statement does nothing
			MC_DownloadManager.Instance.SetUserInteractiveMode( true );
			// At most one dialog is armed per activation. The first-update dialog wins when there
			// is no subscriptions file and it has never been answered; otherwise the version
			// prompt is armed if checking is on, the latest version is not ignored and it is not
			// already running. The 250 ms delay lets activation finish before a modal dialog
			// opens.
			if( !System.IO.File.Exists( MC_Cache.ConfigObj.SubscriptionsXmlFile ) && !MC_Cache.ConfigObj.FirstUpdateDialogShowed )
	        {
				showFirstUpdateDialogTimer.Interval = 250;
				showFirstUpdateDialogTimer.Tick += new EventHandler( this.showFirstUpdateDialogTimer_Tick );
				showFirstUpdateDialogTimer.Enabled = true;
	        } 
	        else if (MC_Cache.ConfigObj.CheckForLatestVersion && !MC_Cache.ConfigObj.IsLatestVersionIgnored() && !MC_Cache.ConfigObj.IsRunningLatestVersion()) {
				askForLatestVersionUpdateTimer.Interval = 250;
				askForLatestVersionUpdateTimer.Tick += new EventHandler( this.askForLatestVersionUpdate_Tick );
				askForLatestVersionUpdateTimer.Enabled = true;
	        }
			// Returning within 60 seconds cancels the pending deactivate timer, so no cache
			// preservation is scheduled for that brief absence.
			deactivateTimer.Enabled = false;
			if( viewPanelsHT[ActiveView] != null )
				( (MC_ViewPanel)viewPanelsHT[ActiveView] ).OnActivate( true );
			// Finds the shell menu bar that belongs to this form so a message can be sent to it
			// directly.
			IntPtr mb = WinApi.SHFindMenuBar( this.Handle );
			int cmdIndex = 3; // Number of commands in the menu
			WinApi.SendMessage( mb, 1427, 27, cmdIndex );
			// Cleared again on every activation, so layout changes caused by resizes while the
			// form is active are applied.
			ignoreResize = false;
			this.RefreshMenu();
		}

		/// <summary>
		/// Static, so it can run before the form is created. It builds the menu tree, registers
		/// each item in menuItemHT and creates the three view panels, reporting start-up progress
		/// at 30, 60 and 90. The returned object must be passed to the constructor.
		/// </summary>
		public static MainFormControls GetInitializationData()
		{
			// Local values passed unchanged to every SetStartProgressValue call, together with the
			// step value.
			int Width = 60;
			int Height = 40;

			MainFormControls controls = new MainFormControls();

			// Only the two soft keys sit at the top level; the right soft key's submenu starts
			// empty and is filled later through AddMenuItem.
			controls.mainMenu.MenuItems.Add(controls.menuItemLeftSoftKey);
			controls.mainMenu.MenuItems.Add(controls.menuItemRightSoftKey);

			controls.menuItemLeftSoftKey.Text = "";
			controls.menuItemHT[MenuItemAction.LeftSoftKey] = controls.menuItemLeftSoftKey;
			controls.menuItemRightSoftKey.Text = "Menu";
			controls.menuItemHT[MenuItemAction.RightSoftKey] = controls.menuItemRightSoftKey;
			controls.menuItemFeed.Text = "Feed";
			controls.menuItemHT[MenuItemAction.Feed] = controls.menuItemFeed;
			controls.menuItemFeed.MenuItems.Add(controls.subMenuItemFeedMarkRead);
			controls.menuItemFeed.MenuItems.Add(controls.subMenuItemFeedSettings);
			controls.subMenuItemFeedMarkRead.Text = "Mark Read";
			controls.menuItemHT[MenuItemAction.SubFeedMarkRead] = controls.subMenuItemFeedMarkRead;
			controls.subMenuItemFeedSettings.Text = "Settings...";
			controls.menuItemHT[MenuItemAction.SubFeedSettings] = controls.subMenuItemFeedSettings;
			controls.menuItemUpdate.Text = "Update";
			controls.menuItemHT[MenuItemAction.Update] = controls.menuItemUpdate;
			controls.menuItemUpdate.MenuItems.Add(controls.subMenuItemUpdateAll);
			controls.menuItemUpdate.MenuItems.Add(controls.subMenuItemUpdateBundle);
			controls.menuItemUpdate.MenuItems.Add(controls.subMenuItemUpdateFeed);
			controls.menuItemUpdate.MenuItems.Add(controls.subMenuItemUpdatePodcasts);
			controls.subMenuItemUpdateAll.Text = "All";
			controls.menuItemHT[MenuItemAction.SubUpdateAll] = controls.subMenuItemUpdateAll;
			controls.subMenuItemUpdateBundle.Text = "Bundle";
			controls.menuItemHT[MenuItemAction.SubUpdateBundle] = controls.subMenuItemUpdateBundle;
			controls.subMenuItemUpdateFeed.Text = "Feed";
			controls.menuItemHT[MenuItemAction.SubUpdateFeed] = controls.subMenuItemUpdateFeed;
			controls.menuItemUpdateFeed.Text = "Update Feed";
			controls.menuItemHT[MenuItemAction.UpdateFeed] = controls.menuItemUpdateFeed;
			controls.subMenuItemUpdatePodcasts.Text = "Podcasts";
			controls.menuItemHT[MenuItemAction.SubUpdatePodcasts] = controls.subMenuItemUpdatePodcasts;
			controls.menuItemSubscriptions.Text = "Subscriptions...";
			controls.menuItemHT[MenuItemAction.Subscriptions] = controls.menuItemSubscriptions;
			controls.menuItemPolicyEdit.Text = "Channel Settings...";
			controls.menuItemHT[MenuItemAction.PolicyEdit] = controls.menuItemPolicyEdit;
			controls.menuItemStatusScreen.Text = "Status Screen";
			controls.menuItemHT[MenuItemAction.StatusScreen] = controls.menuItemStatusScreen;
			// A menu item whose text is "-" is drawn as a separator line. AddMenuItem inserts it
			// in front of StatusScreen.
			controls.menuItemSeparator1.Text = "-";
			controls.menuItemHT[MenuItemAction.Separator1] = controls.menuItemSeparator1;
			controls.menuItemPerformAction.Text = "Perform Action";
			controls.menuItemHT[MenuItemAction.PerformItemAction] = controls.menuItemPerformAction;
			controls.menuItemDeletePodcast.Text = "Delete Podcast";
			controls.menuItemHT[MenuItemAction.DeletePodcast] = controls.menuItemDeletePodcast;
			controls.menuItemSaveArticle.Text = "Save Article";
			controls.menuItemHT[MenuItemAction.SaveArticle] = controls.menuItemSaveArticle;
			controls.menuItemSend.Text = "Send";
			controls.menuItemHT[MenuItemAction.Send] = controls.menuItemSend;
			controls.menuItemSend.MenuItems.Add(controls.subMenuItemSendToFriend);
			controls.menuItemSend.MenuItems.Add(controls.subMenuItemSendToTwitter);
			controls.subMenuItemSendToFriend.Text = "To Friend...";
			controls.menuItemHT[MenuItemAction.SubSendToFriend] = controls.subMenuItemSendToFriend;
			controls.subMenuItemSendToTwitter.Text = "To Twitter...";
			controls.menuItemHT[MenuItemAction.SubSendToTwitter] = controls.subMenuItemSendToTwitter;
			controls.menuItemSyvoFen.Text = "SyvoFen";
			// Help, Log, About and Exit appear only as children of this item, so adding SyvoFen to
			// the menu brings all four with it.
			controls.menuItemSyvoFen.MenuItems.Add(controls.menuItemHelp);
			controls.menuItemSyvoFen.MenuItems.Add(controls.menuItemLog);
			controls.menuItemSyvoFen.MenuItems.Add(controls.menuItemAbout);
			controls.menuItemSyvoFen.MenuItems.Add(controls.menuItemExit);
			controls.menuItemHT[MenuItemAction.SyvoFen] = controls.menuItemSyvoFen;
			controls.menuItemAbout.Text= "About";
			controls.menuItemHT[MenuItemAction.About] = controls.menuItemAbout;
			controls.menuItemHelp.Text = "Help...";
			controls.menuItemHT[MenuItemAction.Help] = controls.menuItemHelp;
			controls.menuItemLog.Text = "Log...";
			controls.menuItemHT[MenuItemAction.Log] = controls.menuItemLog;
			controls.menuItemExit.Text = "Exit";
			controls.menuItemHT[MenuItemAction.Exit] = controls.menuItemExit;
			controls.menuItemApplicationSettings.Text = "Application Settings...";
			controls.menuItemHT[MenuItemAction.ApplicationSettings] = controls.menuItemApplicationSettings;
			controls.menuItemMemoryInfo.Text = "Memory Info...";
			controls.menuItemHT[MenuItemAction.MemoryInfo] = controls.menuItemMemoryInfo;
			controls.menuItemNewFeed.Text = "New Feed";
			controls.menuItemHT[MenuItemAction.NewFeed] = controls.menuItemNewFeed;
			controls.menuItemUserInfo.Text = "User Info...";
			controls.menuItemHT[MenuItemAction.UserInfo] = controls.menuItemUserInfo;
			controls.menuItemSettings.Text = "Settings";
			// Settings is a submenu of its own, so PolicyEdit, ApplicationSettings, MemoryInfo,
			// UserInfo and NewFeed appear only through it.
			controls.menuItemSettings.MenuItems.Add(controls.menuItemPolicyEdit);
			controls.menuItemSettings.MenuItems.Add(controls.menuItemApplicationSettings);
			controls.menuItemSettings.MenuItems.Add(controls.menuItemMemoryInfo);
			controls.menuItemSettings.MenuItems.Add(controls.menuItemUserInfo);
			controls.menuItemSettings.MenuItems.Add(controls.menuItemNewFeed);
			controls.menuItemHT[MenuItemAction.Settings] = controls.menuItemSettings;

			//statusPanel
			controls.lblStatusLine1.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) ) );
			controls.lblStatusLine1.BackColor = System.Drawing.SystemColors.Control;
			// These fixed bounds are a starting point; EnableStatusWindow resizes both labels from
			// ScreenLayout.
			controls.lblStatusLine1.Bounds = new System.Drawing.Rectangle( 0, 0, 320, 30 );
			controls.lblStatusLine1.Parent = controls.pnlStatus;
			controls.lblStatusLine1.ShowTopBorderLine = true;
			controls.lblStatusLine2.Anchor = ( (System.Windows.Forms.AnchorStyles)( (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) ) );
			controls.lblStatusLine2.BackColor = System.Drawing.SystemColors.Control;
			controls.lblStatusLine2.Bounds = new System.Drawing.Rectangle( 0, 30, 320, 30 );
			controls.lblStatusLine2.Parent = controls.pnlStatus;
			// Each view is docked Fill inside pnlView and tagged with its ViewWindow, which is how
			// ShowView finds the panel to show.
			controls.mcBundleView = new MC_BundleView();
			controls.mcBundleView.Dock = System.Windows.Forms.DockStyle.Fill;
			controls.mcBundleView.Parent = controls.pnlView;
			controls.mcBundleView.Tag = MC_MainForm.ViewWindow.Bundle;
			// Start-up progress is reported after each view panel is built, since building the
			// views is the slow part of initialisation.
			Program.SetStartProgressValue(Width, 30, Height);
			controls.mcChannelView = new MC_ChannelView();
			controls.mcChannelView.Parent = controls.pnlView;
			controls.mcChannelView.Tag = MC_MainForm.ViewWindow.Channel;
			controls.mcChannelView.Dock = System.Windows.Forms.DockStyle.Fill;
			Program.SetStartProgressValue(Width, 60, Height);
			controls.mcDescriptionView = new MC_DescriptionView();
			controls.mcDescriptionView.Dock = System.Windows.Forms.DockStyle.Fill;
			controls.mcDescriptionView.Parent = controls.pnlView;
			controls.mcDescriptionView.Tag = MC_MainForm.ViewWindow.Description;
			Program.SetStartProgressValue(Width, 90, Height);

			return controls;
		}
		/// <summary>
		/// Stores the prebuilt controls, wires every click handler and parents both panels to the
		/// form. All five update items share menuItemUpdate_Click, which tells them apart by
		/// sender. viewPanelsHT is filled last, and ShowView, RefreshMenu and the forwarding
		/// handlers depend on that table.
		/// </summary>
		private void FastInitializeComponent(MC_MainForm.MainFormControls controls)
		{
			#region setting view form controls
			this.formControls = controls;
			if(MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional) 
			{
				inputPanel = new InputPanel();
			}
			this.formControls.pnlView.Resize += new System.EventHandler( this.pnlView_Resize );
			this.formControls.menuItemLeftSoftKey.Click += new System.EventHandler( this.menuItemLeftSoftKey_Click );
			this.formControls.subMenuItemUpdateAll.Click += new System.EventHandler( this.menuItemUpdate_Click );
			this.formControls.subMenuItemUpdateBundle.Click += new System.EventHandler( this.menuItemUpdate_Click );
			this.formControls.subMenuItemUpdatePodcasts.Click += new System.EventHandler( this.menuItemUpdate_Click );
			this.formControls.subMenuItemUpdateFeed.Click += new System.EventHandler( this.menuItemUpdate_Click );
			this.formControls.menuItemUpdateFeed.Click += new System.EventHandler(this.menuItemUpdate_Click);
			this.formControls.menuItemSubscriptions.Click += new System.EventHandler( this.menuItemSubscriptions_Click );
			this.formControls.menuItemPolicyEdit.Click += new System.EventHandler( this.menuItemPolicyEdit_Click );
			this.formControls.menuItemStatusScreen.Click += new System.EventHandler( this.menuItemStatusScreen_Click );
			this.formControls.menuItemPerformAction.Click += new System.EventHandler( this.menuItemPerformAction_Click );
			this.formControls.menuItemDeletePodcast.Click += new System.EventHandler( this.menuItemDeletePodcast_Click );
			this.formControls.menuItemSaveArticle.Click += new System.EventHandler( this.menuItemSaveArticle_Click );
			this.formControls.subMenuItemSendToFriend.Click += new System.EventHandler( this.menuItemSendToFriend_Click );
			this.formControls.subMenuItemSendToTwitter.Click += new System.EventHandler( this.menuItemSendToTwitter_Click );
			this.formControls.menuItemAbout.Click += new System.EventHandler( this.menuItemAbout_Click );
			this.formControls.menuItemHelp.Click += new System.EventHandler( this.menuItemHelp_Click );
			this.formControls.menuItemLog.Click += new System.EventHandler( this.menuItemLog_Click );
			this.formControls.menuItemExit.Click += new System.EventHandler( this.menuItemExit_Click );
			this.formControls.menuItemApplicationSettings.Click += new System.EventHandler( this.menuItemOptions_Click );
			this.formControls.menuItemMemoryInfo.Click += new System.EventHandler( this.menuItemMemoryInfo_Click );
			this.formControls.menuItemNewFeed.Click += new System.EventHandler(this.menuItemNewFeed_Click);
			this.formControls.menuItemUserInfo.Click += new System.EventHandler(this.menuItemUserInfo_Click);
			this.formControls.subMenuItemFeedMarkRead.Click += new System.EventHandler(this.subMenuItemFeedMarkRead_Click);
			this.formControls.subMenuItemFeedSettings.Click += new System.EventHandler(this.subMenuItemFeedSettings_Click);
			this.formControls.pnlStatus.Parent = this;
			this.formControls.pnlView.Parent = this;
			if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
			{
				this.inputPanel.EnabledChanged += new EventHandler(inputPanel_EnabledChanged);
			}
			this.ClientSize = new System.Drawing.Size( 320, 186 );
			this.Menu = formControls.mainMenu;
			this.Text = "SyvoFen";
			this.Load += new System.EventHandler( this.MC_MainForm_Load );
			this.HandleDestroyed += new EventHandler( this.MC_MainForm_HandleDestroyed );
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MC_MainForm_Closing );
			// Needed during operation
			this.viewPanelsHT[ViewWindow.Bundle] = formControls.mcBundleView;
			this.viewPanelsHT[ViewWindow.Channel] = formControls.mcChannelView;
			this.viewPanelsHT[ViewWindow.Description] = formControls.mcDescriptionView;
			#endregion
		}

		private void pnlView_Resize( object sender, System.EventArgs e )
		{
		}

		/// <summary>
		/// Clears the main form reference held by MC_UITools and sets isExiting before stopping the
		/// deactivate and first-update timers, so neither acts once closing has begun.
		/// </summary>
		private void MC_MainForm_Closing( object sender, System.ComponentModel.CancelEventArgs e )
		{
			MC_UITools.SetMainForm( null );
			isExiting = true;
			if( deactivateTimer.Enabled )
			{
				deactivateTimer.Enabled = false;
			}
			if( showFirstUpdateDialogTimer.Enabled ) 
			{
				showFirstUpdateDialogTimer.Enabled = false;
			}
		}

		private void MC_MainForm_HandleDestroyed( object sender, System.EventArgs e )
		{
		}
		#endregion
		#region Event handlers
		private void menuItemUserInfo_Click(object sender, System.EventArgs e)
		{
			MC_UserInfoForm userForm = new MC_UserInfoForm();
			ApplicationEx.ShowDialog(userForm);
		}

		/// <summary>
		/// From the bundle view a blank feed editor opens; from any other view the editor starts
		/// from the channel view's FeedId. After OK, the current bundle list is refreshed, because
		/// an empty id means the current bundle in RefreshBundleView.
		/// </summary>
		private void menuItemNewFeed_Click(object sender, System.EventArgs e)
		{
			MC_FeedEditForm editForm = null;
			if( this.activeView == MC_MainForm.ViewWindow.Bundle )
			{
				editForm = new MC_FeedEditForm();
			} 
			else
			{
				editForm = new MC_FeedEditForm( this.formControls.mcChannelView.FeedId );
			}
			if (editForm != null && ApplicationEx.ShowDialog(editForm) == System.Windows.Forms.DialogResult.OK)
			{
				MC_UITools.RefreshBundleView("");
			}
		}

		#region ViewPanelsHashTable Support Functions
		/// <summary>
		/// Returns null for any action that has no entry in menuItemHT.
		/// </summary>
		public MenuItem GetMenuItem( MC_MainForm.MenuItemAction action )
		{
			if( this.formControls.menuItemHT.Contains( action ) )
				return (MenuItem)this.formControls.menuItemHT[action];
			return null;
		}

		/// <summary>
		/// Replays a menu command with a null sender; only four actions are handled, and any other
		/// value is ignored.
		/// </summary>
		public void SimulateMenuItemClick( MC_MainForm.MenuItemAction action )
		{
			switch( action ) 
			{
				case MenuItemAction.PerformItemAction:
					menuItemPerformAction_Click( null, null );
					break;
				case MenuItemAction.SaveArticle:
					menuItemSaveArticle_Click( null, null );
					break;
				case MenuItemAction.SubSendToFriend:
					menuItemSendToFriend_Click( null, null );
					break;
				case MenuItemAction.SubSendToTwitter:
					menuItemSendToTwitter_Click( null, null );
					break;
			}
		}

		private void menuItemPerformAction_Click( object sender, System.EventArgs e )
		{
			// A null sender only comes from SimulateMenuItemClick, so replay is true for replayed
			// commands and false for real clicks.
			bool replay = (sender == null);
			formControls.mcChannelView.PerformActionOnSelectedItem( replay );
			RefreshMenu();
		}

		private void menuItemDeletePodcast_Click( object sender, System.EventArgs e )
		{
			// The now-playing list and the menu are refreshed only when the channel view reports
			// that a podcast was deleted.
			if( formControls.mcChannelView.DeleteSelectedPodcast() ) 
			{
				formControls.mcBundleView.LoadNowPlayingList();
				RefreshMenu();
			}
		}

		/// <summary>
		/// The update items double as cancel buttons: while an update or a download of the "" URI
		/// is running, any click cancels it and returns. After that, a roaming confirmation is
		/// shown if needed, and the sender decides what to schedule.
		/// </summary>
		private void menuItemUpdate_Click( object sender, System.EventArgs e )
		{
			if( MC_RunQ.IsUpdateRunning )
			{
				// Tell RunQ that an update is no longer necessary
				MC_RunQ.SetUpdateCanceled();
				return;
			}

			if( MC_RunQ.isURIDownloading( "" ) ) 
			{
				MC_RunQ.SetDownloadCanceled( "" );
				return;
			}

			// A call with no sender only performs the cancel checks above and never starts a new
			// update.
			if( sender == null )
				return;
		  
			if( MC_Cache.ConfigObj.PhoneRoaming ) 
			{
				DialogResult result = System.Windows.Forms.MessageBox.Show( "You're currently on roaming. Doing an update can increase your data transfer costs. Do you want to proceed with the update?", "Roaming warning", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1 );
				if( result != DialogResult.Yes )
					return;
			}

			// Each branch compares the sender with a specific menu item; a sender that matches
			// none of them schedules nothing.
			if( sender == formControls.subMenuItemUpdateAll ) 
			{ 
				// All
				MC_RunQ.ScheduleUpdate( MC_Cache.ConfigObj, false );
			}
			else if( sender == formControls.subMenuItemUpdateBundle ) 
			{ 
				// Bundle
				if ( !System.IO.File.Exists( MC_Cache.ConfigObj.SubscriptionsXmlFile ) || ( this.ActiveView == MC_MainForm.ViewWindow.Bundle && 
					( formControls.mcBundleView.Bundle != null && formControls.mcBundleView.Bundle.BundleItems.Count == 0 ) ) ) 
				{
					// A bundle update falls back to a full update when no subscriptions file
					// exists yet, or when the bundle view is active and its bundle has no items;
					// for example, on a first run this item behaves like All.
					MC_RunQ.ScheduleUpdate( MC_Cache.ConfigObj, false );
					return;
				}
				MC_RunQ.ScheduleUpdateBundle( formControls.mcBundleView.Bundle.BundleId  );
			}
			else if( sender == formControls.subMenuItemUpdateFeed ) 
			{ 
				// Nothing is scheduled when no feed is selected in the bundle view.
				if( formControls.mcBundleView.SelectedFeed != null ) 
				{
					MC_RunQ.ScheduleUpdateFeed( formControls.mcBundleView.Bundle.BundleId, formControls.mcBundleView.SelectedFeed.FeedId, false );
				}
			} 
			else if (sender == formControls.menuItemUpdateFeed)
			{
				// The bundle id comes from the bundle view and the feed id from the feed open in
				// the channel view.
				MC_RunQ.ScheduleUpdateFeed(formControls.mcBundleView.Bundle.BundleId, formControls.mcChannelView.FeedSummary.FeedId, false);
			}
			else if( sender == formControls.subMenuItemUpdatePodcasts ) 
			{ 
				// Podcasts
				MC_RunQ.ScheduleUpdatePodcasts();
			}
		}

		/// <summary>
		/// Opens the policy editor with an empty feed id; the per-feed editor is reached through
		/// subMenuItemFeedSettings_Click.
		/// </summary>
		private void menuItemPolicyEdit_Click( object sender, System.EventArgs e )
		{
			String feedId = "";
			MC_PolicyEditForm policyDlg = new MC_PolicyEditForm( feedId );
			ApplicationEx.ShowDialog( policyDlg );		
		}

		/// <summary>
		/// The same form serves Help and Log; the boolean selects which one it shows.
		/// </summary>
		private void menuItemHelp_Click( object sender, System.EventArgs e )
		{
			MC_HelpForm helpDlg = new MC_HelpForm( true );
			ApplicationEx.ShowDialog( helpDlg );
		}

		private void menuItemLog_Click( object sender, System.EventArgs e )
		{
			MC_HelpForm helpDlg = new MC_HelpForm( false );
			ApplicationEx.ShowDialog( helpDlg );
		}

		/// <summary>
		/// Toggles based on the status panel's current visibility, then rebuilds the menu through
		/// the active panel.
		/// </summary>
		private void menuItemStatusScreen_Click( object sender, System.EventArgs e )
		{
			if( this.StatusWindowVisible )
				MC_UITools.Status.SetStatusOff();
			else
				MC_UITools.Status.SetStatusOn();
			RefreshMenu();
		}

		private void menuItemExit_Click( object sender, System.EventArgs e )
		{
			// Set before Close so ExitedByUserAction is already true when the Closing handlers
			// run.
			exitOptionSelected = true;
			this.Close();
		}

		private void menuItemSaveArticle_Click( object sender, System.EventArgs e )
		{
			// Save and send are forwarded to the active panel; nothing happens when the active
			// view has no panel.
			if( this.viewPanelsHT.Contains( this.activeView ) )
				( (MC_ViewPanel)this.viewPanelsHT[activeView] ).PerformMenuAction( MC_MainForm.MenuItemAction.SaveArticle );
		}

		private void menuItemSendToFriend_Click( object sender, System.EventArgs e )
		{
			if( this.viewPanelsHT.Contains( this.activeView ) )
				( (MC_ViewPanel)this.viewPanelsHT[activeView] ).PerformMenuAction( MC_MainForm.MenuItemAction.SubSendToFriend );
		}

		private void menuItemSendToTwitter_Click( object sender, System.EventArgs e )
		{
			if( this.viewPanelsHT.Contains( this.activeView ) )
				( (MC_ViewPanel)this.viewPanelsHT[activeView] ).PerformMenuAction( MC_MainForm.MenuItemAction.SubSendToTwitter );
		}

		public bool StatusWindowVisible
		{
			get
			{
				// Reads the visibility that EnableStatusWindow sets.
				return this.formControls.pnlStatus.Visible;
			}
		}

		private void menuItemSubscriptions_Click( object sender, System.EventArgs e )
		{
			MC_SubscriptionsForm subscriptionsDlg = new MC_SubscriptionsForm();
			ApplicationEx.ShowDialog( subscriptionsDlg );
		}

		private void menuItemAbout_Click( object sender, System.EventArgs e )
		{
			MC_AboutForm aboutDlg = new MC_AboutForm();
			ApplicationEx.ShowDialog( aboutDlg );
		}

		private void menuItemOptions_Click( object sender, System.EventArgs e )
		{
			MC_DratarelOptions applicationSettingsPage = new MC_DratarelOptions();
			ApplicationEx.ShowDialog( applicationSettingsPage );
		}

		private void menuItemMemoryInfo_Click( object sender, System.EventArgs e )
		{
			MC_MemoryInfoForm memoryInfoDlg = new MC_MemoryInfoForm();
			ApplicationEx.ShowDialog( memoryInfoDlg );		
		}
		#endregion

		/// <summary>
		/// The feed comes from the channel view in the Channel and Description views and from the
		/// bundle view's selection otherwise. Any exception, for example when no feed is selected,
		/// is swallowed, so the menu item simply does nothing.
		/// </summary>
		private void subMenuItemFeedSettings_Click( object sender, System.EventArgs e )
		{
			// get the currently selected feed id and call the policy edit form with it.
			try
			{
				string feedId;
				if (this.activeView == ViewWindow.Channel || this.activeView == ViewWindow.Description)
				{
					feedId = this.formControls.mcChannelView.FeedSummary.FeedId;
				} 
				else
				{
					feedId = this.formControls.mcBundleView.SelectedFeed.FeedId;
				}
				MC_PolicyEditForm policyForm = new MC_PolicyEditForm(feedId);
				ApplicationEx.ShowDialog(policyForm);
			}
			catch( Exception )
			{
			}
		}

		private void subMenuItemFeedMarkRead_Click( object sender, System.EventArgs e )
		{
			try
			{
				string feedId;
				if( this.activeView == ViewWindow.Channel || this.activeView == ViewWindow.Description )
				{
					feedId = this.formControls.mcChannelView.FeedSummary.FeedId;
				} else
				{
					feedId = this.formControls.mcBundleView.SelectedFeed.FeedId;
				}

				// Marks the channel read against the bundle currently in the bundle view, then
				// clears the cached summary's new-content flag so the lists stop showing it as
				// new.
				Channel channel = DataCache.Instance.LoadChannel( feedId );
				channel.MarkAsRead( this.formControls.mcBundleView.Bundle );

				FeedSummary feedSummary = FeedSummaryCache.Instance.GetFeedSummary( feedId );
				feedSummary.HasNewContent = false;

				// An empty argument means "refresh the current item" in both refresh methods.
				if( this.activeView == ViewWindow.Channel || this.activeView == ViewWindow.Description )
					RefreshChannelView( "" );
				else if( this.activeView == ViewWindow.Bundle )
					RefreshBundleView( "" );
			}
			catch( Exception )
			{
			}
		}
		#endregion
		#region Misc Accessors

		public MC_MainForm.ViewWindow ActiveView
		{
			get
			{
				return this.activeView;
			}
		} 

		/// <summary>
		/// These accessors read live from the channel and bundle views, so they follow whatever
		/// those panels last loaded.
		/// </summary>
		public string CurChannelUrl
		{
			get
			{
				return formControls.mcChannelView.ChannelURL;
			}
		}

		public string CurFeedId
		{
			get
			{
				return formControls.mcChannelView.FeedId;
			}
		}

		public string CurBundleTitle
		{
			get
			{
				return formControls.mcBundleView.BundleTitle;
			}
		}

		public Bundle CurBundle
		{
			get
			{
				return formControls.mcBundleView.Bundle;
			}
		}
		public FeedSummary CurChannelFeedSummary
		{
			get
			{
				return formControls.mcChannelView.FeedSummary;
			}
		}

		public string CurBundleId
		{
			get
			{
				return formControls.mcBundleView.BundleId;
			}
		}

		public MC_ArticleListView.ArticleItemAction CurArticleItemAction
		{
			get
			{
				return formControls.mcChannelView.SelectedArticleAction;
			}
		}
		#endregion
		#region Feed & View Functions
		/// <summary>
		/// Changes only the title and the active dialog reference; switching views is left to the
		/// caller.
		/// </summary>
		public void EnableDialogMode( DialogPanel panel ) 
		{
			ActiveDialogPanel = panel;
			this.Text = panel.Title;
		}

		public void DisableDialogMode() 
		{
			this.Text = "SyvoFen";
			ActiveDialogPanel = null;
			// Goes back to the view that was active before; if the history is empty, the current
			// view stays.
			this.ShowView( ViewWindow.Previous );
		}

		public void ShowStatusWindow() 
		{
			this.EnableStatusWindow( true );
		}

		public void HideStatusWindow() 
		{
			this.EnableStatusWindow( false );
		}

		/// <summary>
		/// A null argument leaves that line unchanged, so SetStatusText(null, "x") updates only the
		/// second line.
		/// </summary>
		public void SetStatusText( String statusLine1, String statusLine2 )
		{
			try
			{
				if( statusLine1 != null )
				{
					if( statusLine1.Length == 0 )
						statusLine1 = "";
					formControls.lblStatusLine1.DisplayText = statusLine1;
				}
				if( statusLine2 != null )
				{
					if( statusLine2.Length == 0 )
						statusLine2 = "";
					formControls.lblStatusLine2.DisplayText = statusLine2;
				}
			}
			catch( Exception ex )
			{
				MC_Logger.logException( ex.ToString(), "SetStatusText: Error" );
			}
		}

		public void ShowChannel( FeedSummary feedSummary ) 
		{
			this.ShowChannel( feedSummary, false );
		}

		/// <summary>
		/// With silent set, the channel view loads data without becoming visible and the history is
		/// left untouched.
		/// </summary>
		public void ShowChannel( FeedSummary feedSummary, bool silent )
		{
			formControls.mcChannelView.LoadChannel( feedSummary );
			if( silent == false )
				this.ShowView( MC_MainForm.ViewWindow.Channel );
		}

		public void SetChannelViewSelectedIndex( int index ) 
		{
			formControls.mcChannelView.SelectedIndex = index;
		}

		internal void SetBundleViewSelectedItem( FeedSummary feedSummary )
		{
			formControls.mcBundleView.SetSelectedItem( feedSummary );
		}

		public int GetChannelViewSelectedIndex() 
		{
			return formControls.mcChannelView.SelectedIndex;
		}

		/// <summary>
		/// Loading before ShowView means the description panel already has the article when it is
		/// shown, and the view left behind is pushed onto the history.
		/// </summary>
		public void ShowArticle( Article article ) 
		{
			formControls.mcDescriptionView.LoadDescription( article, false );
			this.ShowView( MC_MainForm.ViewWindow.Description );
		}

		// Whenever a Bundle is updated, this method is called to refresh the feed list
		public void RefreshBundleView( string bundleId )
		{
			try
			{
				// The case-insensitive "loadCatalogList" request reloads the catalog list and then
				// continues as a refresh of the current bundle.
				if( String.Compare( bundleId, "loadCatalogList", true ) == 0 ) 
				{
					bundleId = "";
					formControls.mcBundleView.LoadCatalogList();
				}

				// Nothing is refreshed while no bundle is loaded.
				if( formControls.mcBundleView.Bundle == null )
					return;

				Bundle bundle = null;
				// An empty id or a reserved bundle title refreshes the current bundle; any other
				// id is honoured only if it matches the loaded bundle case-insensitively, so
				// updates for other bundles are ignored.
				if( bundleId == null || bundleId == "" || BundleCollection.IsReservedBundle( formControls.mcBundleView.Bundle.Title ) )
					bundleId = formControls.mcBundleView.Bundle.BundleId;
				else if( String.Compare( formControls.mcBundleView.Bundle.BundleId, bundleId, true ) != 0 )
					return;

				// The bundle is fetched again from DataCache before reloading the list; any
				// exception is swallowed.
				bundle = DataCache.Instance.GetBundle( bundleId );
				if( bundle != null ) 
					formControls.mcBundleView.LoadBundleList( bundle, true );
			}
			catch( Exception )
			{
			}
		}

		// Whenever the current channel is updated, this method is called to refresh the view (item list)
		public void RefreshChannelView( string channelTitle )
		{
			// The title is matched case-insensitively against the channel on display. The cache
			// lookup only decides whether to reload, and the reload uses the view's own
			// FeedSummary object.
			if( formControls.mcChannelView.FeedSummary == null )
				return;
			try
			{
				// If the incomming title is empty or null, just accept the update for the current channel
				if( String.IsNullOrEmpty( channelTitle ) )
					channelTitle = formControls.mcChannelView.FeedSummary.Title;
				else
				{
					// The incomming title is not empty, so check that the title is the one that is currently
					// visible in the channel view
					// If this title is not the one currently displayed - don't display it
					if( String.Compare( formControls.mcChannelView.FeedSummary.Title, channelTitle, true ) != 0 )
						return;
				}

				FeedSummary channel = FeedSummaryCache.Instance.GetFeedSummary( formControls.mcChannelView.FeedSummary.FeedId );
				if( channel != null )
					formControls.mcChannelView.LoadChannel( formControls.mcChannelView.FeedSummary );
			}
			catch( Exception )
			{
			}
		}

		public void RefreshDescriptionView()
		{
			this.RefreshDescriptionView( null );
		}

		public void RefreshDescriptionView( string itemHash )
		{
			// Refreshes only while the description view is active and holds an article; a
			// non-empty hash must match the article's NewHash, ignoring case.
			if( formControls.mcDescriptionView.Article == null || activeView != ViewWindow.Description )
				return;
			try
			{
				// If the incomming string is empty or null, just accept the update for the current channel
				if( String.IsNullOrEmpty( itemHash ) ) 
					itemHash = formControls.mcDescriptionView.Article.NewHash;
				else 
				{
					// The incomming string is not empty, so check that the string is the one that is currently
					// visible in the channel view
					// If this string is not the one currently displayed - don't display it
					if( String.Compare( formControls.mcDescriptionView.Article.NewHash, itemHash, true ) != 0 )
						return;
				}

				Article article = formControls.mcDescriptionView.Article;
				formControls.mcDescriptionView.LoadDescription( article, false );
			}
			catch( Exception )
			{
			}
		}

		public void ShowHelp()
		{
			// A null article with the help flag set makes the description view show help instead
			// of an article.
			formControls.mcDescriptionView.LoadDescription( null, true );
			this.ShowView( MC_MainForm.ViewWindow.Description );
		}

		/// <summary>
		/// The active panel decides which items the menu holds; while activeView is None this does
		/// nothing.
		/// </summary>
		public void RefreshMenu()
		{
			if( viewPanelsHT.Contains( activeView ) )
				( (MC_ViewPanel)viewPanelsHT[activeView] ).UpdateMenuItems();
		}

		private void MC_MainForm_Load( object sender, System.EventArgs e )
		{
			// The first ShowView comes from None, so nothing is pushed onto the history; the form
			// is enabled only after this.
			ShowView( ViewWindow.Bundle );
			Enabled = true;
		}

		private void EnableStatusWindow( bool enable )
		{
			try
			{
				System.Drawing.Size topPanelSize = new System.Drawing.Size( MC_UITools.ScreenLayout.TopPanelWidth, enable ? MC_UITools.ScreenLayout.DetailedTopPanelHeight : MC_UITools.ScreenLayout.FullTopPanelHeight );
				formControls.pnlView.Size = topPanelSize;
				formControls.pnlStatus.Size = new System.Drawing.Size( MC_UITools.ScreenLayout.BottomPanelWidth, MC_UITools.ScreenLayout.BottomPanelHeight );
				formControls.pnlStatus.Location = new System.Drawing.Point( MC_UITools.ScreenLayout.BottomPanelX, MC_UITools.ScreenLayout.BottomPanelY );
				formControls.pnlStatus.Visible = enable;
				formControls.lblStatusLine1.Location = new System.Drawing.Point( MC_UITools.ScreenLayout.LabelX, 0 );
				formControls.lblStatusLine1.Size = new System.Drawing.Size( MC_UITools.ScreenLayout.ScreenWidth, formControls.pnlStatus.Size.Height / 2 );
				formControls.lblStatusLine1.Visible = enable;
				formControls.lblStatusLine2.Location = new System.Drawing.Point( MC_UITools.ScreenLayout.LabelX, formControls.pnlStatus.Size.Height / 2 );
				formControls.lblStatusLine2.Size = new System.Drawing.Size( MC_UITools.ScreenLayout.ScreenWidth, formControls.pnlStatus.Size.Height / 2 );
				formControls.lblStatusLine2.Visible = enable;
				if (viewPanelsHT[this.ActiveView] != null)
				{
					((Control)viewPanelsHT[this.ActiveView]).Focus();
				}
				formControls.menuItemStatusScreen.Text = enable?"Hide Status":"Show Status";
			}
			catch( Exception ex )
			{
				MC_Logger.logException( ex.ToString(), "Error showing or hiding status window" );
			}
		}

	    /// <summary>
	    /// Previous pops the history and pushes nothing, so going back never grows the stack; an
	    /// empty stack leaves everything as it is. A move to a different view pushes the current
	    /// one, unless the current one is None. For example, Bundle to Channel to Description
	    /// leaves [Bundle, Channel], and two backs return to Channel, then Bundle. Re-showing the
	    /// same view pushes nothing.
	    /// </summary>
	    public void ShowView(ViewWindow view)
	    {
		    try
		    {
				// Show or hide yomobile relevant panels
				if( view == ViewWindow.Previous ) 
				{
					if( this.viewHistory.Count == 0 )
						return;
					view = this.viewHistory.Pop();
				}
				else if( this.activeView != ViewWindow.None && this.activeView != MC_MainForm.ViewWindow.Previous && this.activeView != view ) 
				{
					this.viewHistory.Push( this.activeView );
				}

				this.activeView = view;
			    // Every panel is visited: the one whose Tag matches is shown, focused and asked to
			    // rebuild the menu, and all others are hidden.
			    foreach(MC_ViewPanel panel in viewPanelsHT.Values)
			    {
				    if((ViewWindow)panel.Tag == view)
				    {
					    panel.Show();
					    panel.Focus();
						panel.UpdateMenuItems();
				    }
				    else
				    {
					    panel.Hide();
				    }
			    }
				MC_UITools.Status.SetLastUpdated(false);
		    }
		    catch(Exception ex)
		    {
				MC_Logger.logException( ex.ToString(), "Error showing view: " + view.ToString() );
		    }
	    }

		/// <summary>
		/// When the channel view is showing the reserved Now Playing bundle, the bundle view's
		/// selection is kept in step with the article change.
		/// </summary>
		public void ShowNextArticle(bool moveBack)
		{
			formControls.mcChannelView.ShowNextArticle( moveBack );
			if( formControls.mcChannelView.FeedId == BundleCollection.GetReservedBundleName( BundleCollection.ReservedBundle.NowPlaying ) )
				formControls.mcBundleView.SyncNowPlayingSelectedIndex();
		}
		#endregion
		#region Event handling routines

	    /// <summary>
	    /// Menu loop messages only update isMenuLoopActive and return 0, leaving bHandled as passed
	    /// in. Message 1025 is logged as an auto-update request, forces the next scheduled auto
	    /// update and is marked handled. Every other message goes to the base handler.
	    /// </summary>
	    protected override int WndMessageHandler( uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
	    {
			unchecked 
			{
				switch( uMsg )
				{
					case (uint)WinMsg.WM_ENTERMENULOOP:
						this.isMenuLoopActive = true;
						return 0;

					case (uint)WinMsg.WM_EXITMENULOOP:
						this.isMenuLoopActive = false;
						return 0;
                    case 1025:
						MC_Logger.logit( "WM_AUTOUPDATE message received - Forcing next auto update..." );
						MC_AutoUpdater.Instance.ScheduleNextUpdate( true );
						bHandled = true;
				        return 0;
				}
			    return base.WndMessageHandler(uMsg, wParam, lParam, ref bHandled);
			}
		}

		/// <summary>
		/// In the description view, a successful back navigation inside web browsing consumes the
		/// key. Otherwise any view except Bundle consumes the key and returns to the previous view.
		/// In the bundle view the key is left unhandled.
		/// </summary>
		protected override void OnBackKeyPress( object sender, KeyPressEventArgs e )
		{
			try
			{
				if( this.activeView == ViewWindow.Description )
				{
					if( this.formControls.mcDescriptionView.BrowsingWebPages && this.formControls.mcDescriptionView.PerformNavigateBack() ) 
					{
						e.Handled = true;
						return;
					}
				}

				if( this.activeView != ViewWindow.Bundle ) 
				{

                    e.Handled = true;
					ShowView( ViewWindow.Previous );
				}
			}
			catch( Exception ex )
			{
				MC_Logger.logException( ex.Message, "BackKeyPress: Error" );
			}
		}

		/// <summary>
		/// Frees the channel cache, then schedules cache preservation.
		/// </summary>
		private void MobileDevice_Hibernate(object sender, System.EventArgs e)
		{
			MC_Logger.logit( "MobileDevice_Hibernate" );
			DataCache.Instance.ReleaseChannelCache();
			// Recommended for all OSes published after WM2003SE
			MC_RunQ.SchedulePreserveCache();
			MC_Logger.logit( "Done..." );
		}

		/// <summary>
		/// Layout is skipped during construction. A height other than FullTopPanelHeight makes
		/// CalculateScreenLayout run with the new height; then the status layout is reapplied at
		/// its current visibility so the panels follow the new sizes.
		/// </summary>
		protected override void OnResize( System.EventArgs e )
		{
			if( ignoreResize )
				return;

			if( this.ClientSize.Height != MC_UITools.ScreenLayout.FullTopPanelHeight ) 
			{ 
				// In this case it's probably the opening of the keyboard screen, 
				// which isn't desired when using the MC_UITools.ScreenLayout.RecalculateScreenLayout during
				// all the time.
				MC_UITools.CalculateScreenLayout( this.ClientSize.Height );
			}
			bool statuspanel = formControls.pnlStatus.Visible;
			EnableStatusWindow( statuspanel );

			base.OnResize( e );
		}
		#endregion
		#region Keyboard handlers
	    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
	    {
		    // The base handler runs first. Left and Right step to the previous or next article
		    // only in the description view, and only when neither help nor web browsing is active;
		    // Up and Down do nothing here.
		    base.OnKeyDown(e);
		    switch(e.KeyCode)
		    {
			    case Keys.Left:
				    if( activeView == ViewWindow.Description && !formControls.mcDescriptionView.HelpViewActive && !formControls.mcDescriptionView.BrowsingWebPages ) 
				    {
                        e.Handled = true;
						formControls.mcChannelView.ShowNextArticle( true );
						if( formControls.mcChannelView.FeedId == BundleCollection.GetReservedBundleName( BundleCollection.ReservedBundle.NowPlaying ) )
                            formControls.mcBundleView.SyncNowPlayingSelectedIndex();
				    }
				    break;
			    case Keys.Right:
				    if( activeView == ViewWindow.Description && !formControls.mcDescriptionView.HelpViewActive && !formControls.mcDescriptionView.BrowsingWebPages )
				    {
					    e.Handled = true;
						formControls.mcChannelView.ShowNextArticle( false );
						if( formControls.mcChannelView.FeedId == BundleCollection.GetReservedBundleName( BundleCollection.ReservedBundle.NowPlaying ) )
                            formControls.mcBundleView.SyncNowPlayingSelectedIndex();
				    }
				    break;
			    case Keys.Up :
				    break;
			    case Keys.Down:
				    break;
		    }
	    }
	    #endregion
		#region Menu manipulation routines
		/// <summary>
		/// The left soft key always acts through the panel of the active view.
		/// </summary>
		private void menuItemLeftSoftKey_Click( object sender, System.EventArgs e )
		{
			( (MC_ViewPanel)viewPanelsHT[activeView] ).PerformLeftSoftKeyAction();
		}

		/// <summary>
		/// These setters assume menuItemHT has an entry for the action.
		/// </summary>
		public void SetMenuItemText( MC_MainForm.MenuItemAction menuItemAction, string text )
		{
			((MenuItem)this.formControls.menuItemHT[menuItemAction]).Text = text;
		}

		public void SetMenuItemEnabled( MC_MainForm.MenuItemAction menuItemAction, bool enabled )
		{
			((MenuItem)this.formControls.menuItemHT[menuItemAction]).Enabled = enabled;
		}

		public void SetMenuItemChecked( MC_MainForm.MenuItemAction menuItemAction, bool check )
		{
			((MenuItem)this.formControls.menuItemHT[menuItemAction]).Checked = check;
		}

		/// <summary>
		/// While a menu loop is active, a synthetic F1 key press is sent before the right soft key
		/// submenu is emptied.
		/// </summary>
		public void ClearMenu()
		{
			if( this.isMenuLoopActive )
			{
				Core.SendKeyboardKey( (byte) Keys.F1 );
			}
			formControls.menuItemRightSoftKey.MenuItems.Clear();
		}

		/// <summary>
		/// Items appear in the order they are added. Adding StatusScreen first adds Separator1, so
		/// the separator appears only in menus that contain StatusScreen.
		/// </summary>
		public void AddMenuItem( MC_MainForm.MenuItemAction menuItemAction )
		{
			if( menuItemAction == MC_MainForm.MenuItemAction.StatusScreen ) 
				this.formControls.menuItemRightSoftKey.MenuItems.Add( (MenuItem)this.formControls.menuItemHT[MenuItemAction.Separator1] );
			MenuItem menuItem = (MenuItem)this.formControls.menuItemHT[menuItemAction];
			this.formControls.menuItemRightSoftKey.MenuItems.Add( menuItem );
		}

		public void RemoveMenuItem( MC_MainForm.MenuItemAction menuItemAction )
		{
			MenuItem menuItem = (MenuItem)this.formControls.menuItemHT[menuItemAction];
			this.formControls.menuItemRightSoftKey.MenuItems.Remove( menuItem );
		}

		/// <summary>
		/// Same lookup and effect as SetMenuItemEnabled.
		/// </summary>
		public void EnableMenuItem( MC_MainForm.MenuItemAction menuItemAction, bool enable )
		{
		    MenuItem menuItem = ( MenuItem ) this.formControls.menuItemHT[menuItemAction];
			menuItem.Enabled = enable;
		}
        /// <summary>
        /// Heights are measured from the form's top. With the input panel shown, the view reaches
        /// the panel's top edge: a form Top of 26 and a panel Top of 188 give 162. With it hidden,
        /// the view reaches the panel's bottom edge, minus the status panel's height when the
        /// status panel is visible.
        /// </summary>
        private void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            if (inputPanel.Enabled)
            {
                this.formControls.pnlView.Height = this.inputPanel.Bounds.Top - this.Top;
            }
            else
            {
                this.formControls.pnlView.Height = this.inputPanel.Bounds.Bottom - this.Top;
                if (this.formControls.pnlStatus.Visible)
                {
                    this.formControls.pnlView.Height -= this.formControls.pnlStatus.Height;
                }
            }
            this.Refresh();
        }
		#endregion
	}
}
