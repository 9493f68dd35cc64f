using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
    /// <summary>
    /// A list view specially formatted to display the feeds of a bundle (a FeedSummaryCollection):
    /// icon, title, unread count and a mark for new content.
    /// </summary>
    public class MC_BundleListView : OwnerDrawnList
    {
        #region Private members
        private FeedSummaryCollection feedSummaryCollection = null;
        private bool simpleListMode = false;
        private Font unreadFont;
        private Color readForeColor = Color.FromArgb(108, 108, 108);
        #endregion

        /// <summary>
        /// Gets and sets the feeds displayed in this control.
        /// </summary>
        public FeedSummaryCollection FeedSummaryCollection
        {
            get
            {
                return this.feedSummaryCollection;
            }
            set
            {
                this.TouchController.StopTouchTimers();

                this.feedSummaryCollection = value;

                Items.Clear();
                foreach (FeedSummary feed in this.feedSummaryCollection)
                    Items.Add(feed);

                // Scroll range and visible rows follow the new item count
                OnResize(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the <see cref="FeedSummary"/> associated to the currently selected item.
        /// </summary>
        /// <remarks>
        /// Can return null if value is empty or nothing is selected.
        /// </remarks>
        public new FeedSummary FocusedItem
        {
            get
            {
                if (this.feedSummaryCollection != null && this.SelectedIndex >= 0 && this.SelectedIndex < this.feedSummaryCollection.Count)
                    return this.feedSummaryCollection[SelectedIndex];
                else
                    return null;
            }
        }

        /// <summary>
        /// Shows only icon and title, without read state, unread count and new mark.
        /// </summary>
        public bool SimpleListMode
        {
            get
            {
                return this.simpleListMode;
            }
            set
            {
                this.simpleListMode = value;
            }
        }

        /// <summary>
        /// Creates a new instance of an <see cref="MC_BundleListView"/>.
        /// </summary>
        public MC_BundleListView()
        {
            this.Font = new Font(this.Font.Name, 8, FontStyle.Regular);
            this.unreadFont = new Font(this.Font.Name, 8, FontStyle.Bold);
            this.ItemHeight = MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard ? 25 : 26;

            Rectangle rc = Screen.PrimaryScreen.Bounds;
            if (rc.Width == 240 && Screen.PrimaryScreen.Bounds.Height == 240)
                this.ItemHeight = 20;
            else if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.SquareQVGA)
                this.ItemHeight = 24;
            else if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                this.ItemHeight = 52;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.IsUpdating)
                return;

            if (this.ErrorMessage.Length > 0)
            {
                BackBuffer.FillRectangle(new SolidBrush(Color.White), this.ClientRectangle);
                Rectangle errorMsgRc = this.ClientRectangle;
                errorMsgRc.Inflate(-MC_UITools.ScreenLayout.ControlPadding, -MC_UITools.ScreenLayout.ControlPadding);
                BackBuffer.DrawString(this.ErrorMessage, MC_ResourceManager.Instance.SmallFont, new SolidBrush(this.ForeColor), errorMsgRc);
            }
            else
            {
                if (this.feedSummaryCollection == null || this.feedSummaryCollection.Count == 0)
                {
                    // If there are no items to paint, then we can skip the rest of the logic
                    e.Graphics.FillRectangle(new SolidBrush(Color.White), this.ClientRectangle);
                    return;
                }

                HDC hdc = new HDC(this.BackBuffer);
                hdc.SetBkMode(HDC.BKMode.TRANSPARENT);

                int currentYpos = 0;
                int currentIndex = this.VScrollBar.Value;
                while (currentYpos < this.ClientRectangle.Bottom && currentIndex < this.feedSummaryCollection.Count)
                {
                    Rectangle itemRect = new Rectangle(0, currentYpos, this.ClientSize.Width, this.ItemHeight);
                    if (this.VScrollBar.Visible)
                        itemRect.Width -= this.VScrollBar.Width;

                    // Paint item only if in valid area
                    if (e.ClipRectangle.IntersectsWith(itemRect) &&
                        (this.OffscreenValidRectangle.Height <= 0 || !this.OffscreenValidRectangle.IntersectsWith(itemRect)))
                    {
                        PaintItem(hdc, itemRect, this.feedSummaryCollection[currentIndex], currentIndex == this.SelectedIndex);
                    }

                    currentYpos += itemRect.Height;
                    currentIndex++;
                }

                // Blank area below the last item
                if (currentYpos < this.ClientRectangle.Bottom)
                    hdc.FillSolidRectangle(Color.White, new Rectangle(0, currentYpos, this.ClientSize.Width, this.ClientRectangle.Bottom - currentYpos));

                hdc.Release();
            }

            e.Graphics.DrawImage(this.OffScreen, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
            this.OffscreenValidRectangle = Rectangle.Empty;
        }

        /// <summary>
        /// Renders one feed: icon, title and, unless in simple mode, new mark and unread count.
        /// </summary>
        private void PaintItem(HDC dc, Rectangle itemRect, FeedSummary feed, bool selected)
        {
            int margin = 4;
            int unreadCount = this.simpleListMode ? 0 : ReadItemsManager.Instance.GetFeedUnreadCount(feed.FeedId);

            dc.SetFont(unreadCount > 0 ? this.unreadFont : this.Font);
            if (selected)
            {
                dc.FillSolidRectangle(SystemColors.Highlight, itemRect);
                dc.SetTextColor(SystemColors.HighlightText);
            }
            else
            {
                dc.FillSolidRectangle(Color.White, itemRect);
                dc.SetTextColor(this.simpleListMode || unreadCount > 0 ? Color.Black : this.readForeColor);
            }

            // Favicon, else the icon of the feed's media type
            Size iconSize = this.SmallImageList.ImageSize;
            Icon icon = feed.FavIcon;
            if (icon == null)
                icon = this.SmallImageList.Images[GetImageIndexFromType(feed.MediaType)];
            if (icon != null)
                dc.DrawIcon(icon, itemRect.X + margin, itemRect.Top + (itemRect.Height - iconSize.Height) / 2, iconSize);

            Rectangle titleRect = itemRect;
            titleRect.X = margin + iconSize.Width + 2 * margin;
            titleRect.Width = itemRect.Right - titleRect.X - margin;

            if (!this.simpleListMode)
            {
                string info = "";
                if (feed.HasNewContent)
                    info = "new ";
                if (unreadCount > 0)
                    info += "(" + unreadCount + ")";
                if (info.Length > 0)
                {
                    Rectangle infoRect = new Rectangle(0, 0, 0, 0);
                    dc.MeasureText(info, ref infoRect);
                    infoRect.X = titleRect.Right - infoRect.Width;
                    infoRect.Y = itemRect.Y;
                    infoRect.Height = itemRect.Height;
                    dc.DrawText(info, infoRect, (uint)(HDC.TextFlag.DT_NOPREFIX | HDC.TextFlag.DT_VCENTER));
                    titleRect.Width -= infoRect.Width + margin;
                }
            }

            uint titleFlags = (uint)(HDC.TextFlag.DT_NOPREFIX | HDC.TextFlag.DT_VCENTER | HDC.TextFlag.DT_WORD_ELLIPSIS);
            dc.DrawText(feed.Title, titleRect, titleFlags);
        }

        private int GetImageIndexFromType(string mediaType)
        {
            if (DataTools.IsAudioExtension(mediaType))
                return (int)MC_UITools.BundleIcons.Audio;
            if (DataTools.IsVideoExtension(mediaType))
                return (int)MC_UITools.BundleIcons.Video;
            return (int)MC_UITools.BundleIcons.Text;
        }

        /// <summary>
        /// Skips background painting; OnPaint covers the whole area.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pe)
        {
        }
    }
}
