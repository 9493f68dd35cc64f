/*
 * Stand-in for the phone's Microsoft.WindowsCE.Forms assembly: only the members this program calls.
 * There is no soft input panel and no hibernate notice on a desktop, so the panel stays disabled and
 * the event is never raised.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public IntPtr HWnd;
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
	}

	public class InputPanel : Component
	{
		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return false; }
		}

		public Rectangle Bounds
		{
			get { return Rectangle.Empty; }
		}
	}

	public static class MobileDevice
	{
		public static event EventHandler Hibernate;
	}

	public enum LogFontQuality : byte { AntiAliased = 4 }

	public enum LogFontWeight { Normal = 400, Bold = 700 }

	public class LogFont
	{
		public int Height;
		public LogFontWeight Weight;
		public LogFontQuality Quality;
		public string FaceName;

		/// <summary>
		/// Mono's Font.FromLogFont accepts only its own LOGFONT, so callers build the font here:
		/// a negative height is the character height in pixels.
		/// </summary>
		public Font ToFont()
		{
			return new Font(FaceName, Math.Abs(Height), Weight >= LogFontWeight.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
		}
	}
}
