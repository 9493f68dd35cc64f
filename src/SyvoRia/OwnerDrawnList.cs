/*
 * A scrollable owner-drawn list control that holds items in an untyped list, tracks a selected
 * index and uses the vertical scroll bar's Value as the index of the top visible row. Every change
 * to that Value runs ScrollValueChanged, which passes the difference to OnScrollValueChanged. That
 * method shifts the still-correct rows inside a static off-screen bitmap shared by every instance
 * and records the shifted region in OffscreenValidRectangle. Keys arrive directly or through a
 * carousel owner, and mouse events go to a lazily created TouchController. BeginUpdate and
 * EndUpdate bracket batch changes: while isUpdating is set, OnResize defers showing the scroll bar
 * to EndUpdate. EndUpdate then empties the valid rectangle and invalidates the whole control.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace SyvoRia
{
	public class OwnerDrawnList : System.Windows.Forms.UserControl, ITouchControl, ICaruselBuddy
	{
		// --- アニメーション表示
		private int animationDirection;
		/// <summary>
		/// TickCount base for the tick handler's 3000 ms phase check.
		/// </summary>
		private int animationStartTick;
		/// <summary>
		/// TickCount of the last animation step; ticks that arrive sooner than
		/// nextAnimationUpdateTime after it are ignored.
		/// </summary>
		private int lastAnimationTick;
		private Timer animationTimer = new Timer();
		/// <summary>
		/// Minimum milliseconds between animation steps. It is 70 during the first 3000 ms, then
		/// grows by 100 per step, and the timer stops once it passes 500.
		/// </summary>
		private int nextAnimationUpdateTime = 20;

		// ---
		private int itemHeight = -1;
		/// <summary>
		/// -1 means row 0 has the normal height. A positive value is row 0's height while the list
		/// is scrolled to the top, used by InvalidateItemRect and GetClickedIndex.
		/// </summary>
		private int firstItemHeight = -1;
		private int selectedIndex = -1;
		private VScrollBar vs;

		private VScrollBar vsUpdate;
		private ArrayList items;
		private List<ColumnHeader> columns = new List<ColumnHeader>();
		private IconList smallImageList;
		/// <summary>
		/// Static, so every instance draws through the same bitmap and Graphics. Both are created
		/// once, by the first OnResize that finds them null.
		/// </summary>
		private static Bitmap offScreen;
		private static Graphics backBuffer;
		/// <summary>
		/// Part of the back buffer that still holds correct pixels after a scroll copy;
		/// Rectangle.Empty means nothing in it can be reused.
		/// </summary>
		private Rectangle offScreenValidRectangle = new Rectangle(0, 0, 0, 0);

		private ContextMenu listMenu;
		private bool isUpdating; //EndUpdateで描画しない処理に入っている
		private bool showVScroll;	// Canvas更新終了時にvScrollを表示するかどうか
		private EventHandler selectedIndexChangedEvent;
		private EventHandler selectedIndexChangingEvent;
		private EventHandler itemActivateEvent;

		private string errorMessage = "";
		/// <summary>
		/// TickCount of the first KeyDown of a key hold; 0 means no hold is running. OnKeyUp and
		/// ResetAll reset it.
		/// </summary>
		private int firstKeyDownTick;
		/// <summary>
		/// Used after 3000 ms of holding: 0 means the next KeyDown only starts a 250 ms wait,
		/// otherwise it is the start of that wait.
		/// </summary>
		private int stopKeyDownTick;

		public string ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		// --- スクロール
		private int mousedownIdx = -1;

		/// <summary>
		/// True until the first KeyDown after a KeyUp is handled. It lets the first press wrap
		/// around at either end and gates Return activation in OnKeyUp.
		/// </summary>
		private bool firstKey = true;
		
		public OwnerDrawnList()
		{
			// VSCrollBar
			vs = new VScrollBar();
			vs.Parent = this;
			vs.Visible = false;
			vs.SmallChange = 1;
			vs.ValueChanged += new EventHandler(ScrollValueChanged);
			vs.GotFocus += new EventHandler(vs_GotFocus);

			// VSCrollBar
			vsUpdate = new VScrollBar();
			vsUpdate.Parent = this;
			vsUpdate.Visible = false;
			// Animation
			animationTimer.Enabled = false;
			animationTimer.Interval = 30;
			animationTimer.Tick += new EventHandler(animationTimer_Tick);

			animationStartTick = 0;
			animationDirection = 0;

			items = new ArrayList();
		}

		private void vs_GotFocus(object sender, EventArgs e)
		{
		}

		// Animation
		private void animationTimer_Tick(object sender, EventArgs e)
		{
			// Throttles the 30 ms timer to the current step interval.
			if(System.Environment.TickCount - lastAnimationTick < nextAnimationUpdateTime) {
				return;
			}
			int elapsedSinceStart = System.Environment.TickCount - animationStartTick;
			lastAnimationTick = System.Environment.TickCount;
			int sv = this.vs.Value;
			// Worked numbers: after 3000 ms the interval goes 170, 270, 370, 470, 570. At 570 the
			// timer is disabled, but this last step still moves the list.
			if(elapsedSinceStart < 3000) {
				nextAnimationUpdateTime = 70;
			}
			else {
				nextAnimationUpdateTime += 100;
				if(nextAnimationUpdateTime > 500) {
					this.animationTimer.Enabled = false;
				}
			}
			sv = this.vs.Value + this.animationDirection;
			// Clamps to the scroll range and stops the timer at either end; at or past Items.Count
			// it snaps to vs.Maximum.
			if(sv < 0) {
				sv = 0;
				this.animationTimer.Enabled = false;
			}
			else if(sv >= this.Items.Count) {
				sv = this.vs.Maximum;
				this.animationTimer.Enabled = false;
			}
			this.vs.Value = sv;
		}

		protected Graphics BackBuffer	{ 	get {return backBuffer;} 	}
		protected Bitmap OffScreen 	{ 	get {return offScreen;} 	}

		protected Rectangle OffscreenValidRectangle {
			get { return offScreenValidRectangle; }
			set { offScreenValidRectangle = value; }
		}

		protected bool IsUpdating {
			get { return isUpdating;	}
			set { isUpdating = value;	}
		}
		public ArrayList Items { get { return items;	}	}
		public List<ColumnHeader> Columns {
			get { return this.columns; }
			set { columns = value; }
		}
		public IconList SmallImageList	{ get { return smallImageList;	}set { smallImageList = value;	}	}
		protected VScrollBar VScrollBar { get { return vs;	}	}
		public ContextMenu ListMenu		{ get { return listMenu;	}set { listMenu = value;	}	}

		public event EventHandler SelectedIndexChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { selectedIndexChangedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { selectedIndexChangedEvent -= value; }
		}

		public event EventHandler SelectedIndexChanging {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { selectedIndexChangingEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { selectedIndexChangingEvent -= value; }
		}

		public event EventHandler ItemActivate {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemActivateEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemActivateEvent -= value; }
		}

		/// <summary>
		/// * Itemの領域に D:Clickをしたときの EventHandler
		/// </summary>
		/// <param name="idx"></param>
		protected void InvokeActivateItem(int idx)
		{
			// The item itself is the sender here. A bad index or a throwing handler is swallowed.
			try {
				if(this.itemActivateEvent != null) {
                    itemActivateEvent.Invoke(Items[idx], null);
				}
			}
			catch(Exception) {
			}
		}

		public void ResetAll()
		{
			//　リストを一番上まで戻す
			if(!this.isUpdating) {
				vs.Value = 0;
				vs.Minimum = 0;
				vs.Maximum = 0;
				this.Invalidate();
			}
			animationTimer.Enabled = false;
            SelectedIndex = 0;
            errorMessage = "";
			this.firstKeyDownTick = 0;
		}

		/// <summary>
		/// VScrollBarの取得 (ScrollBar描画のため）
		/// </summary>
		public int GetScrollValue() { return vs.Value; }
		/// <summary>
		/// Clamps to the bar's range, e.g. Minimum 0, Maximum 20, value 25 gives 20.
		/// </summary>
		public void SetScrollValue(int value) { vs.Value = Math.Max(vs.Minimum, Math.Min(value, vs.Maximum)); }

		/// <summary>
		/// * 選択位置（カーソルの位置）
		/// </summary>
		public int SelectedIndex
		{
			get {return selectedIndex;}
			set {

				// Changing fires before the field is written, so its handlers still read the old
				// index. The value is not range-checked.
				if(this.selectedIndexChangingEvent != null) {
					this.selectedIndexChangingEvent(this, EventArgs.Empty);
				}

				int oldIdx = selectedIndex;
				this.selectedIndex = value;
				// Scroll if Invisible
				EnsureVisible(this.selectedIndex);
				// 描画領域を無効に
				InvalidateItemRect(oldIdx);
				InvalidateItemRect(this.selectedIndex);

				if(this.selectedIndexChangedEvent != null) {
					this.selectedIndexChangedEvent(this, EventArgs.Empty);
				}
			}
		}

		protected virtual void InvalidateItemRect(int index)
		{
			// Indexの位置を取得
			Rectangle rc = new Rectangle(0, (index - this.vs.Value) * this.ItemHeight, this.ClientSize.Width, this.ItemHeight);
			if(this.vs.Value == 0) {
				// 先頭行が特殊な行の場合
				if(this.FirstItemHeight > 0) {
					// 先頭行が未選択データ表示行への対応
					if(index == 0) {
						rc.Height = this.FirstItemHeight;
					}
					// Shifts later rows up by the height difference. Example: ItemHeight 20,
					// FirstItemHeight 12, index 2 gives Y 40-8 = 32, which is 12 + 20.
					rc.Y -= (this.ItemHeight - this.FirstItemHeight);
				}
			}
			// 最終行を選択した場合の対応
			if(index == this.Items.Count - 1 || index == this.vs.Value + this.DrawCount - 1) {
				// Stretches the last row to the bottom so the leftover strip below it is repainted
				// too.
				rc.Height = this.ClientRectangle.Height - rc.Top;
			}
			this.Invalidate(rc);
		}

		/// <summary>
		/// * 現在選択しているListViewItemを返す
		/// </summary>
		public ListViewItem FocusedItem	{
			get {
				if(this.SelectedIndex >= 0 && this.SelectedIndex < this.Items.Count) {
					return (ListViewItem)this.Items[this.SelectedIndex];
				}
				else {
					return null;
				}
			}
		}

		/// <summary>
		/// * Listに表示できない行があるか
		/// </summary>
		public bool IsVScrollBarNeeded {
			// ItemHeight still at its -1 default makes the product negative, so the result is
			// false.
			get { return this.Items.Count*this.itemHeight > this.ClientSize.Height ; }
		}

		/// <summary>
		/// * スクロール処理
		/// </summary>
		/// <param name="diff"></param>
		protected virtual void OnScrollValueChanged(int diff)
		{
			// diff is the new scroll value minus the previous one; 0 does nothing. When the
			// control is hidden, the whole control is invalidated instead of copying.
			Rectangle copyTo, copyFrom;
			int reverseDiff, copyRowCount;
			// UP(前へ）
			if(diff < 0) {
				reverseDiff = -diff;
				if (this.Visible) {
					// 再描画行
					copyRowCount = this.DrawCount - reverseDiff;
					if(copyRowCount < 0) copyRowCount = 0;
					copyFrom = new Rectangle(0, ItemHeight, this.ClientRectangle.Width, copyRowCount * itemHeight);
					copyTo = new Rectangle(0, (reverseDiff + 1) * ItemHeight, this.ClientRectangle.Width , copyRowCount * itemHeight);
					BackBuffer.DrawImage(offScreen, copyTo, copyFrom, GraphicsUnit.Pixel);
					this.OffscreenValidRectangle = copyTo;
				}
				else {
					this.Invalidate();
				}
			}
			// DOWN（先へ）
			else if(diff > 0) {
				reverseDiff = diff;
				if(reverseDiff < 0) reverseDiff = this.DrawCount;
				if (this.Visible) {
					// 再描画行
					copyRowCount = this.DrawCount - reverseDiff - 1;
					if(copyRowCount < 0) copyRowCount = 0;
					
					copyFrom = new Rectangle(0, reverseDiff * itemHeight, this.ClientRectangle.Width, copyRowCount * itemHeight);
					copyTo = new Rectangle(0, 0, this.ClientRectangle.Width , copyRowCount * itemHeight);
					BackBuffer.DrawImage(offScreen, copyTo, copyFrom, GraphicsUnit.Pixel);
					this.OffscreenValidRectangle = copyTo;
				}
				else {
					this.Invalidate();
				}
			}
		}

		/// <summary>
		/// * Scroll
		/// </summary>
		/// <param name="o"></param>
		/// <param name="e"></param>
		protected int prevScrollValue = -1;
		private void ScrollValueChanged(object o, EventArgs e)
		{
			int diff = this.vs.Value - this.prevScrollValue;
			this.OnScrollValueChanged(diff);
			// Forces an immediate repaint only when the configured platform type is Standard.
			if(MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard) {
				this.Refresh();
			}
			// Stored after the copy so the next diff is relative to this position.
			prevScrollValue = this.vs.Value;
		}

		protected int ItemHeight
		{
			get {return itemHeight;}
			set {itemHeight = value;}
		}

		protected int FirstItemHeight {
			get {return this.firstItemHeight;}
			set {this.firstItemHeight = value;}
		}

		/// <summary>
		/// * 画面外へスクロールするの防止
		/// </summary>
		/// <param name="index"></param>
		public virtual void EnsureVisible(int index)
		{
			// Example: Value 5, DrawCount 8 (rows 5..12). Index 14 sets Value to 7 and index 3
			// sets Value to 3; each change runs ScrollValueChanged.
			if(index < this.vs.Value) {
				this.vs.Value = index;
			}
			else if(index >= this.vs.Value + DrawCount) {
				this.vs.Value = index - DrawCount + 1;
			}
		}

		public void BeginUpdate()
		{
			this.BeginUpdate(false);
		}

		/// <summary>
		/// * 更新開始イベント
		/// </summary>
		/// <param name="hideVScroll">false:VScroll表示あり true:VScroll表示なし</param>
		public void BeginUpdate(bool hideVScroll)
		{
			isUpdating = true;
			// Cleared so that only an OnResize during the update can ask EndUpdate to show the
			// bar.
			showVScroll = false;
			if(hideVScroll) {
				vs.Hide();
			}
		}
		
		/// <summary>
		/// * 更新終了イベント
		/// </summary>
		public void EndUpdate()
		{
			// Forces a full redraw, since batched changes may touch any row.
			this.OffscreenValidRectangle = Rectangle.Empty;
			isUpdating = false;
			if(showVScroll && !vs.Visible) {
				vs.Show();
			}
			this.Invalidate();
		}

		public void AnimationStop()
		{
			animationTimer.Enabled = false;
		}

		protected override void OnGotFocus(System.EventArgs e)
		{
			base.OnGotFocus (e);
			// Hands focus on to the carousel owner when one is set.
			if(crslOwner != null) {
				crslOwner.SetFocus();
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if(firstKeyDownTick == 0) {
				firstKeyDownTick = System.Environment.TickCount;
			}
			bool changed = false;
			int largeChange = 1;
			// After 3000 ms of holding, each move is a page (LargeChange). KeyDowns are then
			// throttled: one KeyDown only starts a wait and is dropped. The first KeyDown at least
			// 250 ms later is handled and clears the wait.
			if(System.Environment.TickCount - this.firstKeyDownTick > 3000) {
				largeChange = this.VScrollBar.LargeChange;
				if(this.stopKeyDownTick != 0) {
					if(System.Environment.TickCount - this.stopKeyDownTick < 250) {
						return;
					}
				}
				else {
					this.stopKeyDownTick = System.Environment.TickCount;
					return;
				}
			}
			this.BeginUpdate();
			this.stopKeyDownTick = 0;
			switch(e.KeyCode) {
				case Keys.Down :
					// vs.Maximum serves as the last index, since OnResize sets it to Count-1. The
					// move is clamped there.
					if(this.SelectedIndex < vs.Maximum) {
						int next = this.SelectedIndex + largeChange;
						if(next > vs.Maximum) { next = vs.Maximum;}
						SelectedIndex = next;
						changed = true;
					}
					else if(this.firstKey) {
						SelectedIndex = vs.Minimum;
						this.OffscreenValidRectangle = Rectangle.Empty;
						changed = true;
					}
					break;
				case Keys.Up :
					if(this.SelectedIndex > vs.Minimum) {
						int prev = this.SelectedIndex - largeChange;
						// Up clamps to 0 and wraps to vs.Maximum only on the first press.
						if(prev < 0) { prev = 0;}
						SelectedIndex = prev;
						changed = true;
					}
					else if(this.firstKey) {
						SelectedIndex = vs.Maximum;
						this.OffscreenValidRectangle = Rectangle.Empty;
						changed = true;
					}
					break;
			}
			// EndUpdateでRectangle.Emptyになるのを防ぐ
			Rectangle tmp = this.offScreenValidRectangle;

			this.EndUpdate();
			this.offScreenValidRectangle = tmp;
			// Paints the invalidated rows now, using the restored valid region, instead of waiting
			// for the message queue.
			if(changed) {
				this.Update();
			}
			this.firstKey = false;
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			Keys key = e.KeyCode;
			if(key == Keys.Return) {
				// OnKeyDownで処理したが、キーが押しっぱなしだとKeyDownイベントが繰り返し発生するので避ける
				if(!this.firstKey) {
					// Unlike touch activation and InvokeActivateItem, the sender here is the
					// control itself, not the item.
					if(this.SelectedIndex >= 0 && this.SelectedIndex < this.Items.Count) {
						if(this.itemActivateEvent != null) {
							this.itemActivateEvent.Invoke(this, null);
						}
					}
				}
			}
			this.firstKey = true;
			this.firstKeyDownTick = 0;
			this.stopKeyDownTick = 0;
		}

		protected int DrawCount {
			get {
				// Example: Maximum 20, LargeChange 8. Value 15 gives 6 rows (15..20), and Value 10
				// gives 8.
				if(vs.Value + vs.LargeChange > vs.Maximum) {
					return vs.Maximum - vs.Value + 1;
				}
				else {
					return vs.LargeChange;
				}
			}
		}

		/// <summary>
		/// * 表示できる最大項目数
		/// </summary>
		protected virtual int ViewableItemCount 
		{
			get {
				// Avoids dividing by a zero or unset (-1) height.
				if(this.ItemHeight <= 0) return 0;
				else return this.ClientRectangle.Height / this.ItemHeight;
			}
		}

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize(e);
			if(this.Bounds.Width <= 0 || this.Bounds.Height <= 0) {
				return;
			}
		
			bool old = this.IsUpdating;
			// Held true for the layout; the previous value decides whether the scroll bar is shown
			// now or left to EndUpdate.
			this.IsUpdating = true;
			this.OffscreenValidRectangle = Rectangle.Empty;
			int viewableItemCount = this.ViewableItemCount;
			vs.Bounds = new Rectangle(this.ClientSize.Width - MC_UITools.ScreenLayout.ScrollBarWidth
				, 0, MC_UITools.ScreenLayout.ScrollBarWidth, this.ClientSize.Height);

			// Last valid index; an empty list gives 0.
			vs.Maximum = Math.Max(items.Count - 1, 0);
			if(items.Count > viewableItemCount) {
				// The page size becomes the number of rows that fit.
				vs.LargeChange = viewableItemCount;
				// Scroll Bar
				if(old) {
					this.showVScroll = true;
				}
				else {
					vs.Visible = true;
				}
			}
			else {
				this.showVScroll = false;
				vs.Visible = false;
				// At least 1, so LargeChange stays positive for an empty list.
				vs.LargeChange = Math.Max(items.Count, 1);
			}

			// Off Screen
			if(offScreen == null) {
				Rectangle primaryRc = Screen.PrimaryScreen.Bounds;
				// Square of the larger screen side, so it covers the screen in either orientation.
				int offScreenSize = Math.Max(primaryRc.Width, Screen.PrimaryScreen.Bounds.Height);
				offScreen = new Bitmap(offScreenSize, offScreenSize);
				backBuffer = Graphics.FromImage(offScreen);
			}

			if(MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard) {
				this.EnsureVisible(this.SelectedIndex); // Onsizeで描画
			}
			this.OffscreenValidRectangle = Rectangle.Empty;
			// EndUpdateなしで描画
			this.IsUpdating = old;
			this.Invalidate();
		}

		/// <summary>
		/// * クリックされた位置のItem位置を返す
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		protected virtual int GetClickedIndex(int x, int y)
		{
			int ret = 0;
			// Example: FirstItemHeight 12, ItemHeight 20, y 40 at the top gives (40-12)/20 + 1 =
			// row 2. Otherwise y 45 with Value 5 gives row 7. ItemHeight must be above 0, and
			// callers check the result against Items.Count.
			if(this.vs.Value == 0 && this.FirstItemHeight != -1) {
				if(y < firstItemHeight) ret = 0;
				else ret = (y - firstItemHeight) / this.itemHeight + this.vs.Value + 1;
			}
			else {
				ret = (y / this.itemHeight) + this.vs.Value;
			}
			return ret;
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick (e);
		}

		#region * ICaruselBuddy メンバ
		public void OnCaruselKeyDown(KeyEventArgs e)
		{
			// Carousel keys go through the same handlers as direct input.
			this.OnKeyDown(e);
		}

		public void OnCaruselKeyUp(KeyEventArgs e)
		{
			this.OnKeyUp(e);
		}
		private ICaruselOwner crslOwner;
		public void SetCaruselOwner(ICaruselOwner owner)
		{
			crslOwner = owner;
		}
		#endregion

		#region * ITouchControl メンバ
		private TouchController touchController;
		protected TouchController TouchController {
			get { 
				// Created on first use, by the first mouse event.
				if(touchController == null) {
					touchController = new TouchController(this);
				}
				return touchController;
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Mouse events go to the touch controller instead of the base class.
			this.TouchController.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			this.TouchController.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			this.TouchController.OnMouseUp(e);
		}

		public void OnTouchDown(MouseEventArgs e)
		{
            mousedownIdx = this.GetClickedIndex(e.X, e.Y);
			// Selects the row under the pointer and paints at once; positions outside the items
			// change nothing.
			if(mousedownIdx >= 0 && mousedownIdx < this.Items.Count) {
				this.SelectedIndex = mousedownIdx;
				this.Update();
			}
		}

        protected int touchDragBaseIndex = 0;
		public void OnTouchScrollTick(TouchScrollEventArgs e)
		{
			if(e.ScrollUp || e.ScrollDown) {
				int nextVal = this.vs.Value;
				// ScrollUp moves toward later rows. The scroll is cancelled when clamping left
				// Value unchanged, i.e. at either end.
				if(e.ScrollUp) {
					nextVal++;
				}
				else if(e.ScrollDown) {
					nextVal--;
				}
				int prev = this.vs.Value;
				this.vs.Value = Math.Max(this.vs.Minimum, Math.Min(nextVal, this.vs.Maximum));
				if(this.vs.Value - prev == 0) {
					e.CancelTouchScroll = true;
				}
			}
		}

		public void OnTouchDrag(TouchDragEventArgs e)
		{
			int idx = GetClickedIndex(e.CurrentPosition.X, e.CurrentPosition.Y);
			if(e.IsFirst) {
				// The first drag event fixes the row under the start point. Example: start on row
				// 5 and now on row 3 gives diff 2, so Value rises by 2.
				touchDragBaseIndex = GetClickedIndex(e.StartPosition.X, e.StartPosition.Y);
			}
			if(idx != touchDragBaseIndex) {
				int diff = touchDragBaseIndex - idx;
				int nextValue = vs.Value + diff;
				// Moves only while the result stays from 0 up to one below vs.Maximum.
				if(nextValue >= 0 && nextValue < vs.Maximum) {
					vs.Value = nextValue;
				}
			}

		}

		public void OnTouchPress(MouseEventArgs e)
		{
			// シングルクリック パン移動操作
			int idx = this.GetClickedIndex(e.X, e.Y);
			// Presses outside the items are ignored. Pending paints are flushed before the handler
			// receives the item itself as sender.
			if(idx >= 0 && idx < this.Items.Count) {
                this.Update();
				if(this.itemActivateEvent != null) {
					this.itemActivateEvent.Invoke(Items[idx], null);
				}
			}
		}

		public void OnTouchSwipe(TouchScrollEventArgs e)
		{
			// マウスドラッグでのスクロール Tick発行
			ICaruselOwner owner = this.crslOwner;
			if(owner != null) {
				// A horizontal swipe becomes a key press on the carousel owner: ScrollLeft sends
				// Right, and ScrollRight sends Left. The touch scroll is then cancelled.
				if(e.ScrollLeft) {
					KeyEventArgs keyUp = new KeyEventArgs(Keys.Right);
					owner.InvokeKeyDown(keyUp);
					owner.InvokeKeyUp(keyUp);
					e.CancelTouchScroll = true;
				}
				else if(e.ScrollRight) {
					KeyEventArgs keyUp = new KeyEventArgs(Keys.Left);
					owner.InvokeKeyDown(keyUp);
					owner.InvokeKeyUp(keyUp);
					e.CancelTouchScroll = true;
				}
			}
		}

		public Rectangle GetTouchArea()
		{
			// The whole client area takes touch input.
			return this.ClientRectangle;
		}
		#endregion
	}
}
