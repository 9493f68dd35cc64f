using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// A drawing context in the manner of a GDI device context, drawing with System.Drawing. It
	/// wraps the Graphics of an off-screen buffer, of an image or of a window and keeps the
	/// current font and text color. DrawText takes the Win32 DT_ format values.
	/// </summary>
	public class HDC
	{
		public enum BKMode
		{
			TRANSPARENT = 1
		}

		public enum TextFlag : uint
		{
			DT_TOP = 0x0,
			DT_VCENTER = 0x4,
			DT_FORCE_WORD_WRAP = 0x10,
			DT_NOPREFIX = 0x800,
			DT_END_ELLIPSIS = 0x8000,
			DT_WORD_ELLIPSIS = 0x40000
		}

		public enum DTFormatFlags : uint
		{
			DT_CENTER = 0x1,
			DT_VCENTER = 0x4,
			DT_NOPREFIX = 0x800,
			DT_END_ELLIPSIS = 0x8000
		}

		public enum TextFormatFlags : uint
		{
			VCENTER = 0x4,
			NOPREFIX = 0x800,
			END_ELLIPSIS = 0x8000
		}

		private const uint DT_CENTER = 0x1;
		private const uint DT_VCENTER = 0x4;
		private const uint DT_WORDBREAK = 0x10;
		private const uint DT_NOPREFIX = 0x800;
		private const uint DT_END_ELLIPSIS = 0x8000;
		private const uint DT_WORD_ELLIPSIS = 0x40000;

		private Graphics graphics;
		private Image image;
		private bool ownsGraphics;
		private Font font = Control.DefaultFont;
		private Color textColor = Color.Black;

		/// <summary>
		/// Draws on the given Graphics; Release leaves it to its owner.
		/// </summary>
		public HDC(Graphics graphics)
		{
			this.graphics = graphics;
		}

		/// <summary>
		/// Draws on the image; this context can then be the source of BitBlt.
		/// </summary>
		public HDC(Image image)
		{
			this.image = image;
			this.graphics = Graphics.FromImage(image);
			this.ownsGraphics = true;
		}

		/// <summary>
		/// Draws on a window; the font starts as the window's own.
		/// </summary>
		public HDC(IntPtr hWnd)
		{
			this.graphics = Graphics.FromHwnd(hWnd);
			this.ownsGraphics = true;
			Control control = Control.FromHandle(hWnd);
			if (control != null)
				this.font = control.Font;
		}

		public void Release()
		{
			if (ownsGraphics)
				graphics.Dispose();
		}

		/// <summary>
		/// System.Drawing draws text without a background, as GDI does in TRANSPARENT mode.
		/// </summary>
		public void SetBkMode(BKMode mode)
		{
		}

		public void SetFont(Font font)
		{
			this.font = font;
		}

		public void SetTextColor(Color color)
		{
			this.textColor = color;
		}

		public void DrawText(string text, Rectangle rect, uint format)
		{
			using (StringFormat stringFormat = new StringFormat())
			using (SolidBrush brush = new SolidBrush(textColor))
			{
				if ((format & DT_CENTER) != 0)
					stringFormat.Alignment = StringAlignment.Center;
				if ((format & DT_VCENTER) != 0)
					stringFormat.LineAlignment = StringAlignment.Center;
				if ((format & DT_WORDBREAK) == 0)
					stringFormat.FormatFlags |= StringFormatFlags.NoWrap;
				if ((format & DT_END_ELLIPSIS) != 0)
					stringFormat.Trimming = StringTrimming.EllipsisCharacter;
				else if ((format & DT_WORD_ELLIPSIS) != 0)
					stringFormat.Trimming = StringTrimming.EllipsisWord;
				else
					stringFormat.Trimming = StringTrimming.None;
				stringFormat.HotkeyPrefix = (format & DT_NOPREFIX) != 0 ? HotkeyPrefix.None : HotkeyPrefix.Show;
				graphics.DrawString(text, font, brush, rect, stringFormat);
			}
		}

		public void MeasureText(string text, ref Rectangle rect)
		{
			MeasureText(text, ref rect, false);
		}

		/// <summary>
		/// Sets the size of rect to that of the text in the current font: one line, or lines
		/// broken to the width of rect when wordBreak is set. The position stays.
		/// </summary>
		public void MeasureText(string text, ref Rectangle rect, bool wordBreak)
		{
			SizeF size = wordBreak ? graphics.MeasureString(text, font, rect.Width) : graphics.MeasureString(text, font);
			rect.Size = Size.Ceiling(size);
		}

		public void FillSolidRectangle(Color color, Rectangle rect)
		{
			using (SolidBrush brush = new SolidBrush(color))
				graphics.FillRectangle(brush, rect);
		}

		/// <summary>
		/// Draws from x1 up to, not including, x2.
		/// </summary>
		public void DrawHorizontalLine(Color color, int x1, int y, int x2)
		{
			using (Pen pen = new Pen(color))
				graphics.DrawLine(pen, x1, y, x2 - 1, y);
		}

		public void DrawIcon(Icon icon, int x, int y, Size size)
		{
			graphics.DrawIcon(icon, new Rectangle(x, y, size.Width, size.Height));
		}

		public void DrawImage(Image image, int x, int y, Size size)
		{
			graphics.DrawImage(image, new Rectangle(x, y, size.Width, size.Height));
		}

		public void DrawImage(IntPtr hBitmap, int x, int y, Size size)
		{
			using (Image image = Image.FromHbitmap(hBitmap))
				DrawImage(image, x, y, size);
		}

		/// <summary>
		/// Draws srcRect of source over dest with the given constant opacity (255 = opaque).
		/// </summary>
		public void AlphaBlend(Rectangle dest, Image source, Rectangle srcRect, byte alpha)
		{
			ColorMatrix matrix = new ColorMatrix();
			matrix.Matrix33 = alpha / 255f;
			using (ImageAttributes attributes = new ImageAttributes())
			{
				attributes.SetColorMatrix(matrix);
				graphics.DrawImage(source, dest, srcRect.X, srcRect.Y, srcRect.Width, srcRect.Height, GraphicsUnit.Pixel, attributes);
			}
		}

		/// <summary>
		/// Copies srcRect of a context made on an image to dest.
		/// </summary>
		public void BitBlt(ref HDC source, Rectangle dest, Rectangle srcRect)
		{
			graphics.DrawImage(source.image, dest, srcRect, GraphicsUnit.Pixel);
		}

		/// <summary>
		/// A copy of what the primary screen shows now.
		/// </summary>
		public static Bitmap GetScreenshot()
		{
			Rectangle bounds = Screen.PrimaryScreen.Bounds;
			Bitmap screenshot = new Bitmap(bounds.Width, bounds.Height);
			using (Graphics g = Graphics.FromImage(screenshot))
				g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
			return screenshot;
		}
	}
}
