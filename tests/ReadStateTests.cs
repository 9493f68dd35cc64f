/*
 * The constructor runs before each test and builds a fresh feed of two articles, the only feed of
 * the only bundle, then opens the main form on that feed's channel view; Dispose closes the form
 * after the test. Each test then works the form as the user would (moving the selection, opening
 * an article, clicking a menu item) and checks ReadItemsManager's read flags and the feed's unread
 * count. The store and configuration are shared by the whole run, so each test's state is kept
 * apart only by its new feed id.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SyvoRia;
using Xunit;

// J4: what marks articles read from the views, and the unread count that follows. The main form shows
// the channel view of a feed of two articles, as the program does after Enter on a feed.
public class ReadStateTests : IDisposable
{
	MC_MainForm.MainFormControls controls;
	MC_MainForm form;
	FeedSummary feed;
	Channel channel = new Channel();
	ReadItemsManager read = ReadItemsManager.Instance;

	public ReadStateTests()
	{
		// TestStore.Init returns the one shared config, so this articles mode holds for every
		// later test in the run too.
		TestStore.Init().ShowArticlesMode = ArticleListMode.Magnifier;
		// A new id for each test keeps the read state and unread counts of earlier tests' feeds
		// out of this one.
		string id = "rd-" + Guid.NewGuid().ToString("N");
		feed = new FeedSummary("Read", "", 0, 0, "html", "", "", "http://127.0.0.1/" + id, id, id, false, true);
		FeedSummaryCache.Instance.Insert(feed);
		Bundle bundle = new Bundle("902", "1", "Reading", "");
		bundle.BundleItems.Add(feed);
		// Clearing first leaves bundle "902" as the only bundle, and that id is the one the queued
		// read action is checked for.
		DataCache.Instance.Bundles.Clear();
		DataCache.Instance.Bundles.Add(bundle);

		string rss = "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Read</title><link>http://127.0.0.1/" + id + "/</link>" +
			"<item><title>One</title><link>http://127.0.0.1/1</link><description>One</description></item>" +
			"<item><title>Two</title><link>http://127.0.0.1/2</link><description>Two</description></item></channel></rss>";
		// The channel is parsed from an in-memory RSS string, saved and cached, so ShowChannel
		// finds both articles without a server.
		channel.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(rss)), feed);
		channel.Save();
		DataCache.Instance.StoreChannelInCache(channel);

		controls = MC_MainForm.GetInitializationData();
		form = new MC_MainForm(controls);
		form.Show();
		form.ShowChannel(feed);
		Application.DoEvents();
	}

	public void Dispose()
	{
		form.Close();
		Application.DoEvents();
	}

	// Until the channel view's dwell timer has fired (two seconds, longer on a busy machine)
	void Dwell()
	{
		// The view's private flag, polled through reflection because the dwell timer gives the
		// test nothing else to wait on.
		FieldInfo dwelt = typeof(MC_ChannelView).GetField("setSelectedArticleAsRead", BindingFlags.Instance | BindingFlags.NonPublic);
		DateTime until = DateTime.Now.AddSeconds(15);
		// The timer ticks on the message loop, so it fires only while DoEvents pumps messages.
		// After 15 seconds the loop gives up and leaves the failure to the assertions.
		while (DateTime.Now < until && !(bool)dwelt.GetValue(controls.mcChannelView))
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	[Fact]
	public void DwellingOnAnArticleMarksItsSummaryRead()
	{
		Assert.Equal(2, read.GetFeedUnreadCount(feed.FeedId));
		Dwell();
		// Moving the selection after the dwell marks the article left behind; the newly selected
		// one has not dwelt and stays unread.
		form.SetChannelViewSelectedIndex(1);
		Assert.True(read.IsArticleReadSummary(channel.Articles[0]));
		Assert.False(read.IsArticleMarkedAsRead(channel.Articles[1]));
		Assert.Equal(1, read.GetFeedUnreadCount(feed.FeedId));

		// The only article of a feed, dwelt on until the program is left
		FeedSummary single = new FeedSummary("Single", "", 0, 0, "html", "", "", "http://127.0.0.1/single", "rd-single", "", false, false);
		Channel one = new Channel();
		one.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel><title>Single</title>" +
			"<item><title>Only</title><link>http://127.0.0.1/only</link></item></channel></rss>")), single);
		DataCache.Instance.StoreChannelInCache(one);
		form.ShowChannel(single);
		Dwell();
		// With no other article to move to, deactivating the view is the path that marks the dwelt
		// article.
		controls.mcChannelView.OnActivate(false);
		Assert.True(read.IsArticleReadSummary(one.Articles[0]));
	}

	[Fact]
	public void OpeningAnArticleMarksItReadAndQueuesAReadAction()
	{
		Article article = channel.Articles[1];
		// Opening the article marks its description read, not only its summary, and queues a
		// server action keyed by bundle, feed and article hash.
		form.ShowArticle(article);

		Assert.True(read.IsArticleReadDescription(article));
		Assert.Equal(1, read.GetFeedUnreadCount(feed.FeedId));
		Assert.Contains("bundle_id=\"902\" feed_id=\"" + feed.FeedId + "\" item_hash=\"" + article.Hash + "\"",
			MC_ServerActionQueue.Instance.GetServerActionsXmlCommand());
	}

	[Fact]
	public void MarkReadOnAFeedZeroesItsUnreadCountAfterARestart()
	{
		controls.subMenuItemFeedMarkRead.PerformClick();

		Assert.Equal(0, read.GetFeedUnreadCount(feed.FeedId));
		Assert.Equal(0, feed.UnreadCount);
		Assert.False(feed.HasNewContent);
		read.Save();
		// RestartReadItems loads a fresh instance from what was flushed, so these checks see only
		// what Save wrote.
		read = TestStore.RestartReadItems();
		Assert.Equal(0, read.GetFeedUnreadCount(feed.FeedId));
		Assert.True(read.IsArticleMarkedAsRead(channel.Articles[0]) && read.IsArticleMarkedAsRead(channel.Articles[1]));
	}
}
