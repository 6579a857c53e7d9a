/*
 * Lets the user name a map file and pick zoom levels for a fixed area, then runs an NmapMapper
 * download and shows its progress. The constructor adds one checkable row per zoom level from
 * baseZoom upward and stops at the first level over 100000 tiles, so row i always stands for zoom
 * baseZoom + i. Ticking rows recomputes totalTiles and a file size estimate, and Start collects
 * the ticked zooms and calls BeginDownloadMap. Progress events from the mapper can arrive off the
 * UI thread and are marshalled back before the bars, labels and the closing dialog are updated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using MiteVia.Map;
using MiteVia.Properties;
using UILibrary;

namespace MiteVia
{
    public class DownloadForm : Form
    {
        /// <summary>
        /// Signature used to post a progress update to the UI thread through BeginInvoke.
        /// </summary>
        private delegate void Invoker<T>(T value);

        /// <summary>
        /// Created once in the constructor to point at setDownloadProgress, and passed to
        /// BeginInvoke when a progress event arrives on another thread.
        /// </summary>
        private Invoker<DownloadProgressEventArgs> DownloadProgressHandler;

        private IContainer components;
        private MainMenu mainMenu;
        private TextBox textBoxMapName;
        private Label label1;
        private ProgressBar progressBar;
        private Label labelStatus;
        private CheckList checkListZoomLevels;
        private MenuItem menuItemStart;
        private MenuItem menuItemCancel;
        private Microsoft.WindowsCE.Forms.InputPanel inputPanel;
        private Label label2;
        private Label labelStatusTotal;
        private ProgressBar progressBarTotal;

        private NmapMapper mapper;
        private RectLatLng mapArea;
        private string mapDirectory;
        /// <summary>
        /// Rebuilt on every Start click from the ticked rows.
        /// </summary>
        private List<int> zoomLevels;
        private int baseZoom;
        private string mapPath;
        /// <summary>
        /// Sum of the tile counts of the ticked rows, kept current by
        /// checkListZoomLevels_SelectedIndexChanged and handed to BeginDownloadMap; it stays 0
        /// until a row is toggled.
        /// </summary>
        private int totalTiles;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemStart = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.textBoxMapName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.checkListZoomLevels = new UILibrary.CheckList();
            this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.labelStatusTotal = new System.Windows.Forms.Label();
            this.progressBarTotal = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemStart);
            this.mainMenu.MenuItems.Add(this.menuItemCancel);
            // 
            // menuItemStart
            // 
            resources.ApplyResources(this.menuItemStart, "menuItemStart");
            this.menuItemStart.Click += new System.EventHandler(this.menuItemStart_Click);
            // 
            // menuItemCancel
            // 
            resources.ApplyResources(this.menuItemCancel, "menuItemCancel");
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // textBoxMapName
            // 
            resources.ApplyResources(this.textBoxMapName, "textBoxMapName");
            this.textBoxMapName.BackColor = System.Drawing.Color.DimGray;
            this.textBoxMapName.ForeColor = System.Drawing.Color.White;
            this.textBoxMapName.Name = "textBoxMapName";
            this.textBoxMapName.GotFocus += new System.EventHandler(this.textBoxMapName_GotFocus);
            this.textBoxMapName.LostFocus += new System.EventHandler(this.textBoxMapName_LostFocus);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Name = "label1";
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // labelStatus
            // 
            resources.ApplyResources(this.labelStatus, "labelStatus");
            this.labelStatus.ForeColor = System.Drawing.Color.White;
            this.labelStatus.Name = "labelStatus";
            // 
            // checkListZoomLevels
            // 
            resources.ApplyResources(this.checkListZoomLevels, "checkListZoomLevels");
            this.checkListZoomLevels.BackColor = System.Drawing.Color.Black;
            this.checkListZoomLevels.ForeColor = System.Drawing.Color.White;
            this.checkListZoomLevels.ItemHeight = 50;
            this.checkListZoomLevels.Name = "checkListZoomLevels";
            this.checkListZoomLevels.ToggleSelection = true;
            this.checkListZoomLevels.Click += new System.EventHandler(this.checkListZoomLevels_Click);
            this.checkListZoomLevels.SelectedIndexChanged += new System.EventHandler(this.checkListZoomLevels_SelectedIndexChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Name = "label2";
            // 
            // labelStatusTotal
            // 
            resources.ApplyResources(this.labelStatusTotal, "labelStatusTotal");
            this.labelStatusTotal.ForeColor = System.Drawing.Color.White;
            this.labelStatusTotal.Name = "labelStatusTotal";
            // 
            // progressBarTotal
            // 
            resources.ApplyResources(this.progressBarTotal, "progressBarTotal");
            this.progressBarTotal.Name = "progressBarTotal";
            // 
            // DownloadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.Black;
            this.ControlBox = false;
            this.Controls.Add(this.progressBarTotal);
            this.Controls.Add(this.labelStatusTotal);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.checkListZoomLevels);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBoxMapName);
            this.ForeColor = System.Drawing.Color.White;
            this.Menu = this.mainMenu;
            this.MinimizeBox = false;
            this.Name = "DownloadForm";
            this.ResumeLayout(false);
        }

        public DownloadForm(RectLatLng mapArea, int baseZoom, OsmTileFetcher fetcher, string mapDirectory)
        {
            InitializeComponent();

            // The mapper downloads with three threads.
            mapper = new NmapMapper(fetcher, 3);
            // The handler is attached before any download can start, so no early progress event is
            // missed.
            mapper.DownloadProgressChanged += new EventHandler<DownloadProgressEventArgs>(mapper_DownloadProgressChanged);
            DownloadProgressHandler = new Invoker<DownloadProgressEventArgs>(setDownloadProgress);
                        
            // create item list for checklist
            for (int i = baseZoom; i <= fetcher.Type.MaxZoom; i++)
            {
                Rectangle area = Singleton<MapCore>.Instance.FromLatLngToPixelRect(mapArea, i);
                int tileCount = Singleton<MapCore>.Instance.GetAreaTileCount(area);
                if (tileCount <= 100000) // server restriction
                {
                    checkListZoomLevels.Items.Add(new CheckItem("Zoom " + i + ", " + tileCount + " Tiles", tileCount.ToString()));  
                }
                else
                {
                    // Setting i to MaxZoom lets the loop's i++ end it, so no higher level is
                    // listed after one that is too big; the rows stay contiguous, which the
                    // baseZoom + i mapping in menuItemStart_Click relies on.
                    i = fetcher.Type.MaxZoom;
                }
            }

            // resize checklist
            checkListZoomLevels.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Shrinks the list to fit its rows, or else rounds its height down to whole rows.
            // Example: height 420 with ItemHeight 50 gives 420 / 50 = 8 rows, so 400; with no rows
            // the height becomes 0.
            if (checkListZoomLevels.Height > checkListZoomLevels.Items.Count * checkListZoomLevels.ItemHeight)
            {
                checkListZoomLevels.Height = checkListZoomLevels.Items.Count * checkListZoomLevels.ItemHeight;
            }
            else
            {
                checkListZoomLevels.Height = checkListZoomLevels.ItemHeight * (checkListZoomLevels.Height / checkListZoomLevels.ItemHeight);
            }

            this.baseZoom = baseZoom;
            this.mapArea = mapArea;
            this.mapDirectory = mapDirectory;
        }

        private void textBoxMapName_GotFocus(object sender, EventArgs e)
        {
            // The soft input panel is shown only while the name box has focus.
            inputPanel.Enabled = true;
        }

        private void textBoxMapName_LostFocus(object sender, EventArgs e)
        {
            inputPanel.Enabled = false;
        }

        private void checkListZoomLevels_Click(object sender, EventArgs e)
        {
            checkListZoomLevels.Focus();            
        }

        private void menuItemStart_Click(object sender, EventArgs e)
        {
            zoomLevels = new List<int>();
            for (int i = 0; i < checkListZoomLevels.Items.Count; i++)
            {
                if ((checkListZoomLevels.Items[i] as CheckItem).CheckState) 
                {
                    // Row index i maps to zoom baseZoom + i because the constructor adds levels
                    // without gaps.
                    zoomLevels.Add(baseZoom + i);
                }
            }

            if ((textBoxMapName.Text != string.Empty) && (zoomLevels.Count > 0))
            {
                // An existing .nmap of the same name is overwritten only after the user confirms;
                // Cancel returns with every control still editable.
                if ((File.Exists(Path.Combine(mapDirectory, textBoxMapName.Text + ".nmap"))) && (MessageBox.Show(Translation.FileExistsOverwrite, Translation.Hint, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Cancel))
                {
                    return;
                }
                // The inputs are locked so the selection and name cannot change while the mapper
                // downloads.
                menuItemStart.Enabled = false;
                textBoxMapName.Enabled = false;
                checkListZoomLevels.Enabled = false;

                mapPath = Path.Combine(mapDirectory, textBoxMapName.Text + ".nmap");

                mapper.BeginDownloadMap(mapArea, zoomLevels, mapPath, totalTiles);
            }
            else
            {
               MessageBox.Show(Translation.NoMapNameOrZoomLevel);
            }        
        }

        private void mapper_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // Mapper events may come from its download threads, and controls may only be touched
            // on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(DownloadProgressHandler, e);
            }
            else
            {
                setDownloadProgress(e);
            }
        }

        private void setDownloadProgress(DownloadProgressEventArgs progress)
        {
            // Percentages above 100 are skipped and leave the bar at its last value.
            if (progress.Percentage <= 100)
            {
                progressBar.Value = progress.Percentage;
            }
            if (progress.TotalPercentage <= 100)
            {
                progressBarTotal.Value = progress.TotalPercentage;
            }

            labelStatus.Text = progress.Text;
            labelStatusTotal.Text = mapper.FinishedCounterTotal + " / " + mapper.TileCountTotal;

            if (progress.Finished)
            {
	            if (mapper.Success)
	            {
                    MessageBox.Show(Translation.MapdownloadSuccess);                    
	            }
	            else
	            {
                    // After a download with errors the file is kept only on Yes; No deletes
                    // mapPath.
                    if (MessageBox.Show(Translation.MapdownloadWithErrorsQuestion, Translation.Hint, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.No)
	                {
                        File.Delete(mapPath);
	                }
	            }

                // The form closes after either dialog.
                this.Close();
            }
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            // A running download is cancelled first; the form closes in every case.
            if (!mapper.DownloadFinished)
            {
	            mapper.CancelDownloadMap();	            
            }
            this.Close();
        }

        private void checkListZoomLevels_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The sum is rebuilt from scratch on each change, and an item whose Text fails
            // Convert.ToInt32 adds nothing because the exception is swallowed.
            totalTiles = 0;
            foreach (CheckItem item in checkListZoomLevels.Items)
            {
	            if (item.CheckState)
	            {
		            try
		            {
                        totalTiles += Convert.ToInt32(item.Text);
		            }
		            catch{}
	            }
            }
            // Tile count times NmapMapper.EstimatedTileSize, shown in megabytes with one decimal.
            labelStatus.Text = Translation.EstimatedFileSize + ": " + (totalTiles * NmapMapper.EstimatedTileSize).ToString("F1") + " MB";
            labelStatusTotal.Text = "0 / " + totalTiles;
        }
    }
}
