/*
 * Shows the selected channel's title and the last-update time of its database file between two
 * arrows, and turns through the channel list with Left/Right keys or swipes. Drawing happens in an
 * off-screen bitmap that OnResize builds and OnPaint copies to the screen. All selection changes
 * go through the SelectedIndex setter, which clamps, repaints and raises SelectedIndexChanged. The
 * KeyDown/KeyUp pair suppresses events while an arrow auto-repeats and raises one on release. Keys
 * other than Left and Right are forwarded to the attached buddy.
 */
namespace SyvoRia
{
    using System;
    using System.IO;
    using System.Drawing;
    using System.Windows.Forms;

		public class MC_CaruselChannelList : System.Windows.Forms.UserControl, ITouchControl, ICaruselOwner
		{
			/// <summary>
			/// Raised only by the SelectedIndex setter, with null event args, when the stored index
			/// changes and ignoreSelectedIndexChange is clear.
			/// </summary>
			public event EventHandler SelectedIndexChanged;

			/// <summary>
			/// Off-screen frame and its Graphics, created by OnResize once the control is as wide
			/// as the screen.
			/// </summary>
			Bitmap offScreen;
			Graphics backBuffer;
			Bitmap background;
			Bitmap arrowLeft;
			Bitmap arrowRight;
			/// <summary>
			/// Private copy made by LoadChannels. While it is null, KeyDown ignores every key and
			/// SelectedIndex stays -1.
			/// </summary>
			FeedSummaryCollection channels;
			ICaruselBuddy buddyControl;
			/// <summary>
			/// -1 means no selection.
			/// </summary>
			int selectedIndex = -1;
			int desiredHeight;
			Font channelTitleFont;
			Font lastUpdateTimeFont;

			/// <summary>
			/// Set while an arrow auto-repeats. OnKeyUp clears it and raises the one pending event.
			/// </summary>
			bool ignoreSelectedIndexChange = false;
			bool ignorePaint = false;
			/// <summary>
			/// KeyDown calls since the last KeyUp. A value of 0 means a fresh press.
			/// </summary>
			int keyDownRepeatCount;

			public MC_CaruselChannelList()
			{
				if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
				{
					lastUpdateTimeFont = new Font(this.Font.Name, 7.0f, FontStyle.Regular);
					channelTitleFont = new Font(this.Font.Name, 9.0f, FontStyle.Bold);
				}
				else
				{
					lastUpdateTimeFont = new Font(this.Font.Name, 6.0f, FontStyle.Regular);
					channelTitleFont = new Font(this.Font.Name, 8.0f, FontStyle.Bold);
				}

				this.background = MC_ResourceManager.Instance.LoadBitmap("ChannelCarouselBkgnd.jpg", false);
				this.arrowLeft = MC_ResourceManager.Instance.LoadBitmap("ArrowLeft.png", false);
				this.arrowRight = MC_ResourceManager.Instance.LoadBitmap("ArrowRight.png", false);
				// The preferred height is the background's height, which makes the vertical crop
				// in OnPaint zero.
				this.desiredHeight = this.background.Height;
			}

