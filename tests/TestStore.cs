using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SyvoRia;
using SyvoServer;
using Xunit;

// One configuration for the whole test run, as Program makes it, with its data in a folder of its own.
// SYVOFEN_SERVER points the program at a free loopback port before anything reads it; TestServer starts
// the replacement server there when a test needs it.
static class TestStore
{
	public static string Dir;
	public static int ServerPort;

	public static MC_Config Init()
	{
		if (Dir == null)
		{
			ServerPort = FreePort();
			Environment.SetEnvironmentVariable("SYVOFEN_SERVER", "127.0.0.1:" + ServerPort);

			Dir = Path.Combine(Path.GetTempPath(), "syvoria-tests-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(Dir);
			MC_Cache.ConfigObj = new MC_Config();
			MC_Cache.ConfigObj.StoreDir = Dir;
			MC_Cache.ConfigObj.InitConfig();
			MC_Cache.InitCache();
			MC_UITools.Init();
			MC_RunQ.InitRunQ(MC_Cache.ConfigObj);
			MC_AutoUpdater.Instance.Init(false);
		}
		MC_Cache.ConfigObj.FirstUpdateDialogShowed = true;
		MC_Cache.ConfigObj.CheckForLatestVersion = false;
		return MC_Cache.ConfigObj;
	}

	public static int FreePort()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	// Until done, as the run queue's thread gets there (at most a minute)
	public static void Wait(Func<bool> done)
	{
		for (int i = 0; i < 600 && !done(); i++)
			Thread.Sleep(100);
		Assert.True(done());
	}

	// Answers the next message box the way the user would.
	public static void Answer(DialogResult answer)
	{
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		timer.Interval = 50;
		timer.Tick += delegate
		{
			foreach (Form form in Application.OpenForms)
				if (form.GetType().Name == "MessageBoxForm")
				{
					timer.Stop();
					form.DialogResult = answer;
					return;
				}
		};
		timer.Start();
	}

	// As at the next start: the program ends without unmounting, so a volume's file holds what was flushed.
	public static void Restart(string volumePath, Action unmount)
	{
		byte[] flushed = File.ReadAllBytes(volumePath);
		unmount();
		File.WriteAllBytes(volumePath, flushed);
	}

	// A new ReadItemsManager loads ReadDB.cdb, as Program.Main does.
	public static ReadItemsManager RestartReadItems()
	{
		Restart(MC_Cache.ConfigObj.ReadDBFilePath, ReadItemsManager.Instance.CloseDB);
		typeof(ReadItemsManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		ReadItemsManager.Instance.Load();
		return ReadItemsManager.Instance;
	}

	// A window message handed to a control as the message loop hands it: a key first to PreProcessMessage.
	public static void Send(Control control, int msg, IntPtr wParam, IntPtr lParam)
	{
		Message m = Message.Create(control.Handle, msg, wParam, lParam);
		if (!control.PreProcessMessage(ref m))
			typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { m });
	}

	// The first control of the type in the tree under the parent.
	public static T Find<T>(Control parent) where T : Control
	{
		foreach (Control control in parent.Controls)
		{
			T found = control as T ?? Find<T>(control);
			if (found != null)
				return found;
		}
		return null;
	}
}

// The replacement server from stubs/server on the port the program is pointed at, serving a fresh copy of
// its sample folder (bundles.xml, feeds, images, media).
static class TestServer
{
	public static ReplacementServer Server;

	public static ReplacementServer Start()
	{
		TestStore.Init();
		if (Server != null)
			Server.Stop();
		string root = Path.Combine(TestStore.Dir, "server-" + Guid.NewGuid().ToString("N"));
		Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample"), root);
		Server = new ReplacementServer();
		Server.Start(TestStore.ServerPort, root);
		return Server;
	}

	static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from))
			File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
		foreach (string dir in Directory.GetDirectories(from))
			Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
	}
}
