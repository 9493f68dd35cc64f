/*
 * Dialog that shows the account's email, phone number and device code from MC_Cache.ConfigObj and
 * lets the user edit the email. The constructor builds the controls with FastInitializeComponent,
 * which places them on the inherited FormPanel and leaves their sizes and positions to OnResize.
 * Clicking the email link swaps it for a text box. Choosing Done sets DialogResult.OK, and the
 * Closing handler then checks the edited address, either cancelling the close with a red warning
 * or saving it and serializing the configuration.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
namespace SyvoRia
{
	/// <summary>
	/// Dialog showing the user's account information.
	/// </summary>
	public class MC_UserInfoForm : MC_BaseDialogForm
	{			
		#region member variables
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.Label lblEmail;
		private System.Windows.Forms.Label lblTelephone;
		private System.Windows.Forms.Label lblDeviceCode;
		private System.Windows.Forms.Label lblTelephoneData;
		private System.Windows.Forms.Label lblDeviceCodeData;
		private System.Windows.Forms.LinkLabel llblEmailData;
		private System.Windows.Forms.Label lblInfo;
        private MenuItem menuItemDone;
        private MenuItem menuItemCancel;
        private TextBox tbxEmailData;
		#endregion // member variables

		#region Protected Methods
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion // Protected methods

		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemDone = new System.Windows.Forms.MenuItem();
			this.menuItemCancel = new System.Windows.Forms.MenuItem();
			this.lblEmail = new System.Windows.Forms.Label();
			this.lblTelephone = new System.Windows.Forms.Label();
			this.lblDeviceCode = new System.Windows.Forms.Label();
			this.lblTelephoneData = new System.Windows.Forms.Label();
			this.lblDeviceCodeData = new System.Windows.Forms.Label();
			this.llblEmailData = new System.Windows.Forms.LinkLabel();
			this.lblInfo = new System.Windows.Forms.Label();
            this.tbxEmailData = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuItemDone);
			this.mainMenu.MenuItems.Add(this.menuItemCancel);
			// 
			// menuItemDone
			// 
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
			// 
			// menuItemCancel
			// 
			this.menuItemCancel.Text = "Cancel";
			this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
			// 
			// lblEmail
			// 
			this.lblEmail.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblEmail.Location = new System.Drawing.Point(3, 9);
			this.lblEmail.Name = "lblEMail";
			this.lblEmail.Size = new System.Drawing.Size(62, 20);
			this.lblEmail.Text = "Email:";
			// 
			// lblTelephone
			// 
			this.lblTelephone.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblTelephone.Location = new System.Drawing.Point(3, 38);
			this.lblTelephone.Name = "lblTelephone";
			this.lblTelephone.Size = new System.Drawing.Size(62, 20);
			this.lblTelephone.Text = "Telephone:";
			// 
			// lblDeviceCode
			// 
			this.lblDeviceCode.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblDeviceCode.Location = new System.Drawing.Point(3, 58);
			this.lblDeviceCode.Name = "lblDeviceCode";
			this.lblDeviceCode.Size = new System.Drawing.Size(82, 20);
			this.lblDeviceCode.Text = "Device Code:";
			// 
			// lblTelephoneData
			// 
			this.lblTelephoneData.Location = new System.Drawing.Point(91, 38);
			this.lblTelephoneData.Name = "lblTelephoneData";
			this.lblTelephoneData.Size = new System.Drawing.Size(100, 20);
			this.lblTelephoneData.Text = "label1";
			// 
			// lblDeviceCodeData
			// 
			this.lblDeviceCodeData.Location = new System.Drawing.Point(91, 58);
			this.lblDeviceCodeData.Name = "lblDeviceCodeData";
			this.lblDeviceCodeData.Size = new System.Drawing.Size(100, 20);
			this.lblDeviceCodeData.Text = "label1";
			// 
			// llblEmailData
			// 
			this.llblEmailData.Location = new System.Drawing.Point(91, 9);
			this.llblEmailData.Name = "llblEmailData";
			this.llblEmailData.Size = new System.Drawing.Size(100, 20);
			this.llblEmailData.TabIndex = 7;
			this.llblEmailData.Text = "llblEmailData";
			// 
			// lblInfo
			// 
			this.lblInfo.Location = new System.Drawing.Point(3, 96);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(234, 157);
			this.lblInfo.Text = "To attach this device to your web account, enter this device code in the Settings/Device page on http://www.podcastportal.example/settings";
			// 
			// tbxEmailData
			// 
            this.tbxEmailData.Location = new System.Drawing.Point(137, 3);
            this.tbxEmailData.Name = "tbxEmailData";
            this.tbxEmailData.Size = new System.Drawing.Size(100, 21);
            this.tbxEmailData.TabIndex = 13;
			// 
			// MC_UserInfoForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tbxEmailData);
			this.Controls.Add(this.lblInfo);
			this.Controls.Add(this.llblEmailData);
			this.Controls.Add(this.lblDeviceCodeData);
			this.Controls.Add(this.lblTelephoneData);
			this.Controls.Add(this.lblDeviceCode);
			this.Controls.Add(this.lblTelephone);
			this.Controls.Add(this.lblEmail);
			this.Menu = this.mainMenu;
			this.Name = "MC_UserInfoForm";
			this.Text = "SyvoFen";
			this.ResumeLayout(false);
		}
		#endregion // Designer generated code
		#region Constructors/Destructor
		public MC_UserInfoForm() 
		{
			FastInitializeComponent();
            this.Focus();
		}
		#endregion

		/// <summary>
		/// Creates the controls, fills the data labels and the hidden email text box from
		/// MC_Cache.ConfigObj, and parents everything to FormPanel; no bounds are set here,
		/// OnResize does that.
		/// </summary>
		private void FastInitializeComponent() 
		{
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.lblEmail = new System.Windows.Forms.Label();
			this.lblTelephone = new System.Windows.Forms.Label();
			this.lblDeviceCode = new System.Windows.Forms.Label();
			this.lblTelephoneData = new System.Windows.Forms.Label();
			this.lblDeviceCodeData = new System.Windows.Forms.Label();
			this.llblEmailData = new System.Windows.Forms.LinkLabel();
            this.tbxEmailData = new System.Windows.Forms.TextBox();
			this.lblInfo = new System.Windows.Forms.Label();
            this.menuItemDone = new MenuItem();
            this.menuItemCancel = new MenuItem();
			this.SuspendLayout();

			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemCancel);
			// 
			// menuItemDone
			// 
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
			// 
			// menuItemCancel
			// 
			this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
			// 
			// lblEmail
			// 
			this.lblEmail.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.lblEmail.Text = "Email:";
			// 
			// lblTelephone
			// 
			this.lblTelephone.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.lblTelephone.Text = "Telephone:";
			// 
			// lblDeviceCode
			// 
			this.lblDeviceCode.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.lblDeviceCode.Text = "Device Code:";
			// 
			// lblTelephoneData
			// 
			this.lblTelephoneData.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblTelephoneData.Text = MC_Cache.ConfigObj.PhoneNumber;
			// 
			// lblDeviceCodeData
			// 
			this.lblDeviceCodeData.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblDeviceCodeData.Text = MC_Cache.ConfigObj.DratarelDeviceId;
			// 
			// llblEmailData
			// 
            this.llblEmailData.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
			this.llblEmailData.TabIndex = 0;
			this.llblEmailData.Text = MC_Cache.ConfigObj.EmailAddress;
            this.llblEmailData.Click += new System.EventHandler(this.llblEmailData_Click);
//remove link label border
            MC_WinAPIHelper.RemoveBorder(this.llblEmailData);

			// 
			// tbxEmailData
			// 
            this.tbxEmailData.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.tbxEmailData.Visible = false;
            this.tbxEmailData.TabIndex = 1;
            this.tbxEmailData.Text = MC_Cache.ConfigObj.EmailAddress;
            //remove textbox border
            MC_WinAPIHelper.RemoveBorder(this.tbxEmailData);
			// 
			// lblInfo
			// 
			this.lblInfo.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblInfo.Text = "To attach this device to your web account, enter this device code in the Settings/Device page on http://www.podcastportal.example/settings";
			// 
			// MC_UserInfoForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;

			this.lblInfo.Parent = FormPanel;
			this.llblEmailData.Parent = FormPanel;
			this.lblDeviceCodeData.Parent = FormPanel;
			this.lblTelephoneData.Parent = FormPanel;
			this.lblDeviceCode.Parent = FormPanel;
			this.lblTelephone.Parent = FormPanel;
			this.lblEmail.Parent = FormPanel;
            this.tbxEmailData.Parent = FormPanel;
            
            this.lblInfo.Visible = false;
            
            this.Menu = this.mainMenu;
			this.Text = "SyvoFen";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MC_UserInfoForm_Closing);            
            this.ResumeLayout(false);            
		}

        private void MC_UserInfoForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Checking runs only when the dialog closes with OK after the email text box was
            // opened; Cancel, or OK without editing, saves nothing.
            if (this.DialogResult == DialogResult.OK &&
                this.tbxEmailData.Visible)
            {
                if (!SyvoRia.DataTools.IsValidEmailAddress(this.tbxEmailData.Text))
                {
                    this.lblEmail.Text = "Invalid e-mail:";
                    this.lblEmail.ForeColor = System.Drawing.Color.Red;
                    // Cancelling keeps the dialog open so the user can correct the address;
                    // nothing shown resets the red label afterwards.
                    e.Cancel = true;
                }
                else
                {
                    //save the new email addr
                    MC_Cache.ConfigObj.EmailAddress = this.tbxEmailData.Text;
                    // Serialize follows the assignment so the new address is persisted, not only
                    // held in the cached object.
                    MC_Cache.ConfigObj.Serialize();                    
                }
            }
            if (!e.Cancel)
            {
                // Once the close goes ahead the handler removes itself, so it won't check or save
                // again for this form.
                this.Closing -= new System.ComponentModel.CancelEventHandler(this.MC_UserInfoForm_Closing);
            }
        }
		#region OnResize
		protected override void OnResize(EventArgs e)
		{
			// When no new layout is needed, even base.OnResize is skipped.
			if (NeedsNewLayout == false)
				return;
			
			base.OnResize(e);
			
			MC_UITools.CalculateScreenLayout( ClientSize.Height );

			int iButtonWidth	= MC_UITools.ScreenLayout.ControlWidth;
			int iButtonHeight	= MC_UITools.ScreenLayout.ControlHeight;
			int iButtonLeft		= MC_UITools.ScreenLayout.ControlPadding;
			int iButtonTop		= MC_UITools.ScreenLayout.ControlPadding;

			// Row pitch is the control height plus padding plus 2 pixels.
			int iSpaceHeight = iButtonHeight + MC_UITools.ScreenLayout.ControlPadding + 2;

            int iLabelWidth = 80;
            if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
            {
                // The label column is 80 pixels, doubled to 160 on VGA; the data column takes the
                // rest of ControlWidth. Example: with ControlWidth 220 on a non-VGA screen the
                // data column is 140 wide.
                iLabelWidth *= 2;
            }
            int iDataWidth = iButtonWidth - iLabelWidth;

			this.lblEmail.Bounds			= new Rectangle ( iButtonLeft, iButtonTop, iLabelWidth, iButtonHeight);
			this.llblEmailData.Bounds   	= new Rectangle ( iLabelWidth+iButtonLeft, iButtonTop, iDataWidth, iButtonHeight);
            // The link label and the edit box share the same bounds because only one of them is
            // visible at a time.
            this.tbxEmailData.Bounds = new Rectangle(iLabelWidth + iButtonLeft, iButtonTop, iDataWidth, iButtonHeight);
			iButtonTop += iSpaceHeight;

			this.lblTelephone.Bounds		= new Rectangle ( iButtonLeft, iButtonTop, iLabelWidth, iButtonHeight);
			this.lblTelephoneData.Bounds	= new Rectangle ( iLabelWidth+iButtonLeft, iButtonTop, iDataWidth, iButtonHeight);
			iButtonTop += iSpaceHeight;

			this.lblDeviceCode.Bounds		= new Rectangle ( iButtonLeft, iButtonTop, iLabelWidth, iButtonHeight);
			this.lblDeviceCodeData.Bounds	= new Rectangle ( iLabelWidth+iButtonLeft, iButtonTop, iDataWidth, iButtonHeight);
			// One blank row is left before the info text, which then fills the remaining client
			// area.
			iButtonTop += 2*iSpaceHeight;

			this.lblInfo.Bounds             = new Rectangle ( iButtonLeft, iButtonTop, this.ClientRectangle.Width-iButtonLeft, this.ClientRectangle.Height-iButtonTop);
			
		}
		#endregion

        private void llblEmailData_Click(object sender, EventArgs e)
        {
            this.tbxEmailData.Visible = true;
            this.llblEmailData.Visible = false;
            // Places the caret at the end of the current address before focusing.
            this.tbxEmailData.Select( this.tbxEmailData.Text.Length, this.tbxEmailData.Text.Length ); 
            this.tbxEmailData.Focus();
        }
		#region menuItemDone_Click
		private void menuItemDone_Click(object sender, EventArgs e)
		{
            // Setting DialogResult closes the dialog, which raises Closing, where an edited
            // address is checked.
            this.DialogResult = DialogResult.OK;
		}
		#endregion

		#region menuItemCancel_Click
		private void menuItemCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
		#endregion
	}		
}
