/*
 * Shows one feed article, or help content, as generated HTML in an embedded browser control, and
 * turns browser events into actions on the main form. LoadDescription chooses what to show: an
 * article whose description is "admob" is opened directly at its link, and any other article is
 * turned into a page by MakeDescriptionEnhanced from the HTML format constants. While a new page
 * renders, a screen-copy overlay covers the browser until DocumentCompleted or a 250 ms timer
 * hides it. Inline image requests are answered from bitmap handles made in the constructor or from
 * a per-feed image cache that LoadDescription opens, swaps or closes, and OnHandleDestroyed
 * releases both. Navigating turns links carrying a capture string into menu actions and applies
 * the roaming and external-browser rules, while swipes and short left/right key presses move
 * between articles.
 */
using System;
using System.Text;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;
using System.Globalization;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Forms;
using WebBrowserNavigatingEventArgs = OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs;
using WebBrowserNavigatingEventHandler = OpenNETCF.Windows.Forms.WebBrowserNavigatingEventHandler;
using WebBrowserDocumentCompletedEventArgs = OpenNETCF.Windows.Forms.WebBrowserDocumentCompletedEventArgs;
using WebBrowserDocumentCompletedEventHandler = OpenNETCF.Windows.Forms.WebBrowserDocumentCompletedEventHandler;

namespace SyvoRia
{
    /// <summary>
    /// View panel for a single article. The fields article, helpViewActive, pendingRoamingURL,
    /// keyDownTick and imageCache are shared by the loading code and the browser event handlers
    /// below.
    /// </summary>
    public class MC_DescriptionView : MC_ViewPanel
    {
        /// <summary>
        /// Child controls are built first, and this already creates the browser. The three GDI
        /// bitmap handles and the two timers come after that, inside one try block.
        /// </summary>
        public MC_DescriptionView()
        {
            FastInitializeComponent();

            try
            {
                // Any failure in this block jumps to the catch, so the handles and timers after
                // the failing line stay unset. In particular, loadTimeoutTimer can be null later,
                // which DocumentCompleted checks for.
                Bitmap titleBarImage = new Bitmap(System.IO.Path.Combine(MC_Cache.ConfigObj.InstallBase, "titlebar.jpg"));
                // GetHbitmap makes a separate GDI bitmap that this view owns until
                // OnHandleDestroyed deletes it. Because the handle is separate, the managed Bitmap
                // can be disposed below.
                titleBarImageHandle = titleBarImage.GetHbitmap();
                titleBarImageSize = titleBarImage.Size;

                Bitmap footerImage = new Bitmap(System.IO.Path.Combine(MC_Cache.ConfigObj.InstallBase, "footer.gif"));
                footerImageHandle = footerImage.GetHbitmap();
                footerImageSize = footerImage.Size;

                Bitmap twitterImage = MC_ResourceManager.Instance.LoadBitmap("twitter.png", false);
                twitterImageHandle = twitterImage.GetHbitmap();
                twitterImageSize = twitterImage.Size;

                titleBarImage.Dispose();
                footerImage.Dispose();

                // Fallback for hiding the overlay if DocumentCompleted does not arrive within 250
                // ms. LoadDescription starts it only when the view is visible.
                articleLoadTimer = new Timer();
                articleLoadTimer.Interval = 250;
                articleLoadTimer.Tick += new EventHandler(articleLoadTimer_Tick);
                articleLoadTimer.Enabled = false;

                // 30000 ms, that is 30 seconds. When it ticks, the current load is stopped;
                // DocumentCompleted disarms it.
                loadTimeoutTimer = new Timer();
                loadTimeoutTimer.Interval = 30000;
                loadTimeoutTimer.Tick += new EventHandler(loadTimeoutTimer_Tick);
                loadTimeoutTimer.Enabled = false;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Couldn't open description stream in phone's memory");
            }
        }

        /// <summary>
        /// Stops the page load and disarms the timer, so it acts once per arming.
        /// </summary>
        void loadTimeoutTimer_Tick(object sender, EventArgs e)
        {
            webSummary.Stop();
            loadTimeoutTimer.Enabled = false;
        }

        /// <summary>
        /// Timer path for hiding the overlay when the page has not reported completion yet.
        /// </summary>
        void articleLoadTimer_Tick(object sender, EventArgs e)
        {
            mcScreenCopyView.Visible = false;
            articleLoadTimer.Enabled = false;        
        }

