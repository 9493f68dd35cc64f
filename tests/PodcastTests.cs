using System;
using System.IO;
using System.Threading;
using SyvoRia;
using SyvoServer;
using Xunit;

// Podcasts, saving and sending, and the auto updater, against the replacement server, through the run
// queue the menu uses.
public class PodcastTests
{
	static bool runQ;

	// Menu > Update > All: the run queue updates everything from the server.
	static ReplacementServer Update()
	{
		ReplacementServer server = TestServer.Start();
		if (!runQ)
		{
			MC_RunQ.InitRunQ(MC_Cache.ConfigObj);
			MC_RunQ.ScheduleLoadBundles();
			MC_AutoUpdater.Instance.Init(false);
			runQ = true;
		}
		MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false);
		Wait(() => !MC_RunQ.IsUpdateRunning);
		return server;
	}

	static void Wait(Func<bool> done)
	{
		for (int i = 0; i < 200 && !done(); i++)
			Thread.Sleep(100);
		Assert.True(done());
	}

	[Fact]
	public void DownloadPutsTheMediaOnDiskAndInNowPlaying()
	{
		ReplacementServer server = Update();
		Article episode = DataCache.Instance.LoadChannel("12").Articles[0];

		MC_RunQ.ScheduleDownLoad(episode.MediaLink, "1", "12", false);
		Wait(() => !MC_RunQ.isURIDownloading(episode.MediaLink));

		Assert.True(File.Exists(episode.MediaPath));
		Assert.NotNull(DataCache.Instance.LoadNowPlayingChannel().Articles.GetArticleByMediaLink(episode.MediaLink));
		lock (server.State)
			Assert.Single(server.State.NowPlaying);
	}
}
