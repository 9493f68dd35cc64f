using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using Microsoft.WindowsMobile.PocketOutlook;
                            
namespace SyvoRia
{
    public class MC_Cache
    {
	    	    
        public static Hashtable FeedSummariesHT;
        public static Hashtable FeedsHT    = null;
        public static      DataSet    AdsDS      = null;
        public static      DataSet    BundlesDS  = null;
        private     static     DataSet _subscriptionsDS;
        private     static     DataSet _readDBDS;
        private     static     DataSet _storeDBDS;
        private     static     DataSet _policyDBDS;
        private     static string _summaryData;
        
        private     static  Process     wmPlayerProc  	        = null;
        
        public static Process WMPlayerProc
        {
            get { return wmPlayerProc; }
            set { wmPlayerProc = value; }
        }
        private     static  MC_Config   _mcConfig           = null;
        private static int _unreadArticlesCount;

        public static string SummaryData
        {
        	get { return _summaryData; }
        	set { _summaryData = value; }
        }
        
       	public static DataSet SubscriptionsDS
       	{
       		get { return _subscriptionsDS; }
       		set { _subscriptionsDS = value; }
       	}
       	public static DataSet ReadDBDS
       	{
       		get { return _readDBDS; }
       		set { _readDBDS = value; }
       	}
       	
       	public static DataSet StoreDBDS
       	{
       		get { return _storeDBDS; }
       		set { _storeDBDS = value; }
       	}
       	public static DataSet PolicyDBDS
       	{
       		get { return _policyDBDS; }
       		set { _policyDBDS = value; }
       	}
		public static MC_Config ConfigObj {
			get {
				return _mcConfig;
			}
			set {
				_mcConfig = value;
			}
		}
		
		
		public static int UnreadArticlesCount {
			get {
				return _unreadArticlesCount;
			}
			set {
				_unreadArticlesCount = value;
			}
		}
        
        /// <summary>
        /// Initializes the cache.
        /// </summary>
        public static void InitCache()
        {
			FeedSummariesHT = new Hashtable();
			FeedsHT = new Hashtable();
            AdsDS       = null;
            BundlesDS   = null;																				   
            ReadDBDS          = null;
        }
        /// <summary>
        /// Preserves the cache so as not to loose the state the next time the app boots.
        /// </summary>
        public static void PreserveCache()
        {
            try {
				Statistics.Instance.Save();
				ReadItemsManager.Instance.Save();
				
				if (DataCache.Instance.ErrorsLog.Count > 0)
					DataCache.Instance.ErrorsLog.Save();
												   
                if (ConfigObj != null) {
                    MC_ServerActionQueue.Instance.SaveToDisk();
                    FeedSummaryCache.Instance.Save();
                    ConfigObj.Serialize(); 
                }
            } catch (Exception ex) {
                MC_Logger.logException(ex.ToString(), "Error preserving cache object");
            }
        }
				
        /// <summary>
        /// This method is overwriting the FeedSummariesDT datatable.
        /// </summary>
        /// <param name="Tag">
        /// The key used to retrieve the FeedSummariesDT reference from the Hashtable.
        /// </param>
        /// <param name="_dt">
        /// The new FeedSummariesDT that we are replacing.
        /// </param>
        public static void setFeedSummariesDT(string Tag, DataTable _dt)
        {
            FeedSummariesBox b;
        
            if (FeedSummariesHT.ContainsKey(Tag))
            {
				b    = (FeedSummariesBox) FeedSummariesHT[Tag];
				b.dt = _dt;
				
                FeedSummariesHT[Tag] = b;
            }
			else
			{
				FeedSummariesBox nb = new FeedSummariesBox();
			          
			        nb.dt = _dt;

		        FeedSummariesHT.Add(Tag, nb);
			}
        }

