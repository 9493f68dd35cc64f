using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SyvoRia
{
	public class Program
	{
		private static MC_SplashForm splash = null;
		private static bool restart = false;

		[STAThread]
		static void Main(string[] args)
		{
			MC_Config config = new MC_Config();
			MC_Cache.ConfigObj = config;
			config.Deserialize();
			if (!String.IsNullOrEmpty(config.NewStoreLocation))
				config.MoveSyvoFenData(config.NewStoreLocation);
			config.InitConfig();

			MC_Cache.InitCache();
			MC_UITools.Init();
			splash = new MC_SplashForm();
			splash.Show();
			splash.Bounds = Screen.PrimaryScreen.Bounds;
			Application.DoEvents();

			Statistics.Instance.Load();
			ReadItemsManager.Instance.Load();
			MC_RunQ.InitRunQ(config);
			MC_RunQ.ScheduleLoadBundles();

			MC_MainForm mainForm = new MC_MainForm(MC_MainForm.GetInitializationData());
			mainForm.Bounds = Screen.PrimaryScreen.WorkingArea;
			// Mono makes the window only when it is shown: the run queue may invoke on it once it exists
			mainForm.HandleCreated += delegate { MC_UITools.SetMainForm(mainForm); };
			MC_AutoUpdater.Instance.Init(Array.IndexOf(args, "-autoupdate") >= 0);
			Application.Run(mainForm);

			MC_AutoUpdater.Instance.DeInit();
			MC_RunQ.DeInitRunQ();
			MC_Cache.PreserveCache();
			MC_UITools.DeInit();
			if (restart)
				Process.Start(Application.ExecutablePath);
		}

		public static void CloseSplash()
		{
			if (splash != null)
			{
				splash.KillMe(null, EventArgs.Empty);
				splash = null;
			}
		}

		public static void SetStartProgressValue(int percentFinished, int currentTaskPercent, int currentTaskTotal)
		{
			MC_SplashForm splashForm = splash;
			if (splashForm != null)
				splashForm.SetProgressValue(percentFinished, currentTaskPercent, currentTaskTotal);
		}

		/// <summary>
		/// Ends this instance, which saves its state on the way out, and then starts a new one (at the end of Main, so
		/// the two never share the data). It exits once idle: under Mono, Application.Exit inside a modal dialog ends
		/// only the dialog's loop, and raises that dialog's Closing, the caller, again.
		/// </summary>
		public static void RestartSyvoFen()
		{
			restart = true;
			Application.Idle += ExitWhenIdle;
		}

		static void ExitWhenIdle(object sender, EventArgs e)
		{
			Application.Idle -= ExitWhenIdle;
			Application.Exit();
		}
	}
}
