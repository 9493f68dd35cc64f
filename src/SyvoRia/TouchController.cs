/*
 * Turns the raw mouse events that a control forwards into touch gestures reported back through
 * ITouchControl: a delayed touch-down, a press, drags, and swipes followed by timed scroll ticks.
 * OnMouseDown arms a 100 ms timer that reports the touch-down unless movement past a small
 * threshold switches to drag mode first. OnMouseUp then chooses between a swipe, a drag end and a
 * press. A fast swipe starts a 15 ms timer that delivers scroll ticks every 100 ms for 2.5 seconds
 * and then at growing gaps until a last tick. mouseDownTick doubles as the flag for an active
 * touch: it is set on down and cleared on up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
    public class TouchController
    {
        /// <summary>
        /// All times are in milliseconds, measured with Environment.TickCount.
        /// </summary>
        static readonly int ScrollTickInterval = 100;
        static readonly int ScrollGestureMaxTime = 300;
        static readonly int ScrollMaxTime = 2500;
        static readonly int MouseDownDelay = 100;

        int scrollTimerStartTick;
        System.Windows.Forms.Timer scrollTimer = TimerManager.CreateTimer();
        int lastScrollTick;
        int nextScrollUpdateTime;

        System.Windows.Forms.Timer mouseDownTimer = TimerManager.CreateTimer();
        int mouseDownTick;
        bool mouseDragMode = false;
        bool wasScrollingWhenMouseDown = false; // If we touch down on a scrolling list it will slow down and not scroll at all
        bool firstMouseDrag = true;

        System.Drawing.Point ptMouseDown = System.Drawing.Point.Empty;
        TouchScrollEventArgs tsea;
        System.Windows.Forms.MouseEventArgs prevMouseMoveArgs;

        ITouchControl ownerControl;

        public TouchController(ITouchControl owner)
        {
            if (owner == null) throw new ArgumentException("Owner control cannot be null");
            ownerControl = owner;

            // The timer fires far more often than ticks are delivered; scrollTimer_Tick spaces the
            // ticks by nextScrollUpdateTime.
            scrollTimer.Interval = 15;
            scrollTimer.Tick += new EventHandler(scrollTimer_Tick);
            mouseDownTimer.Tick += new EventHandler(mouseDownTimer_Tick);
            mouseDownTimer.Interval = MouseDownDelay;
        }

        void mouseDownTimer_Tick(object sender, EventArgs e)
        {
            ownerControl.OnTouchDown(new MouseEventArgs(MouseButtons.None, 0, ptMouseDown.X, ptMouseDown.Y, 0));
            mouseDownTimer.Enabled = false;
        }

        /// <summary>
        /// Ticks come every 100 ms for the first 2500 ms. After that each gap grows by 100 ms,
        /// giving 200, 300, 400 and 500. When the gap would reach 600 the timer stops and that tick
        /// is marked IsLast. The owner can stop scrolling at any tick by setting CancelTouchScroll.
        /// </summary>
        void scrollTimer_Tick(object sender, EventArgs e)
        {
            if (tsea == null)
            {
                scrollTimer.Enabled = false;
                return;
            }

            int deltaTick = Environment.TickCount - lastScrollTick;
            if (deltaTick < nextScrollUpdateTime)
            {
                return;
            }

            int duration = Environment.TickCount - scrollTimerStartTick;
            lastScrollTick = Environment.TickCount;

            
            if (duration < ScrollMaxTime)
            {
                nextScrollUpdateTime = ScrollTickInterval;
            }
            else
            {
                nextScrollUpdateTime += 100;
                if (nextScrollUpdateTime > 500)
                {
                    scrollTimer.Enabled = false;
                }
            }

            if (!scrollTimer.Enabled)
                tsea.IsLast = true;

            ownerControl.OnTouchScrollTick(tsea);
            if (tsea.CancelTouchScroll)
            {
                scrollTimer.Enabled = false;                
            }
        }

        /// <summary>
        /// Touching a list that is scrolling stops it with a final IsLast tick and records that, so
        /// the release of this touch is not reported as a press.
        /// </summary>
        public void OnMouseDown(MouseEventArgs e)
        {
            mouseDownTimer.Enabled = true;
            mouseDownTick = Environment.TickCount;
            ptMouseDown.X = e.X;
            ptMouseDown.Y = e.Y;
            mouseDragMode = false;
            firstMouseDrag = true;
            wasScrollingWhenMouseDown = false;
            prevMouseMoveArgs = e;
            
            // Interrupt scrolling if we touch down
            if (scrollTimer.Enabled)
            {                
                wasScrollingWhenMouseDown = true;
                scrollTimer.Enabled = false;                
                
                if (tsea != null)
                {
                    tsea.IsLast = true;
                    ownerControl.OnTouchScrollTick(tsea);
                }
            }
        }

        /// <summary>
        /// A move outside the owner's touch area ends the touch as if it were released at the last
        /// position inside it. Drag mode starts once the finger moves 5% of the smaller screen
        /// side, e.g. 12 px on a 240 by 320 screen. It then stays on until release and cancels the
        /// pending touch-down.
        /// </summary>
        public void OnMouseMove(MouseEventArgs e)
        {
            // Ugly special case where pocket PC does not send MouseDown when form gets mouse down...
            if (mouseDownTick == 0)
            {
                return;
            }

            // Moving outside the touch area ends the touch
            if ((e.X > this.ownerControl.GetTouchArea().Width || e.X < 0) ||
                (e.Y > this.ownerControl.GetTouchArea().Height || e.Y < 0))
            {
                if (prevMouseMoveArgs != null) OnMouseUp(prevMouseMoveArgs);
                else OnMouseUp(e);

                // OnMouseUp has already cleared this; clearing it again makes later moves return
                // early until the next touch.
                mouseDownTick = 0;
                return;
            }

             this.prevMouseMoveArgs = e;
                        
            // 5% of the screen area in any direction is counted as drag
            int dragThreshold = (int)(0.05 * Math.Min(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height));
            if (mouseDragMode ||
                Math.Abs(e.X - ptMouseDown.X) >= dragThreshold ||
                Math.Abs(e.Y - ptMouseDown.Y) >= dragThreshold)
            {
                mouseDownTimer.Enabled = false;
                mouseDragMode = true;
            }
            

            if (mouseDragMode)
            {
                Point ptDrag = new Point(e.X,e.Y);
                // Each drag reports the original down point and the current point; only the first
                // drag of a touch has the first-drag flag set.
                TouchDragEventArgs tdea = new TouchDragEventArgs(ptMouseDown, ptDrag, false, firstMouseDrag);
                ownerControl.OnTouchDrag(tdea);
                firstMouseDrag = false;               
            }
        }

        /// <summary>
        /// A release within 300 ms after moving at least 10% of the smaller screen side is a swipe
        /// along the dominant axis. For example, the threshold is 24 px on a 240-wide screen, and
        /// dX = 30 with dY = -40 gives a scroll of (0, -40). Otherwise a drag ends with its final
        /// flag set, or a press is reported at the down point if the touch did not stop a scroll.
        /// State is reset in every case.
        /// </summary>
        public void OnMouseUp(MouseEventArgs e)
        {
            // Mouse up without mousedown will trigger spurious click events
            if (mouseDownTick != 0)
            {
                int mouseDownDuration = Environment.TickCount - mouseDownTick;
                int dX = e.X - ptMouseDown.X;
                int dY = e.Y - ptMouseDown.Y;

                // 10% of the screen area in any direction is counted as a scroll
                int scrollThreshold = (int)(0.1 * Math.Min(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height));
                if (mouseDownDuration < ScrollGestureMaxTime &&
                    (Math.Abs(dX) >= scrollThreshold || Math.Abs(dY) >= scrollThreshold))
                {                    
                    // Ties go to the vertical axis because of the >= comparison.
                    if (Math.Abs(dY) >= Math.Abs(dX))
                    {
                        tsea = new TouchScrollEventArgs(new Point(0,dY));
                    }
                    else
                    {
                        tsea = new TouchScrollEventArgs(new Point(dX,0));
                    }

                    ownerControl.OnTouchSwipe(tsea);
                    if (!tsea.CancelTouchScroll)
                    {
                        scrollTimerStartTick = Environment.TickCount;
                        nextScrollUpdateTime = ScrollTickInterval;
                        scrollTimer.Enabled = true;
                    }
                }
                else if (mouseDragMode)
                {
                    Point ptDrag = new Point(e.X,e.Y);
                    TouchDragEventArgs tdea = new TouchDragEventArgs(ptMouseDown, ptDrag, true, false);
                    ownerControl.OnTouchDrag(tdea);
                }
                else if (!wasScrollingWhenMouseDown)
                {                    
                    // If mouseDownTimer is still enabled we have to make a MouseDown event before a MouseUp
                    if (mouseDownTimer.Enabled)
                    {
                        // Delivers the delayed touch-down first, so the owner sees a down before
                        // the press of a quick tap.
                        mouseDownTimer.Enabled = false;
                        this.mouseDownTimer_Tick(this, null);                      
                    }
                    MouseEventArgs pt = new MouseEventArgs(MouseButtons.None, 1, ptMouseDown.X, ptMouseDown.Y, 0);
                    ownerControl.OnTouchPress(pt);
                }
            }
            mouseDownTick = 0;
            mouseDownTimer.Enabled = false;
            mouseDragMode = false;
            firstMouseDrag = true;
            prevMouseMoveArgs = null;
        }

        /// <summary>
        /// Stops both timers without sending a final IsLast tick.
        /// </summary>
        public void StopTouchTimers()
        {
            scrollTimer.Enabled = false;
            mouseDownTimer.Enabled = false;
        }
    }
}
