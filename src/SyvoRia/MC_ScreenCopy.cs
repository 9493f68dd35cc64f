using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// When shown, keeps showing what the screen had in its place just before, so the view being
	/// rebuilt underneath (a page loading) is hidden until the copy is hidden again.
	/// </summary>
	public class MC_ScreenCopy : Control
	{
		private Bitmap screenCopy;

		protected override void SetVisibleCore(bool value)
		{
			if (value && !this.Visible && this.Parent != null && this.Width > 0 && this.Height > 0)
			{
				Rectangle bounds = this.Parent.RectangleToScreen(this.Bounds);
				Bitmap copy = new Bitmap(bounds.Width, bounds.Height);
				using (Graphics g = Graphics.FromImage(copy))
					g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
				if (screenCopy != null)
					screenCopy.Dispose();
				screenCopy = copy;
			}
			base.SetVisibleCore(value);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (screenCopy != null)
				e.Graphics.DrawImage(screenCopy, 0, 0);
		}
	}
}
