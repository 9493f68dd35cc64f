/*
 * Shows a full-screen, topmost splash with the splash image centred and a hand-drawn progress bar.
 * The image and scale factor depend on whether the screen is at least 480 px wide. A hidden
 * ProgressBar holds only the bar's bounds and value. Draw paints the whole frame into bmpScreen,
 * which OnPaint then copies. SetProgressValue marshals updates to the UI thread through Invoke,
 * and the handler stores the value and refreshes. Deactivate keeps the form on top and the taskbar
 * hidden until KillMe restores the taskbar and closes the form.
 */
namespace SyvoRia
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

		public class MC_SplashForm : System.Windows.Forms.Form
		{
			Bitmap bmpSplash;
			Graphics gfxScreen = null;
			Bitmap bmpScreen = null;
			private Rectangle splashRegion = new Rectangle(0, 0, 0, 0);
			private Rectangle splashSrc = new Rectangle(0, 0, 0, 0);
			private Rectangle redrawSrc = new Rectangle(0, 0, 0, 0);
			/// <summary>
			/// Never shown. Draw reads its Bounds, Value and Maximum to paint the bar.
			/// </summary>
			private ProgressBar progressBar = new ProgressBar();
			/// <summary>
			/// Set by KillMe so that Deactivate stops forcing the form back on top.
			/// </summary>
			private bool killed = false;

			struct ProgressInfo
			{
				public int PercentFinished;
				public int CurrentTaskPercent;
				public int CurrentTaskTotal;
			}

			private event EventHandler updateProgressInfo;

			int numUpdates = 0, timerInterval_ms = 0;

			public MC_SplashForm()
			{
				int splashResNr = 1;

				System.Reflection.Assembly thisExe;
				thisExe = System.Reflection.Assembly.GetExecutingAssembly();
				string resName = "SyvoRia.Images.Common.SplashScreen.gif";
				System.IO.Stream file;

				// Screens 480 px or wider get the hi-res image and double bar dimensions.
				if (Screen.PrimaryScreen.Bounds.Width >= 480)
				{
					resName = "SyvoRia.Images.Common.HiRes.SplashScreen.gif";
					splashResNr = 2;
				}

				file = thisExe.GetManifestResourceStream(resName);

				this.bmpSplash = new Bitmap(file);

				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();

				// The bar is 200x8 px at factor 1 or 400x16 at factor 2, centred horizontally with
				// its top five bar-heights above the bottom. For example, client 240x320 gives a
				// bar at (20, 280). Here the bar is placed from the design size, and OnResize
				// recomputes it.
				Rectangle progBarLocation = new Rectangle(0, 0, 200 * splashResNr, 8 * splashResNr);
				progBarLocation.Offset((this.ClientRectangle.Width - progBarLocation.Width) / 2, this.ClientRectangle.Bottom - 5 * progBarLocation.Height);
				this.progressBar.Bounds = progBarLocation;
				this.progressBar.Minimum = 0;
				this.progressBar.Maximum = 100;
				this.progressBar.Value = 0;
				this.progressBar.Visible = true;
				this.progressBar.Parent = this;

				this.updateProgressInfo += new System.EventHandler(this.MC_SplashForm_updateProgressInfo);

				this.progressBar.Visible = false;
			}

			protected override void OnResize(System.EventArgs e)
			{
				base.OnResize(e);

				// handle orintation changed
				if (this.ClientRectangle.Width != Screen.PrimaryScreen.Bounds.Width)
					return;

				// Nothing is rebuilt until the width matches the screen, or when the buffer
				// already matches the client size.
				if (this.bmpScreen != null && this.bmpScreen.Width == this.ClientRectangle.Width && this.bmpScreen.Height == this.ClientRectangle.Height)
					return;

				int splashResNr = 1;
				if (Screen.PrimaryScreen.Bounds.Width >= 480)
					splashResNr = 2;

				Rectangle progBarLocation = new Rectangle(0, 0, 200 * splashResNr, 8 * splashResNr);
				progBarLocation.Offset((this.ClientRectangle.Width - progBarLocation.Width) / 2, this.ClientRectangle.Bottom - 5 * progBarLocation.Height);
				this.progressBar.Bounds = progBarLocation;
				// The splash image is centred on the screen, for example x=40 for a 400-px image
				// on a 480-px screen.
				this.splashRegion.X = (Screen.PrimaryScreen.Bounds.Width - this.bmpSplash.Width) / 2;
				this.splashRegion.Y = (Screen.PrimaryScreen.Bounds.Height - this.bmpSplash.Height) / 2;
				this.splashRegion.Width = this.bmpSplash.Width;
				this.splashRegion.Height = this.bmpSplash.Height;
				this.splashSrc.X = 0;
				this.splashSrc.Y = 0;
				this.splashSrc.Width = bmpSplash.Width;
				this.splashSrc.Height = bmpSplash.Height;
				// The frame buffer is sized to the form's bounds and filled right away, so OnPaint
				// has a complete image.
				this.bmpScreen = new Bitmap(this.Bounds.Width, this.Bounds.Height);
				this.gfxScreen = Graphics.FromImage(this.bmpScreen);
				this.Draw(true);
			}

			private void MC_SplashForm_updateProgressInfo(object sender, EventArgs e)
			{
				if (sender == null)
					return;

				// The boxed ProgressInfo arrives as the sender, and a null sender is ignored.
				ProgressInfo info = (ProgressInfo)sender;
				// Adds the given share of the current task. For example, 40 + 50*20/100 = 50. The
				// sum must stay within 0–100, because ProgressBar rejects values outside
				// Minimum..Maximum.
				progressBar.Value = info.PercentFinished + (int)(info.CurrentTaskPercent * (((double)info.CurrentTaskTotal) / 100.0));
				Refresh();
			}


			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
			}

            private void InitializeComponent()
            {
                this.SuspendLayout();
                // 
                // MC_SplashForm
                // 
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
                this.ClientSize = new System.Drawing.Size(176, 220);
                this.Name = "MC_SplashForm";
                this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                this.Deactivate += new System.EventHandler(this.MC_SplashForm_Deactivate);
                this.Load += new System.EventHandler(this.SplashForm_Load);
                this.Activated += new System.EventHandler(this.MC_SplashForm_Activated);
                this.ResumeLayout(false);

            }

			public int GetUpMilliseconds()
			{
				return this.numUpdates * this.timerInterval_ms;
			}

			private void SplashForm_Load(object sender, System.EventArgs e)
			{
				// Hides the taskbar and strips every window decoration so the splash covers the
				// whole screen.
				MC_WinAPIHelper.ShowTaskbar(this.Handle, false);
				this.Text = "";
				MaximizeBox = false;
				MinimizeBox = false;
				ControlBox = false;
				FormBorderStyle = FormBorderStyle.None;
				WindowState = FormWindowState.Maximized;
				Menu = null;

				splashRegion.X = (Screen.PrimaryScreen.Bounds.Width - this.bmpSplash.Width) / 2;
				splashRegion.Y = (Screen.PrimaryScreen.Bounds.Height - this.bmpSplash.Height) / 2;
				splashRegion.Width = this.bmpSplash.Width;
				splashRegion.Height = this.bmpSplash.Height;

				splashSrc.X = 0;
				splashSrc.Y = 0;
				splashSrc.Width = bmpSplash.Width;
				splashSrc.Height = bmpSplash.Height;
				TopMost = true;
			}

			/// <summary>
			/// Redraws the full frame and then copies it to the screen.
			/// </summary>
			protected override void OnPaint(PaintEventArgs e)
			{
				this.Draw(true);
				e.Graphics.DrawImage(this.bmpScreen, 0, 0);
			}

			protected override void OnPaintBackground(PaintEventArgs e)
			{
			}

			/// <summary>
			/// Restores the taskbar and topmost state before closing, and marks the form killed so
			/// Deactivate no longer pulls it back.
			/// </summary>
			public void KillMe(object o, EventArgs e)
			{
				this.killed = true;
				MC_WinAPIHelper.ShowTaskbar(this.Handle, true);
				this.TopMost = false;

				// ok, we're done here!
				this.Close();
			}

			protected void Draw(bool bFullImage)
			{
				if (this.gfxScreen == null)
					return;

				// Locks the form so two calls cannot paint into gfxScreen at the same time.
				System.Threading.Monitor.Enter(this);

				try
				{
					HDC dc;
					dc = new HDC(gfxScreen);

					// fill background
					dc.FillSolidRectangle(Color.Black, this.Bounds);

					// Draw(false) clears the image area to black and repaints only the bar.
					if (bFullImage)
					{
						// draw splash image
						dc.DrawImage(bmpSplash, this.splashRegion.Left, this.splashRegion.Top, this.splashRegion.Size);
					}

					// draw progress bar
					Rectangle innerRect = this.progressBar.Bounds;

					// draw the control border
					dc.FillSolidRectangle(System.Drawing.Color.FromArgb(153, 37, 22), innerRect);
					// shrink the rectangle and clear the inside
					innerRect.Inflate(-1, -1);
					dc.FillSolidRectangle(System.Drawing.Color.Black, innerRect);

					// draw the progress
					innerRect.Width = innerRect.Width * this.progressBar.Value / this.progressBar.Maximum;
					// The filled part scales with Value/Maximum. For example, a 198-px interior at
					// 50 of 100 fills 99 px.
					dc.FillSolidRectangle(System.Drawing.Color.FromArgb(153, 37, 22), innerRect);

					dc.Release();
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}
			}

			public void SetProgressValue(int percentFinished, int currentTaskPercent, int currentTaskTotal)
			{
				ProgressInfo info;
				info.PercentFinished = percentFinished;
				info.CurrentTaskPercent = currentTaskPercent;
				info.CurrentTaskTotal = currentTaskTotal;

				// Invoke runs the handler on the form's thread and waits for it to finish, passing
				// the info as the sender.
				this.Invoke(this.updateProgressInfo, new object[] { info, EventArgs.Empty });
			}

			private void MC_SplashForm_Deactivate(object sender, System.EventArgs e)
			{
				// Until KillMe runs, losing activation re-hides the taskbar and keeps the splash
				// on top.
				if (!this.killed)
				{
					MC_WinAPIHelper.ShowTaskbar(this.Handle, false);
					this.TopMost = true;
				}
			}

			private void MC_SplashForm_Activated(object sender, System.EventArgs e)
			{
				// On activation, hides the on-screen input panel and the taskbar, and puts the
				// form on top.
				WinApi.SipShowIM((int)WinApi.SIPor.SIPF_OFF);
				TopMost = true;
				MC_WinAPIHelper.ShowTaskbar(this.Handle, false);
			}
		}
}