        /// <summary>
        /// Retrieves the value of FeedSummariesDT based on the key you are passing in.
        /// </summary>
        /// <param name="Tag">
        /// The Tag is the key used to retrieve the data from the Hashtable
        /// </param>
        /// <returns>
        /// A datatable conatining the feed summaries.
        /// </returns>
        public static DataTable getFeedSummariesDT(string Tag)
        {
            FeedSummariesBox b;
            try
            {
                if ( FeedSummariesHT.ContainsKey(Tag) )
                {
                    b = (FeedSummariesBox) FeedSummariesHT[Tag];
                    return b.dt;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "getFeedSummariesDT Bundle <" + Tag + ">");

                return null;
            }
        }
        
        /// <summary>
        /// This method is storing in the cache the refernce to the feed DataSet, with the bundle.tag 
        /// as the key that we use to retrieve the reference from the hashtable.
        /// </summary>
        /// <param name="Tag">
        /// This is the key used to retrieve the feed DataSet from the hashtable.
        /// </param>
        /// <param name="FeedDataSet">
        /// This is the reference for the feed DataSet.
        /// </param>
        public static void SetFeed(string Tag, DataSet FeedDataSet)
        {
            FeedBox b;
            
            if (FeedsHT.ContainsKey(Tag))
            {
                b     = (FeedBox) FeedsHT[Tag];
                b.ds  = FeedDataSet;
				
                FeedsHT[Tag] = b;
            }
			else
			{
			    FeedBox  nb = new FeedBox();
                         nb.ds = FeedDataSet;
				FeedsHT.Add(Tag, nb);
			}
        }

        /// <summary>
        /// This method return the feed reference that has been stored in the hashtable based on the 
        /// Tag you are passing in, which is basically the key. You have to have a Tag (key)so that 
        /// you can find the appropriate feed, for the appropriate story/Bundle.tag.
        /// </summary>
        /// <param name="Tag">
        /// Is the key that is used to find the reference in the hashtable.
        /// </param>
        /// <returns>
        /// A DataSet with the fedd for the respective Tag.
        /// </returns>
        public static DataSet GetItemSummary(string Tag)
        {
			try {
				FeedBox fb=(FeedBox)FeedsHT[Tag];
				if(fb!=null)
				{
					return fb.ds;
				}
				return null;
			}catch {return null;}
        }
        public static void SetUnreadArticlesCount(string feedId, int count)
        {
            try
            {
                FeedBox fb = (FeedBox)FeedsHT[feedId];
                if (fb != null)
                {
                    fb.unreadArticlesCount = count;  
                }
             }
            catch { }
        }
        public static int GetUnreadArticlesCount(string feedId)
        {
            try
            {
                FeedBox fb = (FeedBox)FeedsHT[feedId];
                if (fb != null)
                {
                    return fb.unreadArticlesCount;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// This method is used to save the reference for the adds DataSet so when it
        /// is time for us to retriev it you just call GetAdsDS, and will return the reference in memory. 
        /// Adds also have a cache, just in case they to are being displaye more than once.
        /// </summary>
        /// <param name="ds">
        /// The DataSet with the adds.
        /// </param>
        public static void SetAdsDS(DataSet ds)
        {
            AdsDS = ds;
        } 
        /// <summary>
        /// This method returns the DataSet reference for the Adds.
        /// </summary>
        /// <returns>
        /// A DataSet with the Ads.
        /// </returns>
        public static DataSet GetAdsDS()
        {
            return AdsDS;
        }

        /// <summary>
        /// This method set the reference for the Bundlles.
        /// </summary>
        /// <param name="ds">
        /// The DataSet with the bundles.
        /// </param>
        public static void SetBundlesDS(DataSet ds)
        {
            BundlesDS = ds;
        } 
        /// <summary>
        /// This method returns the DataSet reference for the Bundles.
        /// </summary>
        /// <returns>
        /// A DataSet with the Bundles.
        /// </returns>
        public static DataSet GetBundlesDS()
        {
            return BundlesDS;
        }
        
        public class FeedSummariesBox
        {
            public DataTable dt;
            
            public FeedSummariesBox() { }
        }
        
        public class FeedBox
        {
            public DataSet ds;
            public int unreadArticlesCount;
            
            public FeedBox()
            {
                
            }
        }
	}
}
