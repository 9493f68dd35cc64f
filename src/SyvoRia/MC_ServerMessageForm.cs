/*
 * Shows a message pushed by the server in a dialog and, when the server's command asks for a
 * password, collects it, stores it in the shared configuration and then either marks the running
 * update for retry or schedules a new one. The constructor turns the command text into a
 * ServerCommand first, because FastInitializeComponent, the show/hide switch, OnResize and
 * OnClosing all branch on it. Controls are parented to FormPanel from the base dialog, and
 * OnResize stacks them vertically using the shared screen layout metrics.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace SyvoRia
{
    public class MC_ServerMessageForm : MC_BaseDialogForm
    {
        /// <summary>
        /// TranslateTextCommand compares against these strings exactly, so any other text,
        /// including a different letter case, becomes Unknown.
        /// </summary>
        private static readonly string promptPasswordCmd = "prompt_password";
        private static readonly string promptDisplayCmd = "prompt_display";

        private enum ServerCommand
        {
            Unknown = 0,
            PromptPassword = 1,
            PromptDisplay = 2,
        }

        private System.ComponentModel.IContainer components;
        #region Private code
        private MainMenu mainMenu;
        private MenuItem menuItemDone;
        private MenuItem menuItemCancel;
        private Label lblTextBox;
        private TextBox tbxEntry;
        private MC_ScrollableTextBox lblMessage;
        private String message;
        private ServerCommand serverCommand;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.lblTextBox = new System.Windows.Forms.Label();
            this.tbxEntry = new System.Windows.Forms.TextBox();
            this.lblMessage = new MC_ScrollableTextBox();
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
            // lblTextBox
            // 
            this.lblTextBox.Location = new System.Drawing.Point(3, 13);
            this.lblTextBox.Name = "lblTextBox";
            this.lblTextBox.Size = new Size(100, 20);
            this.lblTextBox.Text = "label1";
            // 
            // tbxEntry
            // 
            this.tbxEntry.Location = new System.Drawing.Point(3, 36);
            this.tbxEntry.Name = "tbxEntry";
            this.tbxEntry.Size = new System.Drawing.Size(100, 21);
            this.tbxEntry.TabIndex = 1;
            this.tbxEntry.Text = "textBox1";
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(3, 74);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(100, 20);
            this.lblMessage.Text = "label2";
            // 
            // MC_ServerMessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.tbxEntry);
            this.Controls.Add(this.lblTextBox);
            this.Menu = this.mainMenu;
            this.MinimizeBox = false;
            this.Name = "MC_ServerMessageForm";
            this.Text = "SyvoFen";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The message must be stored before FastInitializeComponent runs, because that method
        /// copies it into lblMessage. An unknown command is handled like a display prompt: the
        /// entry row is hidden and Cancel is blanked and disabled, which leaves Done as the menu's
        /// way out.
        /// </summary>
        public MC_ServerMessageForm(String message, String command)
        {
            serverCommand = TranslateTextCommand(command);
            this.message = message;
            FastInitializeComponent();

            switch (serverCommand)
            {
                case ServerCommand.PromptPassword:
                    this.lblTextBox.Show();
                    this.tbxEntry.Show();
                    // Prompt for password and dispaly the message.
                    this.lblTextBox.Text = "Password:";
                    this.tbxEntry.Text = "";
                    // Masks the typed characters so the password is not shown on screen.
                    this.tbxEntry.PasswordChar = '*';
                    this.tbxEntry.Focus();
                    break;
                case ServerCommand.PromptDisplay:
                    this.lblTextBox.Hide();
                    this.tbxEntry.Hide();
                    this.menuItemCancel.Text = "";
                    this.menuItemCancel.Enabled = false;
                    break;
                default:
                    this.lblTextBox.Hide();
                    this.tbxEntry.Hide();
                    this.menuItemCancel.Text = "";
                    this.menuItemCancel.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Builds the controls the form actually lays out, without fixed positions or sizes,
        /// because OnResize places them. The children go into FormPanel rather than straight onto
        /// the form.
        /// </summary>
        private void FastInitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.lblTextBox = new System.Windows.Forms.Label();
            this.tbxEntry = new System.Windows.Forms.TextBox();
            this.lblMessage = new MC_ScrollableTextBox();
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
            // lblTextBox
            // 
            this.lblTextBox.Text = "";
            // 
            // tbxEntry
            // 
            this.tbxEntry.Text = "";
            this.tbxEntry.TabIndex = 0;
            this.tbxEntry.TabStop = true;
            MC_WinAPIHelper.RemoveBorder(this.tbxEntry);
            // 
            // lblMessage
            // 
            this.lblMessage.Text = message;
            this.lblMessage.Font = new Font(this.Font.Name, this.Font.Size, FontStyle.Regular);
            this.lblMessage.TabStop = false;
            // 
            // MC_ServerMessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.lblMessage.Parent = FormPanel;
            this.tbxEntry.Parent = FormPanel;
            this.lblTextBox.Parent = FormPanel;
            this.Menu = this.mainMenu;
            this.MinimizeBox = false;
            this.Name = "MC_ServerMessageForm";
            this.Text = "SyvoFen";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// CompareTo is called on the command itself, so a null command throws here, inside the
        /// constructor.
        /// </summary>
        private ServerCommand TranslateTextCommand(String command)
        {
            if (command.CompareTo(promptPasswordCmd) == 0)
            {
                return ServerCommand.PromptPassword;
            }
            else if (command.CompareTo(promptDisplayCmd) == 0)
            {
                return ServerCommand.PromptDisplay;
            }
            return ServerCommand.Unknown;
        }

        /// <summary>
        /// Validation and side effects run only when the dialog closes with OK; a cancel returns
        /// before any state changes.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (DialogResult != DialogResult.OK) return;

            switch (serverCommand)
            {
                case ServerCommand.PromptPassword:
                    // An empty password keeps the dialog open: the close is cancelled, and the
                    // label turns red to ask again.
                    if (tbxEntry.Text.Length == 0)
                    {
                        e.Cancel = true;
                        lblTextBox.ForeColor = Color.Red;
                        lblTextBox.Text = "Enter password:";
                        return;
                    }
                    MC_Cache.ConfigObj.Password = tbxEntry.Text;
                    // When an update is already in progress, it is flagged for retry instead of
                    // queuing a second update alongside it.
                    if (MC_RunQ.IsUpdateRunning)
                    {
                        MC_RunQ.SetRetryUpdate();
                    }
                    else
                    {
                        MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// With padding 4 and control height 20, increment is 24. For a password prompt the label
        /// sits at y=4 and the entry at y=28. The message then starts at 28+24+4=56 and is
        /// Size.Height-60 tall.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (!NeedsNewLayout) return;

            base.OnResize(e);

            MC_UITools.CalculateScreenLayout(this.ClientSize.Height);

            int controlWidth = MC_UITools.ScreenLayout.ControlWidth;
            int controlHeight = MC_UITools.ScreenLayout.ControlHeight;
            int x1 = MC_UITools.ScreenLayout.ControlPadding;
            int y1 = MC_UITools.ScreenLayout.ControlPadding;
            int increment = controlHeight
                            + MC_UITools.ScreenLayout.ControlPadding;

            if (serverCommand == ServerCommand.PromptPassword)
            {
                lblTextBox.Bounds =
                    new Rectangle(
                        x1,
                        y1,
                        controlWidth,
                        controlHeight);
                y1 += increment;
            }

            if (serverCommand == ServerCommand.PromptPassword)
            {
                tbxEntry.Bounds =
                    new Rectangle(
                        x1,
                        y1,
                        controlWidth,
                        controlHeight);
                // The extra padding leaves a wider gap between the entry box and the message than
                // between the label and the entry.
                y1 += increment + MC_UITools.ScreenLayout.ControlPadding;
            }

            // Without a password row, y1 is still the top padding, so the message fills the whole
            // form apart from the padding.
            lblMessage.Bounds =
                   new Rectangle(
                       x1,
                       y1,
                       controlWidth,
                       Size.Height
                            - y1
                            - MC_UITools.ScreenLayout.ControlPadding);
        }

        private void menuItemDone_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

    }
}
