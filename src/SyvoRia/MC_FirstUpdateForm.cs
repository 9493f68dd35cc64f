/*
 * Shows a full-screen, borderless prompt that asks whether to update content now or later, and
 * reports the choice through DialogResult. On Load it grabs a screenshot. Each OnPaint then blends
 * that screenshot at half strength over white, draws the two options with their descriptions, and
 * puts a dashed box around the selected one. OnPaint also stores the Yes and No hit rectangles
 * that the mouse handlers test, so taps only work after a first paint. Up or Down toggles the
 * selection, Return confirms it, Escape answers No, and losing activation answers Cancel unless a
 * choice was already made.
 */
namespace SyvoRia
{
    public class MC_FirstUpdateForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Point of the last press; OnMouseUp closes only when the press and the release fall on
        /// the same option.
        /// </summary>
        private System.Drawing.Point prevMouseDownPoint = new System.Drawing.Point(0, 0);
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Drawing.Bitmap bmpScreen;
        private System.Drawing.Bitmap bmpButton;
        private System.Drawing.Graphics gfxScreen;
        private System.Drawing.Font fntBig;
        private System.Drawing.Font fntMedium;
        private System.Drawing.Font fntSmall;
        /// <summary>
        /// Hit areas are recomputed on every paint: Yes is the whole bar image as drawn, and No is
        /// the "Update Later" text grown by half the padding on each side.
        /// </summary>
        private System.Drawing.Rectangle rectButtonYes;
        private System.Drawing.Rectangle rectButtonNo;
        /// <summary>
        /// Only the carousel background's height is kept, and OnPaint uses it to push the white
        /// panel below the caption and carousel strip.
        /// </summary>
        private System.Drawing.Size crlsBkgndSize;
        /// <summary>
        /// A value of 0 means unknown; OnPaint then reads the system metric once and keeps it here.
        /// </summary>
        private int captionHeight;
        private int menuHeight;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            mainMenu1 = new System.Windows.Forms.MainMenu();
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
            this.Menu = mainMenu1;
            this.Name = "";
            this.Text = "SyvoFen";
            this.Load += new System.EventHandler(this.MC_FirstUpdateForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// true selects "Update Content" (Yes), and false selects "Update Later" (No).
        /// </summary>
        private bool updateNowSelected = true;
        private bool UpdateNowSelected
        {
            get { return this.updateNowSelected; }
            set
            {
                // Repaint only on a real change, so repeated taps on the already-selected option
                // do not redraw.
                if (this.updateNowSelected != value)
                {
                    this.updateNowSelected = value;
                    this.Refresh();
                }
            }
        }

        /// <summary>
        /// Cleared once the user has chosen, so a Deactivate that follows the close does not
        /// overwrite Yes or No with Cancel.
        /// </summary>
        private bool cancelOnDeactivate = true;
        public MC_FirstUpdateForm(int captionHeight, int menuHeight)
        {
            this.captionHeight = captionHeight;
            this.menuHeight = menuHeight;
            this.InitializeComponent();
            // Dropping the menu and border and maximizing makes the form cover the whole screen,
            // matching the screenshot drawn under it.
            this.Menu = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ControlBox = false;
            this.MinimizeBox = false;
            this.KeyPreview = true;
            // The bar image's size sets the Yes hit area and the width of both description blocks.
            this.bmpButton = SyvoRia.MC_ResourceManager.Instance.LoadBitmap("FirstUseBar.png", false);
            // Loaded only to read its size; the bitmap itself is not kept.
            System.Drawing.Bitmap crsl = SyvoRia.MC_ResourceManager.Instance.LoadBitmap("BundleCarouselBkgnd.jpg", false);
            this.crlsBkgndSize = crsl.Size;
            Microsoft.WindowsCE.Forms.LogFont lf = new Microsoft.WindowsCE.Forms.LogFont();
            // On VGA screens every font height is doubled, e.g. the large font goes from 26 to 52.
            int resMultiplier = 1;
            if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
            {
                resMultiplier = 2;
            }

            lf.Quality = Microsoft.WindowsCE.Forms.LogFontQuality.AntiAliased;
            lf.FaceName = "Tahoma";
            lf.Weight = Microsoft.WindowsCE.Forms.LogFontWeight.Bold;
            // A negative LOGFONT height requests that character height, not cell height.
            lf.Height = -26 * resMultiplier;
            this.fntBig = lf.ToFont();
            lf.Weight = Microsoft.WindowsCE.Forms.LogFontWeight.Bold;
            lf.Height = -19 * resMultiplier;
            this.fntMedium = lf.ToFont();
            lf.Weight = Microsoft.WindowsCE.Forms.LogFontWeight.Normal;
            lf.Height = -12 * resMultiplier;
            // On the Standard platform the small font is one step smaller: 11 instead of 12, or 22
            // instead of 24 on VGA.
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                lf.Height = -11 * resMultiplier;
            }

            this.fntSmall = lf.ToFont();
        }

