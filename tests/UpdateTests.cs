using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SyvoRia;
using SyvoServer;
using Xunit;

// The update the Update menu schedules (MC_RunQ) against the replacement server: J2 Update, J18 server
// messages, J20 statistics and error log, J21 new version prompt.
public class UpdateTests
{
	static void UpdateAll()
	{
		MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false);
		TestStore.Wait(() => !MC_RunQ.IsUpdateRunning);
	}

	[Fact]
	public void UpdateAllStoresTheFeedsOfBothBundlesAndThenGetsNotModified()
	{
		ReplacementServer server = TestServer.Start();
		File.Delete(Path.Combine(server.Root, "feeds/members.xml"));
		File.Delete(DataTools.CreateChannelDBPath("13"));   // new to the client
		MC_ServerActionQueue.Instance.AddSaveArticle("11", "21", "Kept", "", "http://127.0.0.1/a?b=1&c=2", "", "", "", "");

		UpdateAll();
		Assert.Contains("Sample News", DataCache.Instance.Bundles.Select(b => b.Title));
		Assert.Contains("My Bundle", DataCache.Instance.Bundles.Select(b => b.Title));
		Assert.Equal(2, DataCache.Instance.LoadChannel("11").Articles.Count);
		Assert.Equal("http://127.0.0.1/a?b=1&c=2", DataCache.Instance.LoadChannel("21").Articles[0].Link);
		// The podcast's site is not at the server's root: its favicon comes from the root, on the server's port.
		Assert.True(new FileInfo(DataTools.GetFeedFavIconPath("12")).Length > 0);
		// The protected feed that fails is logged; the others are stored.
		Assert.Contains(DataCache.Instance.ErrorsLog, e => e.Title.Contains("r=feed&sub_id=2-13"));
		Assert.False(File.Exists(DataTools.CreateChannelDBPath("")));   // no empty channel is stored for it

		int notModified = server.State.NotModified;
		UpdateAll();
		lock (server.State)
			Assert.Equal(notModified + 4, server.State.NotModified);   // the list and three feeds
	}

	// A favicon's 32-bit images are stored as 24-bit ones: large ones whole and where the directory says, each
	// row padded to four bytes.
	[Fact]
	public void FavIconWithLargeAndOddWidthImagesIsConverted()
	{
		ReplacementServer server = TestServer.Start();
		int[] sizes = { 160, 160, 22 };
		MemoryStream ico = new MemoryStream();
		BinaryWriter w = new BinaryWriter(ico);
		w.Write((short)0);
		w.Write((short)1);
		w.Write((short)sizes.Length);
		int offset = 6 + 16 * sizes.Length;
		foreach (int n in sizes)
		{
			int length = 40 + n * n * 4 + n * ((n + 31) / 32 * 4);
			w.Write(new byte[] { (byte)n, (byte)n, 0, 0, 1, 0, 32, 0 });
			w.Write(length);
			w.Write(offset);
			offset += length;
		}
		foreach (int n in sizes)
		{
			w.Write(40);
			w.Write(n);
			w.Write(2 * n);
			w.Write((short)1);
			w.Write((short)32);
			w.Write(new byte[24]);
			for (int i = 0; i < n * n; i++)   // white, the first column red
				w.Write(i % n == 0 ? new byte[] { 0, 0, 255, 255 } : new byte[] { 255, 255, 255, 255 });
			w.Write(new byte[n * ((n + 31) / 32 * 4)]);
		}
		File.WriteAllBytes(Path.Combine(server.Root, "favicon.ico"), ico.ToArray());
		File.Delete(DataTools.GetFeedFavIconPath("11"));

		UpdateAll();
		foreach (int n in new int[] { 160, 22 })
			using (Icon icon = new Icon(DataTools.GetFeedFavIconPath("11"), n, n))
			using (Bitmap bitmap = icon.ToBitmap())
			{
				Assert.Equal(n, bitmap.Width);
				for (int y = 0; y < n; y++)   // opaque 255 comes out as 254
					Assert.Equal(new[] { Color.FromArgb(254, 0, 0), Color.FromArgb(254, 254, 254) }, new[] { bitmap.GetPixel(0, y), bitmap.GetPixel(1, y) });
			}
	}

	[Fact]
	public void PasswordPromptFailsTheUpdateAndThePasswordEnteredRetriesIt()
	{
		ReplacementServer server = TestServer.Start();
		UpdateAll();
		int subscriptions = DataCache.Instance.Subscriptions.Count;
		lock (server.State)
			server.State.Password = "secret";

		UpdateAll();
		SubscriptionCollection answer = new SubscriptionCollection();
		answer.LoadFromXmlFile(MC_Cache.ConfigObj.SubscriptionsXmlFile);
		Assert.Equal("prompt_password", answer.Command);
		Assert.Equal(subscriptions, DataCache.Instance.Subscriptions.Count);

		// Done with a password, as MC_UITools.ShowServerMessage shows the form, schedules the update again.
		MC_ServerMessageForm form = new MC_ServerMessageForm(answer.Message, answer.Command);
		form.Show();
		foreach (Control entry in TestStore.Find<MC_FormPanel>(form).Controls)
			if (entry.GetType() == typeof(TextBox))   // not the message, an MC_ScrollableTextBox
				entry.Text = "secret";
		form.DialogResult = DialogResult.OK;
		form.Close();
		TestStore.Wait(() => !MC_RunQ.IsUpdateRunning);
		lock (server.State)
			Assert.True(server.State.Authorized);
	}

	[Fact]
	public void ErrorLogKeepsTheLastHundredAndStatisticsReachTheServerAfterASync()
	{
		ClientErrorCollection log = DataCache.Instance.ErrorsLog;
		for (int i = 0; i < 105; i++)
			log.AddError(ClientErrorType.DataError, "error " + i, "");
		log.Save();
		ClientErrorCollection saved = new ClientErrorCollection();
		saved.Load();
		Assert.Equal(100, saved.Count);
		Assert.Equal("error 5", saved[0].Title);

		// A run of an earlier start goes to the server with the next sync.
		ReplacementServer server = TestServer.Start();
		Statistics.Instance.ClientStart();
		Statistics.Instance.ClientEnd();
		Statistics.Instance.Save();
		Assert.DoesNotContain("clientRun", File.ReadAllText(MC_Cache.ConfigObj.StatisticsFilePath));
		typeof(Statistics).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		Statistics.Instance.Load();
		Statistics.Instance.ClientStart();
		UpdateAll();
		lock (server.State)
			Assert.Equal(1, server.State.StatisticsReceived);
	}

	[Fact]
	public void NewerVersionFromTheServerIsOfferedUnlessIgnoredOrSwitchedOff()
	{
		ReplacementServer server = TestServer.Start();
		lock (server.State)
			server.State.LatestVersion = "10.0";
		UpdateAll();
		MC_Config config = MC_Cache.ConfigObj;
		Assert.Equal("10.0", config.LatestMobileVersion);

		MC_MainForm form = new MC_MainForm(MC_MainForm.GetInitializationData());
		Func<bool> offered = () =>
		{
			typeof(MC_MainForm).GetMethod("MC_MainForm_Activated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
			System.Windows.Forms.Timer timer = (System.Windows.Forms.Timer)typeof(MC_MainForm).GetField("askForLatestVersionUpdateTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			bool enabled = timer.Enabled;
			timer.Enabled = false;
			return enabled;
		};
		config.CheckForLatestVersion = true;
		config.LatestIgnoredVersion = "";
		Assert.True(offered());
		config.LatestIgnoredVersion = "10.0";
		Assert.False(offered());
		config.LatestIgnoredVersion = "";
		config.CheckForLatestVersion = false;
		Assert.False(offered());
		form.Dispose();
	}
}
