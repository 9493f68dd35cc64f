/*
 * Shows an About dialog whose designer layout is built in InitializeComponent and then adjusted in
 * the constructor. The header is filled with the configured version and a date derived from the
 * assembly version. The header, link and footer are then restacked vertically using the measured
 * height of one text line. Done closes the form, and tapping the link hands the download URL to
 * Process.Start with xdg-open, so the desktop opens it in its registered handler.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace SyvoRia
{
    public class MC_AboutForm : MC_BaseForm
    {
        private IContainer components;
        private MainMenu mainMenu;
        private MenuItem menuItemDone;

        /// <summary>
        /// {0} receives MC_Cache.ConfigObj.Version and {1} the short build date; the trailing
        /// prompt line is followed directly by the download link.
        /// </summary>
        private string aboutTextHeaderFormat = 
            "SyvoFen for Windows Mobile\r\n" +
            "(c) SyvoFen, Inc. 2007-9 All rights reserved.\r\n" +
            "Build: v{0},  Date:  {1}\r\n" +
            "\r\n" + 
            "Download latest version:\r\n";

        private string aboutTextFooter =
            "Lead Developers:\r\n" +
            "Alex Morgan\r\n" +
            "Sam Taylor\r\n";

        private Label labelHeader;
        private Label labelFooter;
        private LinkLabel linkDownload;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.labelHeader = new System.Windows.Forms.Label();
            this.labelFooter = new System.Windows.Forms.Label();
            this.linkDownload = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemDone);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            // 
            // labelHeader
            // 
            this.labelHeader.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelHeader.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.labelHeader.Location = new System.Drawing.Point(0, 0);
            this.labelHeader.Name = "labelHeader";
            this.labelHeader.Size = new System.Drawing.Size(172, 61);
            this.labelHeader.Text = "label1";
            // 
            // labelFooter
            // 
            this.labelFooter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelFooter.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Regular);
            this.labelFooter.Location = new System.Drawing.Point(0, 109);
            this.labelFooter.Name = "labelFooter";
            this.labelFooter.Size = new System.Drawing.Size(176, 71);
            this.labelFooter.Text = "label1";
            // 
            // linkDownload
            // 
            this.linkDownload.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.linkDownload.Font = new System.Drawing.Font("Segoe Condensed", 8F, System.Drawing.FontStyle.Underline);
            this.linkDownload.Location = new System.Drawing.Point(4, 79);
            this.linkDownload.Name = "linkDownload";
            this.linkDownload.Size = new System.Drawing.Size(168, 22);
            this.linkDownload.TabIndex = 2;
            this.linkDownload.Text = "www.syvofen.example/download/";
            this.linkDownload.Click += new System.EventHandler(this.linkDownload_Click);
            // 
            // MC_AboutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.linkDownload);
            this.Controls.Add(this.labelFooter);
            this.Controls.Add(this.labelHeader);
            this.Menu = this.mainMenu;
            this.Name = "MC_AboutForm";
            this.Text = "About SyvoFen";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Treats Build as a count of days after the base date and Revision as half the seconds
        /// since midnight, so Revision 21600 adds 43200 seconds, which is noon.
        /// </summary>
        private System.DateTime GetBuildDate(System.Version version)
        {
            System.DateTime buildDate = new System.DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(version.Build);
            buildDate = buildDate.AddSeconds(version.Revision * 2);
            return buildDate;
        }

        public MC_AboutForm()
        {
            InitializeComponent();

            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            string verStr = string.Format(aboutTextHeaderFormat, 
                MC_Cache.ConfigObj.Version, 
                GetBuildDate(ver).ToShortDateString());

            // set the header label to the correct text
            Graphics g = this.CreateGraphics();
            SizeF size = g.MeasureString("One Single Line", labelHeader.Font);

            // The cast applies before the multiply, so a 13.7-pixel line gives 78 pixels at a
            // 240-pixel client width and 65 pixels otherwise.
            labelHeader.Height = this.ClientRectangle.Width == 240 ?
                (int)size.Height * 6 : (int)size.Height * 5;

            labelHeader.Text = verStr;

            linkDownload.Location = new System.Drawing.Point(0, labelHeader.Bottom);
            // The link goes directly under the resized header and the footer one line height below
            // the link, which replaces the designer positions.
            labelFooter.Location = new System.Drawing.Point(0, linkDownload.Bottom + (int)size.Height);
            labelFooter.Text = aboutTextFooter;
        }

        private void menuItemDone_Click(object sender, System.EventArgs e)
        {
            Close();
        }
        private void linkDownload_Click(object sender, System.EventArgs e)
        {
            System.Diagnostics.Process.Start("xdg-open", "http://www.syvofen.example/download/");
        }
    }
}