        private void MC_FirstUpdateForm_Load(object sender, System.EventArgs e)
        {
            // The screenshot must exist before the first OnPaint, which blends it in as the
            // backdrop.
            this.bmpScreen = SyvoRia.HDC.GetScreenshot();
            this.gfxScreen = System.Drawing.Graphics.FromImage(this.bmpScreen);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // Everything is drawn into an off-screen bitmap first and copied to the screen in one
            // DrawImage at the end.
            System.Drawing.Bitmap bmpOffScreen = new System.Drawing.Bitmap(this.Bounds.Width, this.Bounds.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Graphics gfxOffScreen = System.Drawing.Graphics.FromImage(bmpOffScreen);
            SyvoRia.HDC dcOffScreen = new SyvoRia.HDC(gfxOffScreen);
            dcOffScreen.FillSolidRectangle(System.Drawing.Color.White, this.ClientRectangle);
            // Alpha 128 out of 255 draws the screenshot at about half strength over white, dimming
            // what was on screen.
            dcOffScreen.AlphaBlend(this.ClientRectangle, this.bmpScreen, new System.Drawing.Rectangle(0, 0, this.bmpScreen.Width, this.bmpScreen.Height), 128);
            System.Drawing.Rectangle rectButtonFullArea = new System.Drawing.Rectangle(0, 0, this.bmpButton.Width, this.bmpButton.Height);
            // Centre the bar horizontally and put its bottom edge at mid-height; e.g. client
            // 240x320 and bar 200x60 give X 20 and Y 100.
            rectButtonFullArea.X = (this.ClientRectangle.Width - rectButtonFullArea.Width) / 2;
            rectButtonFullArea.Y = (this.ClientRectangle.Height / 2) - rectButtonFullArea.Height;
            System.Drawing.Rectangle rectBackground = this.ClientRectangle;
            // Zero heights from the constructor fall back to the system metrics, and the results
            // stay in the fields for later paints.
            if (this.captionHeight == 0)
            {
                this.captionHeight = SyvoRia.WinApi.GetSystemMetrics(SyvoRia.WinApi.SM_CYCAPTION);
            }

            if (this.menuHeight == 0)
            {
                this.menuHeight = SyvoRia.WinApi.GetSystemMetrics(SyvoRia.WinApi.SM_CYMENU);
            }

            // The white panel starts under the caption and carousel strip and stops above the menu
            // bar; e.g. caption 26, carousel 80, height 320 and menu 26 give Y 106 and height 188.
            rectBackground.Y = this.captionHeight + this.crlsBkgndSize.Height;
            rectBackground.Height = rectBackground.Height - rectBackground.Y - this.menuHeight;
            dcOffScreen.FillSolidRectangle(System.Drawing.Color.White, rectBackground);
            // If the centred bar would start inside the dimmed top strip, it moves to half the
            // padding below the panel's top.
            if (rectButtonFullArea.Y < rectBackground.Y)
            {
                rectButtonFullArea.Y = rectBackground.Y + (SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2);
            }

            dcOffScreen.DrawImage(this.bmpButton, rectButtonFullArea.X, rectButtonFullArea.Y, rectButtonFullArea.Size);
            this.rectButtonYes = rectButtonFullArea;
            System.Drawing.Rectangle rectText = System.Drawing.Rectangle.Empty;
            // Exactly one of the two option blocks below sets this, depending on
            // UpdateNowSelected, so the dashed box marks the current choice.
            System.Drawing.Rectangle rectSelected = System.Drawing.Rectangle.Empty;
            dcOffScreen.SetBkMode(SyvoRia.HDC.BKMode.TRANSPARENT);
            dcOffScreen.SetFont(this.fntBig);
            dcOffScreen.SetTextColor(System.Drawing.Color.Blue);
            rectText = new System.Drawing.Rectangle(0, 0, 10, 10);
            // Measuring from a dummy 10x10 rectangle yields the text size, which is then centred
            // horizontally; the title sits at the bar's top.
            dcOffScreen.MeasureText("Update Content", ref rectText);
            rectText.X = (this.ClientRectangle.Width - rectText.Width) / 2;
            rectText.Y = rectButtonFullArea.Y;
            if (this.UpdateNowSelected)
            {
                rectSelected = rectText;
                // Widen by half the padding on each side and shift down by the same amount; e.g.
                // padding 8 widens by 4 per side and moves 4 down.
                rectSelected.Inflate(SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2, 0);
                rectSelected.Y += (SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2);
            }

            // DT_CENTER
            uint textDrawFlags = 1u;
            dcOffScreen.DrawText("Update Content", rectText, textDrawFlags);
            dcOffScreen.SetFont(this.fntSmall);
            dcOffScreen.SetTextColor(System.Drawing.Color.Black);
            // The description uses the bar's X and width, so the word-wrapped text stays within
            // the bar, and it starts 2 pixels below the title.
            System.Drawing.Rectangle rectSpec = rectButtonFullArea;
            rectSpec.Y = rectText.Bottom + 2;
            // DT_CENTER | DT_WORDBREAK
            textDrawFlags = 17u;
            dcOffScreen.DrawText("To download latest content\r\n(about 1 minute)", rectSpec, textDrawFlags);
            dcOffScreen.SetBkMode(SyvoRia.HDC.BKMode.TRANSPARENT);
            dcOffScreen.SetFont(this.fntMedium);
            dcOffScreen.SetTextColor(System.Drawing.Color.Blue);
            rectText = new System.Drawing.Rectangle(0, 0, 10, 10);
            dcOffScreen.MeasureText("Update Later", ref rectText);
            rectText.X = (this.ClientRectangle.Width - rectText.Width) / 2;
            // "Update Later" sits one full padding below the bar.
            rectText.Y = rectButtonFullArea.Bottom + SyvoRia.MC_UITools.ScreenLayout.ControlPadding;
            if (!this.UpdateNowSelected)
            {
                rectSelected = rectText;
                rectSelected.Inflate(SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2, 0);
                rectSelected.Y += (SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2);
            }

            // The No hit area is the measured text grown by half the padding on all four sides, so
            // it is smaller than the Yes bar.
            this.rectButtonNo = rectText;
            this.rectButtonNo.Inflate(SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2, SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2);
            textDrawFlags = 1u;
            dcOffScreen.DrawText("Update Later", rectText, textDrawFlags);
            dcOffScreen.SetFont(this.fntSmall);
            dcOffScreen.SetTextColor(System.Drawing.Color.Black);
            rectSpec = rectButtonFullArea;
            rectSpec.Y = rectText.Bottom + (SyvoRia.MC_UITools.ScreenLayout.ControlPadding / 2);
            textDrawFlags = 17u;
            dcOffScreen.DrawText("To update later, go to Menu > Update All\r\nTo manage, go to Menu > Subscriptions", rectSpec, textDrawFlags);
            // Release comes before the dashed box is drawn through gfxOffScreen itself, keeping
            // the HDC text drawing and the Graphics drawing on that bitmap apart.
            dcOffScreen.Release();
            int dashSize = 1;
            System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Black, dashSize);
            pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            gfxOffScreen.DrawRectangle(pen, rectSelected);
            // A new bitmap, graphics and pen are made on each paint and disposed once the frame is
            // copied.
            e.Graphics.DrawImage(bmpOffScreen, 0, 0);
            pen.Dispose();
            gfxOffScreen.Dispose();
            bmpOffScreen.Dispose();
        }

