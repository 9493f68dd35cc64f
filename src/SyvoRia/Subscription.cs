/*
 * Holds one feed subscription's fields: identifiers, title, feed URL and path, bundle details and
 * several flags. Only code in the same assembly can build one, through the internal constructor.
 * Id can be read but not changed afterwards. Setting Title also recomputes TitleHash through
 * DataTools.GetHash, while TitleHash can still be set on its own.
 */
namespace SyvoRia
{
	public class Subscription
	{
		private int id;
		private string title;
		private string titleHash;
		private string rssUrl;
        private string rssPath;
        private string description;
		private string bundleName;

		private string feedId;
		private string bundleId;
        private string bundleOwnerId;
        private string subscriptionId;

        private bool isProtected;
 		private bool subscribedTo;
        private bool custom;
        private bool sendToServer;

        public int Id
		{
			get { return id; }
		}

		public string Title
		{
			get { return title; }
			set
			{
				title = value;
				// Keeps the hash in step with the title whenever the title is assigned through
				// this property.
				titleHash = DataTools.GetHash(title);
			}
		}

		public string TitleHash
		{
			get { return titleHash; }
			set { titleHash = value; }
		}

		public string RssUrl
		{
			get { return rssUrl; }
			set { rssUrl = value; }
		}

        public string RssPath
        {
            get { return rssPath; }
            set { rssPath = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

		public string BundleName
		{
			get { return bundleName; }
			set { bundleName = value; }
		}

        public string BundleId
        {
            get { return bundleId; }
            set { bundleId = value; }
        }

        public string BundleOwnerId
        {
            get { return bundleOwnerId; }
            set { bundleOwnerId = value; }
        }

		public string FeedId
		{
			get { return feedId; }
			set { feedId = value; }
		}

        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        public bool IsProtected
        {
            get { return isProtected; }
            set { isProtected = value; }
        }

 		public bool SubscribedTo
		{
			get { return subscribedTo; }
			set { subscribedTo = value; }
		}

        public bool Custom
        {
            get { return custom; }
            set { custom = value; }
        }

        public bool SendToServer
        {
            get { return sendToServer; }
            set { sendToServer = value; }
        }

        internal Subscription(int id,
            string title,
            string titleHash,
            string rssUrl,
            string rssPath,
            string description,
            string bundleName,
            bool subscribedTo,
            bool custom,
            bool sendToServer,
            string feedId,
            string subscriptionId,
            bool isProtected,
            string bundleId,
            string bundleOwnerId
            )
        {
            this.id = id;
            // Title is assigned before TitleHash. The hash computed from the title is then
            // replaced by the titleHash argument, so the stored hash is the one the caller passed
            // in.
            this.Title = title;
            // If this line ran before the title assignment, the caller's hash would be overwritten
            // by the computed one.
            this.TitleHash = titleHash;
            this.RssUrl = rssUrl;
            this.RssPath = rssPath;
            this.Description = description;
            this.BundleName = bundleName;
            this.BundleId = bundleId;
            this.BundleOwnerId = bundleOwnerId;
            this.FeedId = feedId;
            this.SubscribedTo = subscribedTo;
            this.Custom = custom;
            this.SendToServer = sendToServer;
            this.SubscriptionId = subscriptionId;
            this.IsProtected = isProtected;
        }
    }
}
