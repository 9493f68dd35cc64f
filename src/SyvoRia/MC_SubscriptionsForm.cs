/*
 * Builds a scrollable list from the cached subscriptions while the form is being constructed: a
 * bold title for each bundle, followed by one check box for each of that bundle's feeds. OnResize
 * stacks these controls top to bottom in the order they were added and indents the check boxes.
 * Each check box carries its Subscription in Tag. When the form closes with OK, the Closing
 * handler compares each box with its subscription, flags the changed ones, saves the list and
 * rebuilds the cached bundles. With no subscriptions, Load closes the form with Cancel, so nothing
 * is applied.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// The user's subscriptions grouped by bundle, one check box per feed. Done marks every changed
	/// subscription for the server (sent at the next sync) and rebuilds the bundles to match.
	/// </summary>
	public class MC_SubscriptionsForm : MC_BaseDialogForm
	{
		#region Private Declarations...

		private MainMenu      menuSubscriptions;
		private MenuItem      menuItemDone;
		private MenuItem      menuItemCancel;
		/// <summary>
		/// Bold copy of the form's font, shared by every bundle title.
		/// </summary>
		private Font          bundleFont;

		#endregion

		public MC_SubscriptionsForm()
		{
			FastInitializeComponent();
			this.Closing += new CancelEventHandler(MC_SubscriptionsForm_Closing);
		}

		private void FastInitializeComponent()
		{
			this.menuSubscriptions = new MainMenu();
			this.menuItemDone = new MenuItem();
			this.menuItemCancel = new MenuItem();
			this.SuspendLayout();

			this.menuSubscriptions.MenuItems.Add(this.menuItemDone);
			this.menuSubscriptions.MenuItems.Add(this.menuItemCancel);

			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new EventHandler(this.menuItemDone_Click);

			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new EventHandler(this.menuItemCancel_Click);

			this.bundleFont = new Font(this.Font.Name, this.Font.Size, FontStyle.Bold);

			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new Size(176, 180);
			this.Menu = this.menuSubscriptions;
			this.Name = "MC_SubscriptionsForm";
			this.Text = "Subscriptions";
			this.Load += new EventHandler(this.MC_SubscriptionsForm_Load);
			FillSubscriptions();
			this.ResumeLayout(false);
		}

		protected override void OnResize(EventArgs e)
		{
			// The layout code below reads MC_UITools.ScreenLayout, which CalculateScreenLayout
			// recomputes from the client height.
			if (!NeedsNewLayout)
				return;

			base.OnResize(e);

			MC_UITools.CalculateScreenLayout(this.ClientSize.Height);

			int width   = MC_UITools.ScreenLayout.ControlWidth;
			int height  = MC_UITools.ScreenLayout.ControlHeight;
			int left    = MC_UITools.ScreenLayout.ControlPadding;
			// AutoScrollPosition.Y is zero or negative, so a scrolled panel lays its controls out
			// in scrolled coordinates.
			int top     = MC_UITools.ScreenLayout.ControlPadding + FormPanel.AutoScrollPosition.Y;

			// Bundle titles full width, their feeds indented below them
			foreach (Control control in FormPanel.Controls)
			{
				// For example, with padding 4 and width 160, a title gets x 4 and width 160, and a
				// check box gets x 12 and width 152, so both end at the same right edge.
				int indent = control is CheckBox ? 2 * left : 0;
				control.Bounds = new Rectangle(left + indent, top, width - indent, height);
				top += height;
			}
		}

		/// <summary>
		/// One title per bundle in the order of the list, each followed by the bundle's feeds.
		/// </summary>
		private void FillSubscriptions()
		{
			try
			{
				// Bundle ids in order of first appearance. For bundles A, B, A the list is [A, B],
				// and the controls become: title A, feed 1, feed 3, title B, feed 2.
				ArrayList bundleIds = new ArrayList();
				foreach (Subscription subscription in DataCache.Instance.Subscriptions)
				{
					if (!bundleIds.Contains(subscription.BundleId))
						bundleIds.Add(subscription.BundleId);
				}

				int tabIndex = 0;
				foreach (string bundleId in bundleIds)
				{
					// The title is created with the bundle's first feed, so it comes right before
					// its feeds and takes that feed's bundle name.
					Label lblBundle = null;
					foreach (Subscription subscription in DataCache.Instance.Subscriptions)
					{
						if (subscription.BundleId != bundleId)
							continue;

						if (lblBundle == null)
						{
							lblBundle = new Label();
							lblBundle.Text = subscription.BundleName;
							lblBundle.Font = this.bundleFont;
							lblBundle.TextAlign = ContentAlignment.MiddleLeft;
							lblBundle.Parent = this.FormPanel;
						}

						CheckBox cbxFeed = new CheckBox();
						cbxFeed.Text = subscription.Title;
						cbxFeed.Checked = subscription.SubscribedTo;
						cbxFeed.Tag = subscription;
						// Only check boxes get tab indexes, so tabbing skips the titles.
						cbxFeed.TabIndex = tabIndex++;
						cbxFeed.Parent = this.FormPanel;
					}
				}
			}
			catch (Exception ex)
			{
				// A failure leaves the controls made so far, and with none, Load closes the form.
				MC_Logger.logException(ex.ToString(), "SubscriptionsForm: Couldn't load subscriptions");
			}
		}

		private void MC_SubscriptionsForm_Load(object sender, EventArgs e)
		{
			// Empty panel: either there are no subscriptions or the fill failed.
			if (FormPanel.Controls.Count == 0)
			{
				MessageBox.Show("No subscriptions on this device yet. To get them press Menu > Update > All.", "SyvoFen");
				// Cancel makes the Closing handler return before it changes anything.
				this.DialogResult = DialogResult.Cancel;
				this.Close();
			}
		}

		private void MC_SubscriptionsForm_Closing(object sender, CancelEventArgs e)
		{
			try
			{
				// Done sets OK, while Cancel, the empty-list path and any other close leave the
				// subscriptions unchanged.
				if (this.DialogResult != DialogResult.OK)
					return;

				bool changed = false;
				foreach (Control control in FormPanel.Controls)
				{
					CheckBox cbxFeed = control as CheckBox;
					if (cbxFeed == null)
						continue;

					// Tag holds the Subscription object from the cache, so changes are made on
					// that object.
					Subscription subscription = (Subscription)cbxFeed.Tag;
					if (subscription.SubscribedTo != cbxFeed.Checked)
					{
						// MC_RunQ sends subscribe / unsubscribe at the next sync
						subscription.SubscribedTo = cbxFeed.Checked;
						subscription.SendToServer = true;
						changed = true;
					}
				}

				if (changed)
				{
					// If this save throws, the error is logged and the bundles are not rebuilt,
					// though the flags stay set in memory.
					DataCache.Instance.Subscriptions.Save();

					// The bundles are rebuilt from the whole subscription list and replace the
					// cached ones, and only then is the bundle view refreshed.
					BundleCollection bundles = new BundleCollection();
					bundles.LoadFromSubscriptions(DataCache.Instance.Subscriptions);
					DataCache.Instance.SetBundles(bundles);
					bundles.Save();
					MC_UITools.RefreshBundleView("loadCatalogList");
				}
			}
			catch (Exception ex)
			{
				MC_Logger.logException(ex.ToString(), "SubscriptionsForm: Couldn't change subscriptions");
			}
			finally
			{
				if (!e.Cancel)
				{
					// The handler detaches itself, so a later Closing event for this form does not
					// apply the changes a second time.
					this.Closing -= new CancelEventHandler(MC_SubscriptionsForm_Closing);
				}
			}
		}

		private void menuItemDone_Click(object sender, EventArgs e)
		{
			// For a modal dialog, setting DialogResult closes it, which runs the Closing handler.
			this.DialogResult = DialogResult.OK;
		}

		private void menuItemCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
