/*
 * xUnit tests that parse RSS text with Channel.CreateFromXMLFeed and check the resulting articles,
 * dates and media fields. The first test then saves the channel and loads it back field by field.
 * It calls TestStore.Init before anything else. The other two tests only parse and check titles
 * and links.
 */
using System;
using System.IO;
using System.Text;
using SyvoRia;
using Xunit;

public class ChannelTests
{
	/// <summary>
	/// Each item covers a separate case: an enclosure, a title and description that are escaped
	/// twice, an offset date, and an unparseable date with a CDATA description.
	/// </summary>
	const string Rss = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<rss version=""2.0"" xmlns:content=""http://purl.org/rss/1.0/modules/content/"">
<channel>
  <title>Test Feed</title>
  <link>http://127.0.0.1:8080/site/</link>
  <description>Feed for tests</description>
  <image><url>http://127.0.0.1:8080/logo.png</url><title>Logo</title><link>http://127.0.0.1:8080/logo</link></image>
  <item>
    <title>Episode 1</title>
    <link>http://127.0.0.1:8080/ep1</link>
    <description>First episode</description>
    <pubDate>Tue, 10 Jun 2003 04:00:00 GMT</pubDate>
    <guid isPermaLink=""false"">ep-1</guid>
    <enclosure url=""http://127.0.0.1:8080/media/ep1.mp3"" length=""12345"" type=""audio/mpeg"" />
  </item>
  <item>
    <title>Photo &amp;amp; text</title>
    <link>http://127.0.0.1:8080/photo</link>
    <description>&lt;p&gt;Look &lt;img src=""http://127.0.0.1:8080/img/a.png"" /&gt; here&lt;/p&gt;</description>
    <pubDate>Wed, 11 Jun 2003 06:00:00 +0200</pubDate>
    <guid>http://127.0.0.1:8080/photo</guid>
  </item>
  <item>
    <title>Bad date</title>
    <link>http://127.0.0.1:8080/bad</link>
    <description><![CDATA[<b>bold</b> words]]></description>
    <pubDate>sometime soon</pubDate>
  </item>
</channel>
</rss>";

	[Fact]
	public void RssFeedBecomesChannelThatSavesAndLoads()
	{
		TestStore.Init();
		FeedSummary fs = new FeedSummary("From server", "", 0, 0, null, "", "", "http://127.0.0.1:8080/feed.xml", "77", "7", false, false);
		Channel channel = new Channel();
		channel.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(Rss)), fs);

		Assert.False(channel.ParsedWithErrors);
		// The second title reads as "Photo &amp; text" after XML parsing, and the test expects
		// "&", so entities in titles are decoded once more.
		Assert.Equal(new string[] { "Episode 1", "Photo & text", "Bad date" }, channel.Articles.ConvertAll(a => a.Title).ToArray());
		Assert.Equal("mp3", fs.MediaType);
		Article episode = channel.Articles[0];
		Assert.Equal("http://127.0.0.1:8080/media/ep1.mp3", episode.MediaLink);
		Assert.StartsWith(MC_Cache.ConfigObj.PodDir, episode.MediaPath);
		// The image link comes from the img src inside the escaped HTML description.
		Assert.Equal("http://127.0.0.1:8080/img/a.png", channel.Articles[1].SummaryImageLink);
		Assert.Equal(new DateTime(2003, 6, 10, 4, 0, 0, DateTimeKind.Utc), DataTools.GetArticlePublishDate(episode).ToUniversalTime());
		// 06:00 at +0200 is 04:00 UTC.
		Assert.Equal(new DateTime(2003, 6, 11, 4, 0, 0, DateTimeKind.Utc), DataTools.GetArticlePublishDate(channel.Articles[1]).ToUniversalTime());
		// "sometime soon" cannot be parsed, and the result is DateTime.MinValue rather than an
		// exception.
		Assert.Equal(DateTime.MinValue, DataTools.GetArticlePublishDate(channel.Articles[2]));

		// The quoted value tests that the quote marks survive Save and Load.
		channel.HttpETag = "\"abc\"";
		channel.Save();
		Channel loaded = new Channel();
		// This load must bring back every compared field, descriptions included, because the loop
		// below checks Description.
		Assert.True(loaded.Load(fs, true));
		Assert.Equal("\"abc\"", loaded.HttpETag);
		Assert.Equal("Test Feed", loaded.Title);
		for (int i = 0; i < channel.Articles.Count; i++)
		{
			Article a = channel.Articles[i], b = loaded.Articles[i];
			// Both sides are compared as arrays, so one mismatch shows all fifteen fields.
			Assert.Equal(new object[] { a.ArticleId, a.OwnerFeedId, a.Title, a.Link, a.GUID, a.PubDate, a.Type, a.MediaLink, a.MediaLength, a.MediaPath, a.Hash, a.NewHash, a.Description, a.SummaryDescription, a.SummaryImageLink },
				new object[] { b.ArticleId, b.OwnerFeedId, b.Title, b.Link, b.GUID, b.PubDate, b.Type, b.MediaLink, b.MediaLength, b.MediaPath, b.Hash, b.NewHash, b.Description, b.SummaryDescription, b.SummaryImageLink });
		}

		// Without descriptions, a save keeps the descriptions already stored.
		Channel light = new Channel();
		Assert.True(light.Load(fs));
		light.Save();
		// The "77" here matches the id given to the FeedSummary, and "First episode" is the
		// description stored by the first save.
		Assert.Equal("First episode", ChannelDescriptions.LoadArticleDescription("77", light.Articles[0].ArticleId));
	}

	[Fact]
	public void RssWithDoctypeIsRead()
	{
		// The DOCTYPE points to an external DTD, and parsing must still finish without
		// ParsedWithErrors.
		string rss = "<?xml version=\"1.0\"?>\n<!DOCTYPE rss PUBLIC \"-//Netscape Communications//DTD RSS 0.91//EN\" \"http://my.netscape.com/publish/formats/rss-0.91.dtd\">\n"
			+ "<rss version=\"0.91\"><channel><title>Old</title><link>http://127.0.0.1/</link><item><title>A</title><link>http://127.0.0.1/a</link></item></channel></rss>";
		FeedSummary fs = new FeedSummary("Old feed", "", 0, 0, null, "", "SUMMARY_old.html", "http://127.0.0.1/rss.xml", "91", "", false, false);
		Channel channel = new Channel();
		channel.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(rss)), fs);
		Assert.False(channel.ParsedWithErrors);
		Assert.Equal("Old", channel.Title);
		Assert.Equal("A", channel.Articles[0].Title);
	}

	[Fact]
	public void ElementAfterAContentElementIsRead()
	{
		// This <content> has no namespace, and the <link> that follows it must still be read into
		// the article.
		string rss = "<rss version=\"2.0\"><channel><title>Content</title><item><title>A</title><content>Body</content>"
			+ "<link>http://127.0.0.1/a</link></item></channel></rss>";
		FeedSummary fs = new FeedSummary("Content feed", "", 0, 0, null, "", "SUMMARY_content.html", "http://127.0.0.1/rss.xml", "92", "", false, false);
		Channel channel = new Channel();
		channel.CreateFromXMLFeed(new MemoryStream(Encoding.UTF8.GetBytes(rss)), fs);
		Assert.Equal("A", channel.Articles[0].Title);
		Assert.Equal("http://127.0.0.1/a", channel.Articles[0].Link);
	}
}
