using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SyvoRia
{
	/// <summary>
	/// An animation with per-pixel alpha, loaded from one image that holds its frames side by
	/// side, all of the same width.
	/// </summary>
	public class AlphaBitmapAnim
	{
		private int frameCount;
		private Bitmap[] frames;

		public AlphaBitmapAnim(int frameCount)
		{
			this.frameCount = frameCount;
		}

		public int FrameCount
		{
			get { return frameCount; }
		}

		/// <summary>
		/// The size of one frame.
		/// </summary>
		public Size Size
		{
			get { return frames[0].Size; }
		}

		public void LoadFromResource(Stream stream)
		{
			using (Bitmap strip = new Bitmap(stream))
			{
				int width = strip.Width / frameCount;
				frames = new Bitmap[frameCount];
				for (int i = 0; i < frameCount; i++)
					frames[i] = strip.Clone(new Rectangle(i * width, 0, width, strip.Height), PixelFormat.Format32bppArgb);
			}
		}

		/// <summary>
		/// Draws the frame into rect; frame numbers past the last one start over from the first.
		/// </summary>
		public void Draw(HDC dc, Rectangle rect, int frame)
		{
			dc.DrawImage(frames[frame % frameCount], rect.X, rect.Y, rect.Size);
		}
	}
}
