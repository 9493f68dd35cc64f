/*
 * Declares the callbacks a touch-aware control implements for swipes, scroll ticks, drags, presses
 * and downs, plus the rectangle it reports as its touch area.
 */
using System.Security;
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
    public interface ITouchControl
    {
        void OnTouchSwipe(TouchScrollEventArgs e);
        void OnTouchScrollTick(TouchScrollEventArgs e);
        void OnTouchDrag(TouchDragEventArgs e);
        void OnTouchPress(MouseEventArgs e);
        void OnTouchDown(MouseEventArgs e);
        Rectangle GetTouchArea();

    }
}
