/*
 * Draws a horizontal carousel of bundles and turns it from arrow keys and swipes. Paint work goes
 * into an off-screen bitmap that OnResize creates, and the bitmap is copied to the screen once per
 * OnPaint. Every change of selection goes through the SelectedIndex setter, which clamps the
 * value, repaints and raises SelectedIndexChanged. keyDownRepeatCount and
 * ignoreSelectedIndexChange work together so that a held arrow key raises the event on the first
 * press and again on release, but not on each repeat. Keys other than Left and Right, from KeyDown
 * or from InvokeKeyDown, are passed on to the attached buddy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// The bundle carousel above the feed list: the selected bundle's large icon and title in the
	/// middle, the neighbouring bundles' small icons at its sides. Left and Right turn it (wrapping
	/// round), other keys go to the buddy list.
	/// </summary>
	public class MC_CaruselBundleList : System.Windows.Forms.UserControl, ITouchControl, ICaruselOwner
	{
		/// <summary>
		/// Raised only by the SelectedIndex setter, when the stored index really changes and no
		/// suppression is active. The sender is this control and the event args are null.
		/// </summary>
		public event EventHandler SelectedIndexChanged;

		/// <summary>
		/// Off-screen frame and its Graphics, both rebuilt in OnResize. OnPaint draws nothing until
		/// they exist.
		/// </summary>
		Bitmap offScreen;
		Graphics backBuffer;
		Bitmap background;
		Bitmap arrowLeft;
		Bitmap arrowRight;
		/// <summary>
		/// Private copy made by LoadBundles. While it is null, SelectedIndex stays -1 and KeyDown
		/// ignores every key.
		/// </summary>
		BundleCollection bundles;
		/// <summary>
		/// Icon lists in the order DrawBundleIcon expects. Their ImageSize values set the size of
		/// the small neighbour icons and of the large selected icon.
		/// </summary>
		AlphaBitmapList largeImageList;
		AlphaBitmapList selectedLargeImageList;
		ICaruselBuddy buddyControl;
		/// <summary>
		/// -1 means no selection. The setter turns any value outside the collection into -1.
		/// </summary>
		int selectedIndex = -1;
		int desiredHeight;
		Font bundleTitleFont;

		/// <summary>
		/// Set while an arrow auto-repeats, so the intermediate turns raise no event. OnKeyUp
		/// clears it and raises one event for the final position.
		/// </summary>
		bool ignoreSelectedIndexChange = false;
		/// <summary>
		/// Number of KeyDown calls since the last KeyUp. A value of 0 means the next KeyDown is a
		/// fresh press.
		/// </summary>
		int keyDownRepeatCount;

		public MC_CaruselBundleList()
		{
			if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Professional)
				bundleTitleFont = new Font(this.Font.Name, 9.0f, FontStyle.Bold);
			else
				bundleTitleFont = new Font(this.Font.Name, 8.0f, FontStyle.Bold);

			this.background = MC_ResourceManager.Instance.LoadBitmap("BundleCarouselBkgnd.jpg", false);
			this.arrowLeft = MC_ResourceManager.Instance.LoadBitmap("ArrowLeft.png", false);
			this.arrowRight = MC_ResourceManager.Instance.LoadBitmap("ArrowRight.png", false);
			// At exactly the background's height, the vertical crop in OnPaint is zero.
			this.desiredHeight = this.background.Height;
		}

		/// <summary>
		/// Builds the whole frame in backBuffer (background, selected icon and title, neighbours,
		/// arrows) and then copies it to the screen in a single draw.
		/// </summary>
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// Before the first OnResize with a positive size there is no buffer, so nothing is
			// drawn.
			if (offScreen == null)
				return;

			// draw background
			int offX = (this.background.Width - this.ClientSize.Width) / 2;
			int offY = (this.background.Height - this.ClientSize.Height) / 2;
			// Cuts the middle out of the background. For example, a 480-px image in a 240-px
			// control starts the source at x=120, so each side loses 120 px.
			Rectangle src = new Rectangle(offX, offY, this.ClientRectangle.Width, this.ClientRectangle.Height);
			this.backBuffer.DrawImage(this.background, this.ClientRectangle, src, GraphicsUnit.Pixel);

			// With no selection, only the background is shown.
			if (SelectedBundle != null)
			{
				// Text and icons go through the HDC wrapper on the buffer. The wrapper is released
				// at the end of this block, before the buffer reaches the screen.
				HDC dc = new HDC(this.backBuffer);
				dc.SetBkMode(HDC.BKMode.TRANSPARENT);
				int padding = MC_UITools.ScreenLayout.ControlPadding;
				int center = this.ClientRectangle.Width / 2;

				// selected bundle: large icon, title below it
				Size selectedSize = this.selectedLargeImageList.ImageSize;
				// The selected icon is centred horizontally and sits half a padding below the top.
				Rectangle iconRect = new Rectangle(center - selectedSize.Width / 2, padding / 2, selectedSize.Width, selectedSize.Height);
				DrawBundleIcon(dc, this.selectedLargeImageList, SelectedBundle, iconRect);

				// The title runs from the icon's bottom to the control's bottom and leaves arrow
				// width plus padding free on each side. DT_END_ELLIPSIS cuts a long title with an
				// ellipsis.
				Rectangle titleRect = new Rectangle(arrowLeft.Width + padding, iconRect.Bottom,
					this.ClientRectangle.Width - 2 * (arrowLeft.Width + padding), this.ClientRectangle.Height - iconRect.Bottom);
				dc.SetTextColor(System.Drawing.Color.Black);
				dc.SetFont(bundleTitleFont);
				dc.DrawText(SelectedBundle.Title, titleRect, (uint)(HDC.DTFormatFlags.DT_VCENTER | HDC.DTFormatFlags.DT_CENTER | HDC.DTFormatFlags.DT_NOPREFIX | HDC.DTFormatFlags.DT_END_ELLIPSIS));

				// neighbours: up to two on each side, each bundle shown once
				Size size = this.largeImageList.ImageSize;
				int count = bundles.Count;
				// k is the distance from the selection. Each iteration draws at most one icon on
				// each side.
				for (int k = 1; k <= 2; k++)
				{
					// For example, with a selected icon 64 wide, small icons 48 wide and padding
					// 4, k=1 gives offset 36 and k=2 gives offset 88. Left icons also subtract
					// their own width.
					int offset = selectedSize.Width / 2 + padding + (k - 1) * (size.Width + padding);
					// Small icons are centred vertically against the large one.
					int top = iconRect.Top + (selectedSize.Height - size.Height) / 2;
					// The right side shows k while k <= count/2 and the left side while k <=
					// (count-1)/2, so no bundle appears twice. Count 2 shows one icon on the
					// right; 3 shows one per side; 4 shows two right and one left; 5 or more show
					// two per side. Indices wrap, so for example selection 4 of 5 has right
					// neighbours 0 and 1.
					if (k <= count / 2)
						DrawBundleIcon(dc, this.largeImageList, bundles[(selectedIndex + k) % count], new Rectangle(center + offset, top, size.Width, size.Height));
					// Adding count before % keeps the index non-negative, for example (0-1+5)%5 =
					// 4.
					if (k <= (count - 1) / 2)
						DrawBundleIcon(dc, this.largeImageList, bundles[(selectedIndex - k + count) % count], new Rectangle(center - offset - size.Width, top, size.Width, size.Height));
				}

				// draw left and right arrow
				if (count > 1)
				{
					// Arrows are drawn only when there is another bundle to turn to, each centred
					// vertically at its edge.
					dc.DrawImage(this.arrowLeft, 0, (this.ClientRectangle.Height - arrowLeft.Height) / 2, arrowLeft.Size);
					dc.DrawImage(this.arrowRight, this.ClientRectangle.Width - arrowRight.Width, (this.ClientRectangle.Height - arrowRight.Height) / 2, arrowRight.Size);
				}
				dc.Release();
			}

			// The finished frame goes to the screen in one copy.
			e.Graphics.DrawImage(this.offScreen, 0, 0);
		}

		/// <summary>
		/// The icon lists hold, in this order: All, Articles, Podcasts, Now Playing, other bundles.
		/// </summary>
		private void DrawBundleIcon(HDC dc, AlphaBitmapList imageList, Bundle bundle, Rectangle rect)
		{
			// Index 4 is used for any title that matches none of the four reserved names. A match
			// with reserved bundle i selects image i.
			int index = 4;
			for (int i = 0; i < 4; i++)
			{
				if (bundle.Title == BundleCollection.GetReservedBundleName((BundleCollection.ReservedBundle)i))
					index = i;
			}
			// A null list, a list too short for the index, or an empty slot leaves that position
			// blank.
			if (imageList != null && index < imageList.Images.Count && imageList.Images[index] != null)
				imageList.Images[index].Draw(dc, rect);
		}

		/// <summary>
		/// Left empty because OnPaint covers the client area from the buffer, so skipping the erase
		/// avoids painting the area twice.
		/// </summary>
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
		{
		}

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize(e);

			// The buffer is rebuilt only for a positive size that differs from the current buffer.
			// A zero size keeps the old buffer.
			if (this.ClientSize.Width > 0 && this.ClientSize.Height > 0 && (this.offScreen == null || this.ClientSize != this.offScreen.Size))
			{
				this.offScreen = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
				this.backBuffer = Graphics.FromImage(this.offScreen);
			}
		}

		// Mono treats arrow keys as dialog keys that move the focus; here they turn the carousel
		protected override bool IsInputKey(Keys keyData)
		{
			// Returning true sends these keys to OnKeyDown instead of moving the focus. Up and
			// Down then reach the buddy through the default branch.
			return keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
		}

		/// <summary>
		/// KeyDown repeats while LEFT or RIGHT is held: the carousel turns at once but reports the
		/// change only on KeyUp.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// With no bundles, the key is dropped entirely: the buddy gets nothing and the repeat
			// count stays 0.
			if (bundles == null)
				return;

			int tmpIndex = this.SelectedIndex;
			bool bundleSelected = false;

			switch (e.KeyCode)
			{
				case Keys.Right:
					tmpIndex++;
					// Turning wraps around. Right on the last bundle goes to 0, and Left from 0 or
					// from no selection (-1) goes to the last. With an empty collection, Right
					// yields 0, which the setter turns into -1.
					if (tmpIndex >= bundles.Count)
						tmpIndex = 0;
					bundleSelected = true;
					break;
				case Keys.Left:
					tmpIndex--;
					if (tmpIndex < 0)
						tmpIndex = bundles.Count - 1;
					bundleSelected = true;
					break;
				default:
					// Every other key goes to the buddy, if one is attached.
					if (this.BuddyControl != null)
						BuddyControl.OnCaruselKeyDown(e);
					break;
			}

			if (bundleSelected)
			{
				// The first KeyDown of a press raises SelectedIndexChanged at once. Repeats only
				// move the carousel.
				if (keyDownRepeatCount > 0)
					this.ignoreSelectedIndexChange = true;

				this.SelectedIndex = tmpIndex;
			}
			// Counts every KeyDown that gets past the null check, arrow or not.
			keyDownRepeatCount++;
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Right:
				case Keys.Left:
					// Forces one event for the final bundle. Setting the field to -1 directly
					// makes the setter see a change from -1, so it raises SelectedIndexChanged
					// even if the carousel ended where the press began.
					if (this.ignoreSelectedIndexChange)
					{
						this.ignoreSelectedIndexChange = false;
						int tempSelectedIndex = this.SelectedIndex;
						this.selectedIndex = -1;
						this.SelectedIndex = tempSelectedIndex;
					}
					break;
				default:
					// A KeyUp is forwarded only when some KeyDown was handled here since the last
					// KeyUp.
					if (this.BuddyControl != null && keyDownRepeatCount > 0)
						BuddyControl.OnCaruselKeyUp(e);
					break;
			}

			// Resetting here makes the next KeyDown count as a fresh press.
			keyDownRepeatCount = 0;
		}

		/// <summary>
		/// The setter repaints synchronously with Refresh even when the value is unchanged. A
		/// missing collection or an out-of-range value becomes -1.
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
				if (this.bundles == null)
					selectedIndex = -1;
				else
				{
					selectedIndex = value;
					if (selectedIndex >= bundles.Count || selectedIndex < 0)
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
		/// Loads a copy of the list of bundles
		/// </summary>
		public void LoadBundles(BundleCollection bundles)
		{
			// Checked before the current list is replaced, so a null argument leaves the carousel
			// as it was.
			if (bundles == null)
				throw (new ArgumentNullException("Bundle collection can't be null"));

			// Copies the entries into a new collection, so later adds or removes on the caller's
			// collection don't affect the carousel. The selected index is kept, and
			// SelectedBundle's range check covers a shorter list.
			this.bundles = new BundleCollection();
			foreach (Bundle bundle in bundles)
				this.bundles.Add(bundle);
		}

		public BundleCollection Bundles
		{
			get { return this.bundles; }
		}

		public Bundle SelectedBundle
		{
			get
			{
				// Returns null when there is no collection or the index is outside it.
				if (Bundles == null || SelectedIndex < 0 || SelectedIndex >= Bundles.Count)
					return null;
				return Bundles[SelectedIndex];
			}
		}

		public AlphaBitmapList LargeImageList
		{
			get { return this.largeImageList; }
			set { this.largeImageList = value; }
		}

		public AlphaBitmapList SelectedLargeImageList
		{
			get { return this.selectedLargeImageList; }
			set { this.selectedLargeImageList = value; }
		}

		public ICaruselBuddy BuddyControl
		{
			get { return buddyControl; }
			set
			{
				// The previous buddy is detached before the new one is attached, so a replaced
				// buddy no longer refers to this carousel.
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
		/// Runs the normal key handler, including repeat tracking, for keys coming from outside the
		/// control.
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
		/// Created on first use. All three mouse handlers pass their events through it.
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
		/// Scroll ticks, drags, presses and touch-downs are ignored; only OnTouchSwipe turns the
		/// carousel.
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
			// Swiping left moves to the previous bundle and swiping right to the next, both
			// wrapping. The suppression flag is cleared first so that a swipe always raises
			// SelectedIndexChanged when the index changes. From no selection, a right swipe gives
			// 0.
			if ((e.ScrollLeft || e.ScrollRight) && this.Bundles != null && this.Bundles.Count > 0)
			{
				int index = this.SelectedIndex;
				this.ignoreSelectedIndexChange = false;

				if (e.ScrollLeft)
					index--;
				else if (e.ScrollRight)
					index++;

				if (index < 0)
					index += this.Bundles.Count;
				else if (index >= this.Bundles.Count)
					index -= this.Bundles.Count;
				this.SelectedIndex = index;
			}
			// The touch scroll is cancelled even when nothing turned.
			e.CancelTouchScroll = true;
		}

		/// <summary>
		/// The whole client area accepts touch.
		/// </summary>
		public Rectangle GetTouchArea()
		{
			return this.ClientRectangle;
		}
		#endregion
	}
}
