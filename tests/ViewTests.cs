using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using SyvoRia;
using Xunit;

// The main form with its views, made as the program makes them (MC_MainForm.GetInitializationData),
// over the whole screen as on the phone, showing a bundle of two feeds.
public class ViewTests : IDisposable
{
	const string Rss = "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>First</title><link>http://127.0.0.1/</link>" +
		"<item><title>Article one</title><link>http://127.0.0.1/1</link><description>One</description></item>" +
		"<item><title>Article two</title><link>http://127.0.0.1/2</link><description>Two</description></item></channel></rss>";

	MC_MainForm.MainFormControls controls;
	MC_MainForm form;
	FeedSummary first;

	public ViewTests()
	{
		TestStore.Init();
		first = Feed("First");

		Bundle bundle = new Bundle("901", "1", "News", "");
		bundle.BundleItems.Add(first);
		bundle.BundleItems.Add(Feed("Second"));
		DataCache.Instance.Bundles.LoadFromSubscriptions(DataCache.Instance.Subscriptions);   // with Now Playing, as a start has it
		DataCache.Instance.Bundles.Clear();
		DataCache.Instance.Bundles.Add(bundle);
		DataCache.Instance.Bundles.Add(new Bundle("902", "1", "Empty", ""));

		controls = MC_MainForm.GetInitializationData();
		form = new MC_MainForm(controls);
		form.StartPosition = FormStartPosition.Manual;
		form.Bounds = Screen.PrimaryScreen.Bounds;
		form.Show();
		Application.DoEvents();
	}

	public void Dispose()
	{
		form.Close();
		Application.DoEvents();
	}

	static FeedSummary Feed(string title)
	{
		return new FeedSummary(title, "", 0, 0, "html", "", "", "http://127.0.0.1/" + title, title, title, false, false);
	}

	void StoreFirstChannel()
	{
		Channel channel = new Channel();
		channel.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(Rss)), first);
		DataCache.Instance.StoreChannelInCache(channel);
	}

	// A key pressed and released, handed to the focused control as the message loop hands it
	void Key(Keys key)
	{
		Control focused = Focused(form);
		foreach (int msg in new int[] { 0x100, 0x101 })
			TestStore.Send(focused, msg, (IntPtr)key, IntPtr.Zero);
		Application.DoEvents();
	}

	// The pointer pressed, moved and lifted over a control (as fast as a swipe), as the message loop hands it
	static void Swipe(Control control, int x, int fromY, int toY)
	{
		foreach (int[] m in new int[][] { new int[] { 0x201, fromY }, new int[] { 0x200, toY }, new int[] { 0x202, toY } })
			TestStore.Send(control, m[0], IntPtr.Zero, (IntPtr)((m[1] << 16) | x));
	}

	static void Wait(int ms)
	{
		for (int end = Environment.TickCount + ms; Environment.TickCount < end; Thread.Sleep(10))
			Application.DoEvents();
	}

	static Control Focused(Control parent)
	{
		foreach (Control control in parent.Controls)
		{
			Control focused = control.Focused ? control : Focused(control);
			if (focused != null)
				return focused;
		}
		return null;
	}

	// J8: Status Screen shows the status panel and then hides it, and the menu item says which it does next
	[Fact]
	public void StatusScreenShowsAndHidesTheStatusPanel()
	{
		MC_UITools.SetMainForm(form);
		MenuItem item = form.GetMenuItem(MC_MainForm.MenuItemAction.StatusScreen);
		item.PerformClick();
		Application.DoEvents();
		Assert.True(form.StatusWindowVisible);
		Assert.Equal("Hide Status", item.Text);
		item.PerformClick();
		Application.DoEvents();
		Assert.False(form.StatusWindowVisible);
		Assert.Equal("Show Status", item.Text);
		MC_UITools.SetMainForm(null);
	}

	// Left and Right turn the bundle and channel carousels and move between articles, Enter opens a feed
	// (none in a bundle without feeds) and then an article, the left soft key goes back
	[Fact]
	public void ArticleViewShowsAnArticleAndMovesBetweenArticlesByKeys()
	{
		StoreFirstChannel();
		MC_UITools.SetMainForm(form);
		Key(Keys.Right);
		Assert.Equal("Empty", controls.mcBundleView.BundleTitle);
		Key(Keys.Return);
		Assert.Equal(MC_MainForm.ViewWindow.Bundle, form.ActiveView);
		Key(Keys.Left);
		Key(Keys.Return);
		Assert.Equal(MC_MainForm.ViewWindow.Channel, form.ActiveView);
		Key(Keys.Right);
		Assert.Equal("Second", controls.mcChannelView.FeedId);
		Key(Keys.Left);
		Key(Keys.Return);

		LinkLabel page = TestStore.Find<LinkLabel>(TestStore.Find<WebBrowserEx>(controls.mcDescriptionView));
		Assert.Equal(MC_MainForm.ViewWindow.Description, form.ActiveView);
		Assert.Contains("Article one", page.Text);
		Assert.Contains("Read More", page.Text);
		Key(Keys.Right);
		Assert.Contains("Article two", page.Text);
		Key(Keys.Left);
		Assert.Contains("Article one", page.Text);

		controls.menuItemLeftSoftKey.PerformClick();
		Assert.Equal(MC_MainForm.ViewWindow.Channel, form.ActiveView);
	}

	// A tap on the feed list while a swipe scrolls it stops it and selects nothing; a swipe at its end stops there;
	// the list scrolled to its end shows its feeds again when an update leaves the bundle with fewer
	[Fact]
	public void FeedListScrolledByTouchStaysWithinItsFeeds()
	{
		MC_BundleListView list = TestStore.Find<MC_BundleListView>(controls.mcBundleView);
		Swipe(list, 10, list.Height * 3 / 4, list.Height / 4);
		Swipe(list, 10, 5, 5);
		Wait(500);
		Assert.Equal(0, list.SelectedIndex);
		Assert.Equal(1, list.GetScrollValue());

		Swipe(list, 10, list.Height * 3 / 4, list.Height / 4);
		Wait(500);
		Assert.Equal(1, list.GetScrollValue());

		DataCache.Instance.GetBundle("901").BundleItems.RemoveAt(1);
		form.RefreshBundleView("901");
		Assert.Single(list.Items);
	}
}