        /// <summary>
        /// Creates the browser at most once and wires its events. It returns true if the browser
        /// already existed or was created, and false if creation threw. The lock on startupMonitor
        /// stops two callers from each creating a browser, and the focus handle is saved and
        /// restored because constructing the control can move focus.
        /// </summary>
        private bool LoadWebSummaryControl()
        {
            System.Threading.Monitor.Enter(startupMonitor);
            try
            {

                if (webSummary == null)
                {
                    IntPtr focus = WinApi.GetFocus();
                    SuspendLayout();

                    // The taskbar is hidden while the browser is constructed. The finally block
                    // shows it again on every path, including when the browser already existed.
                    MC_WinAPIHelper.ShowTaskbarBrute(false);
                    webSummary = new WebBrowserEx();
                    WinApi.SetFocus(focus);

                    // The browser fills the panel, the same as the overlay added in
                    // FastInitializeComponent, so the overlay can cover it exactly.
                    webSummary.Dock = DockStyle.Fill;
                    webSummary.Navigating += new WebBrowserNavigatingEventHandler(webSummary_Navigating);
                    webSummary.Parent = this;
                    webSummary.KeyDown += new KeyEventHandler(webSummary_KeyDown);
                    webSummary.KeyUp += new KeyEventHandler(webSummary_KeyUp);
                    webSummary.TouchSwipe += new MouseEventHandler(webSummary_TouchSwipe);
                    webSummary.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webSummary_DocumentCompleted);
                    webSummary.InlineImageRequest += new WebBrowserInlineImageRequestEventHandler(webSummary_InlineImageRequest);

                    ResumeLayout();
                }
                // Also reached when the browser already existed, so callers cannot tell a new
                // browser from an existing one.
                return true;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Couldn't load web summary control");
            }
            finally 
            {
                // The lock is released on every exit, including the exception path that falls
                // through to return false.
                System.Threading.Monitor.Exit(startupMonitor);
                MC_WinAPIHelper.ShowTaskbarBrute(true);
            }
            return false;
        }

        /// <summary>
        /// Supplies the bitmaps for images in the page instead of letting the browser fetch them.
        /// Local file URLs are matched by a substring of the file name. Other URLs are looked up in
        /// the feed's image cache. Any failure resets the request to its own URL.
        /// </summary>
        void webSummary_InlineImageRequest(object sender, WebBrowserInlineImageRequestEventArgs e)
        {
            try
            {
                if (e.Url == null || e.Url.Length == 0)
                {
                    return;
                }

                if (e.Url.StartsWith("file"))
                {                    
                    if (e.Url.IndexOf("titlebar", StringComparison.CurrentCultureIgnoreCase) > 0)
                    {
                        e.ReplacementBitmapHandle = titleBarImageHandle;
                        e.ReplacementBitmapSize = titleBarImageSize;
                        e.UseReplacementBitmap = true;
                    }
                    else if (e.Url.IndexOf("footer", StringComparison.CurrentCultureIgnoreCase) > 0)
                    {
                        e.ReplacementBitmapHandle = footerImageHandle;
                        e.ReplacementBitmapSize = footerImageSize;
                        e.UseReplacementBitmap = true;
                    }
                    else if (e.Url.IndexOf("twitter", StringComparison.CurrentCultureIgnoreCase) > 0)
                    {
                        e.ReplacementBitmapHandle = twitterImageHandle;
                        e.ReplacementBitmapSize = twitterImageSize;
                        e.UseReplacementBitmap = true;
                    }
                }

                else
                {
                    // FetchImageHandle returns the size through the ref argument. IntPtr.Zero
                    // means the image is not cached, and then the request is left as it was.
                    // IEOwnBitmap is set only for these cache handles, not for the shared
                    // constructor handles that OnHandleDestroyed deletes.
                    if (imageCache != null)
                    {
                        Size bitmapSize = Size.Empty;
                        
                        e.ReplacementBitmapHandle = imageCache.FetchImageHandle(e.Url, ref bitmapSize);

                        if (e.ReplacementBitmapHandle != IntPtr.Zero)
                        {
                            e.ReplacementBitmapSize = bitmapSize;
                            e.UseReplacementBitmap = true;
                            e.IEOwnBitmap = true;
                        }
                    }

                    // While roaming, the request is marked as replaced even when the cache
                    // returned no handle.
                    if (MC_Cache.ConfigObj.PhoneRoaming)
                    {
                        e.UseReplacementBitmap = true;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException resets the request without logging. Any other
                // exception is logged first and then reset the same way.
                e.Reset(e.Url);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), ex.Message);
                e.Reset(e.Url);
            }
        }

        /// <summary>
        /// The page has finished loading, so the overlay is hidden and its fallback timer is
        /// stopped before it can tick. The timeout timer is disarmed too, and is null-checked
        /// because the constructor may have failed before creating it.
        /// </summary>
        void webSummary_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (mcScreenCopyView.Visible)
            {
                mcScreenCopyView.Visible = false;
                articleLoadTimer.Enabled = false;
            }

