using System;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using SyvoRia;
using Xunit;

// SyvoFen > Help and SyvoFen > Log (MC_HelpForm): the page as the WebBrowser stand-in shows it, its links and its menu.
public class HelpFormTests
{
	// J16: About shows the version and the build date that the assembly version carries
	[Fact]
	public void AboutShowsTheVersionAndBuildDate()
	{
		TestStore.Init();
		MC_AboutForm about = new MC_AboutForm();
		string header = "";
		foreach (Control control in about.Controls)
			header += control.Text;
		Assert.Contains("Build: v" + MC_Cache.ConfigObj.Version + ",", header);
		Assert.Contains(System.IO.File.GetLastWriteTime(typeof(MC_AboutForm).Assembly.Location).ToShortDateString(), header);
	}

	[Fact]
	public void HelpLinksUpdateAllAndOpenSubscriptions()
	{
		TestStore.Init();
		TestServer.Start();
		MC_HelpForm help = new MC_HelpForm(true);
		WebBrowserEx browser = TestStore.Find<WebBrowserEx>(help);
		LinkLabel page = TestStore.Find<LinkLabel>(browser);

		browser.Navigate((string)page.Links[0].LinkData);
		Assert.Equal(DialogResult.OK, help.DialogResult);
		Assert.True(MC_RunQ.IsUpdateRunning);
		TestStore.Wait(() => !MC_RunQ.IsUpdateRunning);
		Assert.Contains(DataCache.Instance.Subscriptions, s => s.Title == "Local News");

		string shown = "";
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		timer.Interval = 100;
		timer.Tick += delegate
		{
			foreach (Form form in Application.OpenForms)
			{
				if (form is MC_SubscriptionsForm)
				{
					timer.Stop();
					shown = TestStore.Find<CheckBox>(form).Text;
					form.Close();
					return;
				}
			}
		};
		timer.Start();
		help.DialogResult = DialogResult.None;
		browser.Navigate((string)page.Links[1].LinkData);
		Assert.Equal(DialogResult.OK, help.DialogResult);
		Assert.Equal("Local News", shown);
	}

	[Fact]
	public void LogShowsTheErrorsAndClearErrorsEmptiesErrorsDB()
	{
		TestStore.Init();
		ClientErrorCollection log = DataCache.Instance.ErrorsLog;
		log.Clear();
		log.AddError(ClientErrorType.FeedUpdateError, "Url: http://127.0.0.1/feed.xml", "Not found");
		log.Save();
		MC_HelpForm form = new MC_HelpForm(false);
		LinkLabel page = TestStore.Find<LinkLabel>(form);
		Assert.Contains("Message: Url: http://127.0.0.1/feed.xml", page.Text);

		// Yes to "Are you sure you want to clear all the error logs?"
		TestStore.Answer(DialogResult.Yes);
		form.Menu.MenuItems[1].MenuItems[0].PerformClick();
		Assert.Equal("No errors logged", page.Text.Trim());
		ClientErrorCollection saved = new ClientErrorCollection();
		saved.Load();
		Assert.Empty(saved);
	}
}
