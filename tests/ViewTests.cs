using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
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

		Bundle bundle = (Bundle)Activator.CreateInstance(typeof(Bundle), BindingFlags.Instance | BindingFlags.NonPublic,
			null, new object[] { "901", "1", "News", "" }, null);
		bundle.BundleItems.Add(first);
		bundle.BundleItems.Add(Feed("Second"));
		DataCache.Instance.Bundles.Clear();
		DataCache.Instance.Bundles.Add(bundle);

		controls = MC_MainForm.GetInitializationData();
		form = new MC_MainForm(controls);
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

	static T Child<T>(Control parent) where T : Control
	{
		foreach (Control control in parent.Controls)
			if (control is T)
				return (T)control;
		return null;
	}

	static List<string> Titles(System.Collections.IList items)
	{
		List<string> titles = new List<string>();
		foreach (object item in items)
			titles.Add(item is FeedSummary ? ((FeedSummary)item).Title : ((Article)item).Title);
		return titles;
	}

	[Fact]
	public void BundleViewListsTheFeedsOfABundle()
	{
		MC_BundleListView list = Child<MC_BundleListView>(controls.mcBundleView);

		Assert.Equal(MC_MainForm.ViewWindow.Bundle, form.ActiveView);
		Assert.Equal("News", controls.mcBundleView.BundleTitle);
		Assert.Equal(new List<string> { "First", "Second" }, Titles(list.Items));
		Assert.Same(first, list.FocusedItem);

		// The selected first row is drawn highlighted
		using (Bitmap bitmap = new Bitmap(list.Width, list.Height))
		{
			list.DrawToBitmap(bitmap, new Rectangle(0, 0, list.Width, list.Height));
			Assert.Equal(SystemColors.Highlight.ToArgb(), bitmap.GetPixel(list.Width / 2, 2).ToArgb());
		}
	}

	[Fact]
	public void ChannelViewListsTheArticlesOfAChannel()
	{
		Channel channel = new Channel();
		channel.CrateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(Rss)), first);
		DataCache.Instance.StoreChannelInCache(channel);

		form.ShowChannel(first);
		Application.DoEvents();

		MC_ArticleListView list = Child<MC_ArticleListView>(controls.mcChannelView);
		Assert.Equal(MC_MainForm.ViewWindow.Channel, form.ActiveView);
		Assert.Equal("First", controls.mcChannelView.FeedId);
		Assert.Equal(new List<string> { "Article one", "Article two" }, Titles(list.Items));
	}
}
