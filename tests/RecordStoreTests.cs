/*
 * Items are saved through FeedSummaryCache and BundleCollection, the store is closed as at the end
 * of a run, and they are loaded back and compared field by field. The second test overwrites the
 * volume file with text and checks that Load starts an empty store that later saves work on.
 */
using System;
using System.IO;
using SyvoRia;
using Xunit;

// The record store (SyvoFen.CeDb over the coredll stand-in and NativeHelper) as its users keep data in it:
// what one run saves, the next start finds.
public class RecordStoreTests
{
	[Fact]
	public void FeedSummariesAndBundlesAreKeptAfterARestart()
	{
		TestStore.Init();
		FeedSummaryCache cache = FeedSummaryCache.Instance;
		FeedSummary saved = new FeedSummary("Saved feed", "", 12, 5, "mp3", "", "", "http://127.0.0.1/saved.xml", "rs-fs", "44", true, true);
		cache.Insert(saved);
		cache.Save();
		// Changed after the first save, so the second Save has to update the record already
		// stored; the loaded unread count of 4 shows it does.
		saved.UnreadCount = 4;
		cache.Save();
		TestStore.Restart(MC_Cache.ConfigObj.FeedSummariesDBPath, cache.CloseCacheDB);
		cache.Load();

		FeedSummary loaded = cache.GetFeedSummary("rs-fs");
		// NotSame shows the cache was rebuilt from the file, not left holding the saved object.
		Assert.NotSame(saved, loaded);
		Assert.Equal(new object[] { "Saved feed", 12, 4, "mp3", "http://127.0.0.1/saved.xml", "44", true, true, saved.ChannelSummaryPath },
			new object[] { loaded.Title, loaded.Count, loaded.UnreadCount, loaded.MediaType, loaded.RssUrl, loaded.SubscriptionId,
				loaded.IsProtected, loaded.HasNewContent, loaded.ChannelSummaryPath });

		BundleCollection bundles = new BundleCollection();
		Bundle bundle = new Bundle("rs-b", "1", "Kept", "");
		bundle.BundleItems.Add(loaded);
		bundles.Add(bundle);
		bundles.Save();
		BundleCollection again = new BundleCollection();
		again.Load();
		Bundle kept = again.Find(b => b.BundleId == "rs-b");
		kept.LoadBundleSummary();
		Assert.Equal("Kept", kept.Title);
		// The reloaded bundle points at the cache's own FeedSummary instance, not at a copy of it.
		Assert.Same(loaded, kept.BundleItems[0]);
	}

	[Fact]
	public void AVolumeFileThatDoesNotParseIsReplacedByAnEmptyOne()
	{
		TestStore.Init();
		FeedSummaryCache cache = FeedSummaryCache.Instance;
		cache.Insert(new FeedSummary("Lost", "", 1, 1, "html", "", "", "http://127.0.0.1/lost.xml", "rs-lost", "", false, false));
		cache.Save();
		cache.CloseCacheDB();
		File.WriteAllText(MC_Cache.ConfigObj.FeedSummariesDBPath, "not a volume");

		cache.Load();
		// The unreadable file leaves an empty cache instead of an exception; the new entry then
		// saves and reloads from the replacement file.
		Assert.Empty(cache);
		cache.Insert(new FeedSummary("New", "", 1, 1, "html", "", "", "http://127.0.0.1/new.xml", "rs-new", "", false, false));
		cache.Save();
		cache.CloseCacheDB();
		cache.Load();
		Assert.Equal("New", cache.GetFeedSummary("rs-new").Title);
	}
}
