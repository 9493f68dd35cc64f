/*
 * Shows the articles of an ArticleCollection in an owner-drawn, touch-driven list with three
 * modes: plain title rows, every row extended, or a magnifier in which only the selected row takes
 * the height of the extended background bitmap. Setting ArticleCollection resets the per-article
 * info and thumbnail tables. In the non-title modes it also restarts a background thread that
 * turns cached thumbnails into GDI bitmap handles in articleImageHT, under the static
 * thumbnailsHTMonitor lock that PaintExtendedItem also takes. OnPaint draws into BackBuffer and
 * skips rows that OnScrollValueChanged already copied, as marked by OffscreenValidRectangle. The
 * hit-test, invalidation and viewable-count overrides account for the taller extended rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Collections;


namespace SyvoRia
{
    /// <summary>
    /// A list view specially formatted to display ArticleCollection objects
    /// </summary>
    public class MC_ArticleListView : OwnerDrawnList, ITouchControl
    {
        #region Inner types
        /// <summary>
        /// Each value reuses a MC_UITools.MediaIcons member, so its numeric value matches that
        /// member's value.
        /// </summary>
        public enum ArticleListImages
        {
            podcast = MC_UITools.MediaIcons.DownloadAudio,
            podcastDownloading = MC_UITools.MediaIcons.DownloadingAudio,
            newspaper = MC_UITools.MediaIcons.DownloadVideo,
            spreadsheetDownloading = MC_UITools.MediaIcons.DownloadingVideo,
        }

        /// <summary>
        /// Type of element being displayed by each item in the list
        /// </summary>
        public enum ArticleItemAction
        {
            /// <summary>
            /// Blank item
            /// </summary>
            None = 0,
            /// <summary>
            /// Window backward item
            /// </summary>
            Back = 1,
            /// <summary>
            /// Play item
            /// </summary>
            Play = 2,
            /// <summary>
            /// Download item
            /// </summary>
            Download = 3,
            /// <summary>
            /// Cancel item
            /// </summary>
            Cancel = 4,
        }

        /// <summary>
        /// Information relative to an element displayed by the ArticleListView
        /// </summary>
        public class ArticleItemInfo
        {
            /// <summary>
            /// The <see cref="SyvoFenPlayer.Article"/> that this object is wrapping.
            /// </summary>
            public Article ArticleItem;
            /// <summary>
            /// What kind of item we're displaying
            /// </summary>
            public ArticleItemAction Action;
            /// <summary>
            /// What icon should we display
            /// </summary>
            public int ImageIndex;
            /// <summary>
            /// The color to use when drawing the item title
            /// </summary>
            public Color ForeColor;

            /// <summary>
            /// Creates a new instance of this class
            /// </summary>
            public ArticleItemInfo()
            {
            }
        }

        /// <summary>
        /// Data handed to the thumbnail loading thread
        /// </summary>
        private struct UpdateThumbnailsThreadParameters
        {
            /// <summary>
            /// Feed whose policy the thread checks before loading anything.
            /// </summary>
            public string feedId;
            /// <summary>
            /// Links to load, in collection order, one per article that has a non-empty
            /// SummaryImageLink.
            /// </summary>
            public List<string> imgUrls;
            /// <summary>
            /// This is the list view's own articleImageHT. The thread adds link-to-HBITMAP entries
            /// to it only while holding thumbnailsHTMonitor.
            /// </summary>
            public Hashtable ThumbnailsHT;
            /// <summary>
            /// Assigned by the constructor, so it refers to the most recently constructed instance.
            /// </summary>
            public MC_ArticleListView listView;
        }
        #endregion

        #region Private members
        // Thumbnail loading thread vars
        Thread updateThumbnailsThread = null;
        /// <summary>
        /// Static, so every instance shares one parameter block. The ArticleCollection setter fills
        /// the fields the thread reads before it calls Start.
        /// </summary>
        static UpdateThumbnailsThreadParameters threadParameters;

        // List mode vars
        private ArticleListMode listMode = ArticleListMode.TitleListing;
        /// <summary>
        /// When true, GetArticleItemInfo paints every title black instead of greying articles
        /// already marked as read.
        /// </summary>
        private bool ignoreReadItemState = false;
        /// <summary>
        /// Its height is the height of an extended row in every non-title calculation. Those modes
        /// dereference it, so they depend on this bitmap having loaded.
        /// </summary>
        private Bitmap extendedItemBkgnd = null;
        /// <summary>
        /// GDI handle created from the background bitmap in the constructor and deleted in
        /// OnHandleDestroyed.
        /// </summary>
        private IntPtr hBmpExtendedItemBkgnd = IntPtr.Zero;
        /// <summary>
        /// Null until the setter runs. While it is null or empty, OnPaint only fills the control
        /// white.
        /// </summary>
        private ArticleCollection articleCollection = null;
        /// <summary>
        /// Bold title font used in extended rows. Plain rows use this.Font.
        /// </summary>
        Font titleFont;
        /// <summary>
        /// Regular font for the summary text drawn under an extended title.
        /// </summary>
        Font extendedModeFont;

        // Keep track of item info objects
        Hashtable articleItemInfoHT = new Hashtable();

        // Thumbnail loading thread notifications
        static bool updateThumbnailsThreadFinished = true;
        /// <summary>
        /// Static lock guarding articleImageHT changes, thumbnail fetches and the closing of the
        /// shared image cache.
        /// </summary>
        static object thumbnailsHTMonitor = new object();
        /// <summary>
        /// Opened by the ArticleCollection setter and closed in the thread's finally block.
        /// PaintExtendedItem fetches from it only while it is non-null.
        /// </summary>
        static FeedImageCache imageCache = null;
        /// <summary>
        /// Maps SummaryImageLink to an HBITMAP. IntPtr.Zero entries record links that had no
        /// thumbnail when first painted, so later paints skip the cache lookup. The thread also
        /// skips those links, because it only adds links absent from the table.
        /// </summary>
        Hashtable articleImageHT = new Hashtable();
        /// <summary>
        /// True only during base.EnsureVisible, so OnScrollValueChanged can tell scrolls caused by
        /// keeping an index visible from other scrolls.
        /// </summary>
        bool ensuringVisible = false;
        #endregion

        #region Thumbnail loading thread support code
        /// <summary>
        /// Thread body that loads thumbnails from the feed image cache into the shared table. It
        /// exits early when the feed policy forbids images. Each link with a cached thumbnail that
        /// is not yet in the table becomes a GDI handle. A ThreadAbortException is swallowed
        /// because the setter aborts this thread whenever it replaces the collection. Other errors
        /// are logged.
        /// </summary>
        static void UpdateThumbnailsThread()
        {
            // Captures the cache at thread start, so the finally block closes the cache this run
            // used even if the setter has since opened a newer one.
            FeedImageCache cache = imageCache;
            try
            {
                // The setter reads this flag to decide whether a previous run must be aborted
                // before starting another.
                updateThumbnailsThreadFinished = false;
                string feedId = threadParameters.feedId;
                IntPtr hBmp = IntPtr.Zero;
                Policy feedPolicy = DataCache.Instance.Policies.GetPolicyById(feedId);
                // Returning here still runs the finally block, so the opened cache is closed
                // either way.
                if (!feedPolicy.DownloadImages) return;

                foreach (string imgUrl in threadParameters.imgUrls)
                {
                    hBmp = IntPtr.Zero;
                    if (imageCache.HasThumbnail(imgUrl))
                    {
                        lock (thumbnailsHTMonitor)
                        {
                            // Checked inside the lock because PaintExtendedItem may already have
                            // added the link, and Hashtable.Add throws on a duplicate key.
                            if (!threadParameters.ThumbnailsHT.Contains(imgUrl))
                            {
                                // Thumbnail wasn't previously loaded, get it and update its size before adding it to the table
                                Bitmap bmp = imageCache.FetchThumbnail(imgUrl);
                                // The HBITMAP is a separate GDI object, so the Bitmap can be
                                // disposed at once. The table owns the handle, and the setter
                                // frees it with DeleteObject.
                                hBmp = bmp.GetHbitmap();
                                bmp.Dispose();
                                threadParameters.ThumbnailsHT.Add(imgUrl, hBmp);
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                MC_Logger.logException(exc.ToString(), "Couldn't download/update thumbnails in extended view");
            }
            finally
            {
                // Closing under the lock keeps PaintExtendedItem from fetching out of a cache that
                // is being closed.
                lock (thumbnailsHTMonitor)
                {
                    if (cache != null)
                    {
                        ImageCache.CloseFeedImageCache(cache);
                        // The static field is cleared only if it still points to this run's cache.
                        // If the setter has already opened a cache for a newer collection, that
                        // cache is left open.
                        if (imageCache == cache)
                            imageCache = null;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets and sets the collection of articles that will be displayed in this control.
        /// </summary>
        /// <remarks>
        /// This value must be set in order for anything to be displayed.
        /// </remarks>
        public ArticleCollection ArticleCollection
        {
            get
            {
                return this.articleCollection;
            }
            set
            {
                // Touch timers are stopped first so that no pending touch handling acts on the
                // collection being replaced.
                this.TouchController.StopTouchTimers();

                this.articleCollection = value;

                // Clear out the item information list
                this.articleItemInfoHT.Clear();

                // Clear out the thumbnail images collection
                lock (thumbnailsHTMonitor)
                {
                    // Every handle is freed and the table cleared under the lock, so neither the
                    // thread nor a paint sees a half-cleared table.
                    foreach (IntPtr hBmp in this.articleImageHT.Values)
                        WinApi.DeleteObject(hBmp);
                    this.articleImageHT.Clear();
                }

                // Interrupt the thumbnail loading thread if necessary
                if (this.listMode != ArticleListMode.TitleListing)
                {
                    // A run still in progress is aborted, then given up to one second to finish
                    // before a new thread replaces it.
                    if (!updateThumbnailsThreadFinished)
                    {
                        try
                        {
                            this.updateThumbnailsThread.Abort();
                            this.updateThumbnailsThread.Join(1000);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // A Thread object can be started only once, so each new collection gets a
                    // fresh thread.
                    this.updateThumbnailsThread = new Thread(new ThreadStart(UpdateThumbnailsThread));
                    this.updateThumbnailsThread.IsBackground = true;
                    this.updateThumbnailsThread.Priority = System.Threading.ThreadPriority.BelowNormal;


                    // Prepare the data for thumbnail loading
                    string feedId = "";
                    List<string> imgUrls = new List<string>();
                    // The feed id comes from the first article with an image link. Only that
                    // feed's policy and image cache are used for the whole list.
                    foreach (Article article in this.articleCollection)
                    {
                        // Add article to image fetch queue
                        if (article.SummaryImageLink != null && article.SummaryImageLink.Length > 0)
                        {
                            imgUrls.Add(article.SummaryImageLink);
                            if (feedId.Length == 0)
                                feedId = article.OwnerFeedId;
                        }
                    }

                    Policy feedPolicy = DataCache.Instance.Policies.GetPolicyById(feedId);
                    // The new thread starts only when the policy allows images and at least one
                    // link was found. Otherwise no thumbnail loading runs for this collection.
                    if (feedPolicy.DownloadImages && imgUrls.Count > 0)
                    {
                        // Replaces the static cache. An aborted earlier run closes its own
                        // captured cache in its finally block.
                        imageCache = ImageCache.OpenFeedImageCache(feedId);
                        threadParameters.feedId = feedId;
                        threadParameters.imgUrls = imgUrls;
                        threadParameters.ThumbnailsHT = articleImageHT;
                        this.updateThumbnailsThread.Start();
                    }
                }

                // Items are rebuilt from the collection in the same order, so an item index equals
                // an article index. OnResize then recomputes the layout for the new count.
                Items.Clear();
                foreach (Article article in this.articleCollection)
                    Items.Add(article);
                OnResize(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the <see cref="Article"/> associated to the currently selected item.
        /// </summary>
        /// <remarks>
        /// Can return null if value is empty or nothing is selected.
        /// </remarks>
        public new Article FocusedItem
        {
            get
            {
                // Returns null rather than throwing when the selection lies outside the current
                // collection.
                if (this.articleCollection != null && this.SelectedIndex >= 0 && this.SelectedIndex < this.articleCollection.Count)
                    return this.ArticleCollection[SelectedIndex];
                else
                    return null;
            }
        }

        /// <summary>
        /// Gets and sets the current display mode for this list.
        /// </summary>
        public ArticleListMode Mode
        {
            set
            {
                // In AllExtended mode every row is as tall as the background bitmap. Title and
                // Magnifier modes use FirstItemHeight as the base row height, and Magnifier
                // enlarges only the selected row while painting.
                this.listMode = value;

                if (value == ArticleListMode.AllExtended)
                    ItemHeight = this.extendedItemBkgnd.Height;
                else
                    ItemHeight = FirstItemHeight;
            }
            get
            {
                return this.listMode;
            }
        }

        /// <summary>
        /// Controls whether items won't be marked as read if selected.
        /// </summary>
        public bool IgnoreReadItemState
        {
            get
            {
                return this.ignoreReadItemState;
            }
            set
            {
                this.ignoreReadItemState = value;
            }
        }

        /// <summary>
        /// Creates a new instance of an <see cref="MC_ArticleListView"/>.
        /// </summary>
        public MC_ArticleListView()
        {
            // The control font and title font are the default font face at 8 points, bold. The
            // summary font is the same face, regular.
            this.Font = new Font(this.Font.Name, 8, FontStyle.Bold);
            this.titleFont = new Font(this.Font.Name, 8, FontStyle.Bold);
            this.extendedModeFont = new Font(this.Font.Name, 8, FontStyle.Regular);
            // The base row height is 25 on the Standard platform and 26 otherwise. It becomes 20
            // on a 240x240 screen, 24 on square QVGA and 52 on VGA.
            this.FirstItemHeight = MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard ? 25 : 26;

            Rectangle rc = Screen.PrimaryScreen.Bounds;
            if (rc.Width == 240 && Screen.PrimaryScreen.Bounds.Height == 240)
                this.FirstItemHeight = 20;
            else if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.SquareQVGA)
                this.FirstItemHeight = 24;
            else if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                this.FirstItemHeight = 52;

            // If loading fails, the background stays null and hBmpExtendedItemBkgnd stays
            // IntPtr.Zero.
            this.extendedItemBkgnd = MC_ResourceManager.Instance.LoadBitmap("ExtendedListBkgnd.jpg", true);
            if (this.extendedItemBkgnd != null)
                this.hBmpExtendedItemBkgnd = this.extendedItemBkgnd.GetHbitmap();

            // Notify thumbnail download ThreadStart we're initialized
            threadParameters.listView = this;
            // Creates an unstarted thread, so OnHandleDestroyed has a thread object to abort even
            // before any collection is set.
            updateThumbnailsThread = new Thread(new ThreadStart(UpdateThumbnailsThread));
        }

        /// <summary>
        /// Stops any thumbnail thread and frees the background handle when the window goes away.
        /// Any exception is ignored so teardown continues.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);
            try
            {
                if (this.updateThumbnailsThread != null)
                    this.updateThumbnailsThread.Abort();
                WinApi.DeleteObject(this.hBmpExtendedItemBkgnd);

            }
            catch (Exception)
            {
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Skipped between BeginUpdate and EndUpdate, as OnTouchDown does, so intermediate
            // states are not painted.
            if (this.IsUpdating)
                return;

            // A non-empty error message replaces the whole list with wrapped text, inset by the
            // layout padding.
            if (this.ErrorMessage.Length > 0)
            {
                BackBuffer.FillRectangle(new SolidBrush(Color.White), this.ClientRectangle);
                Rectangle errorMsgRc = this.ClientRectangle;
                errorMsgRc.Inflate(-MC_UITools.ScreenLayout.ControlPadding, -MC_UITools.ScreenLayout.ControlPadding);
                BackBuffer.DrawString(this.ErrorMessage, MC_ResourceManager.Instance.SmallFont, new SolidBrush(this.ForeColor), errorMsgRc);
            }
            else
            {
                // This path paints directly to the screen and returns before the BackBuffer copy
                // at the end.
                if (this.ItemHeight < 0 || this.articleCollection == null || this.articleCollection.Count == 0)
                {
                    // If there are no items to paint, then we can skip the rest of the logic
                    e.Graphics.FillRectangle(new SolidBrush(Color.White), this.ClientRectangle);
                    return;
                }

                Article article = null;
                ArticleItemInfo itemInfo = null;
                // The background is drawn only when the selected index lies within the visible
                // rows plus three rows of slack.
                if (this.Mode != ArticleListMode.TitleListing && this.SelectedIndex >= this.VScrollBar.Value &&
                    this.SelectedIndex <= this.VScrollBar.Value + this.DrawCount + 3)
                {
                    // We use double-buffer to smooth out the background of the selected item
                    article = this.articleCollection[this.SelectedIndex];
                    // Ad articles get no extended background; they are drawn as plain rows.
                    if(article.GetType() != typeof(AdArticle))
                    {
                        Rectangle itemRect = new Rectangle(0, 0, ClientRectangle.Width, this.extendedItemBkgnd.Height);
                        Rectangle itemSrcRect = itemRect;
                        // Offset of the selected row from the top. For example, selected index 5,
                        // scroll value 3 and row height 26 give Y = 52.
                        itemSrcRect.Y = (this.SelectedIndex - this.VScrollBar.Value) * this.ItemHeight;

                        if (this.VScrollBar.Visible)
                            itemRect.Width -= this.VScrollBar.Width;

                        // If the bitmap is not exactly as wide as the row, the left part is drawn
                        // 50 px narrower and the bitmap's right end is stitched on. For example, a
                        // 240 px bitmap in a 230 px row draws columns 0..180.
                        if(this.extendedItemBkgnd.Width != itemRect.Width)
                            itemRect.Width -= 50;

                        // Redrawn only where the paint clip needs it and BackBuffer does not
                        // already hold scrolled content for that area.
                        if (e.ClipRectangle.IntersectsWith(itemSrcRect) &&
                            (this.OffscreenValidRectangle.Height <= 0 || !this.OffscreenValidRectangle.IntersectsWith(itemSrcRect)))
                        {
                            // Only redraw if BackBuffer is not valid in this region
                            this.BackBuffer.DrawImage(this.extendedItemBkgnd, 0, itemSrcRect.Y, itemRect, GraphicsUnit.Pixel);

                            // DrawImage takes the destination rectangle first. The bitmap's last
                            // 50 columns (destFinishRect, x 190..240 in the example) are drawn at
                            // sourceFinishRect (x 180..230 on the selected row). The row then ends
                            // with the bitmap's own right edge.
                            if( this.extendedItemBkgnd.Width != itemRect.Width )
                            {
                                // Need to stitch bkgnd part at end of it
                                Rectangle sourceFinishRect = itemSrcRect;
                                sourceFinishRect.Width = 50;
                                sourceFinishRect.X = itemRect.Width;

                                Rectangle destFinishRect = sourceFinishRect;
                                destFinishRect.X = this.extendedItemBkgnd.Width - sourceFinishRect.Width;
                                destFinishRect.Y = 0;

                                this.BackBuffer.DrawImage(this.extendedItemBkgnd, sourceFinishRect, destFinishRect, GraphicsUnit.Pixel);
                            }
                        }
                    }
                }

                Color itemForeColor = this.ForeColor;
                // Rows are painted with GDI calls through this wrapper on BackBuffer. Transparent
                // text mode keeps the extended background visible behind titles. The wrapper is
                // released after the loop.
                HDC hdc = new HDC(this.BackBuffer);
                hdc.SetBkMode(HDC.BKMode.TRANSPARENT);

                int currentYpos = 0;
                int totalPaintTime = 0;
                // Painting starts at the first visible index and walks downward, adding each row's
                // own height, until the client bottom or the end of the collection.
                int currentIndex = this.VScrollBar.Value;
                while (currentYpos < this.ClientRectangle.Bottom)
                {
                    if (currentIndex >= this.articleCollection.Count)
                        break;

                    // Timing is added to totalPaintTime only for painted rows, because the skip
                    // branch continues before the counter is stopped.
                    MC_Counter c = new MC_Counter("Paint");
                    c.Start();

                    Rectangle itemRect = new Rectangle(0, currentYpos, this.ClientSize.Width, this.ItemHeight);
                    article = this.articleCollection[currentIndex];
                    itemInfo = GetArticleItemInfo(article);
                    c.CheckPoint("1");
                    // These height rules must match the branches that choose the painter below.
                    // Otherwise the following rows would be placed at the wrong Y.
                    if (this.Mode == ArticleListMode.AllExtended && itemInfo.ArticleItem.GetType() != typeof(AdArticle))
                    {
                        itemRect.Height = this.extendedItemBkgnd.Height;
                    }
                    else if(this.Mode == ArticleListMode.Magnifier && currentIndex == this.SelectedIndex && article.GetType() != typeof(AdArticle))
                    {
                        itemRect.Height = this.extendedItemBkgnd.Height;
                    }

                    if (this.VScrollBar.Visible)
                        itemRect.Width -= this.VScrollBar.Width;

                    // Paint item only if in valid area
                    if (e.ClipRectangle.IntersectsWith(itemRect) &&
                        (this.OffscreenValidRectangle.Height <= 0 || !this.OffscreenValidRectangle.IntersectsWith(itemRect)))
                    {
                        // Got something to paint
                        if (currentIndex == this.Items.Count - 1)
                        {
                            // Below the last item, the clip area is filled white so pixels left
                            // over from a longer list are cleared.
                            Rectangle fillRect = e.ClipRectangle;
                            fillRect.Y = itemRect.Bottom;
                            hdc.FillSolidRectangle(Color.White, fillRect);
                        }
                        if (this.Mode == ArticleListMode.AllExtended && itemInfo.ArticleItem.GetType() != typeof(AdArticle))
                        {
                            PaintExtendedItem(hdc, itemRect, itemInfo, currentIndex == this.SelectedIndex);
                        }
                        else if (this.Mode == ArticleListMode.Magnifier && currentIndex == this.SelectedIndex && article.GetType() != typeof(AdArticle))
                        {
                            PaintExtendedItem(hdc, itemRect, itemInfo, currentIndex == this.SelectedIndex);
                        }
                        else
                        {
                            PaintItem(hdc, itemRect, itemInfo, currentIndex == this.SelectedIndex);
                        }
                    }
                    else
                    {
                        // Nothing to paint
                        currentYpos += itemRect.Height;
                        currentIndex++;
                        continue;
                    }

                    c.Stop();
                    totalPaintTime += c.TotalElapsedTime;

                    currentYpos += itemRect.Height;
                    currentIndex++;
                }

                hdc.Release();
            }

            // Only the clip area is copied to the screen. Clearing the valid rectangle afterwards
            // means the next paint redraws every row it is asked to.
            e.Graphics.DrawImage(this.OffScreen, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
            this.OffscreenValidRectangle = Rectangle.Empty;
        }
        /// <summary>
        /// Uses a different invalidation strategy that the default.
        /// </summary>
        protected override void InvalidateItemRect(int index)
        {
            // In non-title modes the rectangle uses the extended height, because the row may be
            // the magnified one. Y still counts plain rows: index 4, scroll value 2 and row height
            // 26 give Y = 52.
            int ItemHeightToUse = this.ItemHeight;
            if (this.listMode != ArticleListMode.TitleListing)
                ItemHeightToUse = this.extendedItemBkgnd.Height;
            Rectangle invalidateRect = new Rectangle(0, (index - this.VScrollBar.Value) * this.ItemHeight,
                this.ClientSize.Width, ItemHeightToUse);

            // At the top of the list, the first row may differ in height, so the rectangle is
            // shifted up by ItemHeight minus FirstItemHeight. That shift is 0 when the two heights
            // are equal.
            if (this.VScrollBar.Value == 0 && this.FirstItemHeight > 0)
            {
                // FirstItemHeight can change sizes
                if (index == 0)
                    invalidateRect.Height = FirstItemHeight;
                invalidateRect.Y -= this.ItemHeight - FirstItemHeight;
            }
            // The last item, or the last drawn row, is invalidated down to the client bottom, so
            // the area beneath it is repainted too.
            if (index == Items.Count - 1 || index == this.VScrollBar.Value + this.DrawCount - 1)
                invalidateRect.Height = ClientRectangle.Height - invalidateRect.Top;

            Invalidate(invalidateRect);
        }
        /// <summary>
        /// Uses a different hit-testing algorithm that the default.
        /// </summary>
        protected override int GetClickedIndex(int x, int y)
        {
            // In extended modes the selected row is taller, so rows above it and rows below it are
            // measured from different origins.
            if (this.listMode == ArticleListMode.TitleListing)
                return base.GetClickedIndex (x, y);

            int idx = -1;
            if (Items.Count == 0)
                return idx;

            // Only the first item is tested for an ad. When that ad is selected, its row keeps the
            // plain height.
            bool hasAdItem = false;
            if (Items[0].GetType() == typeof(AdArticle))
                hasAdItem = true;

            int itemHeight = this.extendedItemBkgnd.Height;
            if (hasAdItem && this.SelectedIndex == 0)
                itemHeight = ItemHeight;

            Rectangle itemRect = new Rectangle(0, 0, this.ClientSize.Width, itemHeight);
            // Example: row height 26, background height 80, scroll value 0 and selected index 2
            // put the selected row at y 52..132. A tap at y 30 gives 30/26 = index 1. A tap at y
            // 150 gives (150-132)/26 + 3 = index 3.
            itemRect.Offset(0, (SelectedIndex - this.VScrollBar.Value) * this.ItemHeight);

            if (y >= itemRect.Top && y <= itemRect.Bottom)
                idx = SelectedIndex;
            else if(y < itemRect.Top || this.SelectedIndex < this.VScrollBar.Value)
                idx = y / ItemHeight + this.VScrollBar.Value;
            else if(y > itemRect.Bottom)
                idx = (y - itemRect.Bottom) / ItemHeight + this.SelectedIndex + 1;

            // A tap below the last item returns -1.
            if (idx >= Items.Count)
                idx = -1;

            return idx;
        }

        /// <summary>
        /// Handles a touch press, keeping the drag base index in step with the extended item.
        /// </summary>
        public void OnTouchDown(MouseEventArgs e)
        {
            // In extended modes the base handling runs between BeginUpdate and EndUpdate so no
            // paint happens mid-update. The valid rectangle is cleared to force a full redraw. The
            // drag base index is then set from this class's own hit test.
            if(this.Mode == ArticleListMode.TitleListing)
            {
                base.OnTouchDown(e);
            }
            else
            {
                BeginUpdate();
                base.OnTouchDown(e);
                this.OffscreenValidRectangle = Rectangle.Empty;
                this.touchDragBaseIndex = GetClickedIndex(e.X, e.Y);
                EndUpdate();
            }
        }
        /// <summary>
        /// Handles a touch drag, updating the drag base index when the selected item scrolls in or out of view.
        /// </summary>
        public void OnTouchDrag(TouchDragEventArgs e)
        {
            // Records whether the selection was at or below the top before the drag scrolls. If
            // the drag moves it across the top edge in either direction, the drag base index is
            // recomputed. The tall row then no longer sits where it did, so a different index is
            // under the finger.
            bool tempSelVisible = this.SelectedIndex >= this.VScrollBar.Value ? true : false;

            base.OnTouchDrag(e);

            if (tempSelVisible && this.SelectedIndex < this.VScrollBar.Value)
                this.touchDragBaseIndex = GetClickedIndex(e.CurrentPosition.X, e.CurrentPosition.Y);
            else if (!tempSelVisible && this.SelectedIndex >= this.VScrollBar.Value)
                this.touchDragBaseIndex = GetClickedIndex(e.CurrentPosition.X, e.CurrentPosition.Y);
        }
        /// <summary>
        /// Renders a default sized item.
        /// </summary>
        private void PaintItem(HDC dc, Rectangle itemRect, ArticleItemInfo aii, bool selected)
        {
            // Plain row layout. Selected rows use highlight colours and ads use info colours.
            // Other rows are white with the item's read-state colour.
            Article article = aii.ArticleItem;
            int margin = 4;

            dc.SetFont(this.Font);
			if (selected)
			{
				dc.FillSolidRectangle(SystemColors.Highlight, itemRect);
				dc.SetTextColor(SystemColors.HighlightText);
			}
			else if (article.GetType() == typeof(AdArticle))
			{
				dc.FillSolidRectangle(SystemColors.Info, itemRect);
				dc.SetTextColor(SystemColors.InfoText);
			}
			else
			{
				dc.FillSolidRectangle(Color.White, itemRect);
				dc.SetTextColor(aii.ForeColor);
			}

            // Compute title and item image position
            Rectangle imageRect = new Rectangle(margin, itemRect.Top, this.SmallImageList.ImageSize.Width, itemRect.Height);
            Rectangle titleRect = itemRect;
            // With a 16 px icon, the icon area ends at x 20 and the title starts at x 28. The
            // title width is the row width minus 20 minus 12.
            titleRect.X = imageRect.Right + 2 * margin;
            titleRect.Width = itemRect.Width - imageRect.Right - 3 * margin;

            // Paint two elements

            this.PaintItemIcon(dc, imageRect, aii.ImageIndex);
            // DT_NOPREFIX shows an ampersand literally. DT_WORD_ELLIPSIS shortens long titles with
            // an ellipsis.
            uint titleFlags = (uint)(HDC.TextFlag.DT_NOPREFIX | HDC.TextFlag.DT_VCENTER | HDC.TextFlag.DT_WORD_ELLIPSIS);
            dc.DrawText(article.Title, titleRect, titleFlags);
        }
        /// <summary>
        /// Renders a extended sized item.
        /// </summary>
        private void PaintExtendedItem(HDC dc, Rectangle itemRect, ArticleItemInfo aii, bool selected)
        {
            // Selected rows are not filled, because OnPaint has already drawn the extended
            // background into BackBuffer behind them.
            if (!selected)
                dc.FillSolidRectangle(Color.White, itemRect);

            // Only AllExtended mode draws a silver separator on the row's last pixel line. In
            // Magnifier mode a single tall row needs none.
            if (this.Mode == ArticleListMode.AllExtended)
                dc.DrawHorizontalLine(Color.Silver, itemRect.Left, itemRect.Bottom - 1, itemRect.Right);

            Article article = aii.ArticleItem;
            int margin = 4;

            dc.SetTextColor(aii.ForeColor);

            // Compute title and item image position
            Rectangle titleRect = itemRect;
            // The title and icon occupy a band FirstItemHeight tall at the top of a taller row.
            // The rest of the row holds the thumbnail and summary.
            if (itemRect.Height != this.FirstItemHeight)
                titleRect.Height = this.FirstItemHeight;
            titleRect.X += 2 * margin;
            titleRect.Width -= 3 * margin;
            Rectangle textRect = itemRect;
            textRect.X += 2 * margin;
            textRect.Width -= 4 * margin;
            // The icon is centred within the title band, not within the whole row.
            Rectangle imageRect = new Rectangle(margin, itemRect.Top, SmallImageList.ImageSize.Width, titleRect.Height);
            titleRect.X = imageRect.Right + 2 * margin;
            titleRect.Width = itemRect.Width - imageRect.Right - 3 * margin;

            // Paint two or three elements

            // Paint img
			if (itemRect.Height != this.FirstItemHeight)
			{
				PaintItemIcon(dc, imageRect, aii.ImageIndex);
			}
			else
				PaintItemIcon(dc, imageRect, aii.ImageIndex);

            if (article.GetType() != typeof(AdArticle))
            {
                // Item description region
                Rectangle summaryRect = new Rectangle(textRect.X, itemRect.Top + itemRect.Height - MC_UITools.ScreenLayout.ThumbnailSize - margin - 2, MC_UITools.ScreenLayout.ThumbnailSize, MC_UITools.ScreenLayout.ThumbnailSize);
                textRect.Y = summaryRect.Top - margin;
                textRect.Height = summaryRect.Height + 2 * margin;

                // Get the thumbnail the user has downloaded
                Policy policy = DataCache.Instance.Policies.GetPolicyById(aii.ArticleItem.OwnerFeedId);
                // Thumbnails are drawn only when the article's own feed policy allows images.
                if (policy.DownloadImages)
                {
                    IntPtr hBmp = IntPtr.Zero;
                    try
                    {
                        lock (thumbnailsHTMonitor)
                        {
                            // A missing entry is fetched on the UI thread if the shared cache is
                            // open and has the thumbnail. Otherwise IntPtr.Zero is stored. The
                            // check and the Add happen under the same lock the thread uses.
                            if (!this.articleImageHT.Contains(article.SummaryImageLink))
                            {
                                if (article.SummaryImageLink.Length > 0 && imageCache != null && imageCache.HasThumbnail(article.SummaryImageLink))
                                {
                                    Bitmap bmp = imageCache.FetchThumbnail(article.SummaryImageLink);
                                    hBmp = bmp.GetHbitmap();
                                    bmp.Dispose();
                                }
                                this.articleImageHT.Add(article.SummaryImageLink, hBmp);
                            }
                            else
                                hBmp = (IntPtr)this.articleImageHT[article.SummaryImageLink];

                            // When a thumbnail is drawn, the summary text moves right past it,
                            // with two margins of spacing.
                            if (hBmp != IntPtr.Zero)
                            {
                                textRect.X += summaryRect.Width + 2 * margin;
                                textRect.Width -= summaryRect.Width + 2 * margin;
                                PaintItemImage(dc, summaryRect, hBmp);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        MC_Logger.logException(exc.ToString(), "Error loaging image thumbnail");
                    }
                }
            }
            
            dc.SetFont(this.titleFont);
            // The title gets an end ellipsis and is centred vertically in its band.
            uint titleFlags = (uint)(HDC.TextFlag.DT_NOPREFIX | HDC.TextFlag.DT_END_ELLIPSIS | HDC.TextFlag.DT_VCENTER);
            dc.DrawText(article.Title, titleRect, titleFlags);

            // Summary text is always black, whatever the title's read-state colour.
            dc.SetTextColor(Color.Black);
            if (article.GetType() != typeof(AdArticle))
            {
                dc.SetFont(this.extendedModeFont);
                // The summary is wrapped from the top, breaks even long words, and gets an end
                // ellipsis where it overflows the thumbnail-high box.
                titleFlags = (uint)(HDC.TextFlag.DT_NOPREFIX | HDC.TextFlag.DT_TOP | HDC.TextFlag.DT_FORCE_WORD_WRAP |
                    HDC.TextFlag.DT_END_ELLIPSIS);
                dc.DrawText(article.SummaryDescription, textRect, titleFlags);
            }
        }

        /// <summary>
        /// With client height 268, background height 80 and row height 26, AllExtended gives 268/80
        /// = 3. Magnifier gives 1 + (268-80)/26 = 8.
        /// </summary>
        protected override int ViewableItemCount
        {
            get
            {
                if (this.ItemHeight <= 0)
                    return 0;
                else if (this.Mode == ArticleListMode.AllExtended)
                    return this.ClientRectangle.Height / this.extendedItemBkgnd.Height;
                else if (this.Mode == ArticleListMode.Magnifier)
                    return 1 + ((this.ClientRectangle.Height - this.extendedItemBkgnd.Height) / this.ItemHeight);
                else
                    return base.ViewableItemCount;
            }
        }
        /// <summary>
        /// Called when index changes - need to invalidate image buffer
        /// </summary>
        public override void EnsureVisible(int index)
        {
            // Index 1 lying past the drawn rows is ignored, leaving the scroll position unchanged.
            if (index == 1 && index >= this.VScrollBar.Value + this.DrawCount)
                return;

            // The flag must be reset after the base call, so later scrolls take the other path in
            // OnScrollValueChanged.
            ensuringVisible = true;
            base.EnsureVisible(index);
            ensuringVisible = false;

            // Reaching the top may change the first row's height, so the whole control is
            // invalidated and the offscreen content discarded.
            if (index == 0)
            {
                Invalidate();
                this.OffscreenValidRectangle = Rectangle.Empty;
            }
        }
        /// <summary>
        /// Uses methodology that obeys special drawing for selected item
        /// </summary>
        protected override void OnScrollValueChanged(int diff)
        {
            // Extended like item only aplies when an Article item is showing, so if an item
            // of this type is not showing, it's better to use the default code
            if (this.Mode == ArticleListMode.TitleListing ||
                (this.articleCollection != null &&
                this.SelectedIndex >= 0 && this.SelectedIndex < this.articleCollection.Count &&
                this.articleCollection[this.SelectedIndex].GetType() == typeof(AdArticle)))
            {
                // The base scroll copy is correct here, because no tall selected row is visible to
                // disturb the uniform row heights.
                base.OnScrollValueChanged(diff);
                return;
            }

            if (ensuringVisible)
            {
                int itemHeight = this.ItemHeight;

                if (diff < 0)
                {
                    #region Downwards
                    int colDiff = -diff;

                    if (this.Visible)
                    {
                        Rectangle sourceRect, destRect;
                        int colVisible = DrawCount - colDiff;
                        if (colVisible < 0)
                            colVisible = 0;

                        itemHeight = extendedItemBkgnd.Height;

                        sourceRect = new Rectangle(0, itemHeight, this.ClientRectangle.Width,
                                                   colVisible * itemHeight);
                        destRect = new Rectangle(0, colDiff * this.ItemHeight + itemHeight, this.ClientRectangle.Width,
                                                 colVisible * itemHeight);
			        }
			        else
				        this.Invalidate();
                    #endregion
                }
                else if (diff > 0)
                {
                    #region Upwards
                    // For a positive diff, rows already on OffScreen move up by diff rows into
                    // BackBuffer. With diff 2, row height 26 and DrawCount 10, seven rows are
                    // copied from y 52 to y 0.
                    int colShift = diff;
                    Rectangle sourceRect, destRect;

                    if (this.Visible)
                    {
                        int colVisible = DrawCount - colShift - 1;
                        if (colVisible < 0)
                            colVisible = 0;

                        sourceRect = new Rectangle(0, colShift * itemHeight, this.ClientRectangle.Width,
                            colVisible * itemHeight);
                        destRect = new Rectangle(0, 0, this.ClientRectangle.Width, colVisible * itemHeight);
                        this.BackBuffer.DrawImage(this.OffScreen, destRect, sourceRect, GraphicsUnit.Pixel);
                        // Marking the copied area valid makes OnPaint skip those rows and paint
                        // only the rows newly exposed.
                        this.OffscreenValidRectangle = destRect;
                    }
                    else
                        this.Invalidate();
                    #endregion
                }
            }
            else
            {
                int itemHeight = this.ItemHeight;

                if (diff < 0)
                {
                    #region Downwards
                    // The visible content moves down by colDiff rows. The copy starts below the
                    // first row and is enlarged by the selected row's extra height.
                    int colDiff = -diff;

                    if (this.Visible)
                    {
                        Rectangle sourceRect, destRect;
                        int colVisible = DrawCount - colDiff;
                        if (colVisible < 0)
                            colVisible = 0;

                        int deltaY1 = 0, deltaY2 = 0, deltaY3 = 0;
                        // If the selected row lies within the rows being shifted, its extra height
                        // displaces the destination. With background height 80 and row height 26,
                        // the extra is 54. The source also moves by 54 unless the selection is the
                        // top row.
                        if (SelectedIndex >= this.VScrollBar.Value && SelectedIndex <= this.VScrollBar.Value + colDiff)
                        {
                            if(SelectedIndex == this.VScrollBar.Value)
                            {
                                deltaY1 = 0;
                                deltaY2 = extendedItemBkgnd.Height - this.ItemHeight;
                            }
                            else
                            {
                                deltaY1 = extendedItemBkgnd.Height - this.ItemHeight;
                                deltaY2 = extendedItemBkgnd.Height - this.ItemHeight;
                            }
                        }

                        deltaY3 = extendedItemBkgnd.Height - this.ItemHeight;
                        sourceRect = new Rectangle(0, deltaY1 + itemHeight, this.ClientRectangle.Width, colVisible * itemHeight + deltaY3);
                        // With selection at the top, colDiff 1 and row height 26, the copy goes
                        // from y 26 to y 54 + 26 + 26 = 106.
                        destRect = new Rectangle(0, deltaY2 + colDiff * this.ItemHeight + itemHeight, this.ClientRectangle.Width, colVisible * itemHeight + deltaY3);
                        this.BackBuffer.DrawImage(this.OffScreen, destRect, sourceRect, GraphicsUnit.Pixel);
                        this.OffscreenValidRectangle = destRect;
                    }
                    else
                        this.Invalidate();
                    #endregion
                }
                else if (diff > 0)
                {
                    #region Upwards
                    int colShift = diff;
                    Rectangle sourceRect, destRect;

                    if (this.Visible)
                    {
                        int deltaY1 = 0, deltaY2 = 0;
                        int colVisible = DrawCount - colShift - 1;
                        if (colVisible < 0)
                            colVisible = 0;

                        // If the selected row was among the rows scrolling off the top, the source
                        // starts further down by that row's extra height.
                        if (SelectedIndex < this.VScrollBar.Value && SelectedIndex + colShift >= this.VScrollBar.Value)
                            deltaY1 = extendedItemBkgnd.Height - this.ItemHeight;

                        // If the selected row stays within the copied rows, the copy height grows
                        // by its extra height.
                        if (SelectedIndex >= this.VScrollBar.Value && SelectedIndex < this.VScrollBar.Value + colVisible)
                            deltaY2 = extendedItemBkgnd.Height - this.ItemHeight;

                        sourceRect = new Rectangle(0, deltaY1 + colShift * itemHeight, this.ClientRectangle.Width, colVisible * itemHeight + deltaY2);
                        destRect = new Rectangle(0, 0, this.ClientRectangle.Width, colVisible * itemHeight + deltaY2);
                        this.BackBuffer.DrawImage(this.OffScreen, destRect, sourceRect, GraphicsUnit.Pixel);
                        this.OffscreenValidRectangle = destRect;
                    }
                    else
                        this.Invalidate();
                    #endregion
                }
            }
        }

        /// <summary>
        /// Get extended info for selected <see cref="Article"/>.
        /// </summary>
        /// <param name="article">The <see cref="Article"/> object to get the information about.</param>
        /// <returns>An instance of <see cref="ArticleItemInfo"/> containing the specified <see cref="Article"/> information.</returns>
        public ArticleItemInfo GetArticleItemInfo(Article article)
        {
            // Info objects are built once per article object and kept until a new collection is
            // set. Action and icon are therefore fixed until then. The colour is recomputed on
            // every call, so read-state changes show on the next paint.
            try
            {
                // Construct whole info object if not available on the hashtable
                if (!this.articleItemInfoHT.Contains(article))
                {
                    ArticleItemInfo aii = new ArticleItemInfo();

                    // This call will setup a few defaults on this object
                    SetArticleItemAction(article, aii);

                    aii.ArticleItem = article;
                    this.articleItemInfoHT.Add(article, aii);
                }

                // Check if item has been read and update fore color accordingly
                if (!this.ignoreReadItemState && ReadItemsManager.Instance.IsArticleMarkedAsRead(article))
                    ((ArticleItemInfo)this.articleItemInfoHT[article]).ForeColor = Color.FromArgb(108, 108, 108);
                else
                    ((ArticleItemInfo)this.articleItemInfoHT[article]).ForeColor = Color.Black;

                return (ArticleItemInfo)this.articleItemInfoHT[article];
            }
            catch (Exception exc)
            {
                // On any failure the error is logged and null is returned.
                MC_Logger.logException(exc.ToString(), "MC_ChannelList: Corrupted ArticleItemInfo");
            }

            return null;
        }
        /// <summary>
        /// Fill the ArticleItemInfo members with default information about an article.
        /// </summary>
        private void SetArticleItemAction(Article article, ArticleItemInfo aii)
        {
            // Media articles whose file is on disk and not queued for deletion get Play. If the
            // file is downloading they get Cancel, otherwise Download. Each state has audio and
            // video icons.
            if (DataTools.IsMediaExtension(article.Type))
            {
                // Is file on disk, show play icon
                if (File.Exists(article.MediaPath) && !MC_Cache.ConfigObj.ToBeDeletedList.Contains(article.MediaPath))
                {
                    aii.Action = ArticleItemAction.Play;
                    if (DataTools.IsAudioExtension(article.Type))
                        aii.ImageIndex = (int)MC_UITools.MediaIcons.PlayAudio;
                    else
                        aii.ImageIndex = (int)MC_UITools.MediaIcons.PlayVideo;
                }
                else
                {
                    // Is file being downloaded?
                    bool audioType = DataTools.IsAudioExtension(article.Type);
                    if (MC_RunQ.isURIDownloading(article.MediaLink))
                    {
                        aii.Action = ArticleItemAction.Cancel;
                        // A queued link counts as downloading as well, but it gets the queued
                        // icon.
                        if (MC_RunQ.isURIQueued(article.MediaLink))
                            aii.ImageIndex = audioType ? (int)MC_UITools.MediaIcons.QueuedAudio : (int)MC_UITools.MediaIcons.QueuedVideo; // Queued for download
                        else
                            aii.ImageIndex = audioType ? (int)MC_UITools.MediaIcons.DownloadingAudio : (int)MC_UITools.MediaIcons.DownloadingVideo; // Currently downloading
                    }
                    else
                    {
                        aii.Action = ArticleItemAction.Download;
                        if (DataTools.IsAudioExtension(article.Type))
                            aii.ImageIndex = (int)MC_UITools.MediaIcons.DownloadAudio;
                        else
                            aii.ImageIndex = (int)MC_UITools.MediaIcons.DownloadVideo;
                    }
                }
            }
            else
            {
                // Clickable links
                if (article.Description == "admob")
                {
                    aii.ImageIndex = (int)MC_UITools.MediaIcons.Ad;
                    aii.Action = ArticleItemAction.None;
                }
                else
                {
                    aii.ImageIndex = (int)MC_UITools.MediaIcons.Text;
                    aii.Action = ArticleItemAction.None;
                }
            }
        }
        /// <summary>
        /// Render the small item icon.
        /// </summary>
        private void PaintItemIcon(HDC hdc, Rectangle imageRect, int imageIndex)
        {
            // Draws at the small image list's native size.
            PaintItemIcon(hdc, imageRect, imageIndex, SmallImageList.ImageSize);
        }
        private void PaintItemIcon(HDC hdc, Rectangle imageRect, int imageIndex, Size iconSize)
        {
            // An out-of-range index, such as -1, draws nothing.
            if (imageIndex < 0 || imageIndex >= SmallImageList.Images.Count)
                return;

            Icon icon = SmallImageList.GetImageList(iconSize.Width)[imageIndex];
            // The icon is shifted 4 px right and centred vertically. For example, a 26 px row with
            // a 16 px icon gives a 5 px offset.
            imageRect.Offset(4, (imageRect.Height - iconSize.Height) / 2);
            hdc.DrawIcon(icon, imageRect.X, imageRect.Y, iconSize);
        }
        /// <summary>
        /// Paint the articles big icon.
        /// </summary>
        private void PaintItemImage(HDC hdc, Rectangle imageRect, IntPtr hBitmap)
        {
            // Skips the IntPtr.Zero entries recorded for links without a thumbnail.
            if (hBitmap == IntPtr.Zero)
                return;

            hdc.DrawImage(hBitmap, imageRect.X, imageRect.Y, imageRect.Size);
        }
        /// <summary>
        /// Skips background painting; OnPaint covers the whole area.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pe)
        {
        }
    }
}
