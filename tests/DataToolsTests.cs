using System;
using System.IO;
using SyvoRia;
using Xunit;

public class DataToolsTests
{
	[Fact]
	public void ParseDateTimeReadsRssDates()
	{
		DateTime utc = new DateTime(2003, 6, 10, 4, 0, 0, DateTimeKind.Utc);
		Assert.Equal(utc, DataTools.ParseDateTime("Tue, 10 Jun 2003 04:00:00 GMT").ToUniversalTime());
		Assert.Equal(utc, DataTools.ParseDateTime("Tue, 10 Jun 2003 06:00:00 +0200").ToUniversalTime());
		Assert.Equal(utc, DataTools.ParseDateTime("Tue, 10 Jun 2003 00:00:00 EDT").ToUniversalTime());
		Assert.Equal(utc, DataTools.ParseDateTime("10 Jun 03 04:00 GMT").ToUniversalTime());
		Assert.Equal(utc, DataTools.ParseDateTime("Tue,  3 Jun 2003 04:00:00 GMT").AddDays(7).ToUniversalTime());
		Assert.Equal(utc, DataTools.ParseDateTime("2003-06-10T04:00:00Z").ToUniversalTime());
		// Without a zone (the subscription list's own LastUpdateDate) the time stays as written.
		Assert.Equal(new DateTime(2003, 6, 10, 4, 0, 0), DataTools.ParseDateTime("Tue, 10 Jun 2003 04:00:00"));
		Assert.Equal(DateTime.MinValue, DataTools.ParseDateTime("sometime soon"));
		Assert.Equal(DateTime.MinValue, DataTools.ParseDateTime(""));
	}

	[Fact]
	public void GetArgsSplitsHostPortAndPath()
	{
		string host, path;
		int port;
		Assert.True(DataTools.GetArgs("http://127.0.0.1:8080/request.mobile.php?r=subscriptions&v=1", out host, out port, out path));
		Assert.Equal("127.0.0.1", host);
		Assert.Equal(8080, port);
		Assert.Equal("/request.mobile.php?r=subscriptions&v=1", path);

		Assert.True(DataTools.GetArgs("http://www.example.com", out host, out port, out path));
		Assert.Equal("www.example.com", host);
		Assert.Equal(80, port);
		Assert.Equal("/", path);

		Assert.True(DataTools.GetArgs("https://example.com/feed?x=1", out host, out port, out path));
		Assert.Equal(443, port);
		Assert.Equal("/feed?x=1", path);

		Assert.False(DataTools.GetArgs("http://127.0.0.1:port/", out host, out port, out path));
		Assert.False(DataTools.GetArgs("", out host, out port, out path));
	}

	[Fact]
	public void CompareVersionsComparesPartsAsNumbers()
	{
		Assert.True(DataTools.CompareVersions("1.2.9", "1.2.10") < 0);
		Assert.True(DataTools.CompareVersions("2.0", "1.10.5") > 0);
		Assert.Equal(0, DataTools.CompareVersions("1.2", "1.2.0"));
		Assert.True(DataTools.CompareVersions("1.0.0", "") > 0);
	}

	[Fact]
	public void EncryptedStatisticsFileReadsBack()
	{
		string path = Path.GetTempFileName();
		try
		{
			string text = "<statistics v='1'><clientRun><activity type='start' timestamp='1'/></clientRun></statistics> \u00e9";
			DataTools.EncryptTextToFile(text, path);
			Assert.DoesNotContain("statistics", File.ReadAllText(path));
			Assert.Equal(text, DataTools.DecryptTextFromFile(path));
			DataTools.EncryptTextToFile("short", path);
			Assert.Equal("short", DataTools.DecryptTextFromFile(path));
		}
		finally
		{
			File.Delete(path);
		}
	}
}
