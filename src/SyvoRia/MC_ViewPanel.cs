using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// Base of the views MC_MainForm switches between (bundle, channel, description) and of the
	/// form and dialog panels. MC_MainForm shows and hides them, asks them to fill its menu and
	/// hands them menu and left soft key actions; the defaults do nothing.
	/// </summary>
	public class MC_ViewPanel : UserControl
	{
		/// <summary>
		/// The main form this view sits in, or null while it has no parent form.
		/// </summary>
		public new MC_MainForm ParentForm
		{
			get { return base.ParentForm as MC_MainForm; }
		}

		public new virtual void Show()
		{
			base.Show();
		}

		public new virtual void Hide()
		{
			base.Hide();
		}

		public virtual void UpdateMenuItems()
		{
		}

		public virtual void PerformMenuAction(MC_MainForm.MenuItemAction menuAction)
		{
		}

		public virtual void PerformLeftSoftKeyAction()
		{
		}

		/// <summary>
		/// Called with true when the main form is activated with this view showing, and with
		/// false when it is deactivated.
		/// </summary>
		public virtual void OnActivate(bool enable)
		{
		}
	}
}
