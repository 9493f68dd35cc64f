using System.Drawing;
using System.IO;

namespace SyvoRia
{
	/// <summary>
	/// An image with per-pixel alpha (a PNG from the resources) that draws blended over what is
	/// already in the target.
	/// </summary>
	public class AlphaBitmap
	{
		private Bitmap bitmap;

		public Size Size
		{
			get { return bitmap.Size; }
		}

		public void LoadFromResource(Stream stream)
		{
			bitmap = new Bitmap(stream);
		}

		public void Draw(HDC dc, Rectangle rect)
		{
			dc.DrawImage(bitmap, rect.X, rect.Y, rect.Size);
		}
	}
}
