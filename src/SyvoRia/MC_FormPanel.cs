/*
 * Scrollable panel that turns mouse input, both its own and that of its child controls, into touch
 * gestures, and scrolls its content vertically when dragged. When its handle is created it
 * subclasses its own window with MC_WindowHook and republishes every message through
 * WndMessageHandler, and it undoes that hook when the handle is destroyed. StartMonitoringChildren
 * subclasses the current children with MC_GroupWindowHook and converts their left-button and move
 * messages into panel coordinates, so a drag that starts on a child reaches the same
 * TouchController as the panel's own mouse overrides. That controller is given this panel, and of
 * the ITouchControl methods here only OnTouchDrag does anything.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SyvoRia
{
	public class MC_FormPanel : MC_ViewPanel, ITouchControl
	{
		#region Member Variables

        private MC_WindowHook				m_WindowHook = null;
        private MC_GroupWindowHook          m_GroupWindowHook = null;
		private TouchController             touchController = null;



		#endregion Member Variables

		#region Properties 
		private MC_WindowHook WindowHook
		{
			get {return m_WindowHook;}
		}

		private MC_GroupWindowHook GroupWindowHook
		{
			get {return m_GroupWindowHook;}
		}
#endregion Properties


		#region Events
        public event WndMessageEventHandler WndMessageHandler;
		#endregion

		#region Public API
		public void StartMonitoringChildren()
		{
			// Only controls already in Controls at this moment are hooked; controls added later
			// are not monitored.
			m_GroupWindowHook = new MC_GroupWindowHook( this.Controls );
			m_GroupWindowHook.GroupWndMessageHandler += new GroupWndMessageHandler(	GroupWindowHook_GroupWndMessageHandler);
		}

		private int GroupWindowHook_GroupWndMessageHandler( Control control, uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
		{
			if (uMsg == WinApi.WM_LBUTTONDOWN || uMsg == WinApi.WM_LBUTTONUP || uMsg == WinApi.WM_MOUSEMOVE)
			{
				// lParam holds the cursor position relative to the child's client area; each word
				// is cast to short to keep negative values, then offset by the child's Bounds to
				// get panel coordinates. Example: a click at x 5 in a child whose Left is 10
				// reaches the controller as x 15. Button and click count are passed as None and 0.
				MouseEventArgs mouseEvent = new MouseEventArgs(MouseButtons.None, 0
                    , (short)WinApi.LoWord((uint)lParam) + (short)control.Bounds.Left
                    , (short)WinApi.HiWord((uint)lParam) + (short)control.Bounds.Top, 0);
				if (uMsg == WinApi.WM_LBUTTONDOWN)
				{
					this.TouchController.OnMouseDown(mouseEvent);
				}
				else if (uMsg == WinApi.WM_LBUTTONUP)
				{
					this.TouchController.OnMouseUp(mouseEvent);
				}
				else if (uMsg == WinApi.WM_MOUSEMOVE)
				{
					this.TouchController.OnMouseMove(mouseEvent);
				}
			}
			// Returns 0 without setting bHandled, so the child's original window procedure still
			// receives every message.
			return 0;
		}


		public void StopMonitoringChildren()
		{
			// Does nothing if monitoring was never started or was already stopped; otherwise each
			// child's original window procedure is restored.
			if ( m_GroupWindowHook == null )
			{
				return ;
			}
			m_GroupWindowHook.Detach();
			m_GroupWindowHook =  null;
		}

		/// <summary> 
		/// The central event handler that executes when a windows message received (C# friendly WndProc). 
		/// </summary> 
        protected virtual int OnWndProcMessage( uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled) 
        {
			// Starts unhandled, so the hooked window's original procedure runs unless a subscriber
			// sets bHandled.
			bHandled = false;
            if ( WndMessageHandler != null ) 
            {
                return WndMessageHandler ( uMsg, wParam, lParam, ref bHandled);
            }
            return 0;
		}

		#endregion

		#region FormPanel Implementation

		#region Overrides

		#region OnHandleCreated 
		protected override void OnHandleCreated( EventArgs e )
		{
			// The hook is installed before the base call, so messages sent while the base handler
			// runs already pass through it.
			m_WindowHook = new MC_WindowHook( this );
			m_WindowHook.WndMessageHandler += new WndMessageEventHandler(WindowHook_WndMessageHandler);

			base.OnHandleCreated (e);
		}
		#endregion

		#region OnPaint
		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(this.BackColor);
		}
		#endregion

		#region OnPaintBackground
		/// <summary>
		/// Left empty so the background isn't erased separately; OnPaint fills the whole surface
		/// instead, so the area isn't painted twice.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
		#endregion

		#region OnHandleDestroyed
		protected override void OnHandleDestroyed( EventArgs e )
		{
			// Relies on OnHandleCreated having created the hook; removing a new delegate instance
			// works because delegates for the same method and target compare equal.
			WindowHook.WndMessageHandler -= new WndMessageEventHandler(WindowHook_WndMessageHandler);
			WindowHook.Detach();
			base.OnHandleDestroyed (e);
		}
		#endregion

		#region WindowHook_WndMessageHandler
		protected virtual int WindowHook_WndMessageHandler( uint uMsg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
		{
			return OnWndProcMessage( uMsg, wParam, lParam,  ref bHandled);
		}
		#endregion

		#region OnMouseDown
		private TouchController TouchController 
		{
			get 
			{
				// Created on first mouse input from either the panel or a monitored child, then
				// reused.
				if ( touchController == null)
				{
					touchController = new TouchController( this );
				}
				return touchController;
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.TouchController.OnMouseDown(e);
		}
		#endregion

		#region OnMouseMove
		protected override void OnMouseMove(MouseEventArgs e)
		{
			this.TouchController.OnMouseMove(e);
		}
		#endregion
		#region OnMouseUp		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			this.TouchController.OnMouseUp(e);
		}		
		#endregion
		
		#region OnTouchScrollTick
		public void OnTouchScrollTick(TouchScrollEventArgs e)
		{
		}
		#endregion

		#region OnTouchDrag
		/// <summary>
		/// Y of the previous drag event, kept between calls so each event scrolls only by the
		/// movement since the last one.
		/// </summary>
		protected int prevDragY ;
		public void OnTouchDrag(TouchDragEventArgs e)
		{
			int deltaY;
			deltaY = e.CurrentPosition.Y - prevDragY;
			// The first event of a drag has no previous position, so it measures from where the
			// drag started.
			if (e.IsFirst)
			{
				deltaY = e.CurrentPosition.Y - e.StartPosition.Y ;
			}
			prevDragY = e.CurrentPosition.Y;

			if (deltaY != 0)
			{
				// AutoScrollPosition reads back negative offsets but is set with positive ones,
				// hence Math.Abs. Example: scrolled 100 pixels down and the finger moves down 20,
				// the new position is 80, so the content follows the finger.
				this.AutoScrollPosition = new Point(0, Math.Abs(this.AutoScrollPosition.Y) - deltaY);
			}
		}
		#endregion

		public void OnTouchPress(MouseEventArgs e)
		{
		}


		public void OnTouchDown(MouseEventArgs e)
		{
		}

		public void OnTouchSwipe(TouchScrollEventArgs e)
		{
		}

		public Rectangle GetTouchArea()
		{
			// The whole client area counts as touchable.
			return this.ClientRectangle;
		}
			
		#endregion Overrides

		#endregion

	}

}
