/*
 * Shows a carousel of bundles across the top and, beneath it, one of two lists that share the same
 * area and swap visibility: the selected bundle's feed list, or the Now Playing list of downloaded
 * media articles. Choosing a carousel item runs crslBundles_SelectedIndexChanged. That handler
 * either loads the bundle through LoadBundleList, or loads Now Playing and opens its channel in
 * the parent form. In both cases the carousel's BuddyControl moves to whichever list is shown. The
 * bundle field records what is loaded, so reloading the same bundle keeps the cursor and scroll
 * position. UpdateMenuItems rebuilds the parent form's menu from this state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace SyvoRia
{
		public class MC_BundleView : MC_ViewPanel
		{
				/// <summary>
				/// Icon indices returned by GetImageIndexFromType for text, video and audio items.
				/// </summary>
				private enum BundleViewIcons
				{
						Text = 0,
						Video = 1,
						Audio = 2
				}
				/// <summary>
				/// An empty bundle shows one of these two messages, chosen by whether the
				/// subscriptions file exists, followed by noContentInstructions.
				/// </summary>
				private const string noContentBundleMessage = "\r\nNo content in this bundle.\r\n\r\n";
				private const string noContentDeviceMessage = "\r\nNo content on this device.\r\n\r\n";
				private const string noContentInstructions = "To Update: press Menu > Update All\r\nTo Manage: press Menu > Subscriptions\r\nHelp: press Menu > SyvoFen > Help\r\n\r\nDo even more for FREE at www.syvofen.example";

				private MC_BundleListView lvBundleItems;
				private MC_CaruselBundleList crslBundles;

				private MC_ArticleListView lvNowPlayingArticles;

				/// <summary>
				/// The bundle whose items are loaded, or the Now Playing bundle once that is
				/// chosen. It stays null until LoadCatalogList or LoadBundleList sets it.
				/// </summary>
				private Bundle bundle = null;

				/// <summary>
				/// The last focused feed in the bundle list. It is updated on each selection change
				/// and exposed as SelectedFeed.
				/// </summary>
				private FeedSummary selectedFeed;

				public MC_BundleView() 
				{
						FastInitializeComponent();
				}
				/// <summary>
				/// Builds the controls and wires their events before loading any data.
				/// LoadCatalogList must run before LoadBundleList, because it sets the carousel
				/// selection that LoadBundleList is given. The Now Playing list starts hidden. The
				/// carousel gets a provisional height of 80, which OnResize later replaces with its
				/// DesiredHeight.
				/// </summary>
				protected void FastInitializeComponent()
				{
						lvBundleItems = new MC_BundleListView();
						crslBundles = new MC_CaruselBundleList();
						lvNowPlayingArticles = new MC_ArticleListView();

						this.SuspendLayout();

						// 
						// lvBundle
						// 
						this.lvBundleItems.BackColor = System.Drawing.Color.White;
						this.lvBundleItems.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
						this.lvBundleItems.SmallImageList = MC_ResourceManager.Instance.BundleImages;
						this.lvBundleItems.ItemActivate += new EventHandler(this.lvBundle_ItemActivate);
						this.lvBundleItems.Resize += new EventHandler(this.lvBundle_Resize);
						this.lvBundleItems.SelectedIndexChanged += new System.EventHandler(this.lvBundleItems_SelectedIndexChanged);
						this.lvBundleItems.Parent = this;

						MC_WinAPIHelper.RemoveBorder(this.lvBundleItems);

						// 
						// lvNowPlayingArticles
						// 
						this.lvNowPlayingArticles.SmallImageList = MC_ResourceManager.Instance.ChannelImages;
						this.lvNowPlayingArticles.ItemActivate += new EventHandler(this.lvNowPlayingArticles_ItemActivate);
						this.lvNowPlayingArticles.SelectedIndexChanged += new System.EventHandler(this.lvNowPlayingArticles_SelectedIndexChanged);
						this.lvNowPlayingArticles.Parent = this;

						lvNowPlayingArticles.IgnoreReadItemState = true;

						this.lvNowPlayingArticles.Visible = false;

						// 
						// crslBundles
						// 
						this.crslBundles.Bounds = new System.Drawing.Rectangle(0, 0, this.ClientRectangle.Width, 80);
						this.crslBundles.Dock = System.Windows.Forms.DockStyle.None;
						this.crslBundles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
						this.crslBundles.BuddyControl = this.lvBundleItems;
						this.crslBundles.LargeImageList = MC_ResourceManager.Instance.CarouselImages;
						this.crslBundles.SelectedLargeImageList = MC_ResourceManager.Instance.CarouselSelectedImages;
						this.crslBundles.SelectedIndexChanged += new EventHandler(this.crslBundles_SelectedIndexChanged);
						this.crslBundles.Parent = this;

						// 
						// BundleView
						// 
						this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
						this.BackColor = System.Drawing.SystemColors.Window;
						this.ResumeLayout(false);

						LoadCatalogList();
						// Initialize with the first bundle
						LoadBundleList(crslBundles.SelectedBundle);
				}
				private void lvBundleItems_SelectedIndexChanged(object sender, System.EventArgs e)
				{
						selectedFeed = lvBundleItems.FocusedItem;
				}
				private void lvNowPlayingArticles_SelectedIndexChanged(object sender, System.EventArgs e)
				{
						// Copies the Now Playing selection into the parent form's channel view.
						// SyncNowPlayingSelectedIndex copies it back the other way.
						ParentForm.SetChannelViewSelectedIndex(lvNowPlayingArticles.SelectedIndex);
				}
				private void lvNowPlayingArticles_ItemActivate(object sender, System.EventArgs e)
				{
						try
						{
								Article item = lvNowPlayingArticles.FocusedItem;
								if (item == null)
										return;
								MC_UITools.ShowArticle(item);
						}
						catch(Exception error)
						{
								MC_Logger.logException(error.ToString(), "lvChannel_ItemActivate: Error");
						}
				}
				#region Events
				private void crslBundles_SelectedIndexChanged(object sender, System.EventArgs e)
				{
						if (crslBundles.SelectedBundle != null)
						{
								bool changedBundle = false;
								// Now Playing is told apart from ordinary bundles by its title
								// matching the reserved bundle name.
								if (crslBundles.SelectedBundle.Title != BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying))
								{
										// An ordinary bundle is reloaded only when the feed list
										// is hidden or a different bundle was picked, so
										// reselecting the loaded bundle does nothing.
										// changedBundle is set only when leaving Now Playing,
										// because that switch changes which menu items apply.
										if (!lvBundleItems.Visible || this.bundle != crslBundles.SelectedBundle)
										{
												crslBundles.BuddyControl = lvBundleItems;	
												lvBundleItems.Visible = true;
												if (lvNowPlayingArticles.Visible) 
														changedBundle = true;
												lvNowPlayingArticles.Visible = false;
												LoadBundleList(crslBundles.SelectedBundle);
										}
								}
								else
								{
										LoadNowPlayingList();
										lvBundleItems.Visible = false;
										lvBundleItems.SelectedIndex = 0;
										lvNowPlayingArticles.Visible = true;
										crslBundles.BuddyControl = lvNowPlayingArticles;

										// The reserved feed summary is opened in the channel view,
										// and on this path the menu is always rebuilt.
										FeedSummary feed = FeedSummaryCache.Instance.GetFeedSummary(BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying));
										this.ParentForm.ShowChannel(feed, true);
										this.bundle = crslBundles.SelectedBundle;
										changedBundle = true;
								}
								if (changedBundle)
										UpdateMenuItems();
						}
				}
				// ItemActivate (DoubleClick) Event - Show a Bundle after clicking a wheel item 
				private void lvBundle_ItemActivate(object sender, EventArgs e)
				{
						try
						{
								FeedSummary feed = lvBundleItems.FocusedItem;
								ParentForm.ShowChannel(feed);
						}
						catch(Exception error)
						{
								MC_Logger.logException(error.ToString(), "lvBundle_ItemActivate: Error");
						}
				}
				// Resize Event
				private void lvBundle_Resize(object sender, EventArgs e)
				{
				}

				#endregion
				#region Properties
				public string BundleTitle
				{
						get	
						{
								if (this.bundle == null)
										return "";
								return this.bundle.Title;
						}
				}
				public string BundleId
				{
						get
						{
								if (this.bundle == null)
										return "";
								return this.bundle.BundleId;
						}
				}
				public Bundle Bundle
				{
						get { return this.bundle; }
				}
				public FeedSummary SelectedFeed
				{
						get { return selectedFeed; }
				}
				#endregion
				#region Public Members
				/// <summary>
				/// Reloads the carousel from the data cache and always returns true. The bundle
				/// field is set here only when nothing was loaded yet.
				/// </summary>
				public bool LoadCatalogList() 
				{
						// Store currently selected Feed Id if a bundle has been selected
						string selectedFeedId = "";
						if (crslBundles.SelectedBundle != null)
								selectedFeedId = crslBundles.SelectedBundle.BundleId;
						// Load Carousel Bundles
						crslBundles.LoadBundles(DataCache.Instance.Bundles);
						// Select HomeFeed Bundle - This will be the first one if the user has not unsubscribed from SyvoFen (even if the file has been deleted)
						if (crslBundles.Bundles != null)
						{
							// Reselects the bundle that was selected before the reload, matched by
							// case-insensitive BundleId, and falls back to the first entry when it
							// is gone.
							bool located = false;
							for (int i = 0; i < crslBundles.Bundles.Count; i++)
							{
									if (string.Compare(crslBundles.Bundles[i].BundleId, selectedFeedId, true) == 0)
									{
											located = true;
											crslBundles.SelectedIndex = i;
											break;
									}
							}
							if (!located)
									crslBundles.SelectedIndex = 0;
						}
						if (this.bundle == null)
								this.bundle = crslBundles.SelectedBundle;
						
						return true;
				}
				/// <summary>
				/// Leaves the list in one of three states: a load error when the cache returns
				/// null, an empty-list message when there are no articles, or the articles with the
				/// first one selected. Reassigning Bounds to itself forces a layout pass.
				/// </summary>
				public void LoadNowPlayingList()
				{
						NowPlayingChannel channel = DataCache.Instance.LoadNowPlayingChannel();
						if (channel == null)
						{
							lvNowPlayingArticles.ErrorMessage = "Error loading downloaded media data. Please contact support@syvofen.example.";
						}
						else if (channel.Articles.Count == 0)
						{
							lvNowPlayingArticles.ErrorMessage = "No media files downloaded on device.";
						}
						else
						{
								lvNowPlayingArticles.ErrorMessage = "";
								lvNowPlayingArticles.Mode = ArticleListMode.Default;
								lvNowPlayingArticles.ArticleCollection = channel.Articles;
								lvNowPlayingArticles.SelectedIndex = 0;
								lvNowPlayingArticles.Bounds = lvNowPlayingArticles.Bounds;
						}
						lvNowPlayingArticles.Invalidate();
				}
				public bool LoadBundleList(Bundle bundle) 
				{
						return LoadBundleList(bundle, false);
				}
				/// <summary>
				/// Returns true when the list was loaded. It returns false after logging an
				/// exception, in which case the bundle list's items are cleared.
				/// </summary>
				public bool LoadBundleList(Bundle bundle, bool silent)
				{
						int selectedIdx = 0;
						int scrollValue = -1;
						try
						{
								// Refreshing Now Playing while it is shown keeps the scroll offset
								// and reselects the previously focused article by case-insensitive
								// media link, because its index can shift after the reload.
								if (lvNowPlayingArticles.Visible && bundle.Title == BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying))
								{
										string mediaLink = "";
										if (lvNowPlayingArticles.FocusedItem != null)
												mediaLink = lvNowPlayingArticles.FocusedItem.MediaLink;
										scrollValue = lvNowPlayingArticles.GetScrollValue();
										lvNowPlayingArticles.BeginUpdate();
										LoadNowPlayingList();
										lvNowPlayingArticles.SetScrollValue(scrollValue);
										if (!string.IsNullOrEmpty(mediaLink))
										{
											int i = 0;
											foreach (Article article in lvNowPlayingArticles.Items)
											{
													if (string.Compare(article.MediaLink, mediaLink, true) == 0)
													{
															lvNowPlayingArticles.SelectedIndex = i;
															break;
													}
													i++;
											}
										}
										lvNowPlayingArticles.EndUpdate();
										return true;
								}

								lvBundleItems.BeginUpdate(true);
								// Reloading the same bundle, matched by title, keeps the focused
								// index and scroll offset. A different bundle starts at index 0,
								// and scrollValue stays -1, so no scroll offset is restored.
								if (this.bundle != null && this.bundle.Title == bundle.Title)
								{
										// Same bundle selected - Keep cursor position
										if (lvBundleItems.FocusedItem != null)
												selectedIdx = lvBundleItems.Items.IndexOf(lvBundleItems.FocusedItem);
										scrollValue = lvBundleItems.GetScrollValue();
								}
								lvBundleItems.ResetAll();

								this.bundle = bundle;

								if (bundle.BundleItems.Count == 0)
								{
										if (File.Exists(MC_Cache.ConfigObj.SubscriptionsXmlFile))
												lvBundleItems.ErrorMessage = noContentBundleMessage;										
										else
												lvBundleItems.ErrorMessage = noContentDeviceMessage;										
										lvBundleItems.ErrorMessage += noContentInstructions;
										lvBundleItems.FeedSummaryCollection = bundle.BundleItems;
										lvBundleItems.SelectedIndex = 0;
										
										UpdateMenuItems();									
								}
								else
								{
										lvBundleItems.ErrorMessage = "";
										lvBundleItems.Items.Clear();
										// After binding, the saved index is reused only if it is
										// still in range. For example, a saved 7 with five items
										// falls back to 0.
										lvBundleItems.FeedSummaryCollection = bundle.BundleItems;
										// Force Resize
										lvBundleItems.Bounds = lvBundleItems.Bounds;
										// Re-select item after reload (when reloading same bundle)	
										if (selectedIdx < lvBundleItems.Items.Count)
												lvBundleItems.SelectedIndex = selectedIdx;
										else if (lvBundleItems.Items.Count != 0)
												lvBundleItems.SelectedIndex = 0;

										// Set scroll position after the clear
										if (scrollValue != -1)
												lvBundleItems.SetScrollValue(scrollValue);
								}
								return true;
						}
						catch(Exception error)
						{
								MC_Logger.logException(error.ToString(), "LoadBundleList: Error Loading Bundle List");
								lvNowPlayingArticles.EndUpdate();
						}
						finally
						{
								// EndUpdate on the bundle list runs on every exit, including the
								// successful returns above.
								lvBundleItems.EndUpdate();
						}
						lvBundleItems.Items.Clear();
						return false;
				}

				/// <summary>
				/// Matches extensions case-insensitively: "mp3" gives Audio (2); "mov", "3gp",
				/// "wmv" and "MP4" give Video (1); anything else, including null, gives Text (0).
				/// </summary>
				private int GetImageIndexFromType(string mediaType)
				{
						if (string.Compare(mediaType, "mp3", true) == 0)
								return (int)BundleViewIcons.Audio;
						else if (string.Compare(mediaType, "mov", true) == 0 || string.Compare(mediaType, "3gp", true) == 0 || string.Compare(mediaType, "wmv", true) == 0 || string.Compare(mediaType, "mp4", true) == 0)
								return (int)BundleViewIcons.Video;
						else
								return (int)BundleViewIcons.Text;
				}

				#endregion
				#region Event Overrides
				protected override void OnGotFocus(EventArgs e) 
				{
						base.OnGotFocus(e);
						// Passes focus straight to the carousel and sets the parent form's caption
						// to a fixed title.
						this.crslBundles.Focus();
						ParentForm.Text = "SyvoFen";
				}
				protected override void OnResize(EventArgs e) 
				{
						base.OnResize(e);
						// Layout runs only when the panel is exactly the screen layout's top panel
						// width. Any other width leaves the children where they are.
						if (this.Width != MC_UITools.ScreenLayout.TopPanelWidth)
								return;
						if (this.crslBundles != null)
								this.crslBundles.Bounds = new System.Drawing.Rectangle(0, 0, this.ClientRectangle.Width, this.crslBundles.DesiredHeight);
						if (this.lvBundleItems != null)
								this.lvBundleItems.Bounds = new System.Drawing.Rectangle(0, this.crslBundles.DesiredHeight, this.ClientRectangle.Width, this.ClientRectangle.Height - this.crslBundles.DesiredHeight);
						if (this.lvNowPlayingArticles != null)
								this.lvNowPlayingArticles.Bounds = lvBundleItems.Bounds;
				}
				
				#endregion
				#region Menu
				/// <summary>
				/// Acts only when the parent form exists and is showing the Bundle view. Menu texts
				/// and enabled states are set first, then the menu is cleared and rebuilt in a
				/// fixed order.
				/// </summary>
				public override void UpdateMenuItems()
				{
						if (this.ParentForm == null)
								return;
						// MainForm must be in Bundle view 
						if (this.ParentForm.ActiveView != MC_MainForm.ViewWindow.Bundle)
								return;

						string m_status = ParentForm.StatusWindowVisible ? "Hide Status" : "Show Status";
						string m_download = "Update";
						
						// The Update label goes by priority: a running update, then any download
						// in progress (checked with an empty URI), else plain Update.
						if (MC_RunQ.IsUpdateRunning)
								m_download = "Cancel Update";
						else if (MC_RunQ.isURIDownloading(""))
								m_download = "Cancel All Downloads";

						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.StatusScreen,	m_status);
						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.Update,				m_download);
						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.UpdateFeed, m_download);
						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PolicyEdit, "Update Settings...");
						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.NewFeed, "Add Feed...");

						ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.LeftSoftKey, "");
						ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.LeftSoftKey, false);

						// Feed-level and per-feed update actions are disabled while the Now
						// Playing list is shown.
						if (lvNowPlayingArticles != null && lvNowPlayingArticles.Visible)
						{
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.SubUpdateFeed, false);
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.SubUpdateBundle, false);
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.Feed, false);
						}
						else
						{
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.SubUpdateFeed, true);
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.SubUpdateBundle, true);
								ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.Feed, true);
						}
						
						// When a cancel label is active, the UpdateFeed action is added instead of
						// Update; both already carry the same text.
						ParentForm.ClearMenu();

						// Add Update Menu Item for Precache or UpdateFeed feature
						if (m_download != "Update")
								ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.UpdateFeed);	// Cancel Update
						else
								ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Update);

						ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Subscriptions);
	 
            // Add play and delete podcast if selected bundle is for the now playing channel
						if (this.crslBundles.SelectedBundle != null && this.crslBundles.SelectedBundle.BundleId == DataCache.Instance.Bundles.GetReservedBundle(BundleCollection.ReservedBundle.NowPlaying).BundleId)
            {
								// Play and DeletePodcast are added only when the carousel's
								// selected bundle has the reserved Now Playing BundleId.
								ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.PerformItemAction);
								ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PerformItemAction, "Play");
                ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.PerformItemAction, true);
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.DeletePodcast);
                ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.DeletePodcast, true);
						}

						ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.StatusScreen);
						ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Feed);
						ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Settings);
						ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SyvoFen);
				}

				public override void PerformLeftSoftKeyAction()
				{
						// Returns to the view that was shown before this one.
						this.ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
				}
				

				#endregion
				#region NowPlaying
				public void SyncNowPlayingSelectedIndex()
				{
						lvNowPlayingArticles.SelectedIndex = ParentForm.GetChannelViewSelectedIndex();
				}

				#endregion
				#region Helper Methods
				/// <summary>
				/// Selects the first row whose FeedId matches with a case-sensitive comparison.
				/// Nothing changes when no row matches or the list is null.
				/// </summary>
				internal void SetSelectedItem(FeedSummary feedSummary)
				{
						if (lvBundleItems != null)
						{
								for (int i = 0; i < lvBundleItems.Items.Count; i++)
								{
										FeedSummary localFeedSummary = (FeedSummary) lvBundleItems.Items[i];
										if (string.Compare(feedSummary.FeedId, localFeedSummary.FeedId) == 0)
										{
												lvBundleItems.SelectedIndex = i;
												break;
										}
								}
						}
				}
				#endregion
		}
}
