using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SyvoRia;
using Xunit;

// The program started as its Main starts it, each start in an AppDomain of its own (fresh statics, as a new
// process has) on a store of its own that the settings name. A timer on the program's message loop plays the
// user once the main form runs (Activated never fires without a window manager, so it closes the splash itself).
public class ProgramTests
{
	static string Start(string store, string act, string newStoreLocation = null)
	{
		TestStore.Init();   // SYVOFEN_SERVER set before the program reads it
		// The platform's named events are the process's: while the program runs, its auto updater is the only one
		// that waits on the update event, so its exit signal ends its own thread and no other's
		MC_AutoUpdater.Instance.DeInit();
		// Not unloaded: unloading a domain that ran Mono's WinForms crashes the test host now and then.
		AppDomain domain = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
		domain.SetData("store", store);
		domain.SetData("act", act);
		domain.SetData("new", newStoreLocation);
		domain.DoCallBack(RunProgram);
		typeof(MC_AutoUpdater).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		MC_AutoUpdater.Instance.Init(false);
		return (string)domain.GetData("result");
	}

	static void RunProgram()
	{
		AppDomain domain = AppDomain.CurrentDomain;
		using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(@"Software\DratarelClient\Settings"))
		{
			settings.SetValue("StoreDir", domain.GetData("store"));
			if (domain.GetData("new") != null)
				settings.SetValue("NewStoreLocation", domain.GetData("new"));
		}
		Timer timer = new Timer();
		timer.Interval = 200;
		timer.Tick += delegate
		{
			MC_MainForm form = null;
			foreach (Form open in Application.OpenForms)
				form = open as MC_MainForm ?? form;
			if (form == null || !form.Visible)
				return;
			timer.Stop();
			Program.CloseSplash();
			bool exit = (string)domain.GetData("act") == "exit";
			try
			{
				Article article = DataCache.Instance.LoadChannel("6").Articles[0];
				string result = form.ActiveView + ": " + form.CurBundleTitle;
				foreach (FeedSummary feed in TestStore.Find<MC_BundleListView>(form).Items)
					result += ", " + feed.Title;
				if ((string)domain.GetData("act") == "where")
					result = MC_Cache.ConfigObj.StoreDir + " " + result;
				domain.SetData("result", result + "; News " + DataCache.Instance.GetBundle("372").BundleItems.Count + "; read " + ReadItemsManager.Instance.IsArticleMarkedAsRead(article) + ", " + MC_Cache.ConfigObj.EmailAddress);
				if (exit)
				{
					ReadItemsManager.Instance.MarkArticleAsRead(article, null);
					MC_Cache.ConfigObj.EmailAddress = Path.GetFileName(Path.GetDirectoryName(MC_Cache.ConfigObj.StoreDir)) + "@example.com";
				}
			}
			catch (Exception e)
			{
				domain.SetData("result", e.ToString());
				exit = false;
			}
			if (exit)
				form.GetMenuItem(MC_MainForm.MenuItemAction.Exit).PerformClick();
			else
				form.Close();
		};
		timer.Start();
		typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
	}

	static string NewStore()
	{
		string store = Path.Combine(Path.GetTempPath(), "syvoria-program-" + Guid.NewGuid().ToString("N")) + "/";
		Directory.CreateDirectory(store);
		return store;
	}

	[Fact]
	public void FirstStartShowsTheDefaultFeedsInTheBundleView()
	{
		Assert.StartsWith("Bundle: All, BBC News | News Front Page | World Edition, Engadget, Yahoo! News: Most Recommended; News 2; read False",
			Start(NewStore(), "look"));
	}

	// The first start's "Update Content / Update Later" dialog, made as the main form makes it: each arrow key moves
	// the choice and repaints the whole screen, and a paint gives back what it drew with
	[Fact]
	public void FirstUpdateDialogRepaintsOnArrowKeysWithoutKeepingEachPaint()
	{
		TestStore.Init();
		MC_FirstUpdateForm dialog = new MC_FirstUpdateForm(0, 0);
		dialog.Show();
		Application.DoEvents();
		long paint = 3L * dialog.Bounds.Width * dialog.Bounds.Height;
		long before = Process.GetCurrentProcess().WorkingSet64;
		for (int i = 0; i < 100; i++)
		{
			TestStore.Send(dialog, 0x100, (IntPtr)Keys.Down, IntPtr.Zero);
			Application.DoEvents();
		}
		long grown = Process.GetCurrentProcess().WorkingSet64 - before;
		dialog.Close();
		Assert.True(grown < 100 * paint / 2, grown + " bytes more after 100 paints of " + paint);
	}

	// Exit saves the state that the next start finds. Data Location stores the chosen card as NewStoreLocation
	// ("/" + its name, as Memory Info does); the next start moves the data into the card's folder and runs from there.
	[Fact]
	public void NextStartMovesTheDataToTheChosenCard()
	{
		string store = NewStore(), cards = NewStore();
		Start(store, "exit");
		Directory.CreateDirectory(cards + "card");	// empty: Memory Info lists the cards larger than 16 MB
		Environment.SetEnvironmentVariable("SYVOFEN_CARDS", cards);
		string card = MC_StorageManager.GetStorageCardNames()[1];
		Environment.SetEnvironmentVariable("SYVOFEN_CARDS", null);
		string result = Start(store, "where", "/" + card);
		Assert.StartsWith(cards + "card/Program Files/SyvoFen/Data/ Bundle: All", result);
		Assert.EndsWith("; read True, " + Path.GetFileName(Path.GetDirectoryName(store)) + "@example.com", result);
		Assert.False(Directory.Exists(store));
	}
}
