/*
 * Holds one shared instance that loads subscriptions, policies and the client error log on first
 * read, and keeps bundles, ads and channels in memory. Channels sit in a hashtable keyed by feed
 * id. LoadChannel returns a cached entry when one exists, otherwise builds a Channel or
 * NowPlayingChannel from a FeedSummary, and writes back only the now-playing channel through
 * StoreChannelInCache. LoadChannelToCache preloads ordinary channels and ReleaseChannelCache
 * empties the table. Bundles, ads and subscriptions are swapped whole by their setters under
 * separate lock objects, and GetBundle scans the current bundle list under the bundle lock.
 */
using System;
using SyvoRia;
using System.Collections;

namespace SyvoRia
{
    public class DataCache
    {
        /// <summary>
        /// Created on the first read of Instance and returned on every later read.
        /// </summary>
        private static DataCache instance;
        private SubscriptionCollection subscriptions;
        private PolicyCollection policies;
        private ClientErrorCollection clientErrors;
        private BundleCollection bundles = new BundleCollection();
        private AdArticleCollection ads = new AdArticleCollection();
        /// <summary>
        /// Maps a feed id to its loaded Channel; additions and removals take channelsMonitor.
        /// </summary>
        private Hashtable channelsHT = new Hashtable();
        /// <summary>
        /// Each lock object guards one field, so swapping ads never waits on channel or bundle
        /// work.
        /// </summary>
        private object adsMonitor = new object();
        private object channelsMonitor = new object();
        private object bundlesMonitor = new object();
        private object subscriptionMonitor = new object();

        /// <summary>
        /// Private, so the only instance comes from the Instance property.
        /// </summary>
        private DataCache() {}

        public static DataCache Instance
        {
            get
            {
                if (instance==null)
                {
                    instance = new DataCache();
                }

                return instance;
            }
        }


        public BundleCollection Bundles
        {
            get
            { 
                return bundles;
            }
        }
    
        public AdArticleCollection Ads
        {
            get 
            {
                return ads;
            }
        }

        public SubscriptionCollection Subscriptions
        {
            get 
            {
                // If Load throws, the error is logged and the field keeps the collection created
                // just before, so later reads return it without calling Load again; only a failing
                // constructor leaves the field null and lets the next read retry.
                try
                {
                    if (subscriptions == null)
                    {

                        subscriptions = new SubscriptionCollection();
                        subscriptions.Load();
                    }
                }
                catch(Exception ex)
                {
                    MC_Logger.logException(ex.ToString(),"Couldn't load subscriptions");
                }

                return subscriptions;
                
            }
        }


        public PolicyCollection Policies
        {
            get
            {
                try
                {
                    // Same load-once rule as Subscriptions: a failed Load is logged and not
                    // repeated, because the field is already set.
                    if (policies == null)
                    {
                        policies = new PolicyCollection();
                        policies.Load();
                    }
                }
                catch(Exception ex)
                {
                    MC_Logger.logException(ex.ToString(),"Couldn't load policies");
                }

                return policies;
            }
        }


        public ClientErrorCollection ErrorsLog
        {
            get
            {
                try
                {
                    // Same load-once rule: once the collection exists, a failed Load is only
                    // logged.
                    if (clientErrors == null)
                    {
                        clientErrors = new ClientErrorCollection();
                        clientErrors.Load();
                    }
                }
                catch(Exception ex)
                {
                    MC_Logger.logException(ex.ToString(),"Couldn't load client errors");
                }

                return clientErrors;
            }
        }


        public void Init()
        {
        }

