/*
 * Two plain event-argument classes for touch gestures. TouchScrollEventArgs holds one direction
 * point, and the handler can set CancelTouchScroll and IsLast on it. TouchDragEventArgs carries
 * the start and current positions of a drag, and whether this event is the first or last of the
 * drag. Neither class raises events itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
    /// <summary>
    /// The direction is a signed Point. Only the sign of each axis matters, so a zero component
    /// sets neither flag on that axis.
    /// </summary>
    public class TouchScrollEventArgs
    {
        #region fields
        private bool cancelTouchScroll = false;
        /// <summary>
        /// Point.Empty is (0,0), so all four direction properties return false until the
        /// constructor sets a direction.
        /// </summary>
        private Point scrollDirection = Point.Empty;
        private bool isLast = false;

        #endregion

        #region properties
        /// <summary>
        /// Negative X means left and positive X means right. For example, (-5, 3) gives ScrollLeft
        /// and ScrollDown, and ScrollRight and ScrollUp stay false.
        /// </summary>
        public bool ScrollLeft { get { return scrollDirection.X < 0; } }
        public bool ScrollRight { get { return scrollDirection.X > 0; } }
        public bool ScrollUp { get { return scrollDirection.Y < 0; } }
        public bool ScrollDown { get { return scrollDirection.Y > 0; } }
        /// <summary>
        /// This is settable so that a handler can ask the raiser to stop the scroll. Reading the
        /// value back is left to the code that raised the event.
        /// </summary>
        public bool CancelTouchScroll
        {
            get { return cancelTouchScroll; }
            set { cancelTouchScroll = value; }
        }
        public bool IsLast
        {
            get { return isLast; }
            set { isLast = value; }
        }
        #endregion

        public TouchScrollEventArgs(Point scrollDirection) { this.scrollDirection = scrollDirection; }
    }
    /// <summary>
    /// All values are fixed at construction, because the properties are read-only.
    /// </summary>
    public class TouchDragEventArgs
    {
        #region fields
        private Point startPosition;
        private Point currentPosition;
        private bool isLast;
        private bool isFirst;
        #endregion

        #region properties

        public Point StartPosition
        {
            get { return startPosition; }
        }
        public Point CurrentPosition
        {
            get { return currentPosition; }
        }
        public bool IsLast
        {
            get { return isLast; }
        }
        public bool IsFirst
        {
            get { return isFirst; }
        }
        #endregion

        #region CTORS
        /// <summary>
        /// Use this for a drag event in the middle of a gesture: IsFirst and IsLast are both false.
        /// </summary>
        public  TouchDragEventArgs(Point startPosition, Point currentPosition)
        {
            this.startPosition = startPosition;
            this.currentPosition = currentPosition;
            isLast = false;
            isFirst = false;

        }
        /// <summary>
        /// Use this to mark the first or last event of a drag.
        /// </summary>
        public TouchDragEventArgs(Point startPosition, Point currentPosition, bool isLast, bool isFirst)
        {
            this.startPosition = startPosition;
            this.currentPosition = currentPosition;
            this.isLast = isLast;
            this.isFirst = isFirst;
        }
        #endregion

    }
}
