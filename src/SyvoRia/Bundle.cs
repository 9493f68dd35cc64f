/*
 * Holds one named group of feed summaries, identified by a bundle id and an owner id. The feed
 * list arrives through the internal constructor as a semicolon-separated id string.
 * LoadBundleSummary turns that string into FeedSummary objects by looking each id up in
 * FeedSummaryCache.Instance, so the cache must be filled first. CreateCopy duplicates both the id
 * string and the loaded items.
 */
using System;
using SyvoFen.CeDb;

namespace SyvoRia
{
	public class Bundle
	{
		private string title;
		private string bundleId;
		private string bundleOwnerId;
		/// <summary>
		/// Raw semicolon-separated feed ids as given to the constructor. Only LoadBundleSummary and
		/// CreateCopy read it, and it is never updated when BundleItems changes.
		/// </summary>
		private string bundleFeedIds;
		/// <summary>
		/// Starts empty. It is filled by LoadBundleSummary or by callers adding through the
		/// read-only BundleItems property, which exposes this same list.
		/// </summary>
		private FeedSummaryCollection bundleItems = new FeedSummaryCollection();
		#region Properties
		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}
		public string BundleId
		{
			get { return this.bundleId; }
			set { this.bundleId = value; }
		}
		public string BundleOwnerId
		{
			get { return this.bundleOwnerId; }
			set { this.bundleOwnerId = value; }
		}
		public FeedSummaryCollection BundleItems
		{
			get { return this.bundleItems; }
		}
		#endregion

		#region ToString()
		public override string ToString()
		{
			return this.title;
		}
		#endregion

		#region Constructor
		internal Bundle(string bundleId, string bundleOwnerId, string title, string bundleFeeds)
		{
			this.bundleId = bundleId;
			this.bundleOwnerId = bundleOwnerId;
			this.title = title;
			this.bundleFeedIds = bundleFeeds;
		}
		#endregion

		#region LoadBundleSummary
		/// <summary>
		/// Items are appended to whatever BundleItems already holds. Example: "a;b;x" with only a
		/// and b cached adds two items, and x is skipped because GetFeedSummary returned null for
		/// it.
		/// </summary>
		public void LoadBundleSummary()
		{
			// No need to load if unsubscribed... only reloaded upon subscriptions.
			if (string.IsNullOrEmpty(this.bundleFeedIds))
				return;
			string s = this.bundleFeedIds;
			string[] ids = s.Split(new char[] { ';' });
			
			foreach (string feedid in ids)
			{
				FeedSummary f = FeedSummaryCache.Instance.GetFeedSummary(feedid);
				if (f != null)
					this.bundleItems.Add(f);
			}
		}
		#endregion

		#region CreateCopy
		public Bundle CreateCopy()
		{
			Bundle newBundle = new Bundle(this.BundleId, this.BundleOwnerId, this.Title, this.bundleFeedIds);
			// Deep-copies the items through FeedSummaryCollection.CreateCopy, so changing the
			// copy's summaries leaves the originals untouched.
			newBundle.bundleItems = this.BundleItems.CreateCopy();
			return newBundle;
		}
		#endregion
	}
}