        public void LoadChannelToCache(FeedSummary fsInfo)
        {
            try
            {
                // The first check runs without the lock, so an already cached feed skips the
                // costly Load. The second check under the lock stops a duplicate Add, which
                // Hashtable rejects with an exception, when two callers load the same feed at
                // once.
                if (!channelsHT.Contains(fsInfo.FeedId))
                {
                    
                    Channel c = new Channel();

                    // A channel that fails to load is not cached, so a later call tries it again.
                    if (!c.Load(fsInfo))
                    {
                        return ;
                    }
                    lock (channelsMonitor)
                    {
                        if (!channelsHT.Contains(fsInfo.FeedId))
                        {
                            channelsHT.Add(fsInfo.FeedId, c);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                MC_Logger.logException(ex.ToString(),"Error loading channel to cache: "+fsInfo.Title);
            }
        }

        public int ChannelsCached
        {
            get
            {
                if (channelsHT != null)
                {
                    return channelsHT.Count;
                }
                return 0;
            }
        }

        public void ReleaseChannelCache()
        {
            try
            {
                lock(channelsMonitor)
                {
                    // Only the table is emptied; Channel objects already handed to callers stay
                    // referenced by them.
                    channelsHT.Clear();
                }
            }
            catch(Exception ex)
            {
                MC_Logger.logException(ex.ToString(),"Error releaseing channel cache.");
            }
        }
        public void StoreChannelInCache(Channel channel)
        {
            try
            {
                lock(channelsMonitor)
                {
                    // An existing entry is overwritten so a reloaded channel replaces the older
                    // copy; a new feed id is added.
                    if (channelsHT.Contains(channel.FeedId))
                    {
                        channelsHT[channel.FeedId] = channel;
                    }
                    else
                    {
                        channelsHT.Add(channel.FeedId, channel);
                    }
                }
            }
            catch(Exception ex)
            {
                MC_Logger.logException(ex.ToString(),"Error reloading channels into cache.");
            }
        }

        public NowPlayingChannel LoadNowPlayingChannel()
        {
            // The cast succeeds only when LoadChannel returns a NowPlayingChannel, which it builds
            // for the feed id "Now playing"; a null result casts to null.
            NowPlayingChannel channel = (NowPlayingChannel)LoadChannel(BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.NowPlaying));
            return channel;
        }

     

        public Channel LoadChannel(string feedId)
        {
            return LoadChannel(feedId, false);
        }
        public Channel LoadChannel(string feedId, bool loadDescriptions)
        {
            // A feed id with no summary makes the four-argument overload return null unless the
            // channel is already cached.
            FeedSummary feedSummary = FeedSummaryCache.Instance.GetFeedSummary(feedId);
            
            return LoadChannel(feedId, feedSummary, loadDescriptions);
        }
        public Channel LoadChannel(string feedId, FeedSummary feedSummary)
        {
            return LoadChannel(feedId, feedSummary, false);
        }
        public Channel LoadChannel(string feedId, FeedSummary feedSummary, bool loadDescriptions)
        {
            // A cached channel is returned as it is, even when loadDescriptions is true and it was
            // loaded without descriptions.
            if (channelsHT.Contains(feedId))
            {
                
                return (Channel)channelsHT[feedId];
            }

            Channel channel = null;

            bool storeInCache = false;

            // The match ignores case, so "NOW PLAYING" also gets a NowPlayingChannel and is stored
            // after loading, while every other feed is rebuilt on each call that misses the cache.
            if (feedId.Equals("Now playing", StringComparison.OrdinalIgnoreCase))
            {
                storeInCache = true;
                channel = new NowPlayingChannel();
            }
            else
            {
                channel = new Channel();
            }
            
            
            // The channel object is created before this check, so a null summary simply discards
            // it.
            if (feedSummary == null)
            {
                return null;
            }
            if(!channel.Load(feedSummary, loadDescriptions))
            {
                return null;
            }

            if (storeInCache)
            {
                StoreChannelInCache(channel);
            }

            return channel;
        }


        public void ReplaceSubscriptions(SubscriptionCollection originalSubscriptions)
        {
            System.Threading.Monitor.Enter(subscriptionMonitor);
            // Replaces the whole collection; if the argument is null, the next read of
            // Subscriptions loads a fresh one.
            subscriptions = originalSubscriptions;
            System.Threading.Monitor.Exit(subscriptionMonitor);
        }

        public void SetBundles(BundleCollection bundles)
        {
            lock (bundlesMonitor)
            {
                // GetBundle holds the same lock, so a scan already in progress finishes on the old
                // list before the swap.
                this.bundles = bundles;
            }
        }

        public Bundle GetBundle(string bundleId)
        {
            Bundle myBundle = null;
            try
            {
                lock (bundlesMonitor)
                {
                    // The first bundle whose id matches by string equality wins; null is returned
                    // when none match.
                    foreach (Bundle currentBundle in this.Bundles)
                    {
                        if (currentBundle.BundleId == bundleId)
                        {
                            myBundle  = currentBundle;
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure during the scan is logged and gives null, the same result as no
                // match.
                MC_Logger.logException(ex.ToString(),"Couldn't get bundle: "+bundleId);
                myBundle = null;
            }
            
            return myBundle;
        }

            
        public void SetAds(AdArticleCollection ads)
        {
            try
            {
                System.Threading.Monitor.Enter(adsMonitor);

                this.ads = ads;
            }
            catch(Exception ex)
            {
                MC_Logger.logException(ex.ToString(),"Couldn't set ads object");
            }
            finally
            {
                // Runs whether or not the assignment throws, so adsMonitor is released on every
                // path out of the try.
                System.Threading.Monitor.Exit(adsMonitor);
            }
        }
    }
}
