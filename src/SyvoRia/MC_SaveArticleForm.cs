/*
 * Lets the user pick a custom folder and save a copy of an article into it. On load it fills the
 * combo box with subscribed custom folders, one entry per feed id, and closes as Cancel if none
 * exist. Done sets DialogResult to OK. The Closing handler then queues a server save action,
 * writes the queue to disk, and inserts a copy at the front of the folder's cached channel unless
 * an article with the same new hash is already there.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Forms;

namespace SyvoRia
{
	public class MC_SaveArticleForm : MC_BaseDialogForm
	{
		#region Private Declarations...
		
		private IContainer    components;
		private MainMenu      menuSaveArticle;
		private ComboBoxEx    cbxFolders;
		private Label         lblSelectFolder;
		private MenuItem      menuItemDone;
		private MenuItem      menuItemCancel;
		private Article       article;
		private string        originalFeedId;
		
		/// <summary>
		/// Combo box entry pairing a folder title with its feed id; ToString returns the title, so
		/// the list shows names while the selection carries the id.
		/// </summary>
		private struct CustomFolderItem
		{
			public String Title;
			public String Feed_ID;
			public CustomFolderItem(String title,String feed_id)
			{
				Title = title;
				Feed_ID = feed_id;
			}
			public override string ToString()
			{
				return Title;
			}

		}
		#endregion

		public MC_SaveArticleForm(Article article, string original_feed_id)
		{
			// Loads the stored description when the article has none, so the queued save and the
			// local copy both carry its text.
			if (article.Description == null || article.Description.Length == 0)
			{
				article.Description = ChannelDescriptions.LoadArticleDescription(article.OwnerFeedId, article.ArticleId);
			}
			FastInitializeComponent();
			this.Closing += new CancelEventHandler(MC_SaveArticleForm_Closing);
			this.article = article;
			this.originalFeedId = original_feed_id;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.menuSaveArticle = new MainMenu();
			this.cbxFolders = new ComboBoxEx();
			this.lblSelectFolder = new Label();
			this.menuItemDone = new MenuItem();
			this.menuItemCancel = new MenuItem();
			this.SuspendLayout();
			// 
			// menuSaveArticle
			// 
			this.menuSaveArticle.MenuItems.Add(this.menuItemDone);
			this.menuSaveArticle.MenuItems.Add(this.menuItemCancel);
			// 
			// cbxFolders
			// 
			this.cbxFolders.Location = new Point(3, 38);
			this.cbxFolders.Name = "cbxFolders";
			this.cbxFolders.Size = new Size(169, 22);
			this.cbxFolders.TabIndex = 0;
			// 
			// lblSelectFolder
			// 
			this.lblSelectFolder.Location = new Point(3, 13);
			this.lblSelectFolder.Name = "lblSelectFolder";
			this.lblSelectFolder.Size = new Size(169, 22);
			this.lblSelectFolder.Text = "Select Folder";
			// 
			// menuItemDone
			// 
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new EventHandler(this.menuItemDone_Click);
			// 
			// menuItemCancel
			// 
			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new EventHandler(this.menuItemCancel_Click);
			// 
			// MC_SaveArticleForm
			// 
			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new Size(176, 180);
			this.Controls.Add(this.lblSelectFolder);
			this.Controls.Add(this.cbxFolders);
			this.Menu = this.menuSaveArticle;
			this.Name = "MC_SaveArticleForm";
			this.Text = "Save Article";
			this.Load += new EventHandler(this.MC_SaveArticleForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Same setup as InitializeComponent, except the label and combo box are parented to the
		/// base dialog's FormPanel instead of the form's Controls.
		/// </summary>
		private void FastInitializeComponent()
		{
			this.menuSaveArticle = new MainMenu();
			this.cbxFolders = new ComboBoxEx();
			this.lblSelectFolder = new Label();
			this.menuItemDone = new MenuItem();
			this.menuItemCancel = new MenuItem();
			this.SuspendLayout();

			this.menuSaveArticle.MenuItems.Add(this.menuItemDone);
			this.menuSaveArticle.MenuItems.Add(this.menuItemCancel);

			this.cbxFolders.Location = new Point(3, 38);
			this.cbxFolders.Name = "cbxFolders";
			this.cbxFolders.Size = new Size(169, 22);
			this.cbxFolders.TabIndex = 0;

			this.lblSelectFolder.Location = new Point(3, 13);
			this.lblSelectFolder.Name = "lblSelectFolder";
			this.lblSelectFolder.Size = new Size(169, 22);
			this.lblSelectFolder.Text = "Select Folder";

			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new EventHandler(this.menuItemDone_Click);

			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new EventHandler(this.menuItemCancel_Click);

			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new Size(176, 180);
			this.lblSelectFolder.Parent = this.FormPanel;
			this.cbxFolders.Parent = this.FormPanel;
			this.Menu = this.menuSaveArticle;
			this.Name = "MC_SaveArticleForm";
			this.Text = "Save Article";
			this.Load += new EventHandler(this.MC_SaveArticleForm_Load);
			this.ResumeLayout(false);
		}

		protected override void OnResize(EventArgs e)
		{
			if (!NeedsNewLayout)
				return;

			base.OnResize(e);

			MC_UITools.CalculateScreenLayout(this.ClientSize.Height);

			int width   = MC_UITools.ScreenLayout.ControlWidth;
			int height  = MC_UITools.ScreenLayout.ControlHeight;
			int left    = MC_UITools.ScreenLayout.ControlPadding;
			int top     = MC_UITools.ScreenLayout.ControlPadding;
			// Each control takes one row of height plus padding; e.g. height 22 and padding 3 put
			// the label at top 3 and the combo box at 28.
			int rowStep = height + MC_UITools.ScreenLayout.ControlPadding;

			lblSelectFolder.Bounds = new Rectangle(left, top, width, height);
			top += rowStep;
			cbxFolders.Bounds = new Rectangle(left, top, width, height);
			top += rowStep;

			if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
			{
				// Professional platform only: list items get 1.2 times the control height,
				// truncated, e.g. 22 gives 26.
				int itemHeight = (int)(1.2 * height);
				foreach (Control control in FormPanel.Controls)
				{
					ComboBoxEx comboBox = control as ComboBoxEx;
					if (comboBox != null)
					{
						comboBox.ItemHeight = itemHeight;
					}
				}
			}
		}

		private void MC_SaveArticleForm_Closing(object sender, CancelEventArgs e)
		{
			try
			{
				// Only a close after Done saves; Cancel or the empty-folder close returns without
				// side effects.
				if (this.DialogResult != DialogResult.OK)
					return;

				string mediaLink   = "";
				string mediaType   = "";
				string mediaLength = "";
				if (article.HasPodcast)
				{
					mediaLink   = article.MediaLink;
					mediaType   = article.Type;
					mediaLength = article.MediaLength;
				}

				if (cbxFolders.SelectedItem != null)
				{
					CustomFolderItem folder = (CustomFolderItem)cbxFolders.SelectedItem;
					MC_ServerActionQueue.Instance.AddSaveArticle(originalFeedId, folder.Feed_ID, article.Title, article.PubDate, article.Link, article.Description, mediaLink, mediaLength, mediaType);
					MC_ServerActionQueue.Instance.SaveToDisk();

					Channel channel = DataCache.Instance.LoadChannel(folder.Feed_ID, true);
					if (channel != null)
					{
						bool alreadySaved = false;
						foreach (Article existing in channel.Articles)
						{
							// Compares against the new hash computed with the destination
							// channel's link, the same value the copy receives below.
							if (existing.NewHash == DataTools.GetArticleNewHash(channel.Link, article))
							{
								alreadySaved = true;
								break;
							}
						}

						if (!alreadySaved)
						{
							// The copy gets an empty article id and the folder's feed id; both
							// hashes are then recomputed from the folder channel's link.
							Article copy = new Article("", channel.FeedId, article.Title, article.Link, article.MediaLink, article.MediaLength, article.MediaPath, article.MediaServerId, article.Type, article.PubDate, article.Description, article.GUID, article.Hash, article.NewHash);
							copy.Hash = DataTools.GetArticleHash(channel.Link, copy.Title);
							copy.NewHash = DataTools.GetArticleNewHash(channel.Link, copy);
							copy.SummaryDescription = article.SummaryDescription;
							copy.SummaryImageLink = article.SummaryImageLink;
							channel.Articles.Insert(0, copy);
							channel.Save();
						}
					}
				}
			}
			catch (Exception ex)
			{
				MC_Logger.logException(ex.ToString(), "Couldn't add article to MC_SaveArticlesQueue");
			}
			finally
			{
				// Unhooks after a completed close so a later close does not run the save again.
				if (!e.Cancel)
				{
					this.Closing -= new CancelEventHandler(MC_SaveArticleForm_Closing);
				}
			}
		}

		private void MC_SaveArticleForm_Load(object sender, EventArgs e)
		{
			bool hasFolders = false;
			try
			{
				hasFolders = false;
				Hashtable addedFeeds = new Hashtable();
				foreach (Subscription subscription in DataCache.Instance.Subscriptions)
				{
					// addedFeeds keeps each feed id to one entry even when several subscriptions
					// share it.
					if (subscription.Custom && subscription.SubscribedTo && !addedFeeds.Contains(subscription.FeedId))
					{
						hasFolders = true;
						cbxFolders.Items.Add(new CustomFolderItem(subscription.Title, subscription.FeedId));
						addedFeeds.Add(subscription.FeedId, true);
					}
				}
				cbxFolders.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				MC_Logger.logException(ex.ToString(), "SaveArticleForm: Couldn't load custom folders");
			}

			// With no folder added, tells the user and closes as Cancel, which the Closing handler
			// treats as nothing to save.
			if (!hasFolders)
			{
				MessageBox.Show("No custom folders. Goto www.syvofen.example to create them.", "SyvoFen");
				this.DialogResult = DialogResult.Cancel;
				this.Close();
			}
		}

		private void menuItemDone_Click(object sender, EventArgs e)
		{
			// The Closing handler saves only when the result is OK.
			this.DialogResult = DialogResult.OK;
		}

		private void menuItemCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
