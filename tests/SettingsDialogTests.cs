/*
 * Each test opens a dialog through Open, sets its private controls through Get, and saves through
 * Done, which clicks the first menu item and closes the form. Tests with a server start the
 * replacement server first. Sync then schedules the queued actions and polls the server's state
 * under its lock until a predicate holds. Saved results are read back from the config, the policy
 * store, its XML file and the file system. Several tests change shared config values, so those
 * restore them afterwards or undo what they set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SyvoRia;
using SyvoServer;
using Xunit;

// The Settings and Subscriptions dialogs made as the main menu's handlers make them, given the whole
// screen as the window manager gives it (the menu inside the window), their controls set and their Done
// item clicked; what they saved is then sent to the replacement server as a sync sends it.
public class SettingsDialogTests
{
	/// <summary>
	/// Instance and static, public and private, so Get reaches the dialogs' private control fields.
	/// </summary>
	const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	internal static T Get<T>(object form, string name)
	{
		// GetField gives null for a name the form lacks, so a renamed field fails here with a
		// NullReferenceException.
		return (T)form.GetType().GetField(name, Any).GetValue(form);
	}

	internal static T Open<T>(T form) where T : Form
	{
		// The full screen less one menu bar's height, the client area left when the menu sits
		// inside the window.
		form.ClientSize = new Size(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height - SystemInformation.MenuHeight);
		form.Show();
		// DoEvents lets the form lay out and paint before a test reads or sets its controls.
		Application.DoEvents();
		return form;
	}

	internal static void Done(Form form)
	{
		// The click runs the form's own save. The form may stay open afterwards, as the user info
		// form does on an invalid e-mail.
		form.Menu.MenuItems[0].PerformClick();
		form.Close();
		Application.DoEvents();
	}

	// A sync as the run queue runs it (subscriptions changed on the device first, then the queue), until the server
	// shows what it was to apply
	static void Sync(ReplacementServer server, Func<ServerState, bool> applied)
	{
		MC_RunQ.ScheduleActionsToServer();
		// The run queue and the server work on other threads; the lock keeps the predicate from
		// reading the server's state while a request changes it.
		TestStore.Wait(() => { lock (server.State) return applied(server.State); });
	}

	static ReplacementServer StartWithSubscriptions()
	{
		ReplacementServer server = TestServer.Start();
		// Fetching once puts the server's bundles and subscriptions in DataCache, which the feed
		// and subscription dialogs list.
		new MC_UpdateManager(false).FetchSubscriptionsFromServer();
		return server;
	}

	[Fact]
	public void FeedSettingsSaveAPolicyThatReachesTheServerAndUseGlobalRemovesIt()
	{
		ReplacementServer server = TestServer.Start();
		// The config and the global policy "0" are shared by the whole run, so both are saved here
		// and restored in finally.
		bool disabled = MC_Cache.ConfigObj.AutoUpdateDisabled;
		int quota = DataCache.Instance.Policies.GetPolicyById("0").MemoryQuota;
		// Auto update is switched on so that saving the policy reschedules the feed in the auto
		// updater.
		MC_Cache.ConfigObj.AutoUpdateDisabled = false;
		try
		{
			MC_PolicyEditForm form = Open(new MC_PolicyEditForm("11"));
			ComboBox frequency = Get<ComboBox>(form, "comboBoxPolicyFrequency");
			Assert.Equal(MC_UITools.ScreenLayout.ControlWidth, frequency.Width);
			frequency.SelectedIndex = 2;   // 1 Hour
			Done(form);

			// Index 2 is saved as 3600 seconds, the value the server is then waited for as
			// dl_frequency.
			Assert.Equal(3600, DataCache.Instance.Policies.GetPolicyById("11").UpdateFrequency);
			Assert.Contains("<feed_id>11</feed_id>", File.ReadAllText(MC_Cache.ConfigObj.PolicyDBXmlFile));
			// The auto updater has rescheduled: the feed is next updated within the hour
			Assert.InRange(MC_AutoUpdater.Instance.GetNextUpdateTime("11"), DateTime.Now, DateTime.Now.AddHours(1));
			Sync(server, state => state.Policies.ContainsKey("11") && state.Policies["11"]["dl_frequency"] == "3600");

			form = Open(new MC_PolicyEditForm("11"));
			// The confirmation box is modal and would block the click, so a timer armed first
			// answers it with Yes.
			TestStore.Answer(DialogResult.Yes);
			form.Menu.MenuItems[1].MenuItems[1].PerformClick();   // Menu > Use Global Settings
			form.Close();
			// After Use Global Settings, a lookup of feed "11" falls back to the global policy
			// "0".
			Assert.Equal("0", DataCache.Instance.Policies.GetPolicyById("11").FeedId);
			Sync(server, state => !state.Policies.ContainsKey("11"));

			// Settings > Channel Settings: a new storage card share alone is saved too
			form = Open(new MC_PolicyEditForm(""));
			Get<ComboBox>(form, "comboBoxPolicyQuota").SelectedIndex = 4;   // 90 %
			Done(form);
			Assert.Contains("<dl_quota>90</dl_quota>", File.ReadAllText(MC_Cache.ConfigObj.PolicyDBXmlFile));
		}
		finally
		{
			MC_Cache.ConfigObj.AutoUpdateDisabled = disabled;
			DataCache.Instance.Policies.GetPolicyById("0").MemoryQuota = quota;
		}
	}

	[Fact]
	public void ApplicationSettingsAreSavedToTheConfigAndTheStartupLink()
	{
		TestStore.Init();
		MC_DratarelOptions form = Open(new MC_DratarelOptions());
		Get<ComboBox>(form, "cbxShowExtendedView").SelectedIndex = 0;
		Get<ComboBox>(form, "cbxAutoUpdate").SelectedItem = "No";
		Get<ComboBox>(form, "cbxStartOnBoot").SelectedItem = "Yes";
		Done(form);

		Assert.Equal(0, (int)MC_Cache.ConfigObj.ShowArticlesMode);
		Assert.True(MC_Cache.ConfigObj.AutoUpdateDisabled);
		Assert.True(MC_StorageManager.IsBootStartEnabled());
		MC_StorageManager.EnableBootStart(-1);
	}

	[Fact]
	public void MemoryInfoShowsTheSizesAndClearImagesLeavesThePodcasts()
	{
		TestStore.Init();
		Directory.CreateDirectory(MC_Cache.ConfigObj.ImagesDir);
		// 1 << 20 is 1,048,576 bytes, shown as "1.0 MB"; the podcast's 2 << 20 is 2,097,152 bytes,
		// shown as "2.0 MB".
		File.WriteAllBytes(MC_Cache.ConfigObj.ImagesDir + "a.png", new byte[1 << 20]);
		File.WriteAllBytes(MC_Cache.ConfigObj.PodDir + "a.mp3", new byte[2 << 20]);
		MC_MemoryInfoForm form = Open(new MC_MemoryInfoForm());
		Assert.Equal("1.0 MB", Get<Label>(form, "lblImagesAmount").Text);

		TestStore.Answer(DialogResult.Yes);
		form.Menu.MenuItems[1].MenuItems[0].PerformClick();   // Menu > Clear Images
		Assert.False(File.Exists(MC_Cache.ConfigObj.ImagesDir + "a.png"));
		Assert.Equal("0.0 MB", Get<Label>(form, "lblImagesAmount").Text);
		Assert.Equal("2.0 MB", Get<Label>(form, "lblPodcastsAmount").Text);

		// Downloads go on into the podcasts folder after Clear Podcasts
		TestStore.Answer(DialogResult.Yes);
		form.Menu.MenuItems[1].MenuItems[1].PerformClick();   // Menu > Clear Podcasts
		// GetFiles throws if the folder is gone, so this also checks that the podcasts folder is
		// kept and only emptied.
		Assert.Equal(new string[0], Directory.GetFiles(MC_Cache.ConfigObj.PodDir));
		form.Close();
	}

	[Fact]
	public void UserInfoKeepsOnlyAValidEmail()
	{
		TestStore.Init();
		// Set before the form is made, and its device code label is expected to show it.
		MC_Cache.ConfigObj.DratarelDeviceId = "2001";
		MC_UserInfoForm form = Open(new MC_UserInfoForm());
		Assert.Equal("2001", Get<Label>(form, "lblDeviceCodeData").Text);
		// The private handler of the e-mail link is invoked directly to bring up the edit box the
		// test types into.
		form.GetType().GetMethod("llblEmailData_Click", Any).Invoke(form, new object[] { null, EventArgs.Empty });
		TextBox email = Get<TextBox>(form, "tbxEmailData");

		email.Text = "not an address";
		Done(form);
		// An invalid address relabels the field and leaves the dialog open instead of saving.
		Assert.Equal("Invalid e-mail:", Get<Label>(form, "lblEmail").Text);
		Assert.True(form.Visible);

		email.Text = "me@example.com";
		Done(form);
		Assert.Equal("me@example.com", MC_Cache.ConfigObj.EmailAddress);
	}

	[Fact]
	public void NewFeedIsSubscribedOnTheServerAndEditFeedReplacesIt()
	{
		ReplacementServer server = StartWithSubscriptions();
		MC_FeedEditForm form = Open(new MC_FeedEditForm());
		Assert.Equal("My Bundle", Get<ComboBox>(form, "cbxBundle").Text);
		// "?copy" gives a URL the server does not hold yet. The sync waits for it in bundle "2",
		// the bundle the added subscription is later found in.
		Get<TextBox>(form, "tbxUrl").Text = server.BaseUrl + "/feeds/podcast.xml?copy";
		Done(form);
		Sync(server, state => state.Bundles.Find(b => b.Id == "2").FeedIds.Exists(id => state.Feeds[id].Url.EndsWith("podcast.xml?copy")));
		// Fetching again gives the client the feed id the server assigned, which the edit below
		// uses.
		new MC_UpdateManager(false).FetchSubscriptionsFromServer();
		Subscription added = null;
		foreach (Subscription s in DataCache.Instance.Subscriptions)
			if (s.RssUrl.EndsWith("?copy"))
				added = s;
		Assert.Equal("2", added.BundleId);

		string oldId = added.FeedId;
		// Editing by the old id must remove that feed from bundle "2" on the server and add the
		// news copy in its place.
		form = Open(new MC_FeedEditForm(oldId));
		Get<TextBox>(form, "tbxUrl").Text = server.BaseUrl + "/feeds/news.xml?copy";
		Done(form);
		Sync(server, state => !state.Bundles.Find(b => b.Id == "2").FeedIds.Contains(oldId)
			&& state.Bundles.Find(b => b.Id == "2").FeedIds.Exists(id => state.Feeds[id].Url.EndsWith("news.xml?copy")));
	}

	[Fact]
	public void SubscriptionsChangedInTheDialogReachTheServer()
	{
		ReplacementServer server = StartWithSubscriptions();
		MC_SubscriptionsForm form = Open(new MC_SubscriptionsForm());
		// Each CheckBox's Tag holds its Subscription; the server records the same subscriptions
		// with "/" in place of "-".
		foreach (Control control in TestStore.Find<MC_FormPanel>(form).Controls)
			if (control is CheckBox && ((Subscription)control.Tag).SubscriptionId == "1-12")
				((CheckBox)control).Checked = false;
			else if (control is CheckBox && ((Subscription)control.Tag).SubscriptionId == "2-11")
				((CheckBox)control).Checked = true;
		Done(form);
		Sync(server, state => !state.Subscribed.Contains("1/12") && state.Subscribed.Contains("2/11"));
	}
}