            if (loadTimeoutTimer != null)
            {
                loadTimeoutTimer.Enabled = false;
            }
        }

        /// <summary>
        /// A horizontal swipe changes the article only on a generated article page, not in help and
        /// not on an outside web page. Positive X calls ShowNextArticle(true), negative X calls
        /// ShowNextArticle(false), and X of 0 does nothing. keyDownTick is cleared in every case,
        /// so a pending key press cannot also count as navigation.
        /// </summary>
        void webSummary_TouchSwipe(object sender, MouseEventArgs e)
        {
            if (!HelpViewActive && !BrowsingWebPages)
            {                
                if (e.X != 0)
                {
                    // The sender is cast to the scroll arguments. Setting CancelTouchScroll stops
                    // the browser from also scrolling under the swipe.
                    TouchScrollEventArgs scrollArgs = (TouchScrollEventArgs)sender;

                    if (scrollArgs != null)
                    {
                        scrollArgs.CancelTouchScroll = true;
                    }

                    if (e.X > 0)
                    {
                        // Layout is suspended while the main form switches articles, so the
                        // browser does not relayout in the middle of the change.
                        webSummary.SuspendLayout();
                        ParentForm.ShowNextArticle(true);                        
                        webSummary.ResumeLayout();
                    }
                    else if (e.X < 0)
                    {
                        webSummary.SuspendLayout();
                        ParentForm.ShowNextArticle(false);
                        webSummary.ResumeLayout();
                    }
                }
            }
            keyDownTick = 0;
        }

        /// <summary>
        /// A left or right key counts as article navigation only if it is released less than 325 ms
        /// after the first KeyDown. For example, down at tick 10000 and up at 10200 gives 200 and
        /// navigates, while up at 10400 gives 400 and does nothing. Left behaves like a positive
        /// swipe. A keyDownTick of 0 means no press is being timed, so a KeyUp without a KeyDown,
        /// or one after a swipe, is ignored.
        /// </summary>
        void webSummary_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (keyDownTick == 0)
                    return;

                //Default value on HTC
                if ((Environment.TickCount - keyDownTick) < 325
                    && !HelpViewActive && !BrowsingWebPages)
                {
                    if (e.KeyValue == WinApi.VK_LEFT)
                    {
                        e.Handled = true;
                        webSummary.SuspendLayout();
                        ParentForm.ShowNextArticle(true);
                        webSummary.ResumeLayout();
                    }
                    else if (e.KeyValue == WinApi.VK_RIGHT)
                    {
                        e.Handled = true;
                        webSummary.SuspendLayout();
                        ParentForm.ShowNextArticle(false);
                        webSummary.ResumeLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Failed to handle webSummary_KeyPress");
            }
            finally
            {
                // Cleared on every exit, so the next press starts a fresh measurement.
                keyDownTick = 0;
            }
        }

        /// <summary>
        /// Records the tick of the first KeyDown of a press. Auto-repeat KeyDowns do not overwrite
        /// it because of the zero check, so the measured time covers the whole hold.
        /// </summary>
        void webSummary_KeyDown(object sender, KeyEventArgs e)
        {
            if (keyDownTick == 0)
                keyDownTick = Environment.TickCount;

            // During the first 325 ms, left and right are marked handled so a short tap does not
            // scroll the page. Repeats after that pass through, so a held key scrolls the browser.
            if (e.KeyValue == WinApi.VK_LEFT || e.KeyValue == WinApi.VK_RIGHT)
            {
                //HTC horizontal thumb pad value
                if ((Environment.TickCount - keyDownTick) < 325)
                {
                    e.Handled = true;
                }
            }
        }


        #region Initialize Control Methods
        /// <summary>
        /// The overlay is created hidden and parented before the browser, and then the browser is
        /// created right away rather than on first use. ResumeLayout(false) skips an immediate
        /// layout pass.
        /// </summary>
        protected void FastInitializeComponent()
        {
            this.SuspendLayout();
            mcScreenCopyView = new MC_ScreenCopy();
            mcScreenCopyView.Dock = System.Windows.Forms.DockStyle.Fill;
            mcScreenCopyView.Bounds = ClientRectangle;
            mcScreenCopyView.Parent = this;
            mcScreenCopyView.Visible = false;

            LoadWebSummaryControl(); // Actively create so we can load it in the background...
            
            this.AutoScaleMode = AutoScaleMode.Inherit;
            this.ResumeLayout(false);
        }
        #endregion

        #region Properties
        /// <summary>
        /// True when the last LoadDescription call was for help content.
        /// </summary>
        public bool HelpViewActive
        {
            get { return helpViewActive; }
        }

        public bool BrowsingWebPages
        {
            get 
            {
                if (webSummary == null)
                    return false;
                bool browsingWeb = true;
                if (webSummary.OriginalURL == null 
                    || webSummary.OriginalURL.ToString().StartsWith(@"file://")
                    || webSummary.OriginalURL.ToString().IndexOf("admob.com") >= 0
                )
                    browsingWeb = false;
                return browsingWeb;
            }
        }

        /// <summary>
        /// The article last passed to LoadDescription, which may be null after a help load.
        /// </summary>
        public Article Article
        {
            get { return article; }
        }
        #endregion

        /// <summary>
        /// Passes focus on to the browser so key presses reach its KeyDown and KeyUp handlers.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (webSummary != null)
            {
                webSummary.Focus();
            }
        }

        /// <summary>
        /// Closes the per-feed image cache and deletes the three GDI handles made in the
        /// constructor. Any exception is swallowed so handle teardown goes on.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);

            try
            {
                if (imageCache != null)
                {
                    ImageCache.CloseFeedImageCache(imageCache);
                    imageCache = null;
                }

                WinApi.DeleteObject(titleBarImageHandle);
                WinApi.DeleteObject(footerImageHandle);
                WinApi.DeleteObject(twitterImageHandle);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// GDI handles and sizes for the local images, served by InlineImageRequest. A handle stays
        /// IntPtr.Zero if the constructor failed before creating it.
        /// </summary>
        private IntPtr titleBarImageHandle = IntPtr.Zero;
        private Size titleBarImageSize;

        private IntPtr footerImageHandle = IntPtr.Zero;
        private Size footerImageSize;

        private IntPtr twitterImageHandle = IntPtr.Zero;
        private Size twitterImageSize;

        /// <summary>
        /// Width of the last full-screen layout that triggered a reload. Starting as
        /// Rectangle.Empty means the first full-width resize reloads.
        /// </summary>
        private Rectangle previouseClientRectangle = Rectangle.Empty;

        /// <summary>
        /// Image cache for the current article's feed. It is open only while that feed's policy has
        /// DownloadImages set.
        /// </summary>
        private FeedImageCache imageCache;
        private Article article;
        private WebBrowserEx webSummary;
        private bool helpViewActive;
        private MC_ScreenCopy mcScreenCopyView;

        private Timer articleLoadTimer;
        private Timer loadTimeoutTimer;

        /// <summary>
        /// Environment.TickCount at the first KeyDown of the current press, or 0 when none is being
        /// timed.
        /// </summary>
        private int keyDownTick = 0;

        /// <summary>
        /// Lock object guarding browser creation in LoadWebSummaryControl.
        /// </summary>
        private object startupMonitor = new object();
        /// <summary>
        /// An http URL blocked while roaming, kept so the "click here" link on the notice page can
        /// open it externally. It is cleared by LoadDescription and by any navigation that is not
        /// cancelled.
        /// </summary>
        private string pendingRoamingURL = "";

        /// <summary>
        /// Reloads the current article when the width changes, because the image width cap and
        /// table width are computed from ClientRectangle.Width. Only sizes equal to the full
        /// primary screen width count, and height-only changes are ignored.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            Rectangle currentBounds = ClientRectangle;

            if (currentBounds.Width != Screen.PrimaryScreen.Bounds.Width)
                return;

            if (previouseClientRectangle.Width == ClientRectangle.Width)
                return;
            
            previouseClientRectangle = ClientRectangle;

            if (article != null)
                LoadDescription(article, false);
        }

        #region HTML Constants
        /// <summary>
        /// Head section. {0} and {1} are the two button captions that the script swaps on each
        /// click. After the swap, the script navigates to a host built from
        /// buttonLinkCaptureString, which Navigating cancels and turns into PerformItemAction. {2}
        /// is the maximum image width in pixels. Doubled braces produce literal braces under
        /// String.Format.
        /// </summary>
        private const string htmlScriptFormat =
            "<script type='text/javascript'>\r\n" +
            "function ButtonClicked()\r\n" +
            "{{\r\n" +
            "    var button = document.getElementById('actionButton');\r\n" +
            "    if (button.value ==\"{0}\")\r\n" +
            "    {{\r\n" +
            "        button.value=\"{1}\";\r\n" +
            "    }}\r\n" +
            "    else\r\n" +
            "    {{\r\n" +
            "        button.value=\"{0}\";\r\n" +
            "    }}\r\n" +
            "    window.location.href = 'http://www." + buttonLinkCaptureString + ".com';\r\n" +
            "}}\r\n</script>\r\n" +
            "<style type=\"text/css\">\r\n" +
            "img {{\r\n" +
            @"max-width:{2}px;width: expression(this.width > {2} ? {2}: true);}}" + "\r\n" +
            "</style>";

        /// <summary>
        /// Form holding the action button; {0} is its starting caption.
        /// </summary>
        private const string htmlBodyButtonFormFormat =
            "<form id='ActionForm' >\r\n" +
            "<input type='button' id='actionButton' onclick='ButtonClicked()' value=\"{0}\" />\r\n" +
            "</form>\r\n";

        /// <summary>
        /// Footer rows with the Send to Twitter link, which uses its capture host, and a Read More
        /// link where {1} is the article link.
        /// </summary>
        private const string htmlBodyFooterFormat =
            "<tr> <td style=\"text-align:'left';\" colspan=\"0\">\r\n" +
            "<img src=\"file:///twitter.png\" style=\"vertical-align: middle\">&nbsp" +
            "<a href='http://www." + sendToTwitterCaptureString + ".com'" +
            " style='background-image: url('file:///twitter.png')'>Send to Twitter</a>\r\n" +
            "</td>\r\n</tr>\r\n" +
            "<tr> <td style=\"text-align:'left';\" colspan=\"2\">\r\n" +
            "<b>Link: </b><a href='{1}'>Read More</a>\r\n" +
            "</td>\r\n</tr>\r\n";

        /// <summary>
        /// Page body. {0} is the title-bar background image URL, {1} the title, {2} the date, {3}
        /// the button form or a non-breaking space, {4} the article content, {5} the footer rows,
        /// and {6} the width in pixels.
        /// </summary>
        private const string htmlBodyHeaderFormat =
            "<body>\r\n" +
            "<div style=\"background-color: #FFFFFF; color:#000000;height: 100%; width: {6}px; border:0px\">" +
            "<table cellpadding=\"3\" cellspacing=\"0\" style=\"background-color: #ffffff; color: #000000; width: {6}px; border: 0px; text-align: left\">" +
            @"                <tr>
                   <td style=""background-image: url('{0}'); background-position: top left; width: 100%"">
                       <b>{1}</b></td>
                    <td style=""float:right; background-image: url('{0}'); background-position: top right; width: 12px; height: 100%"">
                        &nbsp;</td>
                </tr>
                <tr>
                    <td style=""clear:both;background-image: url('{0}'); background-position: bottom left; width: 100%"">
                        {2}</td>
                    <td style=""float:right; background-image: url('{0}'); background-position: bottom right; width: 12px; height: 100%"">
                        {3}</td>
                </tr>
                <tr>
                    <td colspan=""2"">
                        <div style=""height: 100%; width: {6}px; border: 0px; margin-bottom: 4px;"">
                            {4}
                        </div>
                    </td>
                </tr>
                {5}
        </table>
    </div>
