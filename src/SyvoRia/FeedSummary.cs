/*
 * Describes one subscribed feed: its title, ids, file paths, media type and article counts. Each
 * property setter marks the object dirty when the new value differs, and the constructor also
 * leaves it dirty, so callers check IsDirty and call MarkAsClean to track when a save is needed.
 * Favicons are loaded from disk on demand and kept in a static table shared by all instances.
 * FeedSummaryCollection adds removal by feed id, title sorting and deep copying on top of a plain
 * list.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Data;

namespace SyvoRia
{
	#region FeedSummary

	public class FeedSummary
	{
		#region Members

		private string title;
		private string feedId;
		private string mediaType;
		private string channelSummaryPath;
		private string rssFilePath; // Local path or empty
		private string rssUrl;      // URl or copy of rssFilePath
		/// <summary>
		/// The Title setter recomputes this from the title. The constructor keeps the supplied hash
		/// when it is non-empty.
		/// </summary>
		private string titleHash;
		private string subscriptionId;
		private bool isProtected;
		private int count;
		private int unreadCount;
		private bool isDirty;
		private bool hasNewContent;
		/// <summary>
		/// Keyed by feed id. It also stores null for feeds without an icon, so a later lookup finds
		/// the key and does not go back to disk.
		/// </summary>
		private static Hashtable favIconsHT = new Hashtable();
        #endregion

        #region Properties
		/// <summary>
		/// This title will be UTF-8 encoded title-only
		/// * Any HTML-entities will be converted to chars in CreateFeedSummary()
		/// </summary>
	    public string Title
	    {
		    get {return title;}
		    // Also recomputes TitleHash, overwriting any hash set earlier through TitleHash.
		    // Unlike the constructor, no HTML conversion is applied here.
		    set
		    {
                // string.Compare treats two nulls as equal, so assigning null to a null field
                // leaves the flag alone. Nothing but MarkAsClean clears the flag.
                if (string.Compare(value, this.title) != 0)
                    this.isDirty = true;

                this.title = value;
			    this.titleHash = DataTools.GetHash(value);
		    }
	    }
	    public string FeedId
	    {
		    get {return feedId;}
		    set
		    {
                if (string.Compare(value, this.feedId) != 0)
                    this.isDirty = true;
                
                this.feedId = value;
		    }
	    }
	    public string MediaType
	    {
		    get {return mediaType;}
		    set
		    {
                if (string.Compare(value, this.mediaType) != 0)
                    this.isDirty = true;

                this.mediaType = value;
		    }
	    }
	    public string RssFilePath
	    {
		    get {return rssFilePath;}
			set
			{
                if (string.Compare(value, this.rssFilePath) != 0)
                    this.isDirty = true;

				this.rssFilePath = value;
			}
	    }
	    public string ChannelSummaryPath
	    {
		    get {return channelSummaryPath;}
		    set
		    {
                if (string.Compare(value, this.channelSummaryPath) != 0)
                    this.isDirty = true;

                this.channelSummaryPath = value;
		    }
	    }	
	    public string RssUrl
	    {
		    get {return rssUrl;}
		    set
		    {
                if (string.Compare(value, this.rssUrl) != 0)
                    this.isDirty = true;

                this.rssUrl = value;
		    }
	    }
        public string TitleHash
        {
            get { return titleHash; }
            set
            {
                if (string.Compare(value, this.titleHash) != 0)
                    this.isDirty = true;

                this.titleHash = value;
            }
        }
    public string SubscriptionId
    {
	    get {return subscriptionId;}
	    set
	    {
                if (string.Compare(value, this.subscriptionId) != 0)
                    this.isDirty = true;

                this.subscriptionId = value;
	    }
    }
    public bool IsProtected
    {
	    get {return isProtected;}
	    set
	    {
            if (this.isProtected != value)
                this.isDirty = true;

            this.isProtected = value;
	    }
    }

    public bool HasNewContent
    {
        get { return hasNewContent; }
        set
        {
            if (this.hasNewContent != value)
                this.isDirty = true;

            this.hasNewContent = value;
        }
    }

	public int Count
    {
	    get {return count;}
	    set
	    {
            if (this.count != value)
                this.isDirty = true;

            this.count = value;
	    }
    }
    public int UnreadCount
    {
	    get {return unreadCount;}
	    set
	    {
            if (this.unreadCount != value)
                this.isDirty = true;
            
            this.unreadCount = value;
	    }
    }
    #endregion

        #region FavIcon
        /// <summary>
        /// Gets the favicon for this FeedSummary, possibly null
        /// </summary>
		public Icon FavIcon
		{
            // Contains checks only the key, so a cached null counts as a hit. A miss calls
            // LoadFavIcon, which stores its result.
            get
            {
                Icon favIcon = null;
                if (!favIconsHT.Contains(FeedId))
                {
                    favIcon = LoadFavIcon(feedId);
                }
                else
                {
                    favIcon = favIconsHT[FeedId] as Icon;
                }
                return favIcon;
            }
		}
        /// <summary>
        /// Load a favicon image corresponding to feedId. Possibly null. 
        /// Caches the result
        /// </summary>
        public static Icon LoadFavIcon(string feedId)
        {
            // Any error opening or decoding the file is swallowed and leaves the result null, and
            // the stream is closed either way. The result, null included, replaces any earlier
            // entry for this id.
            FileStream fs = null;
            Icon favIcon = null;
            try
            {
                string path = DataTools.GetFeedFavIconPath(feedId);
                if (File.Exists(path))
                {
                    fs = new FileStream(path, FileMode.Open);
                    // Asks for the 16 by 16 image from the icon file.
                    favIcon = new Icon(fs, 16, 16);
                }
            }
            catch (Exception) { }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            if (favIconsHT.Contains(feedId))
            {
                favIconsHT.Remove(feedId);
            }
            favIconsHT.Add(feedId, favIcon);
            return favIcon;
        }
        #endregion

        #region IsDirty
        public bool IsDirty
	    {
		    get
            {
                return isDirty;
            }
	    }
	    public void MarkAsClean()
	    {
		    isDirty = false;
	    }
	    #endregion

		#region Constructor
		/// <summary>
		/// Converts HTML entities in the title, but when no hash is given it hashes the original
		/// unconverted title. rssUrl falls back to rssFilePath when null, and an empty summary path
		/// is derived from that URL. IsProtected and HasNewContent go through their setters, but
		/// isDirty is set true at the end regardless.
		/// </summary>
		public FeedSummary(string title, string titleHash, int count, int unreadCount, string mediaType,
							string rssFilePath, string channelSummaryPath, string rssUrl,
				            string feedId, string subscriptionId, bool isProtected, bool hasNewContent)
		{
			this.title = DataTools.ConvertHTMLCharsToText(title);
			this.count = count;
			this.unreadCount = unreadCount;
			this.mediaType = mediaType;
			this.channelSummaryPath = channelSummaryPath;
			this.rssFilePath = rssFilePath;
			this.rssUrl = rssUrl != null ? rssUrl : rssFilePath;
			this.feedId = feedId;
            this.subscriptionId = subscriptionId;
            this.IsProtected = isProtected;
            this.HasNewContent = hasNewContent;

			if (titleHash == null || titleHash == "")
				titleHash = DataTools.GetHash(title);

			if (this.channelSummaryPath == null || this.channelSummaryPath.Length == 0)
				this.channelSummaryPath = DataTools.CreateItemSummaryFilePath(this.RssUrl);

			this.titleHash = titleHash;

			this.isDirty = true;
		}
		#endregion

        #region CreateCopy
		/// <summary>
		/// Returns a new, dirty summary with the same values. The title passes through HTML
		/// conversion again, and the constructor's fallbacks apply to a null URL or empty path.
		/// </summary>
		public FeedSummary CreateCopy()
		{
			FeedSummary fs = new FeedSummary(this.Title, this.TitleHash, this.Count, this.UnreadCount, this.MediaType,
								   this.RssFilePath, this.ChannelSummaryPath, this.RssUrl,
								   this.FeedId, this.SubscriptionId, this.IsProtected, this.HasNewContent);
			return fs;
		}
		#endregion
	}
	#endregion

	// ==========================================================================================
	#region FeedSummaryCollection

	public class FeedSummaryCollection : System.Collections.Generic.List<FeedSummary>
	{
		#region RemoveByFeedId
        /// <summary>
        /// Matches are gathered into a separate list first because a List cannot be modified during
        /// foreach. Feed ids compare ignoring case, so "Abc" also removes "abc".
        /// </summary>
        public void RemoveByFeedId(string feedId)
		{
			try
			{
				FeedSummaryCollection tmpItems = new FeedSummaryCollection();
				foreach (FeedSummary f in this)
				{
					if (string.Compare(f.FeedId, feedId, true) == 0)
						tmpItems.Add(f);
				}
				foreach (FeedSummary f in tmpItems)
					this.Remove(f);
			}
			catch (Exception e)
			{
				throw new DataException("Couldn't save bundle collection", e);
			}
        }
		#endregion

		#region FeedSummaryComparer

		private class FeedSummaryComparer : System.Collections.Generic.IComparer<FeedSummary>
        {
            #region IComparer<FeedSummary> Members

            public int Compare(FeedSummary x, FeedSummary y)
            {
                return string.Compare(x.Title, y.Title, true);
            }

            #endregion
        }
		#endregion

        #region Sort
        public new void Sort()
		{
            // Orders by title ignoring case, the same order BundleComparer uses for bundles.
            base.Sort( new FeedSummaryComparer());
		}
		#endregion

        #region CreateCopy
        /// <summary>
        /// Copies each summary through FeedSummary.CreateCopy, so the new list shares no summary
        /// objects with this one.
        /// </summary>
        public FeedSummaryCollection CreateCopy()
		{
			FeedSummaryCollection fsc = new FeedSummaryCollection();
			foreach (FeedSummary f in this)
			{
				fsc.Add(f.CreateCopy());
			}
			return fsc;
		}
		#endregion
	}
	#endregion
}