        /// <summary>
        /// Left empty because OnPaint covers the whole client area with its own bitmap, so an erase
        /// pass would only add an extra fill.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // With only two options, Up and Down both just toggle the selection.
                case System.Windows.Forms.Keys.Down:
                    UpdateNowSelected = !UpdateNowSelected;
                    break;
                case System.Windows.Forms.Keys.Up:
                    UpdateNowSelected = !UpdateNowSelected;
                    break;
                case System.Windows.Forms.Keys.Return:
                    {
                        this.cancelOnDeactivate = false;
                        System.Windows.Forms.DialogResult result = (this.UpdateNowSelected) ? System.Windows.Forms.DialogResult.Yes : System.Windows.Forms.DialogResult.No;
                        this.EndDialog(result);
                        break;
                    }
            }
        }

        protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
        {
            // Escape arrives as a character rather than a key code, so it is handled here; it
            // answers No, which also marks the prompt as shown.
            const char keyEscape = '\u001b';
            switch (e.KeyChar)
            {
                case keyEscape:
                    EndDialog(System.Windows.Forms.DialogResult.No);
                    break;
            }

            base.OnKeyPress(e);
        }

        protected override void OnDeactivate(System.EventArgs e)
        {
            // Switching away without choosing closes with Cancel, and Cancel leaves
            // FirstUpdateDialogShowed unset.
            if (this.cancelOnDeactivate)
            {
                this.EndDialog(System.Windows.Forms.DialogResult.Cancel);
            }

            base.OnDeactivate(e);
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            // A press only selects an option and never closes. Both the press and the release are
            // tested as 1x1 rectangles.
            this.prevMouseDownPoint.X = e.X;
            this.prevMouseDownPoint.Y = e.Y;
            System.Drawing.Rectangle rectMouseTouch = new System.Drawing.Rectangle(e.X, e.Y, 1, 1);
            // No is tested first, so if the two hit areas ever overlap, the tap selects No.
            if (this.rectButtonNo.IntersectsWith(rectMouseTouch))
            {
                this.UpdateNowSelected = false;
            }
            else
            {
                if (this.rectButtonYes.IntersectsWith(rectMouseTouch))
                {
                    this.UpdateNowSelected = true;
                }
            }
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            System.Drawing.Rectangle prevMouseDownRect = new System.Drawing.Rectangle(this.prevMouseDownPoint.X, this.prevMouseDownPoint.Y, 1, 1);
            System.Drawing.Rectangle rectMouseTouch = new System.Drawing.Rectangle(e.X, e.Y, 1, 1);
            // Closing needs both the press and the release on the same option, so sliding off an
            // option before lifting drops the tap.
            if (this.rectButtonNo.IntersectsWith(rectMouseTouch) && this.rectButtonNo.IntersectsWith(prevMouseDownRect))
            {
                this.EndDialog(System.Windows.Forms.DialogResult.No);
            }
            else
            {
                if (this.rectButtonYes.IntersectsWith(rectMouseTouch) && this.rectButtonYes.IntersectsWith(prevMouseDownRect))
                {
                    this.EndDialog(System.Windows.Forms.DialogResult.Yes);
                }
            }
        }

        private void EndDialog(System.Windows.Forms.DialogResult result)
        {
            // Only Yes and No count as an answer: they stop the deactivate cancel and record in
            // the config that the prompt was shown, while Cancel only sets DialogResult.
            if (result == System.Windows.Forms.DialogResult.Yes || result == System.Windows.Forms.DialogResult.No)
            {
                this.cancelOnDeactivate = false;
                SyvoRia.MC_Cache.ConfigObj.FirstUpdateDialogShowed = true;
            }

            this.DialogResult = result;
        }
    }
}
