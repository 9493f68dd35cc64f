/*
 * Routes status text, view refreshes and dialogs from background work onto the main form's UI
 * thread, and derives screen layout metrics from the display size. A nested status object keeps
 * two lines of status text and some download counters. Its setters build the text and push it
 * through Control.Invoke to the main form. A one-shot threading timer can hide the status panel
 * later and restore the "last updated" summary. Static methods of the outer class pass other UI
 * requests the same way, carrying their payload as the event sender. Init must run before
 * SetMainForm, because Init clears the form reference, and until a form is attached every UI push
 * is skipped.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SyvoRia
{
    class MC_UITools
    {
        //
        // Status functionality
        //

        public class StatusWindow
        {
            /// <summary>
            /// Says what the status panel is showing. The progress and result setters switch this
            /// to Downloading, which stops unforced SetLastUpdated calls from overwriting their
            /// text until something forces the summary back.
            /// </summary>
            private enum CurrentInfo { LastUpdate, Downloading, Queued, ConnectionStatus };

            /// <summary>
            /// statusOp holds the current operation, while connectOp is only ever set to CONNECTED
            /// or CONNECTING. MakeLineOne reads both to choose between byte progress,
            /// "Connecting..." and the finished state.
            /// </summary>
            private enum StatusOp { CONNECTED, CONNECTING, FETCHFEED, FETCHSUBSCRIPTIONS, DOWNLOAD, CACHEREFRESH, QUEUED, DONE };

            CurrentInfo activeStatusInfo;
            /// <summary>
            /// These are the two lines handed to the main form. Some setters, such as
            /// SetStatusConnecting, change them without pushing, so the new text only appears on
            /// the next push.
            /// </summary>
            string statusTextLine1, statusTextLine2;
            StatusOp statusOp = StatusOp.CONNECTED, connectOp = StatusOp.CONNECTED;

            /// <summary>
            /// Kept between calls, so the image, internal-update and subscription setters reuse
            /// whatever name the last fetch, cache or download call stored.
            /// </summary>
            String ItemFetched;
            int countN;
            /// <summary>
            /// MakeLineOne shows byte progress only while both TotalBytes and BytesPerSec are
            /// non-zero. A ContentLength of zero or less means the size is unknown, and then no
            /// percentage is shown.
            /// </summary>
            int TotalBytes;
            int BytesPerSec;
            int ContentLength;

            private MC_MainForm mcMainForm;
            /// <summary>
            /// One-shot timer that delays hiding the status panel. It is disarmed whenever it is
            /// not counting down.
            /// </summary>
            private System.Threading.Timer setStatusOffTimer;

            public StatusWindow()
            {
                // Each private event gets exactly one handler here. InvokeUI hands the event's
                // delegate to Control.Invoke, so these handlers always run on the form's UI
                // thread.
                UpdateInfoDelegate += new System.EventHandler(StatusWindow_UpdateInfoDelegate);
                SetLastUpdatedDelegate += new System.EventHandler(StatusWindow_SetLastUpdatedDelegate);
                ShowWindowDelegate += new System.EventHandler(StatusWindow_ShowWindowDelegate);
                HideWindowDelegate += new System.EventHandler(StatusWindow_HideWindowDelegate);
                // Both due time and period are infinite, so the timer stays idle until
                // SetStatusOff(delay) arms it for a single firing.
                setStatusOffTimer = new System.Threading.Timer(new System.Threading.TimerCallback(SetStatusOffInternal), this, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // No form is attached yet, so this only sets the mode to LastUpdate and the UI
                // push is skipped.
                SetLastUpdated(true);
            }

            /// <summary>
            /// Until this is called, every InvokeUI call on this object does nothing.
            /// </summary>
            public void SetMainForm(MC_MainForm mcMainForm)
            {
                this.mcMainForm = mcMainForm;
            }

            void StatusWindow_HideWindowDelegate(object sender, EventArgs e)
            {
                mcMainForm.HideStatusWindow();
            }

            void StatusWindow_ShowWindowDelegate(object sender, EventArgs e)
            {
                mcMainForm.ShowStatusWindow();
            }

            private event System.EventHandler UpdateInfoDelegate;
            private event System.EventHandler SetLastUpdatedDelegate;
            private event System.EventHandler ShowWindowDelegate;
            private event System.EventHandler HideWindowDelegate;

            /// <summary>
            /// Runs on the UI thread. It picks a last-edit time and a next-update time based on the
            /// view the form is showing, then pushes both lines. Channel and description views use
            /// that channel's database file. Other views use the newest channel file in the current
            /// or reserved "all" bundle.
            /// </summary>
            void StatusWindow_SetLastUpdatedDelegate(object sender, EventArgs e)
            {
                try
                {
                    DateTime curEdit = DateTime.Now;
                    DateTime nextUpdate = DateTime.MinValue;
                    DateTime autoOffNextUpdate = MC_AutoUpdater.Instance.GetNextUpdateTime("0");

                    // we are currently viewing a channel or a channel description, then
                    // take the update time of the channel database.
                    // else take the subscription.xml.
                    if (mcMainForm.ActiveView == MC_MainForm.ViewWindow.Channel
               || mcMainForm.ActiveView == MC_MainForm.ViewWindow.Description)
                    {
                        // The write time of the channel's database file is taken as that channel's
                        // last update time.
                        string channelDefPath = DataTools.CreateChannelDBPath(mcMainForm.CurChannelFeedSummary.FeedId);
                        curEdit = System.IO.File.GetLastWriteTime(channelDefPath);
                        nextUpdate = MC_AutoUpdater.Instance.GetNextUpdateTime(mcMainForm.CurFeedId);
                        // if the current feed has auto update set to manual, then use the next time
                        // the all channel (0) is going to be updated.
                        if (nextUpdate == DateTime.MinValue)
                        {
                            // Example: if the channel has no schedule (MinValue) and the "0"
                            // schedule is due at 13:00, the next update shown is 13:00.
                            nextUpdate = autoOffNextUpdate;
                        }
                        // if the all channel update is specified and is sooner than
                        // the current channel who's updating manually, then use it.
                        else if (autoOffNextUpdate != DateTime.MinValue && nextUpdate > autoOffNextUpdate)
                        {
                            // Example: channel due at 14:00 and "0" due at 13:00 gives 13:00. If
                            // "0" is MinValue, the channel's 14:00 is kept.
                            nextUpdate = autoOffNextUpdate;
                        }
                    }
                    else
                    {
                        Bundle currentBundle = null;
                        // we are currently viewing a bundle, then use the bundle's 
                        // last update time.
                        if (mcMainForm.ActiveView == MC_MainForm.ViewWindow.Bundle)
                        {
                            currentBundle = mcMainForm.CurBundle;
                        }
                        // else take the bundle of "all" for the last update time.
                        else
                        {
                            // Any view other than channel, description or bundle falls back to the
                            // reserved "all" bundle.
                            currentBundle = DataCache.Instance.GetBundle(BundleCollection.GetReservedBundleName(BundleCollection.ReservedBundle.All));
                        }

                        // locate the max. timestamp that is the most recent on all the item in the bundle.
                        DateTime maxTime = DateTime.MinValue, t;
                        // If the bundle is null or none of its channel files exist, maxTime stays
                        // at MinValue and the subscriptions file time is used below.
                        if (currentBundle != null)
                        {
                            foreach (FeedSummary fs in currentBundle.BundleItems)
                            {
                                string channelDefPath = DataTools.CreateChannelDBPath(fs.FeedId);
                                // Channels whose database file is missing are skipped, so they
                                // cannot lower or set the maximum.
                                if (System.IO.File.Exists(channelDefPath))
                                {
                                    t = System.IO.File.GetLastWriteTime(channelDefPath);
                                    if (t > maxTime)
                                    {
                                        maxTime = t;
                                    }
                                }
                            }
                        }

                        // if there's fresh feed update time, use it; else use the stop time of the entire subscriptions.
                        if(maxTime != DateTime.MinValue)
                        {
                            curEdit = maxTime;
                        }
                        else
                        {
                            curEdit = System.IO.File.GetLastWriteTime(MC_Cache.ConfigObj.SubscriptionsXmlFile);
                        }

                        // since this is all feeds, the next update gonna be the "all feed"'s time.
                        nextUpdate = autoOffNextUpdate;
                    }

                    // update the status information.
                    if (nextUpdate != DateTime.MinValue)
                    {
                        // A MinValue next-update time means no schedule applies, so the "disabled"
                        // text below is shown instead.
                        statusTextLine1 = "Next Update: " + nextUpdate.ToShortTimeString() + " " + nextUpdate.ToShortDateString();
                    }
                    else
                    {
                        statusTextLine1 = "Next Update: Auto update disabled";
                    }

                    // Last Update counter
                    string dateString = curEdit.ToShortDateString();
                    string timeString = curEdit.ToShortTimeString();
                    statusTextLine2 = "Last Updated: " + timeString + " " + dateString;
                }
                catch (Exception)
                {
                    // Any exception in the lookups above replaces both lines with this prompt
                    // instead of a time.
                    statusTextLine1 = "Phone has not been updated";
                    statusTextLine2 = "Press Right Menu -> Update";
                }
                // Calls the push handler directly, since this already runs on the UI thread. It
                // runs after the catch too, so the fallback text is also shown.
                StatusWindow_UpdateInfoDelegate(sender, e);
            }

            void StatusWindow_UpdateInfoDelegate(object sender, EventArgs e)
            {
                mcMainForm.SetStatusText(statusTextLine1, statusTextLine2);
            }

            // Thread does the corresponding UI rendering logic.
            private void InvokeUI(System.EventHandler method, params object[] args)
            {
                // Control.Invoke blocks the calling thread until the handler finishes on the UI
                // thread. Any exception is swallowed, so a failed push leaves the fields updated
                // but the screen unchanged.
                try
                {
                    if (method != null && mcMainForm != null)
                    {
                        // The first extra argument becomes the handler's sender, or the form
                        // itself when none is given. The event args are always EventArgs.Empty.
                        mcMainForm.Invoke(method, new object[] { args.Length > 0 ? args[0] : mcMainForm, EventArgs.Empty });
                    }
                }
                catch (Exception)
                { }
            }

            /// <summary>
            /// Examples: 512 gives "512 B " and 5120 gives "5 KB ", using integer division by 1024.
            /// The trailing space separates the parts MakeLineOne concatenates.
            /// </summary>
            private String FormatBytesString(int Bytes)
            {
                if (Bytes < 1024)
                    return Bytes.ToString() + " B ";
                if (Bytes < 1000000000)
                    return (Bytes / 1024).ToString() + " KB ";
                else
                    return Bytes.ToString();
            }

            /// <summary>
            /// Builds the first status line from the counters. Example: TotalBytes 2048,
            /// ContentLength 4096 and BytesPerSec 1536 give "2 KB 50% of 4 KB 1.5 kB/s".
            /// </summary>
            private String MakeLineOne()
            {
                String Line1 = "";
                double PercentageOfKnownSize;
                int OutOfHundred;

                if (statusOp != StatusOp.DONE)
                {
                    // While connecting, or before any bytes and rate have been reported, the line
                    // reads "Connecting..." instead.
                    if (connectOp == StatusOp.CONNECTED && (BytesPerSec != 0) && (TotalBytes != 0))
                    {
                        Line1 = FormatBytesString(TotalBytes);
                        if (ContentLength > 0)
                        {
                            PercentageOfKnownSize = ((double)TotalBytes) / ContentLength;
                            // The percentage is truncated, so 4095 of 4096 bytes shows 99.
                            OutOfHundred = (int)(100 * PercentageOfKnownSize);
                            Line1 += OutOfHundred.ToString() + "% of " + FormatBytesString(ContentLength);
                        }
                        double BytesPerSec2 = BytesPerSec / 1024.0;
                        // "F01" gives one decimal place, so 1536 bytes per second shows as 1.5.
                        Line1 += BytesPerSec2.ToString("F01") + " kB/s";
                    }
                    else
                    {
                        Line1 = "Connecting...";
                    }
                }
                else
                {
                    // Once the operation is DONE, a new progress report brings back the
                    // last-updated summary, and this method returns an empty string.
                    SetLastUpdated(true);
                }
                return Line1;
            }

            /// <summary>
            /// Refreshes the next and last update summary. Unless forced, it only does so while no
            /// download or result text is showing.
            /// </summary>
            public void SetLastUpdated(Boolean forceStatus)
            {
                // only update the last update status if there's no other operation going on.
                if (forceStatus || activeStatusInfo == CurrentInfo.LastUpdate)
                {
                    activeStatusInfo = CurrentInfo.LastUpdate;
                    InvokeUI(SetLastUpdatedDelegate);
                }
            }
            /// <summary>
            /// Cancels any pending delayed hide before showing, so a hide armed earlier cannot
            /// close the panel during new activity.
            /// </summary>
            public void SetStatusOn()
            {
                setStatusOffTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                InvokeUI(ShowWindowDelegate);
            }
            /// <summary>
            /// Static because it is the timer callback, with the instance passed in as state. It
            /// runs on a thread-pool thread when the timer fires, or on the caller's thread through
            /// SetStatusOff(0).
            /// </summary>
            static void SetStatusOffInternal(object stateInfo)
            {
                StatusWindow statusWindow = (StatusWindow)stateInfo;
                // Disarms the timer so the panel is hidden only once per arming.
                statusWindow.setStatusOffTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                statusWindow.InvokeUI(statusWindow.HideWindowDelegate);
                // Forced, so it ends Downloading mode and replaces any result text with the
                // summary.
                statusWindow.SetLastUpdated(true);
            }
            public void SetStatusOff()
            {
                SetStatusOff(0);
            }
            /// <summary>
            /// delayTime is in milliseconds. Calling again before it fires re-arms the timer, and
            /// the hide happens at the latest due time. Zero or a negative value hides at once.
            /// </summary>
            public void SetStatusOff(int delayTime)
            {
                if (delayTime > 0)
                {
                    setStatusOffTimer.Change(delayTime, System.Threading.Timeout.Infinite);
                }
                else
                {
                    SetStatusOffInternal(this);
                }
            }
            /// <summary>
            /// Resets the rate too, so MakeLineOne shows "Connecting..." until a non-zero rate is
            /// reported again.
            /// </summary>
            public void ClearStatusTimer()
            {
                BytesPerSec = 0;
                TotalBytes = 0;
                countN = 0;
            }
            public void SetStatusCountN(int N)
            {
                countN = N;
            }

            /// <summary>
            /// A zero rate keeps the last known rate, so short pauses between reports do not switch
            /// the line back to "Connecting...".
            /// </summary>
            public void SetStatusBitsAndBytes(int _BytesPerSec, int _TotalBytes, int _ContentLength)
            {
                TotalBytes = _TotalBytes;
                if (_BytesPerSec != 0)
                {
                    BytesPerSec = _BytesPerSec;
                }
                ContentLength = _ContentLength;
                statusTextLine1 = MakeLineOne();
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Marks a feed fetch. The item name is kept for later setters, and line one shows byte
            /// progress from the current counters.
            /// </summary>
            public void SetStatusItemFetched(String _ItemFetched)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.FETCHFEED;
                ItemFetched = _ItemFetched;
                statusTextLine1 = MakeLineOne();
                statusTextLine2 = "Updating: " + ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Shows a fixed "Refreshing Cache" line instead of byte progress.
            /// </summary>
            public void SetStatusItemCached(String _ItemFetched)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.CACHEREFRESH;
                ItemFetched = _ItemFetched;
                statusTextLine1 = "Refreshing Cache";
                statusTextLine2 = ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            public void SetStatusItemDownload(String _ItemFetched)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.DOWNLOAD;
                ItemFetched = _ItemFetched;
                statusTextLine1 = MakeLineOne();
                statusTextLine2 = ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Example: currentIdx 3 with totalCount 10 gives "Downloading images... (3/10)". A
            /// totalCount of zero drops the counter.
            /// </summary>
            public void SetStatusDownloadingImages(int currentIdx, int totalCount)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.DOWNLOAD;
                if (totalCount == 0)
                    statusTextLine1 = "Downloading images...";
                else
                    statusTextLine1 = "Downloading images... (" + currentIdx + "/" + totalCount + ")";
                statusTextLine2 = "Updating: " + ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            public void SetStatusInternalUpdate()
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.DOWNLOAD;
                statusTextLine1 = "Internal update...";
                statusTextLine2 = "Updating: " + ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Leaves statusOp unchanged, so a later progress report still follows the previous
            /// operation's state.
            /// </summary>
            public void SetStatusQueued()
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusTextLine1 = "Update Queued";
                statusTextLine2 = "One Moment Please";
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Only changes the state. The next MakeLineOne call shows byte progress again if
            /// counters are set.
            /// </summary>
            public void SetStatusConnected()
            {
                connectOp = StatusOp.CONNECTED;
            }
            /// <summary>
            /// Stores the text without pushing it. It appears when the next setter or
            /// SetLastUpdated pushes.
            /// </summary>
            public void SetStatusConnecting(String url)
            {
                connectOp = StatusOp.CONNECTING;
                statusTextLine1 = "Connecting...";
                statusTextLine2 = url;
            }
            public void SetStatusFetchSubscriptions()
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.FETCHSUBSCRIPTIONS;
                statusTextLine1 = MakeLineOne();
                statusTextLine2 = "Updating: " + ItemFetched;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// A null result shows "Succeeded" as line one.
            /// </summary>
            public void SetStatusDone(String _FinalStatus)
            {
                SetStatusDone(null, _FinalStatus);
            }
            /// <summary>
            /// Setting DONE makes later progress calls fall back to the summary. Because the mode
            /// stays Downloading, the result stays on screen until a forced SetLastUpdated, for
            /// example through SetStatusOff.
            /// </summary>
            public void SetStatusDone(String _Result, String _FinalStatus)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusOp = StatusOp.DONE;
                if (_Result == null)
                    statusTextLine1 = "Succeeded";
                else
                    statusTextLine1 = _Result;

                statusTextLine2 = _FinalStatus;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Unlike ClearStatusTimer, this keeps BytesPerSec.
            /// </summary>
            public void SetStatusClearCounts()
            {
                countN = 0;
                TotalBytes = 0;
            }

            /// <summary>
            /// Leaves statusOp unchanged. The message stays until a forced summary refresh or
            /// another setter replaces it.
            /// </summary>
            public void SetStatusUpdateFailed(string message)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusTextLine1 = "Update Failed";
                statusTextLine2 = message;
                InvokeUI(UpdateInfoDelegate);
            }

            public void SetStatusDownloadFailed(string message)
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusTextLine1 = "Download Failed";
                statusTextLine2 = message;
                InvokeUI(UpdateInfoDelegate);
            }
            /// <summary>
            /// Pushes caller-supplied text without changing the mode or operation state.
            /// </summary>
            internal void SetStatusText(string line1, string line2)
            {
                statusTextLine1 = line1;
                statusTextLine2 = line2;
                InvokeUI(UpdateInfoDelegate);
            }

            /// <summary>
            /// Only line one changes, so line two keeps the previous item or message.
            /// </summary>
            internal void SetStatusItemNotModified()
            {
                activeStatusInfo = CurrentInfo.Downloading;
                statusTextLine1 = "Not modified";
                InvokeUI(UpdateInfoDelegate);
            }
        }

        /// <summary>
        /// The shared status object. Init replaces it, so references fetched before Init point to
        /// the old one.
        /// </summary>
        public static StatusWindow Status
        {
            get
            {
                return statusWindow;
            }
        }

        /// <summary>
        /// Created when the class is initialized, with no form attached. Init builds a fresh one.
        /// </summary>
        private static StatusWindow statusWindow = new StatusWindow();

        // The part below is used to bound the activities on the different part of the client app.
        // For now it's all written as service.

        // used to show the full screen of the article view.
        private static event System.EventHandler ShowArticleDelegate;

        /// <summary>
        /// Each of these private events has its handler attached by InitDelegates and is raised
        /// only through the static InvokeUI.
        /// </summary>
        private static event System.EventHandler RefreshBundleViewDelegate;

        private static event System.EventHandler RefreshChannelViewDelegate;

        private static event System.EventHandler RefreshDescriptionViewDelegate;

        private static event System.EventHandler RefreshMenuDelegate;

        private static event System.EventHandler AskForLatestVersionUpdateDelegate;

        /// <summary>
        /// Passed as the event sender, so it is boxed on the way in and unboxed in the handler.
        /// </summary>
        private struct ServerMessageData
        {
            public string Message;
            public string Command;
        }

        private static event System.EventHandler ShowServerMessageDelegate;

        /// <summary>
        /// Unlike the status object's version, this has no catch. Exceptions from Invoke or from
        /// the handler reach the caller of the public wrapper.
        /// </summary>
        private static void InvokeUI(System.EventHandler method, params object[] args)
        {
            if (method != null && mcMainForm != null)
            {
                mcMainForm.Invoke(method, new object[] { args.Length > 0 ? args[0] : mcMainForm, EventArgs.Empty });
            }
        }

        /// <summary>
        /// Uses +=, so each Init call adds another subscription, and the handlers then run once per
        /// call made.
        /// </summary>
        private static void InitDelegates()
        {
            ShowArticleDelegate += new System.EventHandler(MC_UITools_ShowArticleDelegate);
            RefreshBundleViewDelegate += new System.EventHandler(MC_UITools_RefreshBundleViewDelegate);
            RefreshChannelViewDelegate += new System.EventHandler(MC_UITools_RefreshChannelViewDelegate);
            RefreshDescriptionViewDelegate += new System.EventHandler(MC_UITools_RefreshDescriptionViewDelegate);
            RefreshMenuDelegate += new System.EventHandler(MC_UITools_RefreshMenuDelegate);
            AskForLatestVersionUpdateDelegate += new System.EventHandler(MC_UITools_AskForLatestVersionUpdateDelegate);
            ShowServerMessageDelegate += new System.EventHandler(MC_UITools_ShowServerMessageDelegate);
        }

        /// <summary>
        /// Unboxes the struct passed by ShowServerMessage and shows the message form modally on the
        /// UI thread.
        /// </summary>
        static void MC_UITools_ShowServerMessageDelegate(object sender, EventArgs e)
        {
            ServerMessageData message = (ServerMessageData)sender;
            MC_ServerMessageForm serverMessage = new MC_ServerMessageForm(message.Message, message.Command);
            OpenNETCF.Windows.Forms.ApplicationEx.ShowDialog(serverMessage);
        }

        /// <summary>
        /// Every exception in the check, the save or the prompt is swallowed, so a failure here
        /// never reaches the caller.
        /// </summary>
        static void MC_UITools_AskForLatestVersionUpdateDelegate(object sender, EventArgs e)
        {
            // a bit robustify
            try
            {
                // only prompt if we know our current version and also the server revision
                if (MC_Cache.ConfigObj.Version.Length > 0
                    && MC_Cache.ConfigObj.LatestMobileVersion.Length > 0
                    && !MC_Cache.ConfigObj.IsRunningLatestVersion())
                {
                    // The offered version is recorded as ignored and saved before the dialog,
                    // whatever the user answers.
                    MC_Cache.ConfigObj.LatestIgnoredVersion = MC_Cache.ConfigObj.LatestMobileVersion;
                    MC_Cache.ConfigObj.Serialize();

                    if (MessageBox.Show("You are running old version of the SyvoFen mobile client (" + MC_Cache.ConfigObj.Version + ").\r\n"
                        + "There is new version available (" + MC_Cache.ConfigObj.LatestMobileVersion + ").\r\n"
                        + "Would you like to download it?",
                        "SyvoFen",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        // Answering Yes starts an external process that opens the download page.
                        System.Diagnostics.Process.Start("xdg-open", "http://www.mobile-client.example/download/");
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on the UI thread through InvokeUI.
        /// </summary>
        static void MC_UITools_RefreshMenuDelegate(object sender, EventArgs e)
        {
            mcMainForm.RefreshMenu();
        }

        static void MC_UITools_RefreshDescriptionViewDelegate(object sender, EventArgs e)
        {
            // The sender is the string passed to RefreshDescriptionView, so the cast matches that
            // wrapper.
            String ItemHash = (String)sender;
            mcMainForm.RefreshDescriptionView(ItemHash);
        }

        static void MC_UITools_RefreshChannelViewDelegate(object sender, EventArgs e)
        {
            // The sender is the string passed to RefreshChannelView.
            String channelTitle = (String)sender;
            mcMainForm.RefreshChannelView(channelTitle);
        }

        static void MC_UITools_RefreshBundleViewDelegate(object sender, EventArgs e)
        {
            // The sender is the string passed to RefreshBundleView.
            String bundleId = (String)sender;
            mcMainForm.RefreshBundleView(bundleId);
        }

        static void MC_UITools_HideStatusPanel(object sender, EventArgs e)
        {
            mcMainForm.HideStatusWindow();
        }

        static void MC_UITools_ShowStatusPanel(object sender, EventArgs e)
        {
            mcMainForm.ShowStatusWindow();
        }

        static void MC_UITools_ShowArticleDelegate(object sender, EventArgs e)
        {
            // The sender is the Article passed to ShowArticle.
            Article art = (Article)sender;
            mcMainForm.ShowArticle(art);
        }

        /// <summary>
        /// Null until SetMainForm is called, and set back to null by Init and DeInit. While it is
        /// null, the static InvokeUI does nothing.
        /// </summary>
        private static MC_MainForm mcMainForm = null;

        /// <summary>
        /// Set by CalculateScreenLayout from the primary screen size.
        /// </summary>
        public enum DeviceResolutionType
        {
            Standard,
            SquareQVGA,
            VGA
        }

        public enum BundleIcons
        {
            /// <summary>
            /// Values run from 0 in declaration order.
            /// </summary>
            Text = 0,
            Video,
            Audio
        }

        public enum MediaIcons
        {
            /// <summary>
            /// Values run from 0 in declaration order.
            /// </summary>
            Ad = 0,
            Text,
            DownloadAudio,
            PlayAudio,
            DownloadingAudio,
            QueuedAudio,
            DownloadVideo,
            PlayVideo,
            DownloadingVideo,
            QueuedVideo,
        }

        /// <summary>
        /// Sizes in pixels that CalculateScreenLayout fills in. The panel heights and positions
        /// stack a detailed top panel above a bottom panel two controls high.
        /// </summary>
        public struct ScreenLayoutState
        {
            public DeviceResolutionType ResolutionType;

            public int ScreenWidth;
            public int ScreenHeight;

            public int LabelX;
            public int Label1Y;
            public int Label2Y;

            public int ControlHeight;
            public int ControlPadding;
            public int ControlWidth;

            public int ScrollBarWidth;

            public int TopPanelWidth;
            public int DetailedTopPanelHeight;
            public int FullTopPanelHeight;

            public int BottomPanelWidth;
            public int BottomPanelHeight;
            public int BottomPanelX;
            public int BottomPanelY;

            public int ThumbnailSize;
        }

        private static ScreenLayoutState screenLayout = new ScreenLayoutState();

        /// <summary>
        /// Returns a copy of the struct, so callers cannot change the shared layout through this
        /// property.
        /// </summary>
        public static ScreenLayoutState ScreenLayout
        {
            get
            {
                return screenLayout;
            }
        }

        /// <summary>
        /// Resets the form reference and status object, then computes the layout. The
        /// SetLastUpdated call only sets the mode, since no form is attached yet. SetMainForm must
        /// follow for anything to be shown.
        /// </summary>
        public static void Init()
        {
            mcMainForm = null;
            statusWindow = new StatusWindow();

            // The client height passed in is the screen height minus two menu bar heights.
            CalculateScreenLayout(Screen.PrimaryScreen.Bounds.Height - 2 * SystemInformation.MenuHeight);

            Status.SetLastUpdated(true);
            InitDelegates();
        }

        public static void SetMainForm(MC_MainForm mainForm)
        {
            mcMainForm = mainForm;
            statusWindow.SetMainForm(mainForm);
        }

        /// <summary>
        /// Clears only the static reference, so the static UI wrappers stop pushing. The status
        /// object keeps the form it was given.
        /// </summary>
        public static void DeInit()
        {
            try
            {
                mcMainForm = null;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error in MC_UITools.DeInit()");
            }
        }

        /// <summary>
        /// Exactly 320 by 320 pixels is SquareQVGA, and a width or height of 640 or more is VGA.
        /// Everything else is Standard, whose control height depends on the platform type.
        /// </summary>
        public static void CalculateScreenLayout(int clientHeight)
        {
            screenLayout.ScrollBarWidth = WinApi.GetSystemMetrics(WinApi.SM_CXVSCROLL);
            if (Screen.PrimaryScreen.Bounds.Width == 320
                && Screen.PrimaryScreen.Bounds.Height == 320)
            {
                screenLayout.ResolutionType = DeviceResolutionType.SquareQVGA;

                screenLayout.ControlHeight = 26;
                screenLayout.ControlPadding = 5;
                screenLayout.ThumbnailSize = 45;
            }
            else
            {
                if (Screen.PrimaryScreen.Bounds.Width >= 640
                    || Screen.PrimaryScreen.Bounds.Height >= 640)
                {
                    screenLayout.ResolutionType = DeviceResolutionType.VGA;

                    screenLayout.ControlHeight = 44;
                    screenLayout.ControlPadding = 8;
                    screenLayout.ThumbnailSize = 90;
                }
                else
                {
                    screenLayout.ResolutionType = DeviceResolutionType.Standard;

                    // Example: a Standard-resolution device on the Standard platform gets 19-pixel
                    // controls with 5 pixels of padding. Other platforms get 26 and 4.
                    if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                    {
                        screenLayout.ControlHeight = 19;
                        screenLayout.ControlPadding = 5;
                    }
                    else
                    {
                        screenLayout.ControlHeight = 26;
                        screenLayout.ControlPadding = 4;
                    }
                    screenLayout.ThumbnailSize = 45;
                }
            }

            // Example: 240 wide with padding 4 and a 13-pixel scroll bar gives 240 - 13 - 8 = 219.
            screenLayout.ControlWidth = Screen.PrimaryScreen.Bounds.Width - screenLayout.ScrollBarWidth - 2 * screenLayout.ControlPadding;
            screenLayout.ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
            screenLayout.ScreenHeight = clientHeight;
            screenLayout.BottomPanelX = 0;
            // Example: control height 26 and padding 4 give a bottom panel 48 high. With a client
            // height of 268, the top panel is 220 high and the bottom panel starts at y = 220.
            screenLayout.BottomPanelHeight = 2 * screenLayout.ControlHeight - screenLayout.ControlPadding;
            screenLayout.DetailedTopPanelHeight = screenLayout.ScreenHeight - screenLayout.BottomPanelHeight;
            screenLayout.TopPanelWidth = screenLayout.ScreenWidth;
            screenLayout.BottomPanelY = screenLayout.DetailedTopPanelHeight;
            screenLayout.BottomPanelWidth = screenLayout.TopPanelWidth;
            screenLayout.LabelX = 0;
            screenLayout.Label1Y = 0;
            // The second label sits one control height below the first, for example at y = 26.
            screenLayout.Label2Y = screenLayout.Label1Y + screenLayout.ControlHeight;
            screenLayout.FullTopPanelHeight = screenLayout.ScreenHeight;
        }

        /// <summary>
        /// Shows the article on the UI thread, with the article passed as the handler's sender.
        /// </summary>
        public static void ShowArticle(Article article)
        {
            InvokeUI(ShowArticleDelegate, article);
        }

        /// <summary>
        /// Refreshes the bundle view on the UI thread, with the id passed as the sender.
        /// </summary>
        public static void RefreshBundleView(string bundleId)
        {
            InvokeUI(RefreshBundleViewDelegate, bundleId);
        }

        public static void RefreshChannelView(string channelTitle)
        {
            InvokeUI(RefreshChannelViewDelegate, channelTitle);
        }

        public static void RefreshDescriptionView(string itemHash)
        {
            InvokeUI(RefreshDescriptionViewDelegate, itemHash);
        }

        /// <summary>
        /// Has no payload, so the handler receives the form as its sender.
        /// </summary>
        public static void RefreshMenu()
        {
            InvokeUI(RefreshMenuDelegate);
        }

        /// <summary>
        /// Shows the version prompt on the UI thread. The call blocks until the dialog is answered,
        /// because Invoke waits for the handler.
        /// </summary>
        public static void AskForLatestVersionUpdate()
        {
            InvokeUI(AskForLatestVersionUpdateDelegate);
        }

        /// <summary>
        /// Both fields are set before boxing, since the handler reads both.
        /// </summary>
        public static void ShowServerMessage(string message, string command)
        {
            ServerMessageData data;
            data.Message = message;
            data.Command = command;
            InvokeUI(ShowServerMessageDelegate, data);
        }

        /// <summary>
        /// Returns an empty rectangle for a null control. Otherwise it passes a rectangle whose
        /// width is maxWidth to HDC.MeasureText by reference and returns whatever that call leaves
        /// in it.
        /// </summary>
        public static System.Drawing.Rectangle MeasureControlTextRect(System.Windows.Forms.Control control, int maxWidth)
        {
            if (control == null)
            {
                return System.Drawing.Rectangle.Empty;
            }

            HDC hdc = new HDC(control.Handle);
            System.Drawing.Rectangle boundingRect = System.Drawing.Rectangle.Empty;
            boundingRect.Width = maxWidth;
            hdc.MeasureText(control.Text, ref boundingRect, true);
            // Releases the device context taken from the control's handle before returning the
            // result.
            hdc.Release();

            return boundingRect;
        }
    }
}
