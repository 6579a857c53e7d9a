/*
 * Shows one GPX file as a summary with a track graph and a waypoint list, and ties both to the
 * map. Activate parses the file, loads a track (or a route when there is no track) and the
 * waypoints, fills the labels, graph and list, and adds the track to the map as an overlay. The
 * back handler hides the view, empties the graph and list, removes the track and the waypoint
 * overlays from the map, and nulls track and wayPoints. Activate relies on that reset, because it
 * assigns those fields only when the file has such data. The two link labels switch between the
 * graph and the list: the active one is black and regular, the other blue and underlined.
 */
using System;
using System.Windows.Forms;
using UILibrary;
using System.Drawing;
using System.Data.SQLite;
using MiteVia.Map;
using MiteVia.Controls;
using MiteVia.Properties;

namespace MiteVia
{
    public class GpxFileView : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private GradientButton gradientButtonBack;
        private Label labelTrackDetails;
        private Label labelDistance;
        private Label labelDuration;
        private TrackGraphControl trackGraphControl;
        private LinkLabel linkLabelWaypoints;
        private LinkLabel linkLabelGraph;
        private KTouchList kTouchListWpt;
        private GradientButton gradientButtonMap;
        private ContextMenu contextMenuWaypoint;
        private MenuItem menuItemWptCenterMap;
        private MenuItem menuItem3;
        private MenuItem menuItemShowAll;
        private MenuItem menuItemHideAll;
        private Settings settings;
        private MapView map;
        private Track track;
        private WayPoints wayPoints;
        // The two link styles, made once and shared by both links.
        private System.Drawing.Font fontLink = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Underline);
        private System.Drawing.Font fontActive = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);

        /// <summary>
        /// The two fonts are created as field initializers rather than added to components, so they
        /// are freed here separately.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                fontLink.Dispose();
                fontActive.Dispose();
            }
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GpxFileView));
            this.gradientButtonBack = new UILibrary.GradientButton();
            this.labelTrackDetails = new System.Windows.Forms.Label();
            this.labelDistance = new System.Windows.Forms.Label();
            this.labelDuration = new System.Windows.Forms.Label();
            this.trackGraphControl = new MiteVia.Map.TrackGraphControl();
            this.linkLabelWaypoints = new System.Windows.Forms.LinkLabel();
            this.linkLabelGraph = new System.Windows.Forms.LinkLabel();
            this.kTouchListWpt = new UILibrary.KTouchList();
            this.contextMenuWaypoint = new System.Windows.Forms.ContextMenu();
            this.menuItemWptCenterMap = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItemShowAll = new System.Windows.Forms.MenuItem();
            this.menuItemHideAll = new System.Windows.Forms.MenuItem();
            this.gradientButtonMap = new UILibrary.GradientButton();
            this.SuspendLayout();
            // 
            // gradientButtonBack
            // 
            resources.ApplyResources(this.gradientButtonBack, "gradientButtonBack");
            this.gradientButtonBack.EndColor = System.Drawing.Color.Silver;
            this.gradientButtonBack.ForeColor = System.Drawing.Color.Black;
            this.gradientButtonBack.Name = "gradientButtonBack";
            this.gradientButtonBack.RoundCorners = true;
            this.gradientButtonBack.StartColor = System.Drawing.Color.White;
            this.gradientButtonBack.Click += new System.EventHandler(this.gradientButtonBack_Click);
            // 
            // labelTrackDetails
            // 
            resources.ApplyResources(this.labelTrackDetails, "labelTrackDetails");
            this.labelTrackDetails.ForeColor = System.Drawing.Color.Black;
            this.labelTrackDetails.Name = "labelTrackDetails";
            // 
            // labelDistance
            // 
            resources.ApplyResources(this.labelDistance, "labelDistance");
            this.labelDistance.ForeColor = System.Drawing.Color.Black;
            this.labelDistance.Name = "labelDistance";
            // 
            // labelDuration
            // 
            resources.ApplyResources(this.labelDuration, "labelDuration");
            this.labelDuration.ForeColor = System.Drawing.Color.Black;
            this.labelDuration.Name = "labelDuration";
            // 
            // trackGraphControl
            // 
            resources.ApplyResources(this.trackGraphControl, "trackGraphControl");
            this.trackGraphControl.EndColor = System.Drawing.Color.LightSteelBlue;
            this.trackGraphControl.GraphColor = System.Drawing.Color.Red;
            this.trackGraphControl.Name = "trackGraphControl";
            this.trackGraphControl.RoundCorners = true;
            this.trackGraphControl.StartColor = System.Drawing.Color.LightSteelBlue;
            // 
            // linkLabelWaypoints
            // 
            resources.ApplyResources(this.linkLabelWaypoints, "linkLabelWaypoints");
            this.linkLabelWaypoints.Name = "linkLabelWaypoints";
            this.linkLabelWaypoints.Click += new System.EventHandler(this.linkLabelWaypoints_Click);
            // 
            // linkLabelGraph
            // 
            resources.ApplyResources(this.linkLabelGraph, "linkLabelGraph");
            this.linkLabelGraph.ForeColor = System.Drawing.Color.Black;
            this.linkLabelGraph.Name = "linkLabelGraph";
            this.linkLabelGraph.Click += new System.EventHandler(this.linkLabelGraph_Click);
            // 
            // kTouchListWpt
            // 
            resources.ApplyResources(this.kTouchListWpt, "kTouchListWpt");
            this.kTouchListWpt.BackColor = System.Drawing.Color.LightSteelBlue;
            this.kTouchListWpt.ContextMenu = this.contextMenuWaypoint;
            this.kTouchListWpt.ForeColor = System.Drawing.Color.Black;
            this.kTouchListWpt.ItemHeight = 60;
            this.kTouchListWpt.MaxVelocity = 15;
            this.kTouchListWpt.Name = "kTouchListWpt";
            this.kTouchListWpt.ItemClicked += new System.EventHandler(this.kTouchListWpt_ItemClicked);
            this.kTouchListWpt.BeforeContextPopup += new UILibrary.ContextPopupEventHandler(this.kTouchListWpt_BeforeContextPopup);
            // 
            // contextMenuWaypoint
            // 
            this.contextMenuWaypoint.MenuItems.Add(this.menuItemWptCenterMap);
            this.contextMenuWaypoint.MenuItems.Add(this.menuItem3);
            this.contextMenuWaypoint.MenuItems.Add(this.menuItemShowAll);
            this.contextMenuWaypoint.MenuItems.Add(this.menuItemHideAll);
            // 
            // menuItemWptCenterMap
            // 
            resources.ApplyResources(this.menuItemWptCenterMap, "menuItemWptCenterMap");
            this.menuItemWptCenterMap.Click += new System.EventHandler(this.menuItemWptCenterMap_Click);
            // 
            // menuItem3
            // 
            resources.ApplyResources(this.menuItem3, "menuItem3");
            // 
            // menuItemShowAll
            // 
            resources.ApplyResources(this.menuItemShowAll, "menuItemShowAll");
            this.menuItemShowAll.Click += new System.EventHandler(this.menuItemShowAll_Click);
            // 
            // menuItemHideAll
            // 
            resources.ApplyResources(this.menuItemHideAll, "menuItemHideAll");
            this.menuItemHideAll.Click += new System.EventHandler(this.menuItemHideAll_Click);
            // 
            // gradientButtonMap
            // 
            resources.ApplyResources(this.gradientButtonMap, "gradientButtonMap");
            this.gradientButtonMap.EndColor = System.Drawing.Color.Silver;
            this.gradientButtonMap.EndOffset = 0.5F;
            this.gradientButtonMap.Image = ((System.Drawing.Image)(resources.GetObject("gradientButtonMap.Image")));
            this.gradientButtonMap.Name = "gradientButtonMap";
            this.gradientButtonMap.RoundCorners = true;
            this.gradientButtonMap.StartColor = System.Drawing.Color.White;
            this.gradientButtonMap.StartOffset = 0.16F;
            this.gradientButtonMap.Click += new System.EventHandler(this.gradientButtonMap_Click);
            // 
            // GpxFileView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.Gray;
            this.Controls.Add(this.gradientButtonMap);
            this.Controls.Add(this.kTouchListWpt);
            this.Controls.Add(this.linkLabelGraph);
            this.Controls.Add(this.linkLabelWaypoints);
            this.Controls.Add(this.trackGraphControl);
            this.Controls.Add(this.labelDuration);
            this.Controls.Add(this.labelDistance);
            this.Controls.Add(this.labelTrackDetails);
            this.Controls.Add(this.gradientButtonBack);
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "GpxFileView";
            this.ResumeLayout(false);

        }

        public GpxFileView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the settings and the map for later Activate calls; the map receives the track and
        /// waypoint overlays.
        /// </summary>
        public GpxFileView(Settings settings, MapView map)
        {
            InitializeComponent();

            this.settings = settings;
            this.map = map;
            // Activate copies the units again on every call, so a later change reaches the graph
            // as well as the labels.
            trackGraphControl.DisplayUnits = settings.DisplayUnits;
        }

        /// <summary>
        /// Returns false when the GPX content fails to parse, after running the back handler so the
        /// view ends up hidden and emptied. Otherwise it shows the view, brings it to the front and
        /// returns true. The wait cursor is reset on both paths.
        /// </summary>
        public bool Activate(GpxItem gpx)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            if (gpx.ParseGpxContent())
            {
                labelTrackDetails.Text = gpx.Filename;
                try
                {
                    // A track beats a route: a file with both loads only its track, and true is
                    // passed to Track only in the route branch. Load errors are swallowed, leaving
                    // track as it was, which is null only if the back handler ran since the last
                    // call.
                    if (gpx.TrkCount > 0)
                        track = new Track(gpx.Fullpath, false);
                    else if (gpx.RteCount > 0)
                        track = new Track(gpx.Fullpath, true);
                }
                catch { }

                // At least two points are needed for a distance and a graph. With fewer, the
                // waypoint list takes the graph's place, and its link moves to the graph link's
                // position, styled as active.
                if ((track != null) && (track.Points.Count > 1))
                {
                    // Track distance is in km, and 0.621 converts it to miles, so 10.000 km shows
                    // as 6.210 mi.
                    if (settings.DisplayUnits == Units.Metric)
                        labelDistance.Text = Translation.Distance + ": " + track.Distance.ToString("F3") + " km";
                    else
                        labelDistance.Text = Translation.Distance + ": " + (track.Distance * 0.621).ToString("F3") + " mi";
                    // Shows the Time value of the last point as it stands; it is not a difference
                    // from the first point.
                    labelDuration.Text = Translation.Time + ": " + track.Points[track.Points.Count - 1].Time.ToString();
                    trackGraphControl.DisplayUnits = settings.DisplayUnits;
                    trackGraphControl.Track = track;
                    
                    linkLabelGraph.Visible = true;
                    trackGraphControl.Visible = true;
                    map.AddMapOverlay(track);
                }
                else
                {
                    labelDistance.Text = Translation.Distance + ": n/a";
                    labelDuration.Text = Translation.Time + ": n/a";
                    linkLabelGraph.Visible = false;
                    linkLabelWaypoints.Left = linkLabelGraph.Left;
                    linkLabelWaypoints.ForeColor = System.Drawing.Color.Black;
                    linkLabelWaypoints.Font = fontActive;
                    trackGraphControl.Visible = false;
                    kTouchListWpt.Visible = true;
                }

                try
                {
                    if (gpx.WptCount > 0)
                        wayPoints = new WayPoints(gpx.Fullpath);
                }
                catch { }

                // Waypoints are only listed here, not added to the map. The user adds them one at
                // a time by tapping, or all at once from the context menu.
                if ((wayPoints != null) && (wayPoints.Points.Count>0))
                {
                    kTouchListWpt.BeginUpdate();
                    foreach (PoiItem wp in wayPoints.Points)
                    {
                        kTouchListWpt.AddItem(wp);
                    }
                    kTouchListWpt.EndUpdate();
                    linkLabelWaypoints.Visible = true;
                }
                else
                {
                    linkLabelWaypoints.Visible = false; 
                    kTouchListWpt.Visible = false;
                }
                this.Visible = true;
                this.BringToFront();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return true;
            }
            else
            {
                gradientButtonBack_Click(null, EventArgs.Empty);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return false;
            }
        }

        /// <summary>
        /// Restores the default layout (graph link active, graph shown) before dropping the data.
        /// Everything Activate added to the map is removed before the fields are nulled, because
        /// removal needs the references.
        /// </summary>
        private void gradientButtonBack_Click(object sender, EventArgs e)
        {
            linkLabelGraph.ForeColor = System.Drawing.Color.Black;
            linkLabelGraph.Font = fontActive; 
          
            linkLabelWaypoints.ForeColor = System.Drawing.Color.Blue;
            linkLabelWaypoints.Font = fontLink; 

            // 200 is multiplied by the device scale factor, so with a factor of 2 the link sits at
            // x = 400.
            linkLabelWaypoints.Left = (int)(200 * DeviceProperties.ScaleFactor);
            trackGraphControl.Visible = true;
            kTouchListWpt.Visible = false;

            trackGraphControl.Track = null;
            kTouchListWpt.Clear();

            map.RemoveMapOverlay(this.track);
            if (wayPoints != null)
            {
                foreach (PoiItem wp in wayPoints.Points)
                {
                    map.RemoveMapOverlay(wp);
                }
            }

            wayPoints = null;
            track = null;

            this.Visible = false;
        }

        /// <summary>
        /// Acts only when the graph is hidden; it swaps the link styles and shows the graph instead
        /// of the list.
        /// </summary>
        private void linkLabelGraph_Click(object sender, EventArgs e)
        {
            if (!trackGraphControl.Visible)
            {
                linkLabelGraph.ForeColor = System.Drawing.Color.Black;
                linkLabelGraph.Font = fontActive; 
          
                linkLabelWaypoints.ForeColor = System.Drawing.Color.Blue;
                linkLabelWaypoints.Font = fontLink; 

                trackGraphControl.Visible = true;
                kTouchListWpt.Visible = false;
            }
        }

        /// <summary>
        /// Mirror of linkLabelGraph_Click: acts only when the list is hidden.
        /// </summary>
        private void linkLabelWaypoints_Click(object sender, EventArgs e)
        {
            if (!kTouchListWpt.Visible)
            {
                linkLabelWaypoints.ForeColor = System.Drawing.Color.Black;
                linkLabelWaypoints.Font = fontActive;

                linkLabelGraph.ForeColor = System.Drawing.Color.Blue;
                linkLabelGraph.Font = fontLink;

                kTouchListWpt.Visible = true;
                trackGraphControl.Visible = false;
            }
        }

        /// <summary>
        /// Centres the map on the track's first point, or on the first waypoint when there is no
        /// track, and switches the parent view to index 0. With neither, nothing happens.
        /// </summary>
        private void gradientButtonMap_Click(object sender, EventArgs e)
        {
            if ((track != null) && (track.Points.Count > 0))
            {
                map.SetCenterPosition(track.Points[0].Location);
                map.ParentMultiView.SelectedIndex = 0;
            }
            else if ((wayPoints != null) && (wayPoints.Points.Count > 0))
            {
                map.SetCenterPosition(wayPoints.Points[0].Location);
                map.ParentMultiView.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A waypoint that is not on the map yet (ParentMap null) is added before centring, so the
        /// point being centred is shown as an overlay.
        /// </summary>
        private void menuItemWptCenterMap_Click(object sender, EventArgs e)
        {
            PoiItem poi = kTouchListWpt.SelectedItem as PoiItem;
            if (poi != null)
            {
                if (poi.ParentMap == null)
                {
                    map.AddMapOverlay(poi);
                }
                map.SetCenterPosition(poi.Location);
                map.ParentMultiView.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Cancels the menu when the touch position maps to no item, so the waypoint commands only
        /// run against a real entry.
        /// </summary>
        private void kTouchListWpt_BeforeContextPopup(object sender, ContextPopupEventArgs e)
        {
            int itemIdx = kTouchListWpt.FindIndex(e.Y);
            if ((itemIdx < 0) || (itemIdx >= kTouchListWpt.Count))
                e.Cancel = true;
        }

        /// <summary>
        /// The list passes the clicked item as sender. A null ParentMap means the waypoint is not
        /// on the map, so the click adds it; otherwise it removes it. Only the selected row is
        /// redrawn.
        /// </summary>
        private void kTouchListWpt_ItemClicked(object sender, EventArgs e)
        {
            PoiItem poi = sender as PoiItem;
            if (poi != null)
            {
                if (poi.ParentMap == null)
                {
                    map.AddMapOverlay(poi);
                }
                else
                {
                    map.RemoveMapOverlay(poi);
                }
                kTouchListWpt.Invalidate(kTouchListWpt.SelectedIndex);
            }
        }

        /// <summary>
        /// Unlike the single-item toggle, ParentMap is not checked here, so waypoints already on
        /// the map are passed to AddMapOverlay again; the whole list is then redrawn.
        /// </summary>
        private void menuItemShowAll_Click(object sender, EventArgs e)
        {
            foreach (PoiItem poi in wayPoints.Points)
            {
                map.AddMapOverlay(poi);
            }
            kTouchListWpt.Invalidate();
        }
        
        /// <summary>
        /// Removes every listed waypoint from the map and redraws the whole list.
        /// </summary>
        private void menuItemHideAll_Click(object sender, EventArgs e)
        {
            foreach (PoiItem poi in wayPoints.Points)
            {
                map.RemoveMapOverlay(poi);
            }
            kTouchListWpt.Invalidate();
        }
    }
}
