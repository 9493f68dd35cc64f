/*
 * Draws a one-line text label with an optional top border line and a busy animation at its right
 * edge, double-buffered through a bitmap that is rebuilt on each resize. OnPaint renders the whole
 * label into that bitmap and copies the clipped part to the screen. While the animation is on and
 * the label is visible, a background thread invokes UpdateBusyAnimation on the UI thread about
 * every 75 ms, and that handler redraws only the animation rectangle. Visible, Show, Hide and
 * ShowBusyAnimation start and stop that thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Security.Cryptography;
using System.Threading;

using SyvoRia;

namespace SyvoRia
{
	/// <summary>
	/// MC_StatusLabel is a single line horizontal alignment label with a busy animation
	/// </summary>
	public class MC_StatusLabel : Panel
	{
		#region Animation
		/// <summary>
		/// Shared by every instance and loaded by the first constructor call.
		/// </summary>
		private static AlphaBitmapAnim busyAnim = null;
		/// <summary>
		/// The thread entry point is static and takes its label from here, so StartNewUpdateThread
		/// must store the label before calling Start.
		/// </summary>
		private static UpdateThreadParameters threadParameters = new UpdateThreadParameters();

		private struct UpdateThreadParameters
		{
			public MC_StatusLabel statusLabel;
		}


		#region Methods
		private event EventHandler UpdateBusyAnimation;
		private void StartNewUpdateThread()
		{
			// Aborts any running thread first, so a label runs at most one update thread.
			StopUpdateThread();
			threadParameters.statusLabel = this;

			updateThread = new Thread(new ThreadStart(UpdateThread));
			updateThread.IsBackground = true;
			updateThread.Priority = ThreadPriority.AboveNormal;
			updateThread.Start();

		}
		private void StopUpdateThread()
		{
			// Exceptions from Abort are swallowed and the field is cleared in any case, so a call
			// with no thread running does nothing further.
			try
			{
				if (updateThread != null)
					updateThread.Abort();
			}
			catch (Exception) { }
			finally
			{
				updateThread = null;
			}
		}

		private static void UpdateThread()
		{
			try
			{
				MC_StatusLabel statusLabel = threadParameters.statusLabel;

				long lastTime = Environment.TickCount;

				while (true)
				{
					// sleep for a bit so we can be interrupted...
					Thread.Sleep(15);

					// The loop checks every 15 ms but fires only once at least 75 ms have passed;
					// Invoke runs the handler on the UI thread and blocks until it returns.
					if (Environment.TickCount - lastTime >= 75)
					{

						lastTime = Environment.TickCount;

						statusLabel.Invoke(statusLabel.UpdateBusyAnimation);
					}
				}
			}
			catch (ThreadAbortException)
			{
				// do nothing - this is the way we're stopping the thread
			}
			catch (Exception ex)
			{
				MC_Logger.logException(ex.ToString(), "Couldn't download/update thumbnails in extended view");
			}
		}
		#endregion Methods

		#endregion Animation
		public bool Visible
		{
			get { return base.Visible; }
			set
			{
				base.Visible = value;
				// Setting Visible starts or stops the update thread only while the animation is
				// enabled.
				if (showBusyAnimation)
				{
					if (value) StartNewUpdateThread();
					else StopUpdateThread();
				}
			}
		}
		public void Show()
		{
			base.Show();
			if (showBusyAnimation)
			{
				StartNewUpdateThread();
			}
		}
		public void Hide()
		{
			base.Hide();
			if (showBusyAnimation)
			{
				StopUpdateThread();
			}
		}
		public bool ShowBusyAnimation
		{
			get { return showBusyAnimation; }
			set 
			{
				if (value != showBusyAnimation)
				{
					showBusyAnimation = value;
					Refresh();
				}

				// This runs on every set, even when the value is unchanged: enabling while visible
				// restarts the thread, and anything else stops it.
				if (Visible && value) StartNewUpdateThread();
				else StopUpdateThread();
			}
		}
		public bool ShowTopBorderLine
		{
			get { return showTopBorderLine; }
			set
			{ 
				if (value != showTopBorderLine)
				{ 
					showTopBorderLine = value;
					Refresh();
				}
			}
		}
		public string DisplayText
		{
			get{ return displayText; }
			set{ displayText = value; Refresh();}
		}
		
		public MC_StatusLabel()
		{
			if (busyAnim == null) busyAnim = MC_ResourceManager.Instance.LoadAlphaBitmapAnim("Busy.png", 31, false);
			UpdateBusyAnimation += new EventHandler(MC_StatusLabel_UpdateBusyAnimation);
		}

		private void MC_StatusLabel_UpdateBusyAnimation(object sender, EventArgs e)
		{
			// Needs backBuffer and backBitmap from OnResize; any drawing failure is swallowed, and
			// both device contexts are released in finally.
			if (!showBusyAnimation || busyAnim == null) return;

			HDC deviceContext = null;
			HDC graphicsContext = null;

			try
			{
				Rectangle animRect = new Rectangle(
					this.ClientRectangle.Right - busyAnim.Size.Width,
					(this.ClientRectangle.Height - busyAnim.Size.Height) / 2,
					busyAnim.Size.Width,
					busyAnim.Size.Height);

				// Clears just the animation area to the back colour before the new frame is drawn
				// over it.
				backBuffer.FillRectangle(new SolidBrush(this.BackColor), animRect);
				graphicsContext = new HDC(backBitmap);
				graphicsContext.SetBkMode(HDC.BKMode.TRANSPARENT);


				if (ShowTopBorderLine)
				{
					graphicsContext.DrawHorizontalLine(Color.Black, animRect.Left, 0, animRect.Right);
				}

				if (showBusyAnimation && busyAnim != null)
				{
					// The frame comes from the clock: with 10 frames, 1550 / 10 = 155 ms per
					// frame, and a position of 800 in the 1550 ms cycle gives frame 5.
					int pos = Environment.TickCount % 1550;
					int animSpeed = 1550 / busyAnim.FrameCount;
					int frmToDraw = pos / animSpeed;

					busyAnim.Draw(graphicsContext, animRect, frmToDraw);

				}

				deviceContext = new HDC(this.Handle);
				// Copies only the animation rectangle from the bitmap to the window, leaving the
				// text untouched.
				deviceContext.BitBlt(ref graphicsContext, animRect, animRect);
			}
			catch (Exception ex)
			{ }
			finally
			{
				if (deviceContext != null) deviceContext.Release();
				if (graphicsContext != null) graphicsContext.Release();
			}
		}

		private void animationTimer_Tick(object sender, System.EventArgs e)
		{
			Refresh();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			
			// The buffer matches the client size and is replaced on each resize; it stays null
			// until the first resize.
			backBitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
			backBuffer = Graphics.FromImage(backBitmap);
		}

		/// <summary>
		/// Base is not called, so GotFocus handlers are not raised.
		/// </summary>
		protected override void OnGotFocus(EventArgs e)
		{
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown (e);

		}

		protected override void OnPaint(PaintEventArgs e)
		{
			HDC graphicsContext = null;
			
			try
			{
				backBuffer.FillRectangle(new SolidBrush(this.BackColor), this.ClientRectangle);

				graphicsContext = new HDC(backBuffer);
				graphicsContext.SetBkMode(HDC.BKMode.TRANSPARENT);
				graphicsContext.SetFont(MC_ResourceManager.Instance.SmallFont);

				if (ShowTopBorderLine)
				{
					graphicsContext.DrawHorizontalLine(Color.Black, this.ClientRectangle.Left, 0, this.ClientRectangle.Right);
				}

				Rectangle textRect = this.ClientRectangle;
				// The text keeps twice the control padding clear on each side, is vertically
				// centred, is cut with an ellipsis and shows & literally.
				textRect.Inflate(-2*MC_UITools.ScreenLayout.ControlPadding, 0);
				graphicsContext.DrawText(DisplayText, textRect, (uint)(HDC.TextFormatFlags.END_ELLIPSIS | HDC.TextFormatFlags.NOPREFIX | HDC.TextFormatFlags.VCENTER));

				if (showBusyAnimation && busyAnim != null)
				{
					int pos = Environment.TickCount % 1750;
					int animSpeed = 1750 / busyAnim.FrameCount;
					int frmToDraw = pos / animSpeed;

					busyAnim.Draw(graphicsContext, new Rectangle(this.ClientRectangle.Right - busyAnim.Size.Width,
						(this.ClientRectangle.Height - busyAnim.Size.Height) / 2,
						busyAnim.Size.Width,
						busyAnim.Size.Height), frmToDraw);
				}
			}
			catch (Exception ex)
			{
			}
			finally
			{
				if (graphicsContext != null)
				{
					graphicsContext.Release();
				}

				// The copy sits in finally, so the clip area is refreshed from the buffer even
				// when drawing failed.
				e.Graphics.DrawImage(backBitmap, e.ClipRectangle,
					e.ClipRectangle,
					GraphicsUnit.Pixel);
			}
		}

		string displayText;
		bool showBusyAnimation;
		bool showTopBorderLine = false;
		Thread updateThread;

		Graphics backBuffer;
		Bitmap backBitmap;

		/// <summary>
		/// Left empty so the background is not erased; OnPaint covers the whole surface from the
		/// buffer.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
	}
}
