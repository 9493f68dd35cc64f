/*
 * Keeps one FeedImageCache per feed ID in a static table, so callers opening the same feed share
 * one instance and its reference-counted database. An entry is cleared once a close leaves the
 * volume unmounted, and the next open then creates a fresh instance.
 */
using System;
using System.Collections;

namespace SyvoRia
{
    public class ImageCache
    {
        private static Hashtable feedImageCacheHT = new Hashtable();
        
        public ImageCache()
        {
        }

        /// <summary>
        /// A null feed ID returns null without opening anything. Every other call adds one open, so
        /// each must be paired with CloseFeedImageCache.
        /// </summary>
        public static FeedImageCache OpenFeedImageCache(string feedId)
        {
             if (feedId == null)
            {
                return null;
            }

            if (!feedImageCacheHT.Contains(feedId) || feedImageCacheHT[feedId] == null)
            {
                feedImageCacheHT[feedId] = new FeedImageCache(feedId);
            }
            ((FeedImageCache)feedImageCacheHT[feedId]).OpenCacheDB();
            
            return (FeedImageCache)feedImageCacheHT[feedId];
        }

        public static void CloseFeedImageCache(FeedImageCache imageCache)
        {
            if (imageCache == null)
            {
                return;
            }
            String feedId = imageCache.FeedId;
            // A cache that is not in the table, or whose entry was already cleared, is closed
            // directly.
            if (!feedImageCacheHT.Contains(feedId) || feedImageCacheHT[feedId] == null)
            {
                imageCache.CloseCacheDB();
            }
            else
            {
                ((FeedImageCache)feedImageCacheHT[feedId]).CloseCacheDB();
                if (!((FeedImageCache)feedImageCacheHT[feedId]).IsDBOpened)
                {
                    feedImageCacheHT[feedId] = null;
                }
            }
        }
    }
}
