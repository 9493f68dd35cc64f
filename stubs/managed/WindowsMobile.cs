/*
 * Stand-in for the phone's Microsoft.WindowsMobile.Status, .Forms and .PocketOutlook assemblies: only
 * the members this program calls. The phone's state answers "not roaming" and "not cradled" unless a
 * test sets it or the environment does (PHONE_ROAMING=1, CRADLE_PRESENT=1); the contact picker is a
 * plain dialog that asks for an e-mail address, as there is no contact store here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Status
{
	public enum SystemProperty { PhoneRoaming, PhoneOperatorName }

	public class SystemState
	{
		private const int PhoneRoamingBit = 0x200;
		public static bool Roaming = Environment.GetEnvironmentVariable("PHONE_ROAMING") == "1";
		public static bool CradlePresent = Environment.GetEnvironmentVariable("CRADLE_PRESENT") == "1";
		private SystemProperty property;

		public SystemState(SystemProperty property)
		{
			this.property = property;
		}

		public object CurrentValue
		{
			get
			{
				if (property == SystemProperty.PhoneRoaming) return Roaming ? PhoneRoamingBit : 0;
				return "";
			}
		}
	}
}

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public enum ContactProperty { Email1Address }

	public class Contact
	{
		public string Email1Address;
	}
}

namespace Microsoft.WindowsMobile.Forms
{
	using Microsoft.WindowsMobile.PocketOutlook;

	public class ChooseContactDialog
	{
		public bool ChooseContactOnly;
		public ContactProperty[] RequiredProperties;
		public Contact SelectedContact;

		public DialogResult ShowDialog()
		{
			using (Form form = new Form())
			{
				TextBox email = new TextBox();
				email.Dock = DockStyle.Top;
				Button ok = new Button();
				ok.Text = "OK";
				ok.Dock = DockStyle.Top;
				ok.DialogResult = DialogResult.OK;
				form.Text = "Contact e-mail";
				form.ClientSize = new Size(240, 60);
				form.Controls.Add(ok);
				form.Controls.Add(email);
				form.AcceptButton = ok;
				form.ActiveControl = email;
				DialogResult result = form.ShowDialog();
				if (result != DialogResult.OK || email.Text.Length == 0) return DialogResult.Cancel;
				SelectedContact = new Contact();
				SelectedContact.Email1Address = email.Text;
				return result;
			}
		}
	}
}
