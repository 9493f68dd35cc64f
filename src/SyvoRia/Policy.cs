/*
 * Holds the download and update settings of one feed, or of the global policy when its feed ID is
 * empty or "0". Each setting has a plain property with a default, and the constructor sets them
 * all at once through those properties without checking ranges.
 */
using System;

namespace SyvoRia
{
	/// <summary>
	/// Summary description for Policy.
	/// </summary>
	public class Policy
	{
		# region static public part

		// policy type enumarator
		public enum DownloadMediaPolicy
		{
			/// <summary>
			/// Explicit values fix each member's number regardless of declaration order.
			/// </summary>
			Automatically = 0,
			WhenConnectedToPC = 1,
			WhenConnectedToPower = 2,
			Manually = 3
		}

		# region constants
		/// <summary>
		/// Shared default for UpdateBaseTime in every new Policy.
		/// </summary>
		static public readonly System.DateTime DefaultUpdateTime	= new System.DateTime(2008, 1, 1, 6, 0, 0, 0);
        #endregion

        /// <summary>
        /// Determines if the specified feed ID belongs to a global policy.
        /// </summary>
        public static bool IsGlobalPolicy(string feedId)
        {
            // Empty and "0" both mark the global policy; String.Compare here is culture-sensitive,
            // and a null feedId throws NullReferenceException at Length.
            if (feedId.Length == 0 || String.Compare(feedId, "0") == 0)
            {
                return true;
            }
            return false;
        }

        #endregion

        # region Properties
		/// <summary>
		/// Defaults: images are not downloaded, the feed ID "0" makes a default instance global,
		/// and media downloads are manual.
		/// </summary>
		private bool downloadImages = false;
		//Feed ID defining what kind of policy this is
        private string feedId = "0";

		// update policy for default podcasting policy
		private DownloadMediaPolicy downloadPolicy	= DownloadMediaPolicy.Manually;
		/// <summary>
		/// Default of 60 * 60 * 24 = 86400.
		/// </summary>
		private int updateFrequency					= 60 * 60 * 24;
		private System.DateTime updateBaseTime		= DefaultUpdateTime;

		// memory quota in megabytes
		private int memoryQuota = 80;

		private int keepRecentPodcastsCount = 2;
        /// <summary>
        /// No initializer, so it stays DateTime.MinValue until set.
        /// </summary>
        private System.DateTime lastUpdateTime;


        public string FeedId
        {
            get { return feedId; }
            set { feedId = value; }
        }

        public bool DownloadImages
        {
            get { return downloadImages; }
            set { downloadImages = value; }
        }

        public DownloadMediaPolicy DownloadPolicy
		{
			get { return downloadPolicy; }
			set { downloadPolicy = value; }
		}

		public int UpdateFrequency
		{
			get { return updateFrequency; }
			set { updateFrequency = value; }
		}

		public System.DateTime UpdateBaseTime
		{
			get { return updateBaseTime; }
			set { updateBaseTime = value; }
		}


		public int MemoryQuota
		{
			get { return memoryQuota; }
			set { memoryQuota = value; }
		}


		public int KeepRecentPodcastsCount
		{
			get { return keepRecentPodcastsCount; }
			set { keepRecentPodcastsCount = value; }
        }


        public System.DateTime LastUpdateTime
        {
            get { return lastUpdateTime; }
            set { lastUpdateTime = value; }
        }
        #endregion Properties

        #region Constructors
		/// <summary>
		/// Every value is stored as given through its property, with no range or null checks;
		/// keepRecentCount goes to KeepRecentPodcastsCount.
		/// </summary>
		public Policy(string feedId, bool downloadImages, DownloadMediaPolicy downloadPolicy, int updateFrequency, DateTime updateBaseTime, int memoryQuota, int keepRecentCount, DateTime lastUpdateTime)
		{
			FeedId = feedId;
			DownloadImages = downloadImages;
			DownloadPolicy = downloadPolicy;
			UpdateFrequency = updateFrequency;
			UpdateBaseTime = updateBaseTime;
			MemoryQuota = memoryQuota;
			KeepRecentPodcastsCount = keepRecentCount;
            this.LastUpdateTime = lastUpdateTime;
		}
        #endregion Constructors

	}
}
