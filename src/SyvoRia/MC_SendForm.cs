/*
 * Builds and runs a Windows Mobile dialog that shares an article either by e-mail or on Twitter,
 * chosen by the destination passed to the constructor. Construction creates the controls and shows
 * only the ones the destination needs. SetDialogLayout then stacks the visible rows top-down, and
 * runs again whenever the form resizes or the soft input panel toggles. The Send and Cancel menu
 * items only set DialogResult. The Closing handler reads the fields, queues a server action
 * through MC_ServerActionQueue and asks MC_RunQ to schedule it, or cancels the close when no
 * e-mail recipient was entered.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsMobile.Status;


namespace SyvoRia
{
    public class MC_SendForm : MC_BaseDialogForm
    {
        MainMenu mainMenu;
        Label lblTo;
        Label lblMessage;
        Label lblUsername;
        Label lblPassword;
        /// <summary>
        /// Limits used in two places: 140 drives the remaining-characters counter in the message
        /// label, and 120 caps both the prefilled Twitter title and the message box MaxLength.
        /// </summary>
        const int MAX_TWITTER_CHARS = 140;
        const int MAX_TWITTER_MESSAGE_LENGTH = 120;
        MenuItem menuItemSend;
        MenuItem menuItemMenu;
        TextBox tbxTo;
        TextBox tbxMessage;
        TextBox tbxUsername;
        TextBox tbxPassword;
        MenuItem menuItemAddContact;
        MenuItem menuItemCancel;
        CheckBox chkSendLink;
        private Article article;
        private SendDestination destination;
        private string feedId = "";

        public MC_SendForm(SendDestination destination, Article article, string feedId)
            : base()
        {
            this.article = article;
            this.feedId = feedId;
            this.destination = destination;
            // Must run after the three fields are assigned, because building the controls reads
            // destination and article.Title.
            FastInitializeComponent();

            // need to not have autoscroll set during layout or else things go poorly...
            FormPanel.AutoScroll = false;
            this.AutoScroll = false;
        }
        protected override void OnResize(EventArgs e)
        {
            // The early return skips base.OnResize as well as the relayout.
            if (!NeedsNewLayout) return;

            base.OnResize(e);
            SetDialogLayout();
        }
        
        /// <summary>
        /// Places each row at the running offset y and advances y by one row height plus padding.
        /// Rows with a label use a 30/70 split of ControlWidth; for example, a width of 200 gives a
        /// 60-pixel label and a 140-pixel text box.
        /// </summary>
        private void SetDialogLayout()
        {
            MC_UITools.CalculateScreenLayout(ClientSize.Height);

            int width = MC_UITools.ScreenLayout.ControlWidth;
            int height = MC_UITools.ScreenLayout.ControlHeight;
            int hspacing = MC_UITools.ScreenLayout.ControlPadding;
            int y = MC_UITools.ScreenLayout.ControlPadding;
            int vspacing = MC_UITools.ScreenLayout.ControlHeight + MC_UITools.ScreenLayout.ControlPadding;
            int firstColWidth = (int)(MC_UITools.ScreenLayout.ControlWidth*.30);
            int secondColWidth = (int)(MC_UITools.ScreenLayout.ControlWidth*.70);

            if(destination == SendDestination.Email)
            {
                lblTo.Bounds = new Rectangle(hspacing, y, firstColWidth, height);
                tbxTo.Bounds = new Rectangle(hspacing + firstColWidth, y, secondColWidth, height);
                y += vspacing;
            }
            
            if(destination == SendDestination.Twitter)
            {
                // The username row gets a label and a text box unless a Twitter username is stored
                // and the flag is set; in that case it is a single full-width label, and the
                // password row is not laid out.
                if(String.IsNullOrEmpty(MC_Cache.ConfigObj.TwitterUserName) || !MC_Cache.ConfigObj.DratarelTwitterEnabled)
                {
                    lblUsername.Bounds = new Rectangle(hspacing, y, firstColWidth, height);
                    tbxUsername.Bounds = new Rectangle(hspacing + firstColWidth, y, secondColWidth, height);
                }
                else
                {
                    lblUsername.Bounds = new Rectangle(hspacing, y, width, height);    
                }
                y += vspacing;
            }
            if (destination == SendDestination.Twitter)
            {
                if (String.IsNullOrEmpty(MC_Cache.ConfigObj.TwitterUserName) || !MC_Cache.ConfigObj.DratarelTwitterEnabled)
                {
                    lblPassword.Bounds = new Rectangle(hspacing, y, firstColWidth, height);
                    tbxPassword.Bounds = new Rectangle(hspacing + firstColWidth, y, secondColWidth, height);
                    y += vspacing;
                }
            }

            lblMessage.Bounds = new Rectangle(hspacing, y, width, height);
            y += vspacing;

            // On the Standard platform the message box is one row high. On other platforms it
            // stretches to the bottom of FormPanel.
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                tbxMessage.Bounds = new Rectangle(hspacing, y, width, height);
                y += vspacing;

                if (destination == SendDestination.Twitter)
                {
                    chkSendLink.Visible = true;
                    chkSendLink.Bounds = new Rectangle(hspacing, y, width, height);
                    y += vspacing;
                }
                else
                {
                    chkSendLink.Visible = false;
                }
                
            }
            else
            {
                // With a panel height of 300, y of 80 and padding of 4, the box is 216 high and y
                // becomes 300.
                tbxMessage.Bounds = new Rectangle(hspacing, y, width, FormPanel.Bounds.Height - y - MC_UITools.ScreenLayout.ControlPadding);
                y = tbxMessage.Bounds.Bottom + MC_UITools.ScreenLayout.ControlPadding;

                if (destination == SendDestination.Twitter)
                {
                    if (InputPanel == null || !InputPanel.Enabled)
                    {
                        chkSendLink.Visible = true;
                        // The checkbox takes the last row of the stretched message area and the
                        // box shrinks by one row to make room. With height 20 and padding 4,
                        // vspacing is 24, so the checkbox top is 276 and the message box height
                        // becomes 192.
                        chkSendLink.Bounds = new Rectangle(hspacing, y - vspacing, width, height);
                        tbxMessage.Height -= vspacing;
                        y += vspacing;
                    }
                    else
                    {
                        chkSendLink.Visible = false;
                    }
                }
                else
                {
                    chkSendLink.Visible = false;
                }
            }
        }

        /// <summary>
        /// Layout is suspended on both the form and the panel so the resize, scroll reset and
        /// relayout apply together. When the soft keyboard opens, the panel is cut to end at the
        /// keyboard's top edge and the link checkbox is hidden to save space.
        /// </summary>
        protected override void OnInputPanelEnabledChanged()
        {
            this.SuspendLayout();
            FormPanel.SuspendLayout();

            if (InputPanel.Enabled)
            {
                FormPanel.Height = (InputPanel.Bounds.Top - this.Top);
                chkSendLink.Visible = false;
            }
            else
            {
                FormPanel.Height = this.ClientSize.Height;
                if (destination == SendDestination.Twitter)
                {
                    chkSendLink.Visible = true;
                }
            }

            // Scrolls back to the top so the freshly computed bounds line up with the visible
            // area.
            FormPanel.AutoScrollPosition = new Point(0, 0);

            SetDialogLayout();
            FormPanel.ResumeLayout();
            this.ResumeLayout();
        }
        
        /// <summary>
        /// Adds the extra Menu submenu with Add Contact only for e-mail. It parents every control
        /// to FormPanel, hides them all, then shows the ones for the destination, and lays them
        /// out. For Twitter, a title longer than 120 characters is cut to 115 and ends with
        /// "(...)", giving exactly 120. The manual call to tbxMessage_TextChanged sets the initial
        /// counter. Focus goes to the username box only when the Twitter flag is off.
        /// </summary>
        private void FastInitializeComponent()
        {
            this.mainMenu = new MainMenu();
            this.lblTo = new Label();
            this.lblMessage = new Label();
            this.lblPassword = new Label();
            this.lblUsername = new Label();
            this.menuItemSend = new MenuItem();
            this.menuItemMenu = new MenuItem();
            this.menuItemAddContact = new MenuItem();
            this.menuItemCancel = new MenuItem();
            this.tbxTo = new TextBox();
            this.tbxMessage = new TextBox();
            this.tbxUsername = new TextBox();
            this.tbxPassword = new TextBox();
            this.chkSendLink = new CheckBox();
            this.SuspendLayout();

            int tabIndex = 1;

            if (destination == SendDestination.Email)
            {
                this.mainMenu.MenuItems.Add(menuItemSend);
                this.mainMenu.MenuItems.Add(menuItemMenu);
                this.menuItemMenu.MenuItems.Add(menuItemAddContact);
                this.menuItemMenu.MenuItems.Add(menuItemCancel);
                menuItemMenu.Text = "Menu";
            }
            else
            {
                this.mainMenu.MenuItems.Add(menuItemSend);
                this.mainMenu.MenuItems.Add(menuItemCancel);
            }
            
            this.menuItemSend.Text = "Send";
            this.menuItemSend.Click += new EventHandler(menuItemSend_Click);
            
            menuItemAddContact.Text = "Add Contact";
            menuItemAddContact.Click += new EventHandler(menuItemAddContact_Click);

            menuItemCancel.Text = "Cancel";
            menuItemCancel.Click += new EventHandler(menuItemCancel_Click);

            this.lblTo.Text = "To:";
            this.tbxTo.KeyDown += new KeyEventHandler(tbxTo_KeyDown);
            this.tbxTo.TabIndex = tabIndex++;
            this.tbxTo.TabStop = true;
            this.tbxTo.GotFocus += new EventHandler(tbxTo_GotFocus);
            MC_WinAPIHelper.RemoveBorder(this.tbxTo);

            this.lblUsername.Text = "Username:";

            if(destination == SendDestination.Twitter && !String.IsNullOrEmpty(MC_Cache.ConfigObj.TwitterUserName) && MC_Cache.ConfigObj.DratarelTwitterEnabled)
            {
                this.lblUsername.Text = "Tweet as " + MC_Cache.ConfigObj.TwitterUserName;
            }

            this.tbxUsername.TabIndex = tabIndex++;
            this.tbxUsername.TabStop = true;
            this.tbxUsername.Text = MC_Cache.ConfigObj.TwitterUserName;
            MC_WinAPIHelper.RemoveBorder(this.tbxUsername);

            this.lblPassword.Text = "Password:";
            this.tbxPassword.TabIndex = tabIndex++;
            this.tbxPassword.TabStop = true;
            this.tbxPassword.PasswordChar = '*';


            this.lblMessage.Text = "Message:";

            this.tbxMessage.Text = article.Title;
            this.tbxMessage.ScrollBars = ScrollBars.Vertical;
            this.tbxMessage.AcceptsReturn = true;
            this.tbxMessage.Multiline = true;
            this.tbxMessage.TabIndex = tabIndex++;
            this.tbxMessage.TabStop = true;
            this.tbxMessage.TextChanged += new EventHandler(tbxMessage_TextChanged);
            this.tbxMessage.GotFocus += new EventHandler(tbxMessage_GotFocus);

            if (destination == SendDestination.Twitter)
            {
                string title = article.Title;
                if(title.Length > MAX_TWITTER_MESSAGE_LENGTH)
                {
                    title = title.Substring(0, MAX_TWITTER_MESSAGE_LENGTH-5) + "(...)";
                }
                this.tbxMessage.Text = title;
                this.tbxMessage.MaxLength = MAX_TWITTER_MESSAGE_LENGTH;
                tbxMessage_TextChanged(tbxMessage, null);
            }

            
            this.chkSendLink.TabIndex = tabIndex++;
            this.chkSendLink.TabStop = true;
            this.chkSendLink.Text = "Include link to article";
            this.chkSendLink.Checked = true;


            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            
            this.tbxMessage.Parent = FormPanel;
            this.tbxTo.Parent = FormPanel;
            this.lblMessage.Parent = FormPanel;
            this.lblTo.Parent = FormPanel;
            this.lblUsername.Parent = FormPanel;
            this.lblPassword.Parent = FormPanel;
            this.tbxUsername.Parent = FormPanel;
            this.tbxPassword.Parent = FormPanel;
            this.chkSendLink.Parent = FormPanel;

            foreach(Control c in FormPanel.Controls)
            {
                c.Visible = false;
            }

            if (destination == SendDestination.Email)
            {
                lblTo.Show();
                lblMessage.Show();
                tbxTo.Show();
                tbxMessage.Show();

            }
            else if(destination == SendDestination.Twitter)
            {
                lblUsername.Show();
                if(!MC_Cache.ConfigObj.DratarelTwitterEnabled)
                {
                    tbxUsername.Show();
                    lblPassword.Show();
                    tbxPassword.Show();
                }
                
                lblMessage.Show();
                tbxMessage.Show();
                chkSendLink.Show();
            }
            
            this.ResumeLayout();
            SetDialogLayout();


            Menu = mainMenu;
            this.Closing += new System.ComponentModel.CancelEventHandler(MC_SendForm_Closing);
            

            if(destination == SendDestination.Twitter)
            {
                Text = "Send to twitter";

                if (MC_Cache.ConfigObj.DratarelTwitterEnabled)
                {
                    tbxMessage.Focus();
                    tbxMessage.Select(0, tbxMessage.Text.Length);
                }
                else
                {
                    tbxUsername.Focus();
                    tbxUsername.Select(0, tbxUsername.Text.Length);
                }
            }
            else
            {
                Text = "Send to friend";

                tbxMessage.Focus();
                tbxMessage.Select(0, tbxMessage.Text.Length);
            }
        }

        void tbxMessage_GotFocus(object sender, EventArgs e)
        {
        }

        void tbxMessage_TextChanged(object sender, EventArgs e)
        {
            if(destination == SendDestination.Twitter)
            {
                // Shows how far the text is from 140 characters; a 30-character message gives
                // "Message (110):".
                lblMessage.Text = String.Format("Message ({0}):", MAX_TWITTER_CHARS - tbxMessage.Text.Length);
            }
        }

        void MC_SendForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Cancel, or any result other than OK, closes the form without sending.
                if (DialogResult != DialogResult.OK) return;

                if (destination == SendDestination.Email)
                {
                    // Semicolons come from Add Contact and become commas. Trimming then drops
                    // commas at the ends, so "a@x;b@y;" is sent as "a@x,b@y".
                    string friendEmail = tbxTo.Text.Replace(";", ",");
                    string message = tbxMessage.Text;
                    if (friendEmail.Length != 0)
                    {
                        friendEmail = friendEmail.Trim(',');

                        FeedSummary fs = FeedSummaryCache.Instance.GetFeedSummary(feedId);
                        MC_ServerActionQueue.Instance.AddSendToFriend(friendEmail, message, article.Title, article.Link, fs.Title, fs.RssUrl);
                        MC_RunQ.ScheduleActionsToServer();
                    }
                    else
                    {
                        MessageBox.Show("Please enter valid e-mail recipients", "SyvoFen", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        // Cancelling keeps the dialog open so the user can fix the recipients and
                        // press Send again.
                        e.Cancel = true;
                    }
                }
                else if(destination == SendDestination.Twitter)
                {
                    string username = "";
                    string password = "";
                    // With the flag set, empty credentials are queued. Otherwise the typed
                    // username is saved to the config when it differs, while the password is only
                    // passed to the queue.
                    if(!MC_Cache.ConfigObj.DratarelTwitterEnabled)
                    {
                        username = tbxUsername.Text;
                        password = tbxPassword.Text;
                        if(MC_Cache.ConfigObj.TwitterUserName == null || !MC_Cache.ConfigObj.TwitterUserName.Equals(username))
                        {
                            MC_Cache.ConfigObj.TwitterUserName = username;
                            MC_Cache.ConfigObj.Serialize();
                        }
                    }

                    string body = tbxMessage.Text;
                    string link = article.Link;
                    if (!chkSendLink.Checked)
                    {
                        link = "";
                    }

                    

                    MC_ServerActionQueue.Instance.AddSendToTwitter(username, password, body, link);
                    MC_RunQ.ScheduleActionsToServer();
                }
            }
            catch (Exception ex)
            {
                // A thrown error is logged, and the close is not cancelled here.
                MC_Logger.logException(ex.ToString(), "[MC_SendToFriendForm] Couldn't send article to friend");
            }
            finally
            {
                // Unsubscribing once the close goes ahead keeps a later Closing event from queuing
                // the same send again.
                if (!e.Cancel) this.Closing -= new System.ComponentModel.CancelEventHandler(MC_SendForm_Closing);
            }
        }
        
        void tbxTo_GotFocus(object sender, EventArgs e)
        {
            // Puts the caret at the end with nothing selected, so typing appends after any added
            // contacts.
            tbxTo.Select(tbxTo.Text.Length, 0);
        }

        void menuItemSend_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        void menuItemCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        void menuItemAddContact_Click(object sender, EventArgs e)
        {
            try
            {
                ChooseContactDialog dlg = new ChooseContactDialog();
                dlg.ChooseContactOnly = true;
                dlg.RequiredProperties = new ContactProperty[] { ContactProperty.Email1Address };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Each chosen contact is appended with a trailing semicolon, so repeated picks
                    // build a list. Errors from the picker are swallowed and leave the field
                    // unchanged.
                    tbxTo.Text = tbxTo.Text + dlg.SelectedContact.Email1Address + ";";
                }
            }
            catch (Exception)
            {}
        }
        
        void tbxTo_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Return)
            {
                // Enter in the To box opens the contact picker rather than inserting a line break.
                menuItemAddContact_Click(this, null);
            }
        }

        
    }
}