			/// <summary>
			/// With channels loaded, paints the background, text and arrows into the buffer and
			/// then copies the buffer to the screen. With no channels, the buffer is copied
			/// unchanged.
			/// </summary>
			protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
			{
				if (ignorePaint)
					return;

				if (channels != null && channels.Count > 0)
				{
					/////////////////////////////////
					// draw background	
					if (background != null)
					{
						// Centres the crop, for example offX=120 for a 480-px image in a 240-px
						// control.
						int offX = (this.background.Width - this.ClientSize.Width) / 2;
						int offY = (this.background.Height - this.ClientSize.Height) / 2;
						Rectangle src = new Rectangle(offX, offY, this.ClientRectangle.Width, this.ClientRectangle.Height);
						this.backBuffer.DrawImage(this.background, this.ClientRectangle, src, GraphicsUnit.Pixel);
					}

					// create HDC out of graphics
					HDC dc = new HDC(this.backBuffer);
					dc.SetTextColor(System.Drawing.Color.Black);
					dc.SetBkMode(HDC.BKMode.TRANSPARENT);

					Rectangle sourceRect = this.ClientRectangle;
					Rectangle updateInfoRect;
					uint uFormat;

					// channel name takes the upper part, update info the rest
					sourceRect.Height = (int)(this.ClientRectangle.Height * 0.6);

					// The title takes the top 60% of the height (truncated) and the update line
					// takes the rest. For example, 50 px gives a 30-px title band and a 20-px band
					// starting at y=30.
					updateInfoRect = this.ClientRectangle;
					updateInfoRect.Y += sourceRect.Height;
					updateInfoRect.Height -= sourceRect.Height;

					if (SelectedChannel != null)
					{
						// Centered text format
						uFormat = (uint)(HDC.DTFormatFlags.DT_VCENTER | HDC.DTFormatFlags.DT_CENTER | HDC.DTFormatFlags.DT_NOPREFIX | HDC.DTFormatFlags.DT_END_ELLIPSIS);

						// channel Name
						dc.SetTextColor(System.Drawing.Color.Black);
						// Both text bands leave arrow width plus padding free on each side, so
						// text never runs under the arrows; long text ends in an ellipsis.
						sourceRect.X = arrowLeft.Size.Width + MC_UITools.ScreenLayout.ControlPadding;
						sourceRect.Width = sourceRect.Width - (2 * (arrowLeft.Size.Width + MC_UITools.ScreenLayout.ControlPadding));
						dc.SetFont(channelTitleFont);
						dc.DrawText(SelectedChannel.Title, sourceRect, uFormat);

						// last update time
						{
							// follow arrows size criteria
							updateInfoRect.X = arrowLeft.Size.Width + MC_UITools.ScreenLayout.ControlPadding;
							updateInfoRect.Width = updateInfoRect.Width - (2 * (arrowLeft.Size.Width + MC_UITools.ScreenLayout.ControlPadding));
							dc.SetFont(lastUpdateTimeFont);
							string lastUpdateTimeLabel = "";
							// The update time is the last write time of the channel's database
							// file, and the line stays empty if the file is missing. The file is
							// checked on every paint.
							string dbFilePath = DataTools.CreateChannelDBPath(SelectedChannel.FeedId);
							if (File.Exists(dbFilePath))
							{
								System.DateTime time = System.IO.File.GetLastWriteTime(dbFilePath);
								lastUpdateTimeLabel = "Updated: " + time.ToShortTimeString() + ", " + time.ToShortDateString();
							}
							dc.DrawText(lastUpdateTimeLabel, updateInfoRect, uFormat);
						}
					}

					// draw left and right arrow
					if (Channels.Count > 1)
					{
						// Arrows are drawn in the top corners, only when there is more than one
						// channel.
						dc.DrawImage(this.arrowLeft, 0, 0, arrowLeft.Size);
						dc.DrawImage(this.arrowRight, this.ClientRectangle.Width - arrowRight.Width, 0, arrowRight.Size);
					}
					dc.Release();
				}

				e.Graphics.DrawImage(this.offScreen, 0, 0);
			}

			protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
			{
			}

			protected override void OnResize(System.EventArgs e)
			{
				base.OnResize(e);

				// handle orintation changed
				if (this.ClientRectangle.Width != Screen.PrimaryScreen.Bounds.Width)
					return;

				// Reached only when the control is exactly as wide as the primary screen. Any
				// other width returns above and keeps the existing buffer, or none.
				if (this.offScreen == null || this.ClientRectangle.Size != this.offScreen.Size)
				{
					this.offScreen = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
					this.backBuffer = Graphics.FromImage(this.offScreen);
				}
			}
			// Mono treats arrow keys as dialog keys that move the focus; here they turn the carousel
			protected override bool IsInputKey(Keys keyData)
			{
				return keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
			}

			/// <summary>
			/// We need to use KeyDown event to track long presses of LEFT and RIGHt buttons ( for PPC only)
			/// KeyPress event is only raised once even to press and hold.
			/// KeyDown is raised for press and hold
			/// </summary>
			/// <param name="e"></param>
			protected override void OnKeyDown(KeyEventArgs e)
			{
				// With no channels, keys are neither handled nor forwarded, and the repeat count
				// is not advanced.
				if (channels == null)
					return;

				int tmpIndex = this.SelectedIndex;
				bool channelSelected = false;

				switch (e.KeyCode)
				{
					case Keys.Right:
						tmpIndex++;
						// Wraps around. Right on the last channel goes to 0, and Left from 0 or
						// from -1 goes to the last.
						if (tmpIndex >= channels.Count)
							tmpIndex = 0;
						channelSelected = true;
						break;
					case Keys.Left:
						tmpIndex--;
						if (tmpIndex < 0)
							tmpIndex = channels.Count - 1;
						channelSelected = true;
						break;
					// Up shares the default branch, so like every non-arrow key it goes to the
					// buddy.
					case Keys.Up:
					default:
						if (this.BuddyControl != null)
							BuddyControl.OnCaruselKeyDown(e);
						break;
				}

				if (channelSelected)
				{
					// Only the first KeyDown of a press raises the event immediately.
					if (keyDownRepeatCount > 0)
					{
						this.ignoreSelectedIndexChange = true;
					}

					this.SelectedIndex = tmpIndex;
				}
				keyDownRepeatCount++;
			}

			protected override void OnKeyUp(KeyEventArgs e)
			{
				switch (e.KeyCode)
				{
					case Keys.Right:
						// After a held arrow, setting the field to -1 makes the setter see a
						// change, so exactly one event reports the final channel.
						if (this.ignoreSelectedIndexChange)
						{
							this.ignoreSelectedIndexChange = false;
							int tempSelectedIndex = this.SelectedIndex;
							this.selectedIndex = -1;
							this.SelectedIndex = tempSelectedIndex;
						}
						break;
					case Keys.Left:
						if (this.ignoreSelectedIndexChange)
						{
							this.ignoreSelectedIndexChange = false;
							int tempSelectedIndex = this.SelectedIndex;
							this.selectedIndex = -1;
							this.SelectedIndex = tempSelectedIndex;
						}
						break;
					case Keys.Up:
					default:
						// Forwards KeyUp only when a KeyDown was handled since the last KeyUp.
						if (this.BuddyControl != null && keyDownRepeatCount > 0)
							BuddyControl.OnCaruselKeyUp(e);
						break;
				}

				keyDownRepeatCount = 0;
			}