</body>
";

        private const string htmlBodyErrorSummaryFormat =
            "<body>\r\n" +
            "    <div height='100%' width='99%' border='0'>\r\n" +
            "        <table cellpadding=\"3\" cellspacing=\"0\" width=\"99%\" border=\"0\" align=\"left\">\r\n" +
            "                {0}\r\n" +
            "        </table>\r\n" +
            "    </div>\r\n" +
            "</body>\r\n";

        private const string htmlErrorItemFormat =
               "<tr>\r\n" +
               @"                   <td id=""footer"">
                       <b>ErrorType: {0}, {1}</b></td>
                </tr>
                <tr>
                    <td>
                    <b>Title: </b> {2} <br />
                    <b>Message: </b> {3} <br />
                    </ td>
                </tr>
";

        /// <summary>
        /// Shown in place of a blocked http navigation while roaming. Its link contains
        /// enableLaunchLinkInExternalBrowser, which Navigating recognizes.
        /// </summary>
        private const string htmlWebBrowsingDisabledOnRoaming =
            "<html><body><p><strong>Web browsing is disabled while roaming because it can increase your data transfer costs</strong></p>"
            + "<p>If you'd like to launch links from SyvoFen in external browser please " +
            "<a href='http://www." + enableLaunchLinkInExternalBrowser + ".com'>click here</a></p>"
            + "<p>You can always go back to previous setting in Menu > Settings > Application Settings...</p>";

        private const string buttonLinkCaptureString = "7f9c0077_c954_448c_8fce_00f0a799f7c8";
        private const string sendToFriendCaptureString = "8e25781a-de4f-4c02-9f8b-69f75ae79feb";
        private const string sendToTwitterCaptureString = "5d417ea4-b340-4311-a3e7-f6944dddd711";
        private const string enableLaunchLinkInExternalBrowser = "803ff50e-bc6c-433b-bc1d-ecfb43f8af14";

        #endregion

        /// <summary>
        /// Rebuilds the soft-key menu, but only while this view is active. Help gets just two
        /// items. Otherwise the full list is added, UpdateActionMenuItem removes the entries that
        /// do not apply, and Settings and Update Feed are dropped when there is no current feed or
        /// it is a virtual bundle.
        /// </summary>
        public override void UpdateMenuItems()
        {
            //Skip if we're not active
            if (ParentForm.ActiveView != MC_MainForm.ViewWindow.Description)
                return;

            bool updateFeedRunning = MC_RunQ.IsUpdateRunning;

            // The Update Feed entry becomes "Cancel Update" while an update runs, otherwise
            // "Cancel All Downloads" when isURIDownloading reports a download.
            String statusScreenMenuItemText = ParentForm.StatusWindowVisible ? "Hide Status" : "Show Status";
            String updateFeedMenuItemText = "Update Feed";
            if (MC_RunQ.IsUpdateRunning)
                updateFeedMenuItemText = "Cancel Update";
            else if (MC_RunQ.isURIDownloading(""))
                updateFeedMenuItemText = "Cancel All Downloads";

            ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.StatusScreen, statusScreenMenuItemText);
            ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.UpdateFeed, updateFeedMenuItemText);
            ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PolicyEdit, "Update Settings...");
            ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.NewFeed, "Edit Feed...");
            ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.LeftSoftKey, "Back");
            ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.LeftSoftKey, true);

            ParentForm.ClearMenu();
            //Build and rebuild menu items
            if (HelpViewActive)
            {
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.StatusScreen);
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SyvoFen);
                return;
            }
                        
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.UpdateFeed);
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Subscriptions);
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.PerformItemAction);
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.DeletePodcast);
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SaveArticle);
            ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Send);
            {
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.StatusScreen);
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Feed);
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.Settings);
                ParentForm.AddMenuItem(MC_MainForm.MenuItemAction.SyvoFen);
            }

            UpdateActionMenuItem();

            if ((ParentForm.CurChannelFeedSummary == null) ||
                BundleCollection.IsVirtualBundle(ParentForm.CurChannelFeedSummary.Title))
            {
                ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.Settings);
                // Update Feed is kept while an update runs so it can still be cancelled;
                // updateFeedRunning was read before the menu was rebuilt.
                if (!updateFeedRunning)
                    ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.UpdateFeed);
            }
        }

        private void webSummary_LostFocus(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Checks run in a fixed order: capture links first, then the roaming block, then file-type
        /// routing. After that come external launch, clearing the pending URL, and read-more
        /// marking. Capture links are matched against the lowercased URL, while external launches
        /// use the URL in its original case.
        /// </summary>
        void webSummary_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url == null)
                return;

            string urlStr = e.Url.ToString().ToLower();

            string urlToNavigate = e.Url.ToString();
            bool externalNavigation = false;
            // Button click from the page script. The fake navigation is cancelled and replaced by
            // the main form's item action.
            if (urlStr.IndexOf(buttonLinkCaptureString) != -1)
            {
                webSummary.Stop();
                e.Cancel = true;
                ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.PerformItemAction);
            }
            else if (urlStr.IndexOf(sendToTwitterCaptureString) != -1)
            {
                webSummary.Stop();
                e.Cancel = true;
                ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.SubSendToTwitter);
            }
            else if (urlStr.IndexOf(sendToFriendCaptureString) != -1)
            {
                webSummary.Stop();
                e.Cancel = true;
                ParentForm.SimulateMenuItemClick(MC_MainForm.MenuItemAction.SubSendToFriend);
            }
            else if (urlStr.IndexOf(enableLaunchLinkInExternalBrowser) != -1)
            {
                // User accepted external launching while roaming. The setting is saved, the
                // blocked URL is queued for external opening, and GoBack leaves the notice page.
                webSummary.Stop();
                e.Cancel = true;

                //Switch the settings
                MC_Cache.ConfigObj.UseExternalBrowser = true;
                MC_Cache.ConfigObj.Serialize();

                //Open the url that was previously requested
                if (!string.IsNullOrEmpty(pendingRoamingURL))
                {
                    urlToNavigate = pendingRoamingURL;
                    externalNavigation = true;
                }

                webSummary.GoBack();
            }
            else if (
                MC_Cache.ConfigObj.PhoneRoaming
                && urlStr.StartsWith("http")
                && !MC_Cache.ConfigObj.UseExternalBrowser
                )
            {
                // While roaming and not using the external browser, any URL starting with "http"
                // (including https) is blocked in the browser. The URL is kept and the notice page
                // is shown instead.
                pendingRoamingURL = urlToNavigate;

                e.Cancel = true;

                webSummary.Url = "";
                webSummary.DocumentText = htmlWebBrowsingDisabledOnRoaming;
            }
            else if (urlStr.Length > 3)
            {
                // The last four characters of the lowercased URL. For example, "…/report.pdf"
                // gives ".pdf" and "…/deck.pptx" gives "pptx". A URL with a query string after the
                // extension does not match. The Length greater than 3 check keeps Substring in
                // range.
                string fileType = urlStr.Substring(urlStr.Length - 4, 4);
                bool isDocument =
                        (fileType.CompareTo(".exe") == 0) ||
                        (fileType.CompareTo(".pdf") == 0) ||
                        (fileType.CompareTo(".doc") == 0) ||
                        (fileType.CompareTo(".xls") == 0) ||
                        (fileType.CompareTo("docx") == 0) ||
                        (fileType.CompareTo("xlsx") == 0) ||
                        (fileType.CompareTo(".txt") == 0) ||
                        (fileType.CompareTo(".rtf") == 0) ||
                        (fileType.CompareTo("pptx") == 0) ||
                        (fileType.CompareTo(".ppt") == 0) ||
                        (fileType.CompareTo(".cab") == 0);
                // Web URLs go to an external process when the user prefers the external browser or
                // when the URL is a document. A non-web document URL, such as a file URL, is just
                // cancelled.
                if (IsWebUrl(urlStr))
                {
                    if (MC_Cache.ConfigObj.UseExternalBrowser || isDocument)
                    {
                        externalNavigation = true;
                    }
                }
                else if (isDocument)
                {
                    webSummary.Stop();
                    e.Cancel = true;
                }
            }

            if (externalNavigation)
            {
                webSummary.Stop();
                e.Cancel = true;

                // Hands the quoted URL to an external process instead of the browser.
                System.Diagnostics.Process.Start("xdg-open", "\"" + urlToNavigate + "\"");
            }

            // The pending roaming URL is kept only while navigation is cancelled, which covers the
            // roaming block that just stored it.
            if (!e.Cancel)
            {
                //Blank out since we're not navigating to it.
                pendingRoamingURL = "";
            }

            // Opening an article's own link marks it as read-more once. The comparison ignores
            // case because urlStr is lowercased. It runs even when the navigation was cancelled or
            // sent to an external process.
            if(
                article != null
                && string.Compare(article.Link, urlStr, true) == 0
                && !ReadItemsManager.Instance.IsArticleReadMore(article)
            )
            {
                ReadItemsManager.Instance.MarkArticleAsReadMore(article, ParentForm.CurBundle);
            }
        }

        /// <summary>
        /// Expects an already lowercased URL.
        /// </summary>
        private static bool IsWebUrl(string lowerUrl)
        {
            return lowerUrl.StartsWith("http://") || lowerUrl.StartsWith("https://");
        }

        /// <summary>
        /// Shows help or an article. A null article with FetchHelp false returns without change. An
        /// "admob" article is navigated to directly. For anything else, SummaryData is rebuilt,
        /// unless FetchHelp is set, in which case whatever MC_Cache.SummaryData already holds is
        /// displayed. Exceptions are logged and the finally block still runs.
        /// </summary>
        public void LoadDescription(Article article, bool FetchHelp)
        {
            try
            {
                if (webSummary == null)
                {
                    LoadWebSummaryControl();
                }

                if (article == null && !FetchHelp)
                    return;

                pendingRoamingURL = "";

                webSummary.SuspendLayout();

                this.article = article;
                helpViewActive = FetchHelp;
                webSummary.Url = null; //Explicitly kill off the last URL since Old CE won't reload file:// URLs (deviceemulator)
                // Stopping the old load and clearing history means Back cannot return to the
                // previous article, so PerformLeftSoftKeyAction leaves the view instead.
                webSummary.Stop();
                webSummary.ClearHistory();
                if (!FetchHelp && article.Description.Equals("admob"))
                {                    
                    // A blank document first, with history cleared again, so Back from the ad page
                    // does not land on an empty page.
                    webSummary.DocumentText = "<html><head></head><body></body></html>";
                    webSummary.ClearHistory();

                    webSummary.Navigate(article.Link);
                }
                else
                {
                    MC_WebUtils webUtils = new MC_WebUtils(MC_Cache.ConfigObj);

                    if (!FetchHelp)
                    {
                        // Marks the article as read and builds its HTML. MakeDescriptionEnhanced
                        // reads this.article, so the field must be set before this call.
                        ReadItemsManager.Instance.MarkArticleAsReadDescription(article, ParentForm.CurBundle);
                        MC_Cache.SummaryData = MakeDescriptionEnhanced();
                    }

                    // The overlay covers the browser while the new document renders.
                    // DocumentCompleted or the 250 ms timer hides it again.
                    if (Visible)
                    {
                        mcScreenCopyView.Show();
                        mcScreenCopyView.Focus();
                        articleLoadTimer.Enabled = true;
                    }

                    // The image cache is set up before DocumentText is assigned, because the
                    // page's image requests read imageCache. A cache is opened if none exists,
                    // reopened when the article belongs to another feed, or closed when the policy
                    // turns image downloading off.
                    if (DataCache.Instance.Policies.GetPolicyById(article.OwnerFeedId).DownloadImages)
                    {
                        if (imageCache == null)
                        {
                            imageCache = ImageCache.OpenFeedImageCache(article.OwnerFeedId);
                        }
                        else if (string.Compare(imageCache.FeedId, article.OwnerFeedId) != 0)
                        {
                            ImageCache.CloseFeedImageCache(imageCache);
                            imageCache = ImageCache.OpenFeedImageCache(article.OwnerFeedId);
                        }
                    }
                    else if (imageCache != null)
                    {
                        ImageCache.CloseFeedImageCache(imageCache);
                        imageCache = null;
                    }

                    webSummary.DocumentText = MC_Cache.SummaryData;
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "DoDescription Error loading description");
            }
            finally
            {
                // Runs on every exit, including the early return, and gives focus back to the
                // browser.
                webSummary.ResumeLayout();
                webSummary.Focus();
            }
        }

        /// <summary>
        /// Builds the full HTML page for this.article. The date comes from DataTools and is shown
        /// as MM/dd/yyyy HH:mm. If parsing gives DateTime.MinValue the raw PubDate string is shown,
        /// and an empty PubDate gives no date.
        /// </summary>
        private string MakeDescriptionEnhanced()
        {
            //Calculate a human readable date from article.PubDate
            string normalizedPubDate = "";
            if (!string.IsNullOrEmpty(article.PubDate))
            {
                DateTime pubDate = DataTools.GetArticlePublishDate(article);
                if (pubDate == DateTime.MinValue)
                    normalizedPubDate = article.PubDate;
                else
                    normalizedPubDate = pubDate.ToString("MM/dd/yyyy HH:mm");
            }

            //Get the media link button text
            MC_ArticleListView.ArticleItemAction itemAction = ParentForm.CurArticleItemAction;
            String itemAction1 = "";
            String itemAction2 = "";

            // Caption pairs for the toggling button are Play/Play, Download/Cancel and
            // Cancel/Download. Any other action leaves both captions empty and adds no button.
            if (itemAction == MC_ArticleListView.ArticleItemAction.Play)
            {
                itemAction1 = "Play";
                itemAction2 = "Play";
            }

            if (itemAction == MC_ArticleListView.ArticleItemAction.Download)
            {
                itemAction1 = "Download";
                itemAction2 = "Cancel";
            }

            if (itemAction == MC_ArticleListView.ArticleItemAction.Cancel)
            {
                itemAction1 = "Cancel";
                itemAction2 = "Download";
            }

            string HTMLStyleSheet = "file:///titlebar.jpg";
            string footerStyleSheet = "file:///footer.gif";
            string receiveUpdateHTML = @"&nbsp";
            string readMoreHTML = "";

            DataCache.Instance.Policies.GetPolicyById(article.OwnerFeedId);
            string articleContent = ChannelDescriptions.Instance.GetArticleDescription(article);
                        

            // 4096 is only the starting capacity; the builder grows as needed.
            StringBuilder html = new StringBuilder(4096);

            html.Append(@"<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8' />");

            // Images are capped at the client width minus ControlHeight. For example, a 480-pixel
            // client area with a ControlHeight of 40 gives 440 px.
            html.AppendFormat(
                CultureInfo.CurrentCulture,
                htmlScriptFormat, 
                itemAction1, 
                itemAction2, 
                this.ClientRectangle.Width - MC_UITools.ScreenLayout.ControlHeight);

            html.Append("</head>");

            if (    itemAction == MC_ArticleListView.ArticleItemAction.Cancel
                ||  itemAction == MC_ArticleListView.ArticleItemAction.Download
                ||  itemAction == MC_ArticleListView.ArticleItemAction.Play
                )
            {
                receiveUpdateHTML = String.Format(htmlBodyButtonFormFormat, itemAction1);
            }

            //Fix the article link
            if (!DataTools.IsMediaLink(article.Link) && !String.IsNullOrEmpty(article.Link))
            {
                readMoreHTML = string.Format(
                    htmlBodyFooterFormat,
                    footerStyleSheet,
                    article.Link);
            }

            // The table uses the full client width {6}, while images inside it use the narrower
            // cap set in the head.
            html.AppendFormat(
                CultureInfo.CurrentCulture,
                htmlBodyHeaderFormat,
                HTMLStyleSheet,
                article.Title,
                normalizedPubDate,
                receiveUpdateHTML,
                articleContent,
                readMoreHTML,
                this.ClientRectangle.Width
                );

            html.Append("</html>");
            return html.ToString();
        }

        /// <summary>
        /// Sets the item-action menu text from the current action, treating help as None. An action
        /// other than Download, Cancel or Play removes the item and leaves its text empty. Delete
        /// Podcast stays, and is enabled, only for Play.
        /// </summary>
        private void UpdateActionMenuItem()
        {
            MC_ArticleListView.ArticleItemAction tmpAction = ParentForm.CurArticleItemAction;
            if (HelpViewActive)
                tmpAction = MC_ArticleListView.ArticleItemAction.None;

            try
            {
                string PerformItemActionText = "";

                switch (tmpAction)
                {
                    case MC_ArticleListView.ArticleItemAction.Download:
                        PerformItemActionText = "Download";
                        break;
                    case MC_ArticleListView.ArticleItemAction.Cancel:
                        PerformItemActionText = "Cancel Download";
                        break;
                    case MC_ArticleListView.ArticleItemAction.Play:
                        PerformItemActionText = "Play";
                        break;
                    default:
                        ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.PerformItemAction);
                        break;
                }

                if (tmpAction != MC_ArticleListView.ArticleItemAction.Play)
                    ParentForm.RemoveMenuItem(MC_MainForm.MenuItemAction.DeletePodcast);
                else
                    ParentForm.SetMenuItemEnabled(MC_MainForm.MenuItemAction.DeletePodcast, true);

                ParentForm.SetMenuItemText(MC_MainForm.MenuItemAction.PerformItemAction, PerformItemActionText);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "UpdateActionMenuItem: Error");
            }
        }

        /// <summary>
        /// Handles the three actions this view owns and ignores all others.
        /// </summary>
        public override void PerformMenuAction(MC_MainForm.MenuItemAction menuAction)
        {
            switch (menuAction)
            {
                case MC_MainForm.MenuItemAction.SaveArticle:
                    SaveArticle();
                    break;

                case MC_MainForm.MenuItemAction.SubSendToFriend:
                    SendTo(SendDestination.Email);
                    break;

                case MC_MainForm.MenuItemAction.SubSendToTwitter:
                    SendTo(SendDestination.Twitter);
                    break;
            }
        }

        /// <summary>
        /// Opens the save dialog for the current article. Help, no article, and exactly the
        /// AdArticle type are skipped. An empty OwnerFeedId falls back to the current channel's
        /// feed id.
        /// </summary>
        private void SaveArticle()
        {
            try
            {
                if (HelpViewActive || article == null)
                    return;

                if (article.GetType() == typeof(AdArticle))
                    return;

                string destFeed = article.OwnerFeedId;
                if (article.OwnerFeedId.Length == 0)
                    destFeed = ParentForm.CurChannelFeedSummary.FeedId;

                MC_SaveArticleForm saf = new MC_SaveArticleForm(article, destFeed);
                ApplicationEx.ShowDialog(saf);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "menuItemSaveArticle_Click: Error");
            }
        }

        /// <summary>
        /// Same rules as SaveArticle, but an empty OwnerFeedId falls back to ParentForm.CurFeedId,
        /// and the article goes to the send dialog for the chosen destination.
        /// </summary>
        private void SendTo(SendDestination destination)
        {
            try
            {
                if (HelpViewActive || article == null)
                    return;

                if(article.GetType() == typeof(AdArticle))
                    return;

                string destFeed = article.OwnerFeedId;
                if (article.OwnerFeedId.Length == 0)
                    destFeed = ParentForm.CurFeedId;

                MC_SendForm msf = new MC_SendForm(destination, article, destFeed);
                ApplicationEx.ShowDialog(msf);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "menuItemSaveArticle_Click: Error");
            }
        }

        /// <summary>
        /// Back steps through the browser history first. Because LoadDescription clears history,
        /// the first Back on a freshly loaded article returns to the previous view.
        /// </summary>
        public override void PerformLeftSoftKeyAction()
        {
            if (webSummary.CanGoBack)
            {
                webSummary.GoBack();
                return;
            }

            ParentForm.ShowView(MC_MainForm.ViewWindow.Previous);
        }

        /// <summary>
        /// Browser-only back step. It returns false when there is no browser or no history, so the
        /// caller can decide what to do.
        /// </summary>
        public bool PerformNavigateBack()
        {
            if (webSummary != null && webSummary.CanGoBack)
            {
                webSummary.GoBack();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops any load and shows an empty document.
        /// </summary>
        internal void Clear()
        {
            webSummary.Stop();
            webSummary.DocumentText = "";
            webSummary.Refresh();
        }
    }
}
