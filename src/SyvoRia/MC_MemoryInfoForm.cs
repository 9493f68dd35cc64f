/*
 * Shows how much storage the device, the free space and the SyvoFen data (split into images and
 * podcasts) take, in megabytes, and lets the user empty the images or podcasts folders or move the
 * data to another storage card. The constructor builds the controls with FastInitializeComponent
 * and then fills the sizes with FillStorageInformation. SetSelectStorageMode switches the shared
 * FormPanel between an info view and a selection view, which uses radio buttons on the Standard
 * platform and a combo box otherwise, and it rebuilds the menus to match. OnResize positions both
 * views from the top of the panel, since only one is visible at a time. The Closing handler either
 * returns from selection to info, or checks the chosen card's free space, stores the new location
 * and restarts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SyvoRia
{
    public class MC_MemoryInfoForm : MC_BaseDialogForm
    {
        private Label lblChangeStorageLocation;
        private Label _lblInstructions;
        private ComboBox _cmbStorageType;
        /// <summary>
        /// Storage names from GetStorageCardNames, where an empty or null entry means device
        /// memory; entry i lines up with radio button i or combo item i.
        /// </summary>
        private List<string> _storageCards;
        /// <summary>
        /// Filled only on the Standard platform, with one button per entry of _storageCards in the
        /// same order.
        /// </summary>
        private List<RadioButton> _btnList = new List<RadioButton>();
        /// <summary>
        /// Index of the card whose "/name/" prefix starts StoreDir, else of the device memory
        /// entry, else -1; Closing compares the user's choice against it.
        /// </summary>
        private int _activeStorageCardIdx = -1;

        /// <summary>
        /// Bytes of all SyvoFen data, refreshed by FillStorageInformation and checked against the
        /// target card's free space in Closing.
        /// </summary>
        private long _totalDratarelStoreSize;
        /// <summary>
        /// Bytes of the data that is neither images nor podcasts, which is the least a new location
        /// must hold.
        /// </summary>
        private long _totalDratarelFeedDataSize;

        /// <summary>
        /// True while the selection view is active; Closing uses it to tell a Cancel in the
        /// selection view from a real close.
        /// </summary>
        private bool setDataLocationMode;

        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem menuItemDone;
        private System.Windows.Forms.MenuItem menuItemMenu;
        private System.Windows.Forms.MenuItem menuItemClearImages;
        private System.Windows.Forms.MenuItem menuItemClearPodcasts;
        private System.Windows.Forms.MenuItem menuItemCancel;
        private System.Windows.Forms.MenuItem menuItemChangeStorage;
        private System.Windows.Forms.Label lblStorageTotal;
        private System.Windows.Forms.Label lblSyvoFenData;
        private System.Windows.Forms.Label lblSyvoFenDataAmount;
        private System.Windows.Forms.Label lblPodcastsAmount;
        private System.Windows.Forms.Label lblPodcasts;
        private System.Windows.Forms.Label lblImagesAmount;
        private System.Windows.Forms.Label lblImages;
        private System.Windows.Forms.Label lblFreeStorage;
        private System.Windows.Forms.Label lblTotalStorageAmount;
        private System.Windows.Forms.Label lblFreeStorageAmount;
        private System.Windows.Forms.Label lblDratarelDataPath;
        private System.Windows.Forms.Label lblDratarelDataPathValue;

        /// <summary>
        /// The labels filled by FillStorageInformation are created in FastInitializeComponent, so
        /// the two calls must stay in this order; the wait cursor covers the folder size scan.
        /// </summary>
        public MC_MemoryInfoForm()
			
		{
			FastInitializeComponent();
            Cursor.Current = Cursors.WaitCursor;
            this.FillStorageInformation();
            Cursor.Current = Cursors.Default;
		}

        /// <summary>
        /// Compute total size of data used by SyvoFen.
        /// Also compute the size of podcasts and image sub-folders.
        /// Store the size in the corresponding labels, converting to megabytes.
        /// </summary>
        private void FillStorageInformation()
        {
            // All sizes are in bytes; they are converted to megabytes only for display.
            Int64 totalPodcastsSize = 0, totalImagesSize = 0, totalRssSize = 0, totalStorageSize = 0, totalFreeSize = 0;

            // Compute total size of data used by SyvoFen.
            MC_StorageManager.GetDratarelMemoryUsage(ref _totalDratarelStoreSize, ref totalImagesSize, ref totalPodcastsSize);
            // For example, a 30 MB total with 10 MB of images and 15 MB of podcasts leaves 5 MB of
            // feed data.
            _totalDratarelFeedDataSize = _totalDratarelStoreSize - totalImagesSize - totalPodcastsSize;

            // Free and total size come from the volume that holds the current StoreDir.
            MC_StorageManager.GetStorageCardSize(MC_Cache.ConfigObj.StoreDir, ref totalFreeSize, ref totalStorageSize);

            Double totalMegaBytes;
            int oneMegaByte = 1024 * 1024;
            
            // Total storage size.
            totalMegaBytes = (Double)totalStorageSize / (Double)oneMegaByte;
            // "F01" gives one decimal, so 5,242,880 bytes / 1,048,576 = 5.0 shows as "5.0 MB".
            lblTotalStorageAmount.Text = String.Format("{0} MB", totalMegaBytes.ToString("F01"));

            // Free storage size.
            totalMegaBytes = (Double)totalFreeSize / (Double)oneMegaByte;
            lblFreeStorageAmount.Text = String.Format("{0} MB", totalMegaBytes.ToString("F01"));

            // SyvoFen total storage size.
            totalMegaBytes = (Double)_totalDratarelStoreSize / (Double)oneMegaByte;
            lblSyvoFenDataAmount.Text = String.Format("{0} MB", totalMegaBytes.ToString("F01"));

            // Images sub-folder storage size.
            totalMegaBytes = (Double)totalImagesSize / (Double)oneMegaByte;
            lblImagesAmount.Text = String.Format("{0} MB", totalMegaBytes.ToString("F01"));

            // Podcasts sub-folder storage size.
            totalMegaBytes = (Double)totalPodcastsSize / (Double)oneMegaByte;
            lblPodcastsAmount.Text = String.Format("{0} MB", totalMegaBytes.ToString("F01"));
        }


		/// <summary>
		/// Required designer variable.
		/// </summary>
        private IContainer components = null;

		/// <summary>
		/// Builds every control in code and parents it to FormPanel without bounds, leaving
		/// placement to OnResize. On the Standard platform it makes one radio button per storage
		/// entry, and otherwise it fills a drop-down list. In the same pass it finds the active
		/// card's index. menuItemChangeStorage is created here but only placed in the menu by
		/// SetSelectStorageMode. The final call to SetSelectStorageMode(false) sets which controls
		/// are visible at the start and builds the starting menu.
		/// </summary>
		private void FastInitializeComponent()
		{
			// Create controls for this form.
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemClearImages = new System.Windows.Forms.MenuItem();
            this.menuItemClearPodcasts = new System.Windows.Forms.MenuItem();
            this.menuItemChangeStorage = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.lblStorageTotal = new System.Windows.Forms.Label();
            this.lblSyvoFenData = new System.Windows.Forms.Label();
            this.lblSyvoFenDataAmount = new System.Windows.Forms.Label();
            this.lblPodcastsAmount = new System.Windows.Forms.Label();
            this.lblPodcasts = new System.Windows.Forms.Label();
            this.lblImagesAmount = new System.Windows.Forms.Label();
            this.lblImages = new System.Windows.Forms.Label();
            this.lblFreeStorage = new System.Windows.Forms.Label();
            this.lblTotalStorageAmount = new System.Windows.Forms.Label();
            this.lblFreeStorageAmount = new System.Windows.Forms.Label();
            this.lblDratarelDataPath = new System.Windows.Forms.Label();
            this.lblDratarelDataPathValue = new System.Windows.Forms.Label();
            this.lblChangeStorageLocation = new System.Windows.Forms.Label();
            this._lblInstructions = new System.Windows.Forms.Label();
            this.SuspendLayout();

            Font boldLabelFont = new Font("Tahoma", 8.0F, FontStyle.Bold);
            Font regularLabelFont = new Font("Tahoma", 8.0F, FontStyle.Regular);

            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            // 
            // menuItemMenu
            // 
            this.menuItemMenu.MenuItems.Add(this.menuItemClearImages);
            this.menuItemMenu.MenuItems.Add(this.menuItemClearPodcasts);
            this.menuItemMenu.MenuItems.Add(this.menuItemCancel);
            this.menuItemMenu.Text = "Menu";
            // 
            // menuItemClearImages
            // 
            this.menuItemClearImages.Text = "Clear Images";
            this.menuItemClearImages.Click += new System.EventHandler(this.menuItemClearImages_Click);
            // 
            // menuItemChangeStorage
            //
            this.menuItemChangeStorage.Text = "Data Location...";
            this.menuItemChangeStorage.Click +=new EventHandler(menuItemChangeStorage_Click);
            // 
            // menuItemClearPodcasts
            // 
            this.menuItemClearPodcasts.Text = "Clear Podcasts";
            this.menuItemClearPodcasts.Click += new System.EventHandler(this.menuItemClearPodcasts_Click);
            // 
            // menuItemCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // lblStorageTotal
            //
            this.lblStorageTotal.Font = boldLabelFont;
            this.lblStorageTotal.Text = "Total Storage:";
            // 
            // lblSyvoFenData
            // 
            this.lblSyvoFenData.Font = boldLabelFont;
            this.lblSyvoFenData.Text = "SyvoFen Data:";
            // 
            // lblSyvoFenDataAmount
            // 
            this.lblSyvoFenDataAmount.Font = regularLabelFont;
            this.lblSyvoFenDataAmount.Text = "Amount";
            // 
            // lblPodcastsAmount
            // 
            this.lblPodcastsAmount.Font = regularLabelFont;
            this.lblPodcastsAmount.Text = "Amount";
            // 
            // lblPodcasts
            //
            this.lblPodcasts.Font = boldLabelFont;
            this.lblPodcasts.Text = "    Podcasts:";
            // 
            // lblImagesAmount
            // 
            this.lblImagesAmount.Font = regularLabelFont;
            this.lblImagesAmount.Text = "Amount";
            // 
            // lblImages
            //
            this.lblImages.Font = boldLabelFont;
            this.lblImages.Text = "    Images:";
            // 
            // lblFreeStorage
            //
            this.lblFreeStorage.Font = boldLabelFont;
            this.lblFreeStorage.Text = "Free Storage:";
            // 
            // lblTotalStorageAmount
            // 
            this.lblTotalStorageAmount.Font = regularLabelFont;
            this.lblTotalStorageAmount.Text = "Amount";
            // 
            // lblFreeStorageAmount
            // 
            this.lblFreeStorageAmount.Font = regularLabelFont;
            this.lblFreeStorageAmount.Text = "Amount";
            // 
            // lblDratarelDataPath
            //
            this.lblDratarelDataPath.Font = boldLabelFont;
            this.lblDratarelDataPath.Text = "SyvoFen Data Path:";
            // 
            // lblDratarelDataPathValue
            // 
            this.lblDratarelDataPathValue.Font = regularLabelFont;
            this.lblDratarelDataPathValue.Text = MC_Cache.ConfigObj.StoreDir;

            this.lblChangeStorageLocation.Text = "Use Menu > Data Location... to change";
            this.lblChangeStorageLocation.Font = new Font("Tahoma", 7.0F, FontStyle.Regular);
            this._lblInstructions.Text = "Select SyvoFen data location:";
            _lblInstructions.Parent = FormPanel;
            this._storageCards = MC_StorageManager.GetStorageCardNames();

            int deviceStorageIdx = -1;
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                int i = 0;
                RadioButton btn = null;
                String cardPath;
                foreach (string card in _storageCards)
                {
                    if (!String.IsNullOrEmpty(card))
                    {
                        cardPath = "/" + card + "/";
                        if (MC_Cache.ConfigObj.StoreDir.StartsWith(cardPath))
                        {
                            _activeStorageCardIdx = i;
                        }
                    }
                    else 
                    {
                        deviceStorageIdx = i;
                    }

                    btn = new System.Windows.Forms.RadioButton();
                    btn.Text = String.IsNullOrEmpty(card) ? "Device Memory" : card;
                    btn.TabStop = true;
                    btn.TabIndex = i++;
                    btn.Parent = FormPanel;
                    _btnList.Add(btn);
                }
            }
            else
            {
                _cmbStorageType = new System.Windows.Forms.ComboBox();
                _cmbStorageType.Parent = FormPanel;
                _cmbStorageType.DropDownStyle = ComboBoxStyle.DropDownList;
                _cmbStorageType.TabIndex = 0;
                _cmbStorageType.TabStop = true;

                int i = 0;
                String cardPath;
                foreach (string card in _storageCards)
                {
                    if (!String.IsNullOrEmpty(card))
                    {
                        cardPath = "/" + card + "/";
                        if (MC_Cache.ConfigObj.StoreDir.StartsWith(cardPath))
                        {
                            _activeStorageCardIdx = i;
                        }
                    }
                    else
                    {
                        deviceStorageIdx = i;
                    }
                    _cmbStorageType.Items.Add(String.IsNullOrEmpty(card) ? "Device Memory" : card);
                    ++i;
                }
            }

            if (_activeStorageCardIdx == -1 && deviceStorageIdx != -1)
                _activeStorageCardIdx = deviceStorageIdx;

            // Set automatic scaling.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;


            // Form setup.
            this.AutoScroll = true;

            lblDratarelDataPathValue.Parent = FormPanel;
            lblDratarelDataPath.Parent = FormPanel;
            lblFreeStorageAmount.Parent = FormPanel;
            lblTotalStorageAmount.Parent = FormPanel;
            lblFreeStorage.Parent = FormPanel;
            lblImagesAmount.Parent = FormPanel;
            lblImages.Parent = FormPanel;
            lblPodcastsAmount.Parent = FormPanel;
            lblPodcasts.Parent = FormPanel;
            lblSyvoFenDataAmount.Parent = FormPanel;
            lblSyvoFenData.Parent = FormPanel;
            lblStorageTotal.Parent = FormPanel;
            lblChangeStorageLocation.Parent = FormPanel;

			this.Focus();	// Invoke focus to make sure Pocket IE scrolls back to the top.

			// Always show menu bar.
			// Create MainMenu bar that will contain items from all pages of the form.
			this.Menu = mainMenu;

            this.Name = "MC_MemoryInfoForm";
            this.Text = "Memory";
			this.ResumeLayout( false );

            this.Closing += new CancelEventHandler(MC_MemoryInfoForm_Closing);

            this.SetSelectStorageMode(false);
       
        }

        /// <summary>
        /// Info rows split the width 70/30 between caption and value. The selection controls are
        /// then stacked again from the top padding, over the same area.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            // When no new layout is needed, it returns before base.OnResize, so the base handling
            // is skipped as well.
            if (!NeedsNewLayout)
                return;

            base.OnResize(e);

            // Compute the new coordinates of the controls.
            MC_UITools.CalculateScreenLayout(ClientSize.Height);
            int controlWidth = MC_UITools.ScreenLayout.ControlWidth;


            //regular selection
            int controlWidthLabel = (int)(MC_UITools.ScreenLayout.ControlWidth * .7);
            // With ControlWidth 200, captions get 140 pixels and values get 60, starting at x =
            // padding + 140.
            int controlWidthValue = (int)(MC_UITools.ScreenLayout.ControlWidth * .3);
            int controlHeight = MC_UITools.ScreenLayout.ControlHeight;
            int controlHPad = MC_UITools.ScreenLayout.ControlPadding;
            int controlVPad = MC_UITools.ScreenLayout.ControlPadding;

            // On the Standard platform the row height shrinks to the measured text height of the
            // path label plus half the padding, when that height is smaller than the layout's
            // height.
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                Rectangle rect = MC_UITools.MeasureControlTextRect(lblDratarelDataPathValue, controlWidth);
                if (rect.Height < controlHeight)
                    controlHeight = rect.Height + MC_UITools.ScreenLayout.ControlPadding/2;
            }
            // tmpHeight holds the fixed row step for the info rows, even though controlVPad
            // changes.
            int tmpHeight = controlHeight;
           
            // Labels, first page.
            //1st Row
            this.lblStorageTotal.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidthLabel, controlHeight);
            lblTotalStorageAmount.Bounds = new Rectangle(controlHPad + controlWidthLabel, controlVPad,
                controlWidthValue, controlHeight);
            controlVPad += tmpHeight;
            //2nd Row
            this.lblFreeStorage.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidthLabel, controlHeight);
            lblFreeStorageAmount.Bounds = new Rectangle(controlHPad + controlWidthLabel, controlVPad,
                controlWidthValue, controlHeight);

            // Second page, first segment.
            //3rd Row
            controlVPad += tmpHeight;


            this.lblSyvoFenData.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidthLabel, controlHeight);
            lblSyvoFenDataAmount.Bounds = new Rectangle(controlHPad + controlWidthLabel, controlVPad,
                controlWidthValue, controlHeight);
            //4th Row
            controlVPad += tmpHeight;


            this.lblImages.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidthLabel, controlHeight);
            lblImagesAmount.Bounds = new Rectangle(controlHPad + controlWidthLabel, controlVPad,
                controlWidthValue, controlHeight);

            
            //5th Row
            controlVPad += tmpHeight;


            this.lblPodcasts.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidthLabel, controlHeight);
            lblPodcastsAmount.Bounds = new Rectangle(controlHPad + controlWidthLabel, controlVPad,
                controlWidthValue, controlHeight);
            //6th Row
            controlVPad += tmpHeight;


            // The caption for the path spans the full width because the path value sits on its own
            // row below it.
            this.lblDratarelDataPath.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidth, controlHeight);
            controlVPad += tmpHeight;

            // The path value can wrap, so its label takes the measured height but never less than
            // one row.
            Rectangle lblRect = MC_UITools.MeasureControlTextRect(lblDratarelDataPathValue, controlWidth);
            if (lblRect.Height < controlHeight)
                lblRect.Height = controlHeight;
            //7th Row
            this.lblDratarelDataPathValue.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidth, lblRect.Height);
            // The next row starts below the path label's real height, not a fixed step.
            controlVPad += lblDratarelDataPathValue.Bounds.Height + MC_UITools.ScreenLayout.ControlPadding;
            //8th Row
            lblRect = MC_UITools.MeasureControlTextRect(lblChangeStorageLocation, controlWidth);
            this.lblChangeStorageLocation.Bounds = new Rectangle(controlHPad, controlVPad,
                lblRect.Width, lblRect.Height);
            controlVPad += tmpHeight;

            // The selection view starts again at the top padding, overlapping the hidden info
            // rows.
            controlVPad = MC_UITools.ScreenLayout.ControlPadding;

            // Selection rows are spaced by row height plus padding, which is looser than the info
            // rows.
            tmpHeight = controlHeight + MC_UITools.ScreenLayout.ControlPadding;

            Rectangle r = MC_UITools.MeasureControlTextRect(_lblInstructions, controlWidth);
            this._lblInstructions.Bounds = new Rectangle(controlHPad, controlVPad,
                controlWidth, r.Height);
            controlVPad += r.Height + MC_UITools.ScreenLayout.ControlPadding;

            //add dynamic buttons
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
            {
                foreach (RadioButton btn in _btnList)
                {
                    btn.Bounds = new Rectangle(controlHPad, controlVPad,
                        controlWidth, controlHeight);
                    controlVPad += tmpHeight;
                }
            }
            else
            {
                // The combo keeps the layout's unadjusted ControlHeight, not the height that may
                // be shrunk on the Standard platform.
                this._cmbStorageType.Bounds = new Rectangle(controlHPad, controlVPad,
                        controlWidth, MC_UITools.ScreenLayout.ControlHeight);
                controlVPad += tmpHeight;
            }
        }

        /// <summary>
        /// Opens the selection view; the choice is only applied when the dialog closes with OK.
        /// </summary>
        private void menuItemChangeStorage_Click(object sender, EventArgs e)
        {
            this.SetSelectStorageMode(true);
        }

        /// <summary>
        /// Hides every FormPanel control and then shows one set. The selection set appears only
        /// when enable is true and there are at least two storage entries. With fewer entries the
        /// info set is shown even when enable is true. Menus are cleared and rebuilt each time, so
        /// calling it again does not add duplicate items.
        /// </summary>
        private void SetSelectStorageMode(bool enable)
        {
            this.FormPanel.SuspendLayout();
            setDataLocationMode = enable;

            foreach (Control c in FormPanel.Controls)
                c.Hide();

            if (enable && _storageCards.Count > 1)
            {
                _lblInstructions.Show();
                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                {
                    // Checking the first button before the loop leaves an entry selected even when
                    // _activeStorageCardIdx is -1.
                    if (_btnList.Count > 0)
                        _btnList[0].Checked = true;
                    
                    int i = 0;
                    foreach (RadioButton btn in _btnList)
                    {
                        btn.Show();
                        if (i == _activeStorageCardIdx)
                        {
                            btn.Checked = true;
                        }
                        ++i;
                    }
                }
                else
                {
                    _cmbStorageType.Show();
                    _cmbStorageType.Focus();

                    // The bounds check guards against -1 or a stale index, and falls back to the
                    // first item.
                    if (_activeStorageCardIdx >= 0 && _activeStorageCardIdx < _cmbStorageType.Items.Count)
                    {
                        _cmbStorageType.SelectedIndex = _activeStorageCardIdx;
                    }
                    else
                    {
                        _cmbStorageType.SelectedIndex = 0;
                    }
                }
                // In the selection view the soft keys become Done and Cancel directly, and the
                // submenu is emptied.
                this.menuItemMenu.MenuItems.Clear();

                this.mainMenu.MenuItems.Clear();
                this.mainMenu.MenuItems.Add(this.menuItemDone);
                this.mainMenu.MenuItems.Add(this.menuItemCancel);
            }
            else
            {
                // The hint label and the Data Location item appear only when there is more than
                // one storage entry to choose from.
                if (_storageCards.Count > 1)
                    lblChangeStorageLocation.Show();

                lblStorageTotal.Show();
                lblSyvoFenData.Show();
                lblSyvoFenDataAmount.Show();
                lblPodcastsAmount.Show();
                lblPodcasts.Show();
                lblImagesAmount.Show();
                lblImages.Show();
                lblFreeStorage.Show();
                lblTotalStorageAmount.Show();
                lblFreeStorageAmount.Show();
                lblDratarelDataPath.Show();
                lblDratarelDataPathValue.Show();

                this.menuItemMenu.MenuItems.Clear();
                this.menuItemMenu.MenuItems.Add(menuItemClearImages);
                this.menuItemMenu.MenuItems.Add(menuItemClearPodcasts);
                if (_storageCards.Count > 1)
                    this.menuItemMenu.MenuItems.Add(menuItemChangeStorage);
                this.menuItemMenu.MenuItems.Add(menuItemCancel);

                this.mainMenu.MenuItems.Clear();
                this.mainMenu.MenuItems.Add(this.menuItemDone);
                this.mainMenu.MenuItems.Add(menuItemMenu);
            }

            this.FormPanel.ResumeLayout();
        }

        #region Event Handlers
        /// <summary>
        /// Deletes everything in ImagesDir after a Yes/No confirmation, then recomputes the sizes
        /// whether or not the delete fully succeeded.
        /// </summary>
        private void menuItemClearImages_Click(object sender, EventArgs e)
        {
            // Confirm delete.
            if (MessageBox.Show("Are you sure you want to delete the files?", 
                "Confirm delete",
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Exclamation, 
                MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                Cursor.Current = Cursors.WaitCursor;
                bool result = MC_StorageManager.DeleteDirectoryContents(MC_Cache.ConfigObj.ImagesDir);

                // Check if an error occurred during delete.
                if (result == false)
                {
                    // The cursor is reset before the error box so the message is not shown under a
                    // wait cursor.
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show("Couldn't delete all files. Please remove them manually.", "Delete error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation, 
                        MessageBoxDefaultButton.Button1);
                }

                // Update the form to show new storage size.
                this.FillStorageInformation();
                Cursor.Current = Cursors.Default;
            }
        }


        private void menuItemClearPodcasts_Click(object sender, EventArgs e)
        {
            // Confirm delete.
            if (MessageBox.Show("Are you sure you want to delete the files?",
                "Confirm delete",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                Cursor.Current = Cursors.WaitCursor;
                bool result = MC_StorageManager.DeleteDirectoryContents(MC_Cache.ConfigObj.PodDir);
                // Makes sure the podcasts folder exists after the delete; CreateDirectory does
                // nothing if it is still there.
                System.IO.Directory.CreateDirectory(MC_Cache.ConfigObj.PodDir);

                // Check if an error occurred during delete.
                if (result == false)
                {
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show("Couldn't delete all files. Please remove them manually.", "Delete error",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button1);
                }

                // Update the form to show new storage size.
                this.FillStorageInformation();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog, which raises Closing, where Cancel may be
        /// turned into a return to the info view.
        /// </summary>
        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// OK lets Closing apply a storage change when the selection view is active.
        /// </summary>
        private void menuItemDone_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        void MC_MemoryInfoForm_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // A non-OK close in the selection view is cancelled and goes back to the info
                // view, so the dialog closes only on a second Cancel.
                if (DialogResult != DialogResult.OK)
                {
                    if (this.setDataLocationMode)
                    {
                        e.Cancel = true;
                        this.SetSelectStorageMode(false);
                    }
                    return;
                }
                if (setDataLocationMode)
                {
                    // On the Standard platform cardIdx ends at the first checked button; if none
                    // is checked, newStorageCardName stays null and nothing moves.
                    int cardIdx = 0;
                    string newStorageCardName = null;

                    if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Standard)
                    {
                        foreach (RadioButton btn in _btnList)
                        {
                            if (btn.Checked)
                            {
                                newStorageCardName = _storageCards[cardIdx];
                                break;
                            }
                            ++cardIdx;
                        }
                    }
                    else
                    {
                        newStorageCardName = _storageCards[_cmbStorageType.SelectedIndex];
                        cardIdx = _cmbStorageType.SelectedIndex;
                    }

                    // Nothing happens unless a name was found and it differs from the active
                    // entry; choosing the current card just closes.
                    if (newStorageCardName != null && _activeStorageCardIdx != cardIdx)
                    {
                        Int64 totalFreeSize = 0, totalStorageSize = 0;
                        // Device memory has an empty name, so its path is "/".
                        MC_StorageManager.GetStorageCardSize("/" + newStorageCardName, ref totalFreeSize, ref totalStorageSize);
                        DialogResult newMediaLocationResult = DialogResult.No;

                        string newCardName = String.IsNullOrEmpty(newStorageCardName) ? "Device Memory" : newStorageCardName;
                        // 5242880 is 5 × 1024 × 1024. With 40 MB of data, 8 MB of it feed data,
                        // and 20 MB free: 20 < 45, but 20 ≥ 13, so only a feed-only move is
                        // offered; with 10 MB free, 10 < 13 and the card is refused.
                        if (totalFreeSize < _totalDratarelStoreSize + 5242880) //(5MB is minimum syvofen size)
                        {
                            if (totalFreeSize < _totalDratarelFeedDataSize + 5242880)
                            {
                                newMediaLocationResult = MessageBox.Show(newCardName + " is too small to store SyvoFen data. Please select different data location.",
                                    "SyvoFen",
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                                // The dialog stays open on the selection view; the OK reply is not
                                // Yes, so the else branch below cancels again.
                                e.Cancel = true;
                            }
                            else
                            {
                                newMediaLocationResult = MessageBox.Show(newCardName + " is too small to store all of your exsiting SyvoFen data. Only feed data will be moved to this location."
                                    + "\r\nDo you want to continue (requires restart)?",
                                    "SyvoFen",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                            }
                        }
                        else
                        {
                            newMediaLocationResult = MessageBox.Show("Your syvofen data will be moved to " + newCardName
                                + ".\r\nDo you want to continue (requires restart)?",
                                "SyvoFen",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        }

                        // Yes stores the new location with a leading "/" and saves the config
                        // before the restart; any other reply keeps the dialog open.
                        if (newMediaLocationResult == DialogResult.Yes)
                        {
                            MC_Cache.ConfigObj.NewStoreLocation = "/" + newStorageCardName;
                            MC_Cache.ConfigObj.Serialize();
                            Program.RestartSyvoFen();
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the form closes unless e.Cancel was
                // already set.
                MC_Logger.logException(ex.ToString(), "MemoryInfoForm.OnClosing(): Error");
            }
            finally
            {
                // The handler detaches itself only when the close goes ahead, so a cancelled close
                // keeps it for the next attempt.
                if (!e.Cancel)
                    this.Closing -= new CancelEventHandler(MC_MemoryInfoForm_Closing);
            }
        }
        #endregion




        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only components is disposed here; the base class handles the rest.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the labels straight to the form's Controls with fixed designer positions and Tahoma
        /// 9 bold captions, and has no storage selection controls. FastInitializeComponent, by
        /// contrast, parents the controls to FormPanel and leaves their placement to OnResize.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemClearImages = new System.Windows.Forms.MenuItem();
            this.menuItemClearPodcasts = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.lblStorageTotal = new System.Windows.Forms.Label();
            this.lblSyvoFenData = new System.Windows.Forms.Label();
            this.lblSyvoFenDataAmount = new System.Windows.Forms.Label();
            this.lblPodcastsAmount = new System.Windows.Forms.Label();
            this.lblPodcasts = new System.Windows.Forms.Label();
            this.lblImagesAmount = new System.Windows.Forms.Label();
            this.lblImages = new System.Windows.Forms.Label();
            this.lblFreeStorage = new System.Windows.Forms.Label();
            this.lblTotalStorageAmount = new System.Windows.Forms.Label();
            this.lblFreeStorageAmount = new System.Windows.Forms.Label();
            this.lblDratarelDataPath = new System.Windows.Forms.Label();
            this.lblDratarelDataPathValue = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemDone);
            this.mainMenu.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            // 
            // menuItemMenu
            // 
            this.menuItemMenu.MenuItems.Add(this.menuItemClearImages);
            this.menuItemMenu.MenuItems.Add(this.menuItemClearPodcasts);
            this.menuItemMenu.MenuItems.Add(this.menuItemCancel);
            this.menuItemMenu.Text = "Menu";
            // 
            // menuItemClearImages
            // 
            this.menuItemClearImages.Text = "Clear Images";
            this.menuItemClearImages.Click += new System.EventHandler(this.menuItemClearImages_Click);
            // 
            // menuItemClearPodcasts
            // 
            this.menuItemClearPodcasts.Text = "Clear Podcasts";
            this.menuItemClearPodcasts.Click += new System.EventHandler(this.menuItemClearPodcasts_Click);
            // 
            // menuItemCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // lblStorageTotal
            // 
            this.lblStorageTotal.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblStorageTotal.Location = new System.Drawing.Point(3, 0);
            this.lblStorageTotal.Name = "lblStorageTotal";
            this.lblStorageTotal.Size = new System.Drawing.Size(100, 20);
            this.lblStorageTotal.Text = "Total Storage:";
            // 
            // lblSyvoFenData
            // 
            this.lblSyvoFenData.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblSyvoFenData.Location = new System.Drawing.Point(3, 48);
            this.lblSyvoFenData.Name = "lblSyvoFenData";
            this.lblSyvoFenData.Size = new System.Drawing.Size(124, 20);
            this.lblSyvoFenData.Text = "SyvoFen Data:";
            // 
            // lblSyvoFenDataAmount
            // 
            this.lblSyvoFenDataAmount.Location = new System.Drawing.Point(123, 48);
            this.lblSyvoFenDataAmount.Name = "lblSyvoFenDataAmount";
            this.lblSyvoFenDataAmount.Size = new System.Drawing.Size(100, 20);
            this.lblSyvoFenDataAmount.Text = "Amount";
            // 
            // lblPodcastsAmount
            // 
            this.lblPodcastsAmount.Location = new System.Drawing.Point(123, 68);
            this.lblPodcastsAmount.Name = "lblPodcastsAmount";
            this.lblPodcastsAmount.Size = new System.Drawing.Size(100, 20);
            this.lblPodcastsAmount.Text = "Amount";
            // 
            // lblPodcasts
            // 
            this.lblPodcasts.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblPodcasts.Location = new System.Drawing.Point(3, 68);
            this.lblPodcasts.Name = "lblPodcasts";
            this.lblPodcasts.Size = new System.Drawing.Size(100, 20);
            this.lblPodcasts.Text = "    Podcasts:";
            // 
            // lblImagesAmount
            // 
            this.lblImagesAmount.Location = new System.Drawing.Point(125, 88);
            this.lblImagesAmount.Name = "lblImagesAmount";
            this.lblImagesAmount.Size = new System.Drawing.Size(100, 20);
            this.lblImagesAmount.Text = "Amount";
            // 
            // lblImages
            // 
            this.lblImages.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblImages.Location = new System.Drawing.Point(3, 88);
            this.lblImages.Name = "lblImages";
            this.lblImages.Size = new System.Drawing.Size(100, 20);
            this.lblImages.Text = "    Images:";
            // 
            // lblFreeStorage
            // 
            this.lblFreeStorage.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblFreeStorage.Location = new System.Drawing.Point(3, 20);
            this.lblFreeStorage.Name = "lblFreeStorage";
            this.lblFreeStorage.Size = new System.Drawing.Size(100, 20);
            this.lblFreeStorage.Text = "Free Storage:";
            // 
            // lblTotalStorageAmount
            // 
            this.lblTotalStorageAmount.Location = new System.Drawing.Point(125, 0);
            this.lblTotalStorageAmount.Name = "lblTotalStorageAmount";
            this.lblTotalStorageAmount.Size = new System.Drawing.Size(100, 20);
            this.lblTotalStorageAmount.Text = "Amount";
            // 
            // lblFreeStorageAmount
            // 
            this.lblFreeStorageAmount.Location = new System.Drawing.Point(125, 20);
            this.lblFreeStorageAmount.Name = "lblFreeStorageAmount";
            this.lblFreeStorageAmount.Size = new System.Drawing.Size(100, 20);
            this.lblFreeStorageAmount.Text = "Amount";
            // 
            // lblDratarelDataPath
            // 
            this.lblDratarelDataPath.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblDratarelDataPath.Location = new System.Drawing.Point(3, 121);
            this.lblDratarelDataPath.Name = "lblDratarelDataPath";
            this.lblDratarelDataPath.Size = new System.Drawing.Size(155, 20);
            this.lblDratarelDataPath.Text = "SyvoFen Data Path:";
            // 
            // lblDratarelDataPathValue
            // 
            this.lblDratarelDataPathValue.Location = new System.Drawing.Point(3, 141);
            this.lblDratarelDataPathValue.Name = "lblDratarelDataPathValue";
            this.lblDratarelDataPathValue.Size = new System.Drawing.Size(222, 20);
            this.lblDratarelDataPathValue.Text = "Amount";
            // 
            // MC_MemoryInfoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblDratarelDataPathValue);
            this.Controls.Add(this.lblDratarelDataPath);
            this.Controls.Add(this.lblFreeStorageAmount);
            this.Controls.Add(this.lblTotalStorageAmount);
            this.Controls.Add(this.lblFreeStorage);
            this.Controls.Add(this.lblImagesAmount);
            this.Controls.Add(this.lblImages);
            this.Controls.Add(this.lblPodcastsAmount);
            this.Controls.Add(this.lblPodcasts);
            this.Controls.Add(this.lblSyvoFenDataAmount);
            this.Controls.Add(this.lblSyvoFenData);
            this.Controls.Add(this.lblStorageTotal);
            this.Menu = this.mainMenu;
            this.Name = "MC_MemoryInfoForm";
            this.Text = "Memory";
            this.ResumeLayout(false);
        }

    }
}
