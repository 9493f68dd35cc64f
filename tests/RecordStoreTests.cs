using System;
using System.Collections.Generic;
using System.IO;
using SyvoRia;
using Xunit;

// The record store (SyvoFen.CeDb over the coredll stand-in and NativeHelper) as its users keep data in it:
// what one run saves, the next start finds.
public class RecordStoreTests
{
	static List<Article> Articles(string feedId, int count)
	{
		List<Article> articles = new List<Article>();
		for (int i = 0; i < count; i++)
			articles.Add(new Article(i.ToString(), feedId, "Item " + i, "", "", "", "", "", "html", "", "", "",
				DataTools.GetHash("old" + feedId + i), DataTools.GetHash(feedId + i)));
		return articles;
	}

	[Fact]
	public void ReadArticlesOfTwoFeedsAreReadAfterARestart()
	{
		TestStore.Init();
		// 500 read entries take more than one record of the feed's series
		List<Article> big = Articles("rs-big", 502), small = Articles("rs-small", 3);
		ReadItemsManager.Instance.SetFeedUnreadCount("rs-big", 502);
		ReadItemsManager.Instance.SetFeedUnreadCount("rs-small", 3);
		for (int i = 0; i < 500; i++)
			ReadItemsManager.Instance.MarkArticleAsReadSummary(big[i], null);
		ReadItemsManager.Instance.MarkArticleAsReadDescription(small[1], null);
		ReadItemsManager.Instance.Save();

		ReadItemsManager read = TestStore.RestartReadItems();
		Assert.Equal(2, read.GetFeedUnreadCount("rs-big"));
		Assert.Equal(2, read.GetFeedUnreadCount("rs-small"));
		for (int i = 0; i < 502; i++)
			Assert.Equal(i < 500, read.IsArticleReadSummary(big[i]));
		Assert.Equal(new bool[] { false, true, false }, small.ConvertAll(a => read.IsArticleMarkedAsRead(a)).ToArray());
		Assert.True(read.IsArticleReadDescription(small[1]));

		// The feed's series is rewritten, not added to
		read.MarkArticleAsRead(big[500], null);
		read.Save();
		read = TestStore.RestartReadItems();
		Assert.Equal(1, read.GetFeedUnreadCount("rs-big"));
		for (int i = 0; i < 502; i++)
			Assert.Equal(i <= 500, read.IsArticleMarkedAsRead(big[i]));
	}

	[Fact]
	public void FeedSummariesAndBundlesAreKeptAfterARestart()
	{
		TestStore.Init();
		FeedSummaryCache cache = FeedSummaryCache.Instance;
		FeedSummary saved = new FeedSummary("Saved feed", "", 12, 5, "mp3", "", "", "http://127.0.0.1/saved.xml", "rs-fs", "44", true, true);
		cache.Insert(saved);
		cache.Save();
		saved.UnreadCount = 4;
		cache.Save();
		TestStore.Restart(MC_Cache.ConfigObj.FeedSummariesDBPath, cache.CloseCacheDB);
		cache.Load();

		FeedSummary loaded = cache.GetFeedSummary("rs-fs");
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
		Assert.Empty(cache);
		cache.Insert(new FeedSummary("New", "", 1, 1, "html", "", "", "http://127.0.0.1/new.xml", "rs-new", "", false, false));
		cache.Save();
		cache.CloseCacheDB();
		cache.Load();
		Assert.Equal("New", cache.GetFeedSummary("rs-new").Title);
	}
}
