/*
 * Shows a form with a full-size web browser in one of two views, chosen by the constructor flag: a
 * static help page, or an HTML summary of the logged client errors, newest first. The flag must be
 * set before InitializeComponent runs, because it decides which items go under Menu. The
 * Navigating handler intercepts two special links in the help page and turns them into actions
 * instead of navigation. The footer image is loaded once into a GDI bitmap handle, given to the
 * browser for inline images whose URL looks like the footer, and freed when the window handle is
 * destroyed.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using OpenNETCF.Windows.Forms;
using WebBrowserNavigatingEventArgs = OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs;
using WebBrowserNavigatingEventHandler = OpenNETCF.Windows.Forms.WebBrowserNavigatingEventHandler;


namespace SyvoRia
{
    public class MC_HelpForm : MC_BaseForm
    {
        /// <summary>
        /// This marker and the next are matched against the lowercased navigation URL. The help
        /// page's links spell the same text partly in uppercase, so the match works only because of
        /// the ToLower call in webBrowser_Navigating.
        /// </summary>
        private const string updateAllCaptureString = "749be36a_1a8d_4da9_80d3_63fc870923ed";
        private const string subscriptionsCaptureString = "53307f14_7440_42bf_8362_00bff045dbd7";
        /// <summary>
        /// {0} receives the concatenated rows built from htmlErrorItemFormat, or the text "No
        /// errors logged".
        /// </summary>
        private const string htmlBodyErrorSummaryFormat = @"<body>
    <div height='100%' width='99%' border='0'>
        <table cellpadding=""3"" cellspacing=""0"" width=""99%"" border=""0"" align=""left"">
                {0}
        </table>
    </div>
</body>
";
        /// <summary>
        /// Arguments: {0} the error date, {1} its type, {2} its title, {3} the image URL used as
        /// the header cell background. The footer URL that CreateErrorSummary passes there is
        /// caught by webBrowser_InlineImageRequest.
        /// </summary>
        private const string htmlErrorItemFormat = @"<tr>
                   <td style=""background-image: url('{3}'); text-align:'left'; background-color: #cccccc"">
                       <b>{0}</b></td>
                </tr>
                <tr>
                    <td>
                    <b>Type: </b> {1} <br />
                    <b>Message: </b> {2} <br />
                    </td>
                </tr>
";

        private const string helpText = "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head> <meta http-equiv=\"content-type\" content=\"text/html; charset=iso-8859-1\" /> <title></title></head><body><div><strong>How to use SyvoFen</strong><br />   To get the latest content, select Menu &gt; Update All or <a href=\"http://www.749BE36A_1A8D_4da9_80D3_63FC870923ED.com\">Click Here</a>   <br />   <br />   Use your computer to easily manage your feeds from our website at www.SyvoFen.com.   Get more news, podcasts and videos for your phone.   <br />   <br />   To manage content from your phone, select Menu &gt; Subscriptions or <a href=\"http://www.53307F14_7440_42bf_8362_00BFF045DBD7.com\">Click Here</a></div></body></html>";

        System.ComponentModel.IContainer components;
        MainMenu mainMenu;
        MenuItem menuItemDone;
        MenuItem menuItemMenu;
        MenuItem menuItemShowErrors;
        MenuItem menuItemClearErrors;
        MenuItem menuItemSubscriptions;
        MenuItem menuItemExtraLoggingEnabled;
        MenuItem menuItemCancel;

        /// <summary>
        /// This is a GDI bitmap handle owned by this form. It is created in the constructor and
        /// released with DeleteObject in OnHandleDestroyed.
        /// </summary>
        IntPtr footerImageHandle = IntPtr.Zero;
        Size footerImageSize;

        WebBrowserEx webBrowser = new WebBrowserEx();

        // true:Help; false:Error
        bool helpView = true;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The content of Menu depends on helpView. The help view gets Subscriptions; the error
        /// view gets Clear Errors and Additional Logging. Both views get Cancel, which shares the
        /// Done handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemShowErrors = new System.Windows.Forms.MenuItem();
            this.menuItemClearErrors = new System.Windows.Forms.MenuItem();
            this.menuItemExtraLoggingEnabled = new System.Windows.Forms.MenuItem();
            this.menuItemSubscriptions = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            // 
            // menuItemMenu
            // 
            if (helpView)
            {
                this.menuItemMenu.MenuItems.Add(this.menuItemSubscriptions);
            }
            else
            {
                this.menuItemMenu.MenuItems.Add(this.menuItemClearErrors);
                this.menuItemMenu.MenuItems.Add(this.menuItemExtraLoggingEnabled);
            }
            this.menuItemMenu.MenuItems.Add(this.menuItemCancel);
            this.menuItemMenu.Text = "Menu";
            // 
            // menuItemClearErrors
            // 
            this.menuItemClearErrors.Text = "Clear Errors";
            this.menuItemClearErrors.Click += new System.EventHandler(this.menuItemClearErrors_Click);
            // 
            // menuItemExtraLoggingEnabled
            //
            this.menuItemExtraLoggingEnabled.Text = "Additional Logging";
            this.menuItemExtraLoggingEnabled.Click +=new EventHandler(menuItemExtraLoggingEnabled_Click);
            this.menuItemExtraLoggingEnabled.Checked = MC_Cache.ConfigObj.DebugLoggingEnabled;
            // 
            // menuItemSubscriptions
            // 
            this.menuItemSubscriptions.Text = "Subscriptions...";
            this.menuItemSubscriptions.Click += new System.EventHandler(this.menuItemSubscriptions_Click);
            // 
            // menuItemCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemDone_Click);

            // 
            // MC_HelpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(320, 186);
                        this.Menu = mainMenu;
            this.Name = "MC_HelpForm";
            this.Text = "SyvoFen: Help";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Toggles debug logging and mirrors the new value into the check mark. Serialize writes
        /// the change to disk right away, so it lasts beyond this dialog.
        /// </summary>
        void menuItemExtraLoggingEnabled_Click(object sender, EventArgs e)
        {
            MC_Cache.ConfigObj.DebugLoggingEnabled = !MC_Cache.ConfigObj.DebugLoggingEnabled;
            this.menuItemExtraLoggingEnabled.Checked = MC_Cache.ConfigObj.DebugLoggingEnabled;
            //also persist this setting
            MC_Cache.ConfigObj.Serialize();
        }

        /// <summary>
        /// Order matters here: helpView must be set before InitializeComponent, or the menu would
        /// be built for the default view.
        /// </summary>
        public MC_HelpForm(bool helpView)
        {
            this.helpView = helpView;

            InitializeComponent();

            // GetHbitmap makes an independent GDI bitmap, so the managed Bitmap can be disposed at
            // once while the handle stays valid for the browser.
            Bitmap bitmap = new Bitmap(System.IO.Path.Combine(MC_Cache.ConfigObj.InstallBase, "footer.gif"));
            footerImageHandle = bitmap.GetHbitmap();
            footerImageSize = bitmap.Size;
            bitmap.Dispose();
            
            webBrowser.Parent = this;
            webBrowser.Dock = DockStyle.Fill;
            webBrowser.Visible = true;
            webBrowser.Navigating += new WebBrowserNavigatingEventHandler(webBrowser_Navigating);
            // Both handlers are attached before DocumentText is set, so the first page load
            // already has its links intercepted and its footer image replaced.
            webBrowser.InlineImageRequest += new WebBrowserInlineImageRequestEventHandler(webBrowser_InlineImageRequest);
            
            if( helpView )
            {
                webBrowser.DocumentText = helpText;
            }
            else
            {
                webBrowser.DocumentText = CreateErrorSummary();
            }

            this.KeyPreview = true;
            this.KeyPress += new KeyPressEventHandler(MC_HelpForm_KeyPress);
        }

        void MC_HelpForm_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        /// <summary>
        /// Frees the footer bitmap only after the base class has torn down the window, so the
        /// browser no longer uses it. Any failure is ignored.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);

            try
            {
                WinApi.DeleteObject(footerImageHandle);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The browser calls this for each inline image. A URL that starts with "file" and contains
        /// "footer" (case-insensitive) after its first character is served from the preloaded
        /// bitmap. Other images load normally.
        /// </summary>
        void webBrowser_InlineImageRequest(object sender, WebBrowserInlineImageRequestEventArgs e)
        {
            if(e.Url == null || e.Url.Length == 0)
            {
                return;
            }

            try
            {
                if (e.Url.StartsWith("file") &&
                    e.Url.IndexOf("footer", System.StringComparison.CurrentCultureIgnoreCase) > 0)
                {
                    e.ReplacementBitmapHandle = footerImageHandle;
                    e.ReplacementBitmapSize = footerImageSize;
                    e.UseReplacementBitmap = true;
                }
            }
            catch (Exception)
            {
                // If setting the replacement fails, Reset restores the request for the same URL,
                // so loading falls back to the default path.
                e.Reset(e.Url);
            }
        }

        void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString().ToLower();

            if(url.IndexOf(MC_HelpForm.updateAllCaptureString) > 0 )
            {
                e.Cancel = true;
                // Queues an update and closes the form with OK. The subscriptions check below is
                // still evaluated, but it cannot match the same URL.
                MC_RunQ.ScheduleUpdate(MC_Cache.ConfigObj, false);
                this.DialogResult = DialogResult.OK; // will close the form
            }

            if (url.IndexOf(MC_HelpForm.subscriptionsCaptureString) > 0)
            {
                e.Cancel = true;
                menuItemSubscriptions_Click(this, null);
            }
        }

        /// <summary>
        /// Switches between the two views and regenerates the HTML each time. If building the error
        /// page throws, the error is logged, and the browser keeps its old page while helpView is
        /// already false.
        /// </summary>
        void menuItemShowErrors_Click(object sender, EventArgs e)
        {
            if (helpView)
            {
                helpView = false;

                this.menuItemShowErrors.Text = "Show Help";
                
                try
                {
                    webBrowser.DocumentText = this.CreateErrorSummary();
                }
                catch (Exception ex)
                {
                    MC_Logger.logException(ex.ToString(), "Couldn't generate error summary page");
                }
            }
            else
            {
                helpView = true;

                this.menuItemShowErrors.Text = "Show Errors";
                webBrowser.DocumentText = helpText;
            }
        }

        /// <summary>
        /// Builds the whole error page by walking ErrorsLog from its last entry to its first, so
        /// the most recently added error comes first. Each entry fills one pair of table rows. Date
        /// formatting follows the current culture.
        /// </summary>
        string CreateErrorSummary()
        {
            string footerPath = @"file://\footer.gif";

            StringBuilder sb = new StringBuilder(4096);
            sb.Append("<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8' />");
            sb.Append("</head>");
            StringBuilder sbBody = new StringBuilder();
            for (int i = DataCache.Instance.ErrorsLog.Count - 1; i >= 0; i--)
            {
                ClientError ce = DataCache.Instance.ErrorsLog[i];
                sbBody.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, htmlErrorItemFormat, ce.Date, ce.Type.ToString(), ce.Title, footerPath);
            }
            // With an empty log, the table cell gets a plain message instead of rows, so the page
            // is never blank.
            if (sbBody.Length == 0)
            {
                sbBody.Append("No errors logged");
            }

            sb.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, htmlBodyErrorSummaryFormat, sbBody.ToString());
            sb.Append("</html>");

            return sb.ToString();
        }

        void menuItemDone_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Asks for confirmation, then clears and saves the log. helpView is flipped first so that
        /// menuItemShowErrors_Click flips it back: from the error view (false), it becomes true,
        /// then false again, and the empty error page is rendered.
        /// </summary>
        void menuItemClearErrors_Click(object sender, EventArgs e)
        {
            DialogResult dialogResult = MessageBox.Show("Are you sure you want to clear " +
                                                        "all the error logs?",
                                                        "Confirm",
                                                        MessageBoxButtons.YesNo,
                                                        MessageBoxIcon.Question,
                                                        MessageBoxDefaultButton.Button1);
            if (dialogResult != DialogResult.Yes)
            {
                return;
            }

            DataCache.Instance.ErrorsLog.Clear();
            DataCache.Instance.ErrorsLog.Save();
            helpView = !helpView;
            menuItemShowErrors_Click(null, null);
        }

        /// <summary>
        /// Opens the subscriptions dialog modally. When it returns, this form closes with OK so
        /// that the caller can refresh after subscriptions changed.
        /// </summary>
        void menuItemSubscriptions_Click(object sender, EventArgs e)
        {
            MC_SubscriptionsForm f = new MC_SubscriptionsForm();
            ApplicationEx.ShowDialog(f);
            this.DialogResult = DialogResult.OK;//refresh after sub creation/deletion from ui
        }

        /// <summary>
        /// Marks the key as handled so the base form does nothing further with it, then closes the
        /// dialog. Errors during Close are logged, not thrown.
        /// </summary>
        protected override void OnBackKeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                e.Handled = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.Message, "BackKeyPress: Error");
            }
        }
    }
}
