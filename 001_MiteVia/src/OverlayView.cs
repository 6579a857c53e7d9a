/*
 * User control that lists the .gpx files in the configured log directory and shows the chosen one
 * as a track overlay on the map. Settings must be assigned before Activate or Init, and Map before
 * the user selects anything, since both are used without null checks. Selecting a file loads a
 * Track, adds it to the map and shows a details panel with distance and end time. Deselection, a
 * track of fewer than two points, or a load error removes the overlay and hides the panel.
 */
using System;
using System.Windows.Forms;
using MiteVia.Map;
using System.IO;
using MiteVia.Controls;

namespace MiteVia
{
    public partial class OverlayView : UserControl
    {
        private MapView map;
        private Track selectedTrack;
        private Settings settings;

        public MapView Map
        {
            get { return map; }
            set { map = value; }
        }

        public Settings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public OverlayView() : base()
        {
            InitializeComponent();
            overlayListView.NoItemText = Properties.Translation.NoGpxFiles;
        }

        public void Activate()
        {
            Init();
            this.Visible = true;
        }

        public void Deactivate()
        {
            this.Visible = false;
        }

        /// <summary>
        /// Rebuilds the list from disk on every call; only the top level of the directory is
        /// searched, and a missing directory leaves the list empty.
        /// </summary>
        public void Init()
        {
            overlayListView.Items.Clear();
            if (Directory.Exists(settings.LogDirectory))
            {
                string[] files = Directory.GetFiles(settings.LogDirectory, "*.gpx");
                foreach (var file in files)
                {
                    overlayListView.Items.Add(new GpxItem(file));
                }
            }
            overlayListView.RefreshLayout();

        }

        private void overlayListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (overlayListView.SelectedIndex != -1)
            {
                try
                {
                    GpxItem item = (GpxItem)overlayListView.Items[overlayListView.SelectedIndex];
                    if (item != null)
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        // The previous overlay is removed before the new file is loaded, so the
                        // map holds at most one track from this view.
                        if (selectedTrack != null)
                        {
                            this.map.RemoveMapOverlay(selectedTrack);
                        }
                        selectedTrack = new Track(item.Fullpath);
                        // A track needs at least two points to be shown; otherwise control falls
                        // through to the cleanup and message below.
                        if (selectedTrack.Points.Count > 1)
                        {
                            if (!gradientPanelDetails.Visible)
                            {
                                overlayListView.Height -= gradientPanelDetails.Height + 10;
                                gradientPanelDetails.Visible = true;
                            }
                            if (settings.DisplayUnits == Units.Metric)
                            {
                                transparentLabelDistance.Text = Properties.Translation.Distance + ": " + selectedTrack.Distance.ToString("F3") + " km";
                            }
                            else
                            {
                                // Kilometres are converted with the factor 0.621, e.g. 10 km gives
                                // "6.210 mi" with the F3 format.
                                transparentLabelDistance.Text = Properties.Translation.Distance + ": " + (selectedTrack.Distance * 0.621).ToString("F3") + " mi";
                            }
                            // Shows the Time of the track's last point.
                            transparentLabelTime.Text = Properties.Translation.Time + ": " + selectedTrack.Points[selectedTrack.Points.Count - 1].Time.ToString();
                            this.map.AddMapOverlay(selectedTrack);
                            Cursor.Current = Cursors.Default;
                            // Returns early so the success path skips the cleanup below.
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Reached on deselection, on a track too short to show, or when loading threw an
            // exception.
            if (selectedTrack != null)
            {
                this.map.RemoveMapOverlay(selectedTrack);
                selectedTrack = null;
            }
            if (gradientPanelDetails.Visible)
            {
                overlayListView.Height += gradientPanelDetails.Height + 10;
                gradientPanelDetails.Visible = false;
            }


            // A selection still set at this point means the chosen file could not be shown, so the
            // user is told and the selection is cleared.
            if (overlayListView.SelectedIndex != -1)
            {
                MessageBox.Show(Properties.Translation.GpxNotSupported);
                overlayListView.SelectedIndex = -1;
            }
            
            Cursor.Current = Cursors.Default;
        }
    }
}
