/*
 * A desktop window for choosing a map area and zoom levels, then downloading them into one .nmap
 * file. The map control's tile fetcher, cast to OsmTileFetcher, lists the sources; choosing one
 * sets the fetcher's source and clamps the zoom to that source's range. The map control keeps the
 * selection in pixels at the current zoom. SelectedArea turns it into degrees, and TileCount
 * projects that area again at each listed zoom. Download checks the input, creates an NmapMapper
 * over the fetcher and starts it. Its progress arrives on other threads and is passed to the UI
 * thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiteVia.Map;
using NaviMapper.Map;
using NaviMapper.Properties;

namespace NaviMapper
{
    /// <summary>
    /// The map with the online sources; on the right the source, zoom, map folder and name, the
    /// zoom levels to download with their tile counts, and the download of the area selected on
    /// the map (left drag selects, right drag pans) into MapFolder/name.nmap.
    /// </summary>
    public class MainForm : Form
    {
        internal MapControlDesktop mapControl = new MapControlDesktop();
        internal ComboBox comboBoxSource = new ComboBox();
        internal Button buttonZoomIn = new Button();
        internal Button buttonZoomOut = new Button();
        internal TextBox textBoxFolder = new TextBox();
        internal Button buttonFolder = new Button();
        internal TextBox textBoxName = new TextBox();
        internal CheckedListBox listZoomLevels = new CheckedListBox();
        internal Button buttonDownload = new Button();
        internal Button buttonCancel = new Button();
        internal ProgressBar progressZoom = new ProgressBar();
        internal ProgressBar progressTotal = new ProgressBar();
        internal Label labelState = new Label();

        /// <summary>
        /// The mapper of the latest download, replaced by each Download. Cancel reaches it through
        /// this field, and that button is enabled only while a download runs.
        /// </summary>
        private NmapMapper mapper;
        /// <summary>
        /// The zoom of row 0 when ShowZoomLevels last filled the list; row i stands for zoom
        /// firstZoom + i.
        /// </summary>
        private int firstZoom;

        public MainForm()
        {
            Text = "NaviMapper";
            ClientSize = new Size(1000, 700);

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Right;
            panel.Width = 240;
            panel.FlowDirection = FlowDirection.TopDown;
            panel.WrapContents = false;
            panel.Padding = new Padding(4);
            comboBoxSource.DropDownStyle = ComboBoxStyle.DropDownList;
            buttonZoomIn.Text = "Zoom in";
            buttonZoomOut.Text = "Zoom out";
            textBoxFolder.ReadOnly = true;
            textBoxFolder.Text = Settings.Default.MapFolder;
            buttonFolder.Text = "Choose...";
            listZoomLevels.CheckOnClick = true;
            listZoomLevels.Height = 200;
            buttonDownload.Text = "Download";
            buttonCancel.Text = "Cancel";
            buttonCancel.Enabled = false;
            labelState.Height = 60;
            foreach (Control c in new Control[] { Caption("Map source"), comboBoxSource, buttonZoomIn, buttonZoomOut,
                Caption("Map folder"), textBoxFolder, buttonFolder, Caption("Map name"), textBoxName,
                Caption("Zoom levels to download"), listZoomLevels, buttonDownload, buttonCancel, progressZoom, progressTotal, labelState })
            {
                // One shared width lines the controls up in a single column of the top-down flow.
                c.Width = 220;
                panel.Controls.Add(c);
            }

            mapControl.Dock = DockStyle.Fill;
            mapControl.BackColor = Color.White;
            Controls.Add(mapControl);
            // WinForms docks the last-added control first, so the right panel takes its strip
            // before the map fills what is left.
            Controls.Add(panel);

            // This start zoom is clamped to a source only in OnLoad, when selecting a source runs
            // SetZoom.
            mapControl.ZoomLevel = 10;
            mapControl.CenterPosition = new PointLatLng(48.14, 11.58);

            comboBoxSource.SelectedIndexChanged += new EventHandler(comboBoxSource_SelectedIndexChanged);
            // Both buttons go through SetZoom, so the level stays inside the source's range and
            // the zoom list is rebuilt.
            buttonZoomIn.Click += delegate { SetZoom(mapControl.ZoomLevel + 1); };
            buttonZoomOut.Click += delegate { SetZoom(mapControl.ZoomLevel - 1); };
            buttonFolder.Click += new EventHandler(buttonFolder_Click);
            buttonDownload.Click += new EventHandler(buttonDownload_Click);
            buttonCancel.Click += delegate { mapper.CancelDownloadMap(); };
            // Tile counts depend on the selection, so the list is rebuilt whenever it changes.
            mapControl.SelectionChanged += delegate { ShowZoomLevels(); };
        }

        private static Label Caption(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Height = 16;
            return label;
        }

        private OsmTileFetcher Fetcher
        {
            // Throws InvalidCastException if the control's fetcher is any other type.
            get { return (OsmTileFetcher)mapControl.TileFetcher; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Items follow the MapSources order, so a combo index is also an index into
            // MapSources; comboBoxSource_SelectedIndexChanged relies on that.
            foreach (MapSource source in Fetcher.MapSources)
            {
                comboBoxSource.Items.Add(source.Name);
            }
            // IndexOf gives -1 when the current source is not listed, and Max falls back to the
            // first entry. Setting SelectedIndex raises SelectedIndexChanged, which applies the
            // source.
            comboBoxSource.SelectedIndex = Math.Max(0, Fetcher.MapSources.IndexOf(Fetcher.Type));
        }

        private void comboBoxSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            Fetcher.Type = Fetcher.MapSources[comboBoxSource.SelectedIndex];
            // Clamps the current zoom to the new source's range and rebuilds the zoom list.
            SetZoom(mapControl.ZoomLevel);
            mapControl.Invalidate();
        }

        private void SetZoom(int zoom)
        {
            // With a source limited to 0..17, zoom 18 becomes 17. If MinZoom exceeded MaxZoom,
            // MinZoom would win.
            mapControl.ZoomLevel = Math.Max(Fetcher.Type.MinZoom, Math.Min(Fetcher.Type.MaxZoom, zoom));
            ShowZoomLevels();
        }

        /// <summary>
        /// The selection as a geographic area: the map control keeps it in pixels at the current zoom.
        /// </summary>
        private RectLatLng SelectedArea
        {
            get { return MapCore.Instance.FromPixelToLatLngRect(mapControl.SelectionRectanglePixel, mapControl.ZoomLevel); }
        }

        private int TileCount(int zoom)
        {
            // Going through degrees lets one selection be counted at any zoom, not only the zoom
            // it was drawn at.
            return MapCore.Instance.GetAreaTileCount(MapCore.Instance.FromLatLngToPixelRect(SelectedArea, zoom));
        }

        private bool HasSelection
        {
            get { return mapControl.SelectionRectanglePixel.Width > 0 && mapControl.SelectionRectanglePixel.Height > 0; }
        }

        private void ShowZoomLevels()
        {
            // Clearing drops every check mark, so changing the zoom, the source or the selection
            // unchecks all levels.
            listZoomLevels.Items.Clear();
            firstZoom = mapControl.ZoomLevel;
            // E.g. current zoom 10 and source maximum 18 give nine rows, and row 3 stands for zoom
            // 13.
            for (int zoom = firstZoom; zoom <= Fetcher.Type.MaxZoom; zoom++)
            {
                listZoomLevels.Items.Add(HasSelection ? string.Format("{0}: {1} tiles", zoom, TileCount(zoom)) : zoom.ToString());
            }
        }

        private void buttonFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = Settings.Default.MapFolder;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Settings.Default.MapFolder = dialog.SelectedPath;
                    Settings.Default.Save();
                    textBoxFolder.Text = dialog.SelectedPath;
                }
            }
        }

        private void buttonDownload_Click(object sender, EventArgs e)
        {
            List<int> zoomLevels = new List<int>();
            int totalTiles = 0;
            // CheckedIndices are row positions, turned back into zooms through firstZoom.
            foreach (int index in listZoomLevels.CheckedIndices)
            {
                zoomLevels.Add(firstZoom + index);
                totalTiles += TileCount(firstZoom + index);
            }
            // The checks run in this order. Only the first failing one is shown, and nothing is
            // started.
            string refusal = null;
            if (string.IsNullOrEmpty(Settings.Default.MapFolder))
            {
                refusal = "Choose a map folder.";
            }
            else if (textBoxName.Text.Trim() == string.Empty)
            {
                refusal = "Enter a map name.";
            }
            else if (!HasSelection)
            {
                refusal = "Select the area on the map (drag with the left mouse button).";
            }
            else if (zoomLevels.Count == 0)
            {
                refusal = "Choose at least one zoom level.";
            }
            if (refusal != null)
            {
                MessageBox.Show(this, refusal, Text);
                return;
            }

            mapper = new NmapMapper(Fetcher, 3);
            mapper.DownloadProgressChanged += new EventHandler<DownloadProgressEventArgs>(mapper_DownloadProgressChanged);
            // Download stays disabled until a finished report enables it again, so only one
            // download at a time starts from this form.
            buttonDownload.Enabled = false;
            buttonCancel.Enabled = true;
            // The file is the trimmed name plus .nmap in the map folder; totalTiles lets the
            // mapper report overall progress.
            mapper.BeginDownloadMap(SelectedArea, zoomLevels, Path.Combine(Settings.Default.MapFolder, textBoxName.Text.Trim() + ".nmap"), totalTiles);
        }

        /// <summary>
        /// Raised on the mapper's download threads (and on the UI thread by Cancel).
        /// </summary>
        private void mapper_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // The values are read here, on the reporting thread, and the UI delegate receives only
            // these copies.
            DownloadState state = new DownloadState(e.Text, e.Percentage, e.TotalPercentage);
            NmapMapper from = (NmapMapper)sender;
            bool finished = e.Finished;
            // Controls may be changed only on the UI thread. BeginInvoke queues the update there
            // and returns without waiting for it.
            BeginInvoke(new MethodInvoker(delegate { ShowDownloadState(state, finished, from); }));
        }

        private void ShowDownloadState(DownloadState state, bool finished, NmapMapper from)
        {
            // Downloads in flight when Cancel was pressed still report.
            if (!finished && from.DownloadFinished)
            {
                return;
            }
            // ProgressBar.Value throws outside Minimum..Maximum (0..100 by default), so the
            // percentages are clamped first.
            progressZoom.Value = Math.Max(0, Math.Min(100, state.Percentage));
            progressTotal.Value = Math.Max(0, Math.Min(100, state.TotalPercentage));
            labelState.Text = state.Text;
            if (finished)
            {
                // The check above uses the sender, not the mapper field, so a report from an
                // earlier mapper is judged by its own state.
                labelState.Text = state.Text + (from.Success ? ": map saved." : ": the map is not complete.");
                buttonDownload.Enabled = true;
                buttonCancel.Enabled = false;
            }
        }
    }
}
