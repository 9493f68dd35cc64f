/*
 * Stand-in for OpenNETCF's WebBrowser control, the base of WebBrowserEx. The phone's HTML engine is
 * not rebuilt: the page is shown plainly, as its text with its links, which raise Navigating when
 * tapped; a linked page is read from its file or fetched over HTTP. The control keeps DocumentText,
 * Url and the history, asks for inline images through InlineImageRequest and raises DocumentCompleted
 * once a page is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public delegate void WebBrowserNavigatingEventHandler(object sender, WebBrowserNavigatingEventArgs e);
	public delegate void WebBrowserDocumentCompletedEventHandler(object sender, WebBrowserDocumentCompletedEventArgs e);
	public delegate void WebBrowserInlineImageRequestEventHandler(object sender, WebBrowserInlineImageRequestEventArgs e);

	public class WebBrowser : Panel
	{
		private static readonly Regex Tag = new Regex(@"<(/?)(\w+)([^>]*)>", RegexOptions.Singleline);
		private static readonly Regex Attribute = new Regex(@"(href|src)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase);
		private static readonly Regex Hidden = new Regex(@"<(script|style|head)[^>]*>.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

		private LinkLabel page = new LinkLabel();
		private List<string> history = new List<string>();
		private string documentText = "";
		private string url;

		public event WebBrowserNavigatingEventHandler Navigating;
		public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;
		public event WebBrowserInlineImageRequestEventHandler InlineImageRequest;

		public WebBrowser()
		{
			AutoScroll = true;
			BackColor = Color.White;
			page.UseMnemonic = false;
			page.Location = new Point(4, 4);
			page.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) { Navigate((string)e.Link.LinkData); };
			Controls.Add(page);
		}

		public IntPtr ChildHandle
		{
			get { return IntPtr.Zero; }
		}

		public string DocumentText
		{
			get { return documentText; }
			set
			{
				history.Add(null);
				Show(value == null ? "" : value, null);
			}
		}

		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		public string OriginalURL
		{
			get { return url; }
		}

		public bool CanGoBack
		{
			get { return history.Count > 1; }
		}

		public void Navigate(string target)
		{
			WebBrowserNavigatingEventArgs e = new WebBrowserNavigatingEventArgs(target);
			if (Navigating != null) Navigating(this, e);
			if (e.Cancel) return;
			history.Add(target);
			Load(target);
		}

		public void GoBack()
		{
			if (!CanGoBack) return;
			history.RemoveAt(history.Count - 1);
			string target = history[history.Count - 1];
			if (target == null) Show(documentText, null);
			else Load(target);
		}

		public void ClearHistory()
		{
			history.Clear();
		}

		public void Stop()
		{
		}

		// The focus goes on to the page, as on the device to the browser's own window
		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			page.Focus();
		}

		// Keys typed in the page reach the control's key events first, as the device's browser window passes them on
		protected override bool ProcessKeyPreview(ref Message m)
		{
			return ProcessKeyEventArgs(ref m) || base.ProcessKeyPreview(ref m);
		}

		// Up and Down scroll the page as the browser does
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!e.Handled && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
				AutoScrollPosition = new Point(0, -AutoScrollPosition.Y + (e.KeyCode == Keys.Down ? 2 : -2) * page.Font.Height);
		}

		protected virtual void OnNotifyMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Fit();
		}

		// Mono's auto-sized label does not wrap: the page is as wide as the control and as tall as its wrapped text
		private void Fit()
		{
			page.Width = Math.Max(ClientSize.Width - 8 - SystemInformation.VerticalScrollBarWidth, 1);
			using (Graphics g = page.CreateGraphics())
				page.Height = (int)Math.Ceiling(g.MeasureString(page.Text, page.Font, page.Width).Height) + 4;
		}

		private void Load(string target)
		{
			string path = target.StartsWith("file://") ? new Uri(target).LocalPath : target;
			string html;
			try { html = File.Exists(path) ? File.ReadAllText(path) : new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(target); }
			catch (Exception) { html = WebUtility.HtmlEncode(target); }
			Show(html, target);
		}

		private void Show(string html, string target)
		{
			if (target == null) documentText = html;
			url = target;
			string text = "";
			string link = null;
			int linkStart = 0;
			page.Links.Clear();
			List<LinkLabel.Link> links = new List<LinkLabel.Link>();
			html = Hidden.Replace(html, "");
			int pos = 0;
			foreach (Match m in Tag.Matches(html))
			{
				text = Append(text, html.Substring(pos, m.Index - pos));
				pos = m.Index + m.Length;
				string name = m.Groups[2].Value.ToLower();
				Match a = Attribute.Match(m.Groups[3].Value);
				string value = a.Success ? WebUtility.HtmlDecode(a.Groups[2].Value.Trim('"', '\'')) : null;
				if (name == "br" || name == "p" || name == "div" || name == "tr" || name == "li" || name.StartsWith("h") && name.Length == 2)
				{
					text = text.TrimEnd(' ') + "\n";
				}
				else if (name == "img" && value != null && InlineImageRequest != null)
				{
					InlineImageRequest(this, new WebBrowserInlineImageRequestEventArgs(value));
				}
				else if (name == "a" && m.Groups[1].Value == "" && value != null)
				{
					link = value;
					linkStart = text.Length;
				}
				else if (name == "a" && link != null)
				{
					LinkLabel.Link l = new LinkLabel.Link(linkStart, text.Length - linkStart, link);
					if (l.Length > 0) links.Add(l);
					link = null;
				}
			}
			page.Text = Append(text, html.Substring(pos)).TrimEnd();
			Fit();
			foreach (LinkLabel.Link l in links)
			{
				if (l.Start + l.Length <= page.Text.Length) page.Links.Add(l);
			}
			AutoScrollPosition = Point.Empty;
			if (DocumentCompleted != null) DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs(target));
		}

		private static string Append(string text, string html)
		{
			string s = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "&nbsp(?!;)", "&nbsp;")), @"\s+", " ");
			if (text.Length == 0 || text.EndsWith(" ") || text.EndsWith("\n")) s = s.TrimStart();
			return text + s;
		}
	}
}
