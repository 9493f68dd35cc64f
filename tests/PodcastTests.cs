using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SyvoRia;
using SyvoServer;
using Xunit;

// Podcasts, saving and sending, and the auto updater, against the replacement server, through the run
// queue the menu uses.
public class PodcastTests
{
	// Menu > Update > All (auto: as the auto updater runs it), taking the server's whole list as a first
	// update does, whatever other tests left subscribed
	static ReplacementServer Update(bool auto)
	{
		ReplacementServer server = TestServer.Start();
		File.Delete(MC_Cache.ConfigObj.SubscriptionsXmlFile);
		MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false, auto);
		TestStore.Wait(() => !MC_RunQ.IsUpdateRunning);
		return server;
	}

	static Article Episode()
	{
		Article episode = DataCache.Instance.LoadChannel("12").Articles[0];
		MC_StorageManager.SafeDelete(episode.MediaPath);
		return episode;
	}

	[Fact]
	public void DownloadPutsTheMediaOnDiskAndInNowPlaying()
	{
		ReplacementServer server = Update(false);
		Article episode = Episode();
		MC_ArticleListView list = new MC_ArticleListView();

		// The server answers nothing while its state is locked: the download is still running.
		lock (server.State)
		{
			MC_RunQ.ScheduleDownLoad(episode.MediaLink, "1", "12", false);
			Assert.Equal(MC_ArticleListView.ArticleItemAction.Cancel, list.GetArticleItemInfo(episode).Action);
		}
		TestStore.Wait(() => { lock (server.State) return server.State.NowPlaying.Count == 1; });
		Assert.True(File.Exists(episode.MediaPath));

		// The Now Playing bundle lists it
		MC_MainForm.MainFormControls controls = MC_MainForm.GetInitializationData();
		using (MC_MainForm form = new MC_MainForm(controls))
		{
			form.Bounds = Screen.PrimaryScreen.Bounds;
			form.Show();
			controls.mcBundleView.LoadNowPlayingList();
			foreach (Control control in controls.mcBundleView.Controls)
				if (control is MC_ArticleListView)
					list = (MC_ArticleListView)control;
			Assert.Contains(DataCache.Instance.LoadNowPlayingChannel().Articles.GetArticleByMediaLink(episode.MediaLink), list.Items.ToArray());
		}
	}

	[Fact]
	public void AutoUpdateDownloadsPerPolicyAndCleanupKeepsThePolicysCount()
	{
		Policy policy = DataCache.Instance.Policies.GetPolicyById("0");
		Policy.DownloadMediaPolicy download = policy.DownloadPolicy;
		int quota = policy.MemoryQuota, keep = policy.KeepRecentPodcastsCount;
		try
		{
			policy.DownloadPolicy = Policy.DownloadMediaPolicy.Automatically;
			string media = DataTools.MakeStoreFilePathWithBase("http://127.0.0.1:" + TestStore.ServerPort + "/media/episode1.mp3", MC_Cache.ConfigObj.PodDir);
			MC_StorageManager.SafeDelete(media);
			ReplacementServer server = Update(true);
			TestStore.Wait(() => { lock (server.State) return server.State.NowPlaying.Count == 1; });
			Article episode = DataCache.Instance.LoadNowPlayingChannel().Articles.GetArticleByMediaPath(media);

			policy.MemoryQuota = 0;
			policy.KeepRecentPodcastsCount = 1;
			MC_AutoUpdater.Instance.DiskCleanup();
			Assert.True(File.Exists(media));
			policy.KeepRecentPodcastsCount = 0;
			MC_AutoUpdater.Instance.DiskCleanup();
			Assert.False(File.Exists(media));
			Assert.DoesNotContain(episode, DataCache.Instance.LoadNowPlayingChannel().Articles);
		}
		finally
		{
			policy.DownloadPolicy = download;
			policy.MemoryQuota = quota;
			policy.KeepRecentPodcastsCount = keep;
		}
	}

	[Fact]
	public void SaveArticleGoesToTheServerAndIntoTheFolder()
	{
		ReplacementServer server = Update(false);
		Article article = DataCache.Instance.LoadChannel("11").Articles[0];

		using (MC_SaveArticleForm form = new MC_SaveArticleForm(article, "11"))
		{
			form.Show();
			form.Menu.MenuItems[0].PerformClick();
			form.Close();
		}
		Assert.Equal(article.Title, DataCache.Instance.LoadChannel("21").Articles[0].Title);

		MC_RunQ.ScheduleActionsToServer();
		TestStore.Wait(() => { lock (server.State) return server.State.Feeds["21"].SavedItems.Count == 1; });

		// An episode goes with its enclosure's length and type
		Article episode = DataCache.Instance.LoadChannel("12").Articles[0];
		using (MC_SaveArticleForm form = new MC_SaveArticleForm(episode, "12"))
		{
			form.Show();
			form.Menu.MenuItems[0].PerformClick();
			form.Close();
		}
		MC_RunQ.ScheduleActionsToServer();
		TestStore.Wait(() => { lock (server.State) return server.State.Feeds["21"].SavedItems.Count == 2; });
		XmlElement enclosure = (XmlElement)server.State.Feeds["21"].SavedItems[1].SelectSingleNode("enclosure");
		Assert.Equal("1251 " + episode.Type, enclosure.GetAttribute("length") + " " + enclosure.GetAttribute("type"));
	}

	[Fact]
	public void SendToFriendReachesTheServerWithAValidToken()
	{
		ReplacementServer server = Update(false);
		Article article = DataCache.Instance.LoadChannel("11").Articles[0];

		using (MC_SendForm form = new MC_SendForm(SendDestination.Email, article, "11"))
		{
			form.Show();
			foreach (Control panel in form.Controls)
				if (panel is MC_FormPanel)
					panel.Controls[1].Text = "friend@example.org;";
			form.Menu.MenuItems[0].PerformClick();
			form.Close();
		}

		TestStore.Wait(() => { lock (server.State) return server.State.SentToFriend == 1; });
		lock (server.State)
			Assert.Equal(0, server.State.TokensRejected);
	}

	[Fact]
	public void AutoUpdaterSchedulesFromThePolicyAndRunsWhenDueOrForcedButNotWhileRoaming()
	{
		TestServer.Start();
		TestStore.Wait(() => !MC_RunQ.IsUpdateRunning);
		MC_Config config = MC_Cache.ConfigObj;
		Policy policy = DataCache.Instance.Policies.GetPolicyById("0");
		bool disabled = config.AutoUpdateDisabled, roamingDisabled = config.AutoUpdateOnRoamingDisabled;
		DateTime last = policy.LastUpdateTime, now = DateTime.Now;
		try
		{
			// Updated just now: next at the policy's time of day less the offset, within a day
			config.AutoUpdateDisabled = false;
			policy.LastUpdateTime = now;
			MC_AutoUpdater.Instance.ScheduleNextUpdate();
			DateTime next = MC_AutoUpdater.Instance.GetNextUpdateTime("0");
			Assert.InRange(next, now, now.AddSeconds(policy.UpdateFrequency));
			Assert.Equal(policy.UpdateBaseTime.AddSeconds(-config.AutoUpdateOffset).TimeOfDay, next.TimeOfDay);

			// Forced, as a start with -autoupdate asks: it runs now though not yet due
			MC_AutoUpdater.Instance.ScheduleNextUpdate(true);
			TestStore.Wait(() => policy.LastUpdateTime > now && !MC_RunQ.IsUpdateRunning);

			// Overdue while roaming: nothing is scheduled or run
			Microsoft.WindowsMobile.Status.SystemState.Roaming = true;
			policy.LastUpdateTime = now.AddDays(-2);
			MC_AutoUpdater.Instance.ScheduleNextUpdate();
			Assert.Equal(DateTime.MinValue, MC_AutoUpdater.Instance.GetNextUpdateTime("0"));
			Thread.Sleep(1000);
			Assert.False(MC_RunQ.IsUpdateRunning);
			Assert.Equal(now.AddDays(-2), policy.LastUpdateTime);

			// Allowed while roaming in Application Settings: the overdue update runs
			MC_DratarelOptions form = SettingsDialogTests.Open(new MC_DratarelOptions());
			SettingsDialogTests.Get<ComboBox>(form, "cbxUpdateOnRoaming").SelectedItem = "Yes";
			SettingsDialogTests.Done(form);
			TestStore.Wait(() => policy.LastUpdateTime > now && !MC_RunQ.IsUpdateRunning);
		}
		finally
		{
			Microsoft.WindowsMobile.Status.SystemState.Roaming = false;
			config.AutoUpdateOnRoamingDisabled = roamingDisabled;
			config.AutoUpdateDisabled = disabled;
			policy.LastUpdateTime = last;
		}
	}
}
