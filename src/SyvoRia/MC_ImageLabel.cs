/*
 * Paints its own background, an optional icon at the left centred vertically, and the text on one
 * line, vertically centred and cut with an ellipsis. Setting either property invalidates the
 * control, so the next paint shows the change.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// A one-line label with an icon in front of its text.
	/// </summary>
	public class MC_ImageLabel : Control
	{
		private Icon labelIcon;
		private string displayText = "";

		public Icon LabelIcon
		{
			get { return labelIcon; }
			set { labelIcon = value; Invalidate(); }
		}

		public string DisplayText
		{
			get { return displayText; }
			set { displayText = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			int margin = 4;
			HDC dc = new HDC(e.Graphics);
			dc.FillSolidRectangle(this.BackColor, this.ClientRectangle);

			Rectangle textRect = this.ClientRectangle;
			if (labelIcon != null)
			{
				Size iconSize = labelIcon.Size;
				dc.DrawIcon(labelIcon, 0, (this.ClientSize.Height - iconSize.Height) / 2, iconSize);
				// The text starts 4 px right of the icon. For example, a 16-px icon moves the text
				// to x=20 and narrows it by 20.
				textRect.X = iconSize.Width + margin;
				textRect.Width -= textRect.X;
			}

			dc.SetFont(this.Font);
			dc.SetTextColor(this.ForeColor);
			dc.DrawText(displayText, textRect, (uint)(HDC.TextFormatFlags.VCENTER | HDC.TextFormatFlags.NOPREFIX | HDC.TextFormatFlags.END_ELLIPSIS));
			dc.Release();
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
	}
}
