/*
 * Wraps the platform browser control so that page-load notifications drive a status label along
 * its bottom edge, which appears only after a 400 ms delay and is hidden when the document
 * completes. On first focus it hooks the browser's inner child window and turns that window's key
 * and left-button/move messages into this control's own key and mouse events. Mouse events go to a
 * lazily created TouchController, and the touch callbacks scroll the inner window by rewriting its
 * scroll info. Navigate and DocumentText stop the touch timers before loading, and the message
 * filter stays registered with ApplicationEx for as long as the window handle exists.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;
using SyvoRia;
using Microsoft.WindowsCE.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Message = Microsoft.WindowsCE.Forms.Message;

namespace OpenNETCF.Windows.Forms
{
    /// <summary>
    /// Implements IMessageFilter so it can be registered with ApplicationEx, and ITouchControl,
    /// whose members are in the touch regions below.
    /// </summary>
    public class WebBrowserEx : WebBrowser, IMessageFilter, SyvoRia.ITouchControl
    {
        #region Custom Events
        /// <summary>
        /// Raised by OnTouchSwipe with the original TouchScrollEventArgs as sender and a
        /// MouseEventArgs whose X and Y each carry a direction of -1, 0 or 1 rather than a
        /// position.
        /// </summary>
        public event MouseEventHandler TouchSwipe;
        #endregion
        #region Constants
        /// <summary>
        /// Matched against NMHDR.code in OnNotifyMessage; only the showfavorite, progress and
        /// documentcomplete codes change state.
        /// </summary>
        private const int NC_COMMANDBEFOREPARSE = 1126;
        private const int NC_SHOWFAVORITE = 1133;
        private const int NC_DOCUMENTCOMPLETE = 1134;
        private const int NC_PROGRESS = 1135;
        /// <summary>
        /// Used as fMask on every GetScrollInfo/SetScrollInfo call here; callers then read nMin,
        /// nMax, nPage and nPos back from the structure.
        /// </summary>
        private const int SIF_MASK = 0x1F;
        #endregion
        #region Members
        private MC_StatusLabel statusLabel;
        private Timer showStatusDelayTimer;
        /// <summary>
        /// Set true on the progress notification and false on document complete; while true on
        /// IsRunningOnBJFamily devices, key messages are marked handled and arrow keys scroll the
        /// page.
        /// </summary>
        private bool pageIsLoading;
        /// <summary>
        /// Stays zero until the first focus with a non-zero ChildHandle; every scroll call targets
        /// this handle, so scrolling depends on that focus having happened.
        /// </summary>
        protected IntPtr mouseTargetHandle = IntPtr.Zero;
        /// <summary>
        /// Position at which a drag last scrolled, tracked per axis, so each drag step measures
        /// movement since the last applied scroll rather than since the previous move.
        /// </summary>
        private Point prevTouchDragPosition = Point.Empty;
        #endregion
        #region MouseTargetWindowHook
        private MC_WindowHook m_mouseTargetWindowHook;
        private MC_WindowHook MouseTargetWindowHook
        {
            get { return this.m_mouseTargetWindowHook; }
            set { this.m_mouseTargetWindowHook = value; }
        }
        #endregion

        /// <summary>
        /// The label gets a fixed height of 44 on VGA and 22 otherwise, with the width taken from
        /// ClientRectangle at construction time; its final position is recomputed on each timer
        /// tick.
        /// </summary>
        public WebBrowserEx()
        {
            this.statusLabel = new MC_StatusLabel();
            this.statusLabel.ShowBusyAnimation = true;
            this.statusLabel.ShowTopBorderLine = true;
            this.statusLabel.Parent = this.Parent;
            if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
            {
                this.statusLabel.Bounds = new Rectangle(0, 0, this.ClientRectangle.Width, 44);
            }
            else
            {
                this.statusLabel.Bounds = new Rectangle(0, 0, this.ClientRectangle.Width, 22);
            }
            this.statusLabel.Visible = false;
            this.statusLabel.Enabled = false;
            this.statusLabel.DisplayText = "";
            this.statusLabel.BackColor = SystemColors.Control;
            this.statusLabel.Dock = DockStyle.Bottom;
            // Setup showStatusDelayTimer
            this.showStatusDelayTimer = new Timer();
            this.showStatusDelayTimer.Enabled = false;
            // ShowStatus only starts this timer, so a load that completes within 400 ms calls
            // HideStatus first and the label never appears.
            this.showStatusDelayTimer.Interval = 400;
            this.showStatusDelayTimer.Tick += new EventHandler(showStatusDelayTimer_Tick);

        }

        /// <summary>
        /// The zero check means the hook is installed once per control; if ChildHandle is still
        /// zero, the hook is attempted again on the next focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            if (this.mouseTargetHandle == IntPtr.Zero)
            {
                if (this.ChildHandle != IntPtr.Zero)
                {
                    mouseTargetHandle = WinApi.GetWindow(ChildHandle, WinApi.GW_CHILD);
                    this.MouseTargetWindowHook = new MC_WindowHook(this.mouseTargetHandle);
                    this.MouseTargetWindowHook.WndMessageHandler += new WndMessageEventHandler(MouseTargetWindowHook_WndMessageHandler);
                }
            }
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Always returns 0; only bHandled decides whether the message is treated as handled. Key
        /// codes come from wParam, so KeyDown/KeyUp subscribers see keys typed inside the browser,
        /// and their Handled value is copied back.
        /// </summary>
        private int MouseTargetWindowHook_WndMessageHandler(uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            bHandled = false;
            if (uMsg == WinApi.WM_KEYDOWN)
            {
                KeyEventArgs kea = new KeyEventArgs((Keys)(int)wParam);
                this.OnKeyDown(kea);
                bHandled = kea.Handled;

                // On these devices, while loading, every key is swallowed and arrows scroll by one
                // eighth of a page, e.g. nPage 240 moves 30 units per press.
                if (MC_Cache.ConfigObj.IsRunningOnBJFamily)
                {
                    if (this.pageIsLoading)
                    {
                        bHandled = true;
                        bool exceededBounds = false;
                        if (wParam == (IntPtr)WinApi.VK_DOWN)
                        {
                            ScrollIEContent(0, 1, ref exceededBounds);
                        }
                        else if (wParam == (IntPtr)WinApi.VK_UP)
                        {
                            ScrollIEContent(0, -1, ref exceededBounds);
                        }
                        else if (wParam == (IntPtr)WinApi.VK_RIGHT)
                        {
                            ScrollIEContent(1, 0, ref exceededBounds);
                        }
                        else if (wParam == (IntPtr)WinApi.VK_LEFT)
                        {
                            ScrollIEContent(-1, 0, ref exceededBounds);
                        }
                    }
                }
            }
            else if (uMsg == WinApi.WM_KEYUP)
            {
                KeyEventArgs kea = new KeyEventArgs((Keys)(int)wParam);
                this.OnKeyUp(kea);
                bHandled = kea.Handled;

                if (MC_Cache.ConfigObj.IsRunningOnBJFamily)
                {
                    if (this.pageIsLoading)
                    {
                        bHandled = true;
                    }
                }
            }

            // Mouse messages never match the key branches, so bHandled stays false and the browser
            // still receives the tap after the touch logic has seen it.
            if (uMsg == WinApi.WM_LBUTTONDOWN
                || uMsg == WinApi.WM_LBUTTONUP
                || uMsg == WinApi.WM_MOUSEMOVE
                )
            {
                // lParam packs x in the low word and y in the high word, in the inner window's
                // client coordinates.
                int xPos = WinApi.LoWord((int)lParam);
                int yPos = WinApi.HiWord((int)lParam);

                MouseEventArgs mea = new MouseEventArgs(MouseButtons.None, 0,
                    xPos,
                    yPos, 0);
                if (uMsg == WinApi.WM_LBUTTONDOWN)
                {
                    OnMouseDown(mea);
                }
                else if (uMsg == WinApi.WM_LBUTTONUP)
                {
                    OnMouseUp(mea);
                }
                else if (uMsg == WinApi.WM_MOUSEMOVE)
                {
                    OnMouseMove(mea);
                }
            }
            return 0;
        }

        /// <summary>
        /// Registered here and removed in OnHandleDestroyed, so the filter is only in place while
        /// the handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            ApplicationEx.AddMessageFilter(this);
            base.OnHandleCreated(e);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            ApplicationEx.RemoveMessageFilter(this);
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Disabling first makes the timer one-shot. The label is a sibling sharing this control's
        /// Parent, so it is placed using this control's Bounds in parent coordinates, across the
        /// bottom at its constructor height.
        /// </summary>
        private void showStatusDelayTimer_Tick(object sender, EventArgs e)
        {
            this.showStatusDelayTimer.Enabled = false;
            this.statusLabel.Bounds = new Rectangle(this.Bounds.Left, this.Bounds.Bottom - this.statusLabel.Height,
                this.Bounds.Width, this.statusLabel.Height);
            this.statusLabel.Show();
        }

        /// <summary>
        /// Hides the base property so the status label always moves to the same parent; setting
        /// Parent through a plain Control reference goes to the base property and leaves the label
        /// behind.
        /// </summary>
        public new Control Parent
        {
            get { return base.Parent; }
            set
            {
                base.Parent = value;
                this.statusLabel.Parent = value;
            }
        }

        /// <summary>
        /// Getting TouchController here creates it if needed, so the touch timers are stopped
        /// before new content replaces the page.
        /// </summary>
        public new string DocumentText
        {
            set
            {
                TouchController.StopTouchTimers();
                base.DocumentText = value;
            }
        }

        public new void Navigate(string url)
        {
            TouchController.StopTouchTimers();
            base.Navigate(url);
        }

        /// <summary>
        /// Base handling runs first; the NMHDR header is then read from LParam to pick the
        /// notification code.
        /// </summary>
        protected override void OnNotifyMessage(ref Message m)
        {
            base.OnNotifyMessage(ref m);
            if (m.Msg == WinApi.WM_NOTIFY)
            {
                NMHDR notifyHeader = (NMHDR)Marshal.PtrToStructure(m.LParam, typeof(NMHDR));
                switch (notifyHeader.code)
                {

                    case NC_COMMANDBEFOREPARSE:
                        break;
                    case NC_SHOWFAVORITE:
                        // Connecting. . . 
                        {
                            this.SafeFocus();
                            this.statusLabel.DisplayText = "Connecting...";
                            this.ShowStatus();
                        }
                        break;
                    // Only updates the text and does not start the timer, so the label becomes
                    // visible only if a ShowStatus delay is pending or it is already shown.
                    case NC_PROGRESS:
                        this.pageIsLoading = true;
                        this.SafeFocus();
                        this.statusLabel.DisplayText = "Loading...";

                        WinApi.GetFocus();
                        break;
                    case NC_DOCUMENTCOMPLETE:
                        {
                            pageIsLoading = false;
                            this.HideStatus();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Focus is taken only when the parent is visible; Parent must be set before notifications
        /// or HideStatus arrive.
        /// </summary>
        private void SafeFocus()
        {
            if (Parent.Visible)
            {
                Focus();
            }
        }

        public void ShowStatus()
        {
            showStatusDelayTimer.Enabled = true;
        }

        /// <summary>
        /// Disabling the timer stops a pending tick from showing the label after completion; layout
        /// is suspended so hiding the label and re-docking to Fill apply in one pass before focus
        /// returns.
        /// </summary>
        public void HideStatus()
        {
            SuspendLayout();
            showStatusDelayTimer.Enabled = false;
            statusLabel.Hide();
            Dock = DockStyle.Fill;
            Show();
            ResumeLayout();
            SafeFocus();
        }

        /// <summary>
        /// Hides the status immediately after stopping, without waiting for a completion
        /// notification.
        /// </summary>
        public new void Stop()
        {
            base.Stop();
            this.HideStatus();
        }

        /// <summary>
        /// Computes whether the message window is this control or one of its descendants, but
        /// always returns false, so every message continues to normal dispatch.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            bool targetHandleFound = IsChildestWindow(this.Handle, m.HWnd);
            if (!targetHandleFound)
            {
                IntPtr parentHandle = m.HWnd;
                do 
                {
                    // just try to know does this handle belong to webbrowse
                    parentHandle = WinApi.GetParent(parentHandle);
                    if (parentHandle == this.Handle)
                    {
                        targetHandleFound = true;
                        break;
                    }
                } while (parentHandle != IntPtr.Zero);

            }
            return false;
        }

        /// <summary>
        /// Same ancestry check as PreFilterMessage and likewise always returns false.
        /// </summary>
        public bool PostFilterMessage(ref Message m)
        {
            bool targetHandleFound = IsChildestWindow(this.Handle, m.HWnd);
            if (!targetHandleFound)
            {
                IntPtr parentHandle = m.HWnd;
                do 
                {
                    // just try to know does this handle belong to webbrowse
                    parentHandle = WinApi.GetParent(parentHandle);
                    if (parentHandle == this.Handle)
                    {
                        targetHandleFound = true;
                        break;
                    }
                } while (parentHandle != IntPtr.Zero);

            }
            return false;
        }

        // walks up the parent chain of hCheck looking for hWnd
        private static bool IsChildestWindow(IntPtr hWnd, IntPtr hCheck)
        {
            // Returns true when hWnd is hCheck itself or any ancestor of it: the loop ends either
            // on a match, leaving current non-zero, or at the top of the chain with zero. Example:
            // hCheck is the inner window whose parent is this.Handle, so the second pass matches
            // and returns true.
            IntPtr current = hCheck;
            while (current != IntPtr.Zero) 
            {
                if (current == hWnd)
                {
                    break;
                }
                current = WinApi.GetParent(current);
            }

            return current != IntPtr.Zero;
        }
        #region ITouchControl Members

        private TouchController touchController;
        /// <summary>
        /// Created on first use by a mouse override, Navigate or DocumentText, and then reused for
        /// the control's lifetime.
        /// </summary>
        private TouchController TouchController
        {
            get
            {
                if (touchController == null)
                {
                    this.touchController = new TouchController(this);
                }
                return this.touchController;
            }
        }
        /// <summary>
        /// The base method is not called, so this control's MouseDown, MouseMove and MouseUp events
        /// are not raised; all pointer input goes to TouchController.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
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

        /// <summary>
        /// The axis with the larger magnitude wins, and ties go vertical. The step is work times
        /// nPage/8 in integer division: nPos 50, nPage 100, y 1 gives 50 + 12 = 62, and a page
        /// under 8 units gives no movement. exceededBounds is set when the new position reaches or
        /// passes nMin or nMax. Re-reading after SetScrollInfo picks up the position the window
        /// actually accepted, and WM_xSCROLL carries SB_THUMBPOSITION in the low word with that
        /// position in the high word.
        /// </summary>
        private void ScrollIEContent(int x, int y, ref bool exceededBounds)
        {
            int barType = 0;
            int wincode = 0;
            int work = 0;

            if (Math.Abs(y) >= Math.Abs(x))
            {
                barType = WinApi.SB_VERT;
                wincode = WinApi.WM_VSCROLL;
                work = y;
            }
            else
            {
                barType = WinApi.SB_HORZ;
                wincode = WinApi.WM_HSCROLL;
                work = x;
            }

            SCROLLINFO si = new SCROLLINFO();
            si.cbSize = Marshal.SizeOf(si);
            si.fMask = SIF_MASK;
            WinApi.GetScrollInfo(this.mouseTargetHandle, barType, ref si);
            si.nPos = si.nPos + work * (si.nPage / 8);

            if (si.nPos >= si.nMax ||
                si.nPos <= si.nMin)
            {
                exceededBounds = true;
            }
            // NOTE: Bug of pocketIE, which use range information gotten here, not effected immediatly.
            // if set positon fast, after get information will not goto right position
            WinApi.SetScrollInfo(this.mouseTargetHandle, barType, ref si, true);
            WinApi.GetScrollInfo(this.mouseTargetHandle, barType, ref si);
            WinApi.SendMessage(this.mouseTargetHandle, wincode, WinApi.SB_THUMBPOSITION | (si.nPos << 16), 0);
        }
        /// <summary>
        /// On 6.5-or-better devices the scroll is cancelled at once; otherwise ScrollUp maps to +1
        /// and ScrollDown to -1 on nPos, and left/right are used only when neither vertical flag is
        /// set. Cancelling on exceededBounds stops repeated ticks once the content edge is reached.
        /// </summary>
        public void OnTouchScrollTick(TouchScrollEventArgs e)
        {
            if (MC_Cache.ConfigObj.IsRunning65OrBetter)
            {
                e.CancelTouchScroll = true;
                return;
            }
            int horizontalSlide = 0;
            int verticalSlide = 0;

            if (e.ScrollUp || e.ScrollDown)
            {
                verticalSlide = e.ScrollUp ? 1 : -1;
            }
            else if (e.ScrollLeft || e.ScrollRight)
            {
                horizontalSlide = e.ScrollLeft ? 1 : -1;
            }

            bool exceededBounds = false;
            ScrollIEContent(horizontalSlide, verticalSlide, ref exceededBounds);
            e.CancelTouchScroll = exceededBounds;
        }

        /// <summary>
        /// Each axis scrolls only when its movement since the last applied position reaches
        /// nPage/12. For example, with nPage 240 the threshold is 20, so a 15-pixel move is ignored
        /// and the stored position is left unchanged, letting small moves add up until they reach
        /// 20. A finger moving up gives a positive slide and raises nPos. A page under 12 units
        /// gives a threshold of 0, so any movement scrolls.
        /// </summary>
        public void OnTouchDrag(TouchDragEventArgs e)
        {
            if (MC_Cache.ConfigObj.IsRunning65OrBetter)
            {
                return;
            }
            if (e.IsFirst)
            {
                prevTouchDragPosition = e.StartPosition;
            }
            
            int horizontalSlide = prevTouchDragPosition.X - e.CurrentPosition.X;
            int verticalSlide = prevTouchDragPosition.Y - e.CurrentPosition.Y;

            if (horizontalSlide != 0)
            {
                SCROLLINFO si = new SCROLLINFO();
                si.cbSize = Marshal.SizeOf(si);
                si.fMask = SIF_MASK;
                WinApi.GetScrollInfo(this.mouseTargetHandle, WinApi.SB_HORZ, ref si);

                if (Math.Abs(horizontalSlide) >= si.nPage / 12)
                {
                    si.nPos = si.nPos + horizontalSlide;
                    WinApi.SetScrollInfo(this.mouseTargetHandle, WinApi.SB_HORZ, ref si, true);
                    WinApi.GetScrollInfo(this.mouseTargetHandle, WinApi.SB_HORZ, ref si);
                    WinApi.SendMessage(this.mouseTargetHandle, WinApi.WM_HSCROLL, WinApi.SB_THUMBPOSITION | (si.nPos << 16), 0);
                    this.prevTouchDragPosition.X = e.CurrentPosition.X;
                }
            }


            if (verticalSlide != 0)
            {
                SCROLLINFO si = new SCROLLINFO();
                si.cbSize = Marshal.SizeOf(si);
                si.fMask = SIF_MASK;
                WinApi.GetScrollInfo(this.mouseTargetHandle, WinApi.SB_VERT, ref si);

                if (Math.Abs(verticalSlide) >= si.nPage / 12)
                {
                    si.nPos = si.nPos + verticalSlide;
                    WinApi.SetScrollInfo(this.mouseTargetHandle, WinApi.SB_VERT, ref si, true);
                    WinApi.GetScrollInfo(this.mouseTargetHandle, WinApi.SB_VERT, ref si);
                    WinApi.SendMessage(this.mouseTargetHandle, WinApi.WM_VSCROLL, WinApi.SB_THUMBPOSITION | (si.nPos << 16), 0);
                    this.prevTouchDragPosition.Y = e.CurrentPosition.Y;
                }
            }
        }

        public void OnTouchPress(MouseEventArgs e)
        {

        }

        public void OnTouchDown(MouseEventArgs e)
        {
        }

        /// <summary>
        /// Direction signs here are the reverse of OnTouchScrollTick: ScrollLeft and ScrollUp give
        /// -1. Both axes may be non-zero, and nothing is built unless TouchSwipe has subscribers.
        /// </summary>
        public void OnTouchSwipe(TouchScrollEventArgs e)
        {
            if (this.TouchSwipe != null)
            {
                int horizontalSlide = 0;
                int verticalSlide = 0;

                if (e.ScrollLeft || e.ScrollRight)
                {
                    horizontalSlide = e.ScrollLeft ? -1 : 1;
                }

                if (e.ScrollUp || e.ScrollDown)
                {
                    verticalSlide = e.ScrollUp ? -1 : 1;
                }

                MouseEventArgs mouseEvent = new MouseEventArgs(MouseButtons.None, 0, horizontalSlide, verticalSlide, 0);
                this.TouchSwipe(e, mouseEvent);
            }
        }
        #endregion
        #region ITouchControl members

        /// <summary>
        /// The whole client rectangle, in this control's own coordinates, is reported as the touch
        /// area.
        /// </summary>
        public Rectangle GetTouchArea()
        {
            return this.ClientRectangle;
        }

        #endregion
    }
}
