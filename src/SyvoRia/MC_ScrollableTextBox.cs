using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// A label for long texts: read-only, word-wrapped, and scrolled when the text is longer than
	/// the box.
	/// </summary>
	public class MC_ScrollableTextBox : TextBox
	{
		public MC_ScrollableTextBox()
		{
			this.Multiline = true;
			this.ReadOnly = true;
			this.WordWrap = true;
			this.ScrollBars = ScrollBars.Vertical;
			this.BorderStyle = BorderStyle.None;
			this.BackColor = SystemColors.Window;
		}
	}
}