			#region ICaruselOwner
			/// <summary>
			/// The setter clamps out-of-range values to -1 and always repaints with Refresh. It
			/// raises the event only for a real change that is not suppressed.
			/// </summary>
			public int SelectedIndex
			{
				get
				{
					return selectedIndex;
				}
				set
				{
					int oldIndex = selectedIndex;
					if (this.channels == null)
						selectedIndex = -1;
					else
					{
						selectedIndex = value;
						if (selectedIndex >= channels.Count || selectedIndex < 0)
							selectedIndex = -1;
					}

					// trigger repaint
					this.Refresh();
					// fire event
					if (oldIndex != this.selectedIndex && !this.ignoreSelectedIndexChange && SelectedIndexChanged != null)
						SelectedIndexChanged(this, null);
				}
			}

			/// <summary>
			/// Loads a list of channels
			/// </summary>
			/// <param name="channels"></param>
			public void LoadChannels(FeedSummaryCollection channels)
			{
				// The list is replaced by an empty one before the argument is checked. A null
				// argument therefore leaves the carousel empty when the exception is thrown.
				// Entries are copied, so later changes to the caller's collection don't reach the
				// carousel.
				this.channels = new FeedSummaryCollection();

				if (channels == null)
					throw (new ArgumentNullException("Bundle collection can't be null"));

				foreach (FeedSummary info in channels)
					this.channels.Add(info);
			}
			#endregion

			public FeedSummaryCollection Channels
			{
				get { return this.channels; }
			}

			public FeedSummary SelectedChannel
			{
				get
				{
					// A stale index after a shorter list has been loaded yields null here rather
					// than an out-of-range access.
					if (Channels == null ||
							 SelectedIndex < 0 ||
							 SelectedIndex >= Channels.Count)
					{
						return null;
					}
					return Channels[SelectedIndex];
				}
			}

			public ICaruselBuddy BuddyControl
			{
				get { return buddyControl; }
				set
				{
					// Detaches the old buddy before attaching the new one.
					if (this.buddyControl != null)
						this.buddyControl.SetCaruselOwner(null);

					this.buddyControl = value;

					if (this.buddyControl != null)
						this.buddyControl.SetCaruselOwner(this);
				}
			}

			public int DesiredHeight
			{
				get { return this.desiredHeight; }
			}

			/// <summary>
			/// Runs the real key handlers, with repeat tracking, for keys fed in from outside.
			/// </summary>
			public void InvokeKeyDown(KeyEventArgs e)
			{
				this.OnKeyDown(e);
			}

			public void InvokeKeyUp(KeyEventArgs e)
			{
				this.OnKeyUp(e);
			}

			public void SetFocus()
			{
				this.Focus();
			}

			private TouchController touchController;

			/// <summary>
			/// Created on first mouse event with this control, and shared by all three mouse
			/// handlers.
			/// </summary>
			private TouchController TouchController
			{
				get
				{
					if (touchController == null)
						touchController = new TouchController(this);
					return touchController;
				}
			}

			protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
			{
				this.TouchController.OnMouseDown(e);
			}

			protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
			{
				this.TouchController.OnMouseMove(e);
			}

			protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
			{
				this.TouchController.OnMouseUp(e);
			}

			#region Implementation of ITouchControl
			/// <summary>
			/// Only swipes act; the other touch callbacks are ignored.
			/// </summary>
			public void OnTouchScrollTick(TouchScrollEventArgs e)
			{
			}

			public void OnTouchDrag(TouchDragEventArgs e)
			{
			}

			public void OnTouchPress(MouseEventArgs e)
			{
			}

			public void OnTouchDown(MouseEventArgs e)
			{
			}

			public void OnTouchSwipe(TouchScrollEventArgs e)
			{
				// An empty but loaded list is not filtered out. The wrap then adds or subtracts 0,
				// and the setter turns the result into -1.
				if (this.channels != null && (e.ScrollLeft || e.ScrollRight))
				{
					int index = this.SelectedIndex;
					this.ignoreSelectedIndexChange = false;

					if (e.ScrollLeft)
						index--;
					else if (e.ScrollRight)
						index++;

					if (index < 0)
					{
						index += this.Channels.Count;
					}
					else if (index >= this.Channels.Count)
					{
						index -= this.Channels.Count;
					}
					this.SelectedIndex = index;
					this.Refresh();
				}
				// The touch scroll is cancelled even when no swipe was handled.
				e.CancelTouchScroll = true;
			}

			public Rectangle GetTouchArea()
			{
				return this.ClientRectangle;
			}
			#endregion
		}
}
