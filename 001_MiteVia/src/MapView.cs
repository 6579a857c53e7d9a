/*
 * Hosts the map page of a multi-page view: a map control with zoom buttons and a context menu, fed
 * by GPS events and drawn from one of two tile sources, a local map-file fetcher or an online one.
 * GPS events may come from another thread, so they are marshalled with BeginInvoke to
 * SetGpsPosition and SetGpsState, which push position and heading into the map control. Position
 * updates are dropped while the page is inactive. Zoom requests go through SetZoom, which asks the
 * local fetcher for the nearest level that has a map, or checks the online source's zoom range.
 * The context menu is rebuilt on each popup from the current fetcher, and its handlers switch tile
 * source, map type, scale and autoscroll, or add points of interest through dialogs and sibling
 * pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using UILibrary;
using MiteVia.GPS;
using MiteVia.Map;
using MiteVia.Properties;
using MiteVia.Controls;
using System.Drawing;

namespace MiteVia
{
    public class MapView : UserControl, IMultiViewPage
    {
        /// <summary>
        /// Single-argument delegate used to marshal GPS callbacks onto the control's thread through
        /// BeginInvoke.
        /// </summary>
        delegate void Invoker<T>(T value);

        /// <summary>
        /// Created once in the constructor, so each GPS event reuses the same delegate instance
        /// instead of allocating one.
        /// </summary>
        private Invoker<GpsPosition> UpdateGPSPosHandler;
        private Invoker<GpsState> UpdateGpsStateHandler;

        /// <summary>
        /// Position last shown by SetGpsPosition, or PointLatLng.Empty when that update had no
        /// usable fix; the context menu enables its centring item only when this is not empty.
        /// </summary>
        private PointLatLng lastPosition;
        private Gps gpsDevice;
        /// <summary>
        /// True between Activate and Deactivate; position events are ignored while it is false, but
        /// state events are still applied.
        /// </summary>
        private bool isActive;
        private Settings settings;
        private MultiView parentMultiView;
        /// <summary>
        /// Screen point where the context menu opened, kept so the Add POI handler can place the
        /// new point there.
        /// </summary>
        private Point contextmenuOrigin;
        private IContainer components;
        private MapControl mapControl;
        private GradientButton buttonZoomIn;
        private GradientButton buttonZoomOut;
        private ContextMenu contextMenu;
        private MenuItem menuItemCenterMap;
        private MenuItem menuItemScaleUp;
        private MenuItem menuItemMap;
        private MenuItem menuItemOnlineMode;
        private MenuItem menuItem1;
        private MenuItem menuItemDownload;
        private MenuItem menuItemAddPoi;
        private MenuItem menuItem2;

        public Settings Settings
        {
            get
            {
                return settings;
            }
            set
            {
                // Subscribes only when a different instance is assigned, so assigning the same
                // object twice adds no second handler.
                if (settings != value)
                {
                    settings = value;

                    if (settings != null)
                    {
                        settings.PropertyChanged += new PropertyChangedEventHandler(settings_PropertyChanged);
                        // Copies the units at once, because the change event only reports later
                        // changes.
                        mapControl.DisplayUnits = settings.DisplayUnits;
                    }
                }
            }
        }

        void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the units setting affects this page; every other property change is ignored.
            if (e.PropertyName == "DisplayUnits")
            {
                mapControl.DisplayUnits = settings.DisplayUnits;
            }
        }

        public int Zoom
        {
            get { return mapControl.ZoomLevel; }
        }

        private POI selectedPoi;
        /// <summary>
        /// Raised when SelectedPoi changes.
        /// </summary>
        public event EventHandler SelectedPOIChanged;
        /// <summary>
        /// The point of interest picked on the map, or null. Nothing picks one in this version:
        /// POI.ClickTest answers false to every tap, so this stays null.
        /// </summary>
        public POI SelectedPoi
        {
            get { return selectedPoi; }
        }

        public Gps GpsDevice
        {
            get
            {
                return gpsDevice;
            }
            set
            {
                // Handlers are moved from the old device to the new one, so events from a replaced
                // device no longer reach this page.
                if (gpsDevice != value)
                {
                    if (gpsDevice != null)
                    {
                        gpsDevice.LocationChanged -= Gps_LocationChanged;
                        this.gpsDevice.GpsStateChanged -= Gps_StateChanged;
                    }

                    gpsDevice = value;
     
                    gpsDevice.LocationChanged += Gps_LocationChanged;
                    this.gpsDevice.GpsStateChanged += Gps_StateChanged;
                }
            }
		}

        public ITileFetcher TileFetcher
        {
            get
            {
                return mapControl.TileFetcher;
            }
            set
            {
                mapControl.TileFetcher = value;
            }
        }

        public PointLatLng CenterPosition
        {
            get
            {
                return mapControl.CenterPosition;
            }
            set
            {
                mapControl.CenterPosition = value;
            }
        }

		public MapView()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			// Add any initialization after the InitializeComponent() call
            UpdateGPSPosHandler = new Invoker<GpsPosition>(SetGpsPosition);
            UpdateGpsStateHandler = new Invoker<GpsState>(SetGpsState);
		}

        /// <summary>
        /// Adds the control to the parent view on first activation, then marks the page active and
        /// resumes rendering; ParentMultiView must be set before this is called.
        /// </summary>
        public void Activate()
        {
            if (!parentMultiView.Controls.Contains(this))
            {
                parentMultiView.Controls.Add(this);
            }
            isActive = true;
            Visible = true;
            mapControl.ResumeMapRendering();
        }

        /// <summary>
        /// Rendering is suspended before the page is hidden, and the cleared flag makes later GPS
        /// positions be skipped until the next Activate.
        /// </summary>
        public void Deactivate()
        {
            mapControl.SuspendMapRendering();
            Visible = false;
            isActive = false;
        }

		#region Gps events
        private void Gps_LocationChanged(object sender, LocationChangedEventArgs args)
		{
			// Positions that arrive while the page is inactive are dropped rather than queued, so
			// after reactivation the marker waits for the next update.
			if (isActive)
			{
                // GPS events can be raised off the UI thread; BeginInvoke posts the update to the
                // control's thread without blocking the caller.
                if (InvokeRequired)
                {
                    BeginInvoke(UpdateGPSPosHandler, new object[] { args.Position });
                }
                else
                {
                    SetGpsPosition(args.Position);
                }
            }
		}

        /// <summary>
        /// Unlike position updates, state changes are applied even while inactive, so a lost fix
        /// clears the marker on a hidden page too.
        /// </summary>
        void Gps_StateChanged(object sender, GpsStateChangedEventArgs args)
        {
            if (InvokeRequired)
            {
                BeginInvoke(UpdateGpsStateHandler, new object[] { args.State });
            }
            else
            {
                SetGpsState(args.State);
            }
        }
		#endregion

		#region Zoom

		private void buttonZoomIn_Click(object sender, EventArgs e)
		{
            // Zooming in accepts the next level or any higher one that has a map; for example,
            // from level 10 with no local map at 11 it tries 12 and upward up to MaxZoom.
            if (mapControl.ZoomLevel < Singleton<MapCore>.Instance.MaxZoom)
			{
                SetZoom(mapControl.ZoomLevel + 1, false, true);
			}
		}

		private void buttonZoomOut_Click(object sender, EventArgs e)
		{
			// Level 1 is the lowest allowed here; zooming out accepts the next lower level that
			// has a map, for example from 10 it tries 9, then lower levels down to 1.
			if (mapControl.ZoomLevel > 1)
			{
                SetZoom(mapControl.ZoomLevel - 1, true, false);
			}
		}
        #endregion

        /// <summary>
        /// Any state other than Fixed clears the marker; a Fixed state leaves it for the next
        /// position update to set.
        /// </summary>
        private void SetGpsState(GpsState state)
        {
            if (state != GpsState.Fixed)
            {
                mapControl.ActualGpsPosition = PointLatLng.Empty;
            }
        }

		/// <summary>
		/// A null position is ignored, leaving the marker and heading unchanged.
		/// </summary>
		public void SetGpsPosition(GpsPosition pos)
		{
            if (pos != null)
            {
                // A position is shown only when both coordinates are valid and the fix quality is
                // better than Unknown. Otherwise the marker is cleared.
                if (pos.LatitudeValid && pos.LongitudeValid && pos.fixQuality > FixQuality.Unknown)
                {
                    mapControl.ActualGpsPosition = new PointLatLng(pos.Latitude, pos.Longitude);
                }
                else
                {
                    mapControl.ActualGpsPosition = PointLatLng.Empty;
                }

                // Remembered for the context menu, which enables the centring item only when a
                // real position was shown.
                lastPosition = mapControl.ActualGpsPosition;

                if (pos.HeadingValid)
                {
                    mapControl.ActualGpsHeading = pos.Heading;
                }
                else
                {
                    // -1 replaces the heading whenever the fix reports it invalid, so an outdated
                    // heading is not kept.
                    mapControl.ActualGpsHeading = -1;
                }
            }
		}

		/// <summary>
		/// Returns the zoom level actually applied, or -1 when none was. With the local fetcher,
		/// SelectBestMap picks a map at the map centre: only the exact level when both flags are
		/// false; otherwise it searches lower levels down to 1 first, then higher levels up to
		/// MaxZoom. With the online fetcher, the level is applied only if it lies within the
		/// source's MinZoom..MaxZoom range. Any other fetcher leaves the zoom unchanged.
		/// </summary>
		public int SetZoom(int zoom, bool allowLowerZoom, bool allowHigherZoom)
		{
			int ret = -1;

            if (mapControl.TileFetcher is NmapTileFetcher)
            {
                NmapTileFetcher mapFetcher = mapControl.TileFetcher as NmapTileFetcher;

                if (!allowLowerZoom && !allowHigherZoom)
                {
                    ret = mapFetcher.SelectBestMap(mapControl.CenterPosition, zoom, MapSelectionMode.EqualZoom, 1);
                    if (ret != -1)
                    {
                        mapControl.ZoomLevel = ret;
                    }
                    return ret;
                }
                
                if (allowLowerZoom)
			    {
                    ret = mapFetcher.SelectBestMap(mapControl.CenterPosition, zoom, MapSelectionMode.EqualOrLowerZoom, 1);
				    if (ret != -1)
				    {
                        mapControl.ZoomLevel = ret;
					    return ret;
				    }
                    else
                    {
                        // The downward search already covered the requested level, so the upward
                        // search starts one above it; for example, request 8 with no map at 8 or
                        // below goes on to try 9 and up.
                        zoom++;
                    }
			    }

                if (allowHigherZoom)
                {
                    ret = mapFetcher.SelectBestMap(mapControl.CenterPosition, zoom, MapSelectionMode.EqualOrHigherZoom, Singleton<MapCore>.Instance.MaxZoom);
                    if (ret != -1)
                    {
                        mapControl.ZoomLevel = ret;
                    }
                    // With allowLowerZoom true and allowHigherZoom false, a failed downward search
                    // skips this block and ends with -1.
                    return ret;
                }
            }
            else if (mapControl.TileFetcher is OsmTileFetcher)
            {
                if (zoom >= (mapControl.TileFetcher as OsmTileFetcher).Type.MinZoom && zoom <= (mapControl.TileFetcher as OsmTileFetcher).Type.MaxZoom)
                {
                    mapControl.ZoomLevel = zoom;
                    return zoom;
                }
            }

			return ret;
		}

        public void SetCenterPosition(PointLatLng p)
        {
            // Autoscroll is turned off so the explicit centre is kept; the centring item in the
            // context menu switches it back on.
            mapControl.Autoscroll = false;
            mapControl.CenterPosition = p;
        }

        private void contextMenu_Popup(object sender, ContextPopupEventArgs e)
        {
            // Saved for Add POI, which converts this point to latitude and longitude with
            // ScreenPixelToLatLng.
            contextmenuOrigin = new Point(e.X, e.Y);

            if (lastPosition != PointLatLng.Empty)
            {
                menuItemCenterMap.Enabled = true;
            }
            else
            {
                menuItemCenterMap.Enabled = false;
            }

            menuItemCenterMap.Checked = mapControl.Autoscroll;

            // The scale item counts as checked for any factor of 2 or more, matching the 1.0 and
            // 2.0 values its click handler sets.
            if (mapControl.ScaleFactor < 2)
            {
                menuItemScaleUp.Checked = false;
            }
            else
            {
                menuItemScaleUp.Checked = true;
            }

            // Local map mode: online is unchecked and download is disabled. The Map submenu lists
            // the current type first, checked, followed by the other types found at the map centre
            // and current zoom.
            if (mapControl.TileFetcher is NmapTileFetcher)
            {
                menuItemOnlineMode.Checked = false;
                menuItemDownload.Enabled = false;

                menuItemMap.MenuItems.Clear();
                if ((mapControl.TileFetcher as NmapTileFetcher).Type != null)
                {
                    menuItemMap.Enabled = true;

                    MenuItem newItem = new MenuItem();
                    newItem.Text = (mapControl.TileFetcher as NmapTileFetcher).Type;
                    newItem.Checked = true;
                    newItem.Click += new EventHandler(menuItemMapType_Click);
                    menuItemMap.MenuItems.Add(newItem);

                    // Maps are looked up through the tile under the centre pixel; each map's Type
                    // is indexed by zoom level, so the name shown is its type at the current
                    // level.
                    List<NmapInfo> maps = (mapControl.TileFetcher as NmapTileFetcher).GetMaps(Singleton<MapCore>.Instance.FromPixelToTileXY(mapControl.CenterPositionPixel), mapControl.ZoomLevel);

                    foreach (NmapInfo info in maps)
                    {
                        // The current type is skipped here because it was already added as the
                        // checked first item.
                        if (info.Type[mapControl.ZoomLevel] != (mapControl.TileFetcher as NmapTileFetcher).Type)
                        {
                            newItem = new MenuItem();
                            newItem.Text = info.Type[mapControl.ZoomLevel];
                            newItem.Click += new EventHandler(menuItemMapType_Click);
                            menuItemMap.MenuItems.Add(newItem);
                        }
                    }
                }
                else
                {
                    menuItemMap.Enabled = false;
                }
            }
            else if (mapControl.TileFetcher is OsmTileFetcher)
            {
                menuItemOnlineMode.Checked = true;
                menuItemDownload.Enabled = true;

                if ((mapControl.TileFetcher as OsmTileFetcher).MapSources.Count > 0)
                {
                    menuItemMap.Enabled = true;

                    menuItemMap.MenuItems.Clear();

                    MenuItem newItem = new MenuItem();
                    foreach (MapSource mapSource in (mapControl.TileFetcher as OsmTileFetcher).MapSources)
                    {
                        newItem = new MenuItem();
                        newItem.Text = mapSource.Name;
                        newItem.Click += new EventHandler(menuItemMapType_Click);
                        menuItemMap.MenuItems.Add(newItem);

                        if (mapSource.Name.Equals((mapControl.TileFetcher as OsmTileFetcher).Type.Name))
                        {
                            newItem.Checked = true;
                        }
                    }
                }
                else
                {
                    menuItemMap.Enabled = false;
                }

                // This overrides the enable above, so download is available only while the fetcher
                // reports an internet connection.
                if ((mapControl.TileFetcher as OsmTileFetcher).InternetConnected)
                {
                    menuItemDownload.Enabled = true;
                }
                else
                {
                    menuItemDownload.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Toggles autoscroll; the popup handler mirrors the new state in the item's check mark.
        /// </summary>
        private void menuItemCenterMap_Click(object sender, EventArgs e)
        {
            if (mapControl.Autoscroll == true)
            {
                mapControl.Autoscroll = false;
            }
            else
            {
                mapControl.Autoscroll = true;
            }
        }

        private void menuItemScaleUp_Click(object sender, EventArgs e)
        {
            // The check mark is the only record of the state, so it is flipped together with the
            // scale factor.
            if (menuItemScaleUp.Checked)
            {
                mapControl.ScaleFactor = 1.0;
                menuItemScaleUp.Checked = false;
            }
            else
            {
                mapControl.ScaleFactor = 2.0;
                menuItemScaleUp.Checked = true;
            }
        }

        private void menuItemMapType_Click(object sender, EventArgs e)
        {
            if (mapControl.TileFetcher is NmapTileFetcher)
            {
                // Clicking the already checked current type does nothing; otherwise the map is
                // redrawn only when ChangeMapType reports success.
                if (!(sender as MenuItem).Checked)
                {
                    if ((mapControl.TileFetcher as NmapTileFetcher).ChangeMapType(mapControl.CenterPosition, mapControl.ZoomLevel, (sender as MenuItem).Text))
                    {
                        mapControl.RenderMap();
                    }
                }
            }
            else if (mapControl.TileFetcher is OsmTileFetcher)
            {
                ((mapControl.TileFetcher as OsmTileFetcher)).Type = ((mapControl.TileFetcher as OsmTileFetcher).MapSources.Find(item => { return item.Name.Equals((sender as MenuItem).Text); }));
                // The zoom is clamped into the new source's range; for example, level 19 with a
                // MaxZoom of 17 becomes 17. RenderMap is called here only when no clamping was
                // needed.
                if (mapControl.ZoomLevel > (mapControl.TileFetcher as OsmTileFetcher).Type.MaxZoom)
                {
                    mapControl.ZoomLevel = (mapControl.TileFetcher as OsmTileFetcher).Type.MaxZoom;
                }
                else if (mapControl.ZoomLevel < (mapControl.TileFetcher as OsmTileFetcher).Type.MinZoom)
                {
                    mapControl.ZoomLevel = (mapControl.TileFetcher as OsmTileFetcher).Type.MinZoom;
                }
                else
                {
                    mapControl.RenderMap();
                }
            }
        }

        /// <summary>
        /// Sets the overlay's parent map before adding it and creates the list on first use. An
        /// overlay already in the list is ignored, so adding it twice neither duplicates it nor
        /// re-renders.
        /// </summary>
        public void AddMapOverlay(IOverlay overlay)
        {
            overlay.ParentMap = mapControl;
            if (mapControl.Overlays == null)
            {
                mapControl.Overlays = new List<IOverlay>();
            }
            if (!mapControl.Overlays.Contains(overlay))
            {
                mapControl.Overlays.Add(overlay);
                mapControl.RenderMap();
            }
        }

        /// <summary>
        /// Overlays not in the list are ignored; a removed overlay has its ParentMap cleared and
        /// the map is redrawn.
        /// </summary>
        public void RemoveMapOverlay(IOverlay overlay)
        {
            if (mapControl.Overlays != null && mapControl.Overlays.Contains(overlay))
            {
                mapControl.Overlays.Remove(overlay);
                overlay.ParentMap = null;
                mapControl.RenderMap();
            }
        }

        private void menuItemOnlineMode_Click(object sender, EventArgs e)
        {
            if (!menuItemOnlineMode.Checked)
            {
                // Online sources come from MapSources.xml beside the executing assembly; CodeBase
                // is a URI, so Uri.LocalPath turns it into a file path.
                mapControl.TileFetcher = new OsmTileFetcher(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath) + "\\MapSources.xml", 5, 3);
                mapControl.RenderMap();
            }
            else
            {
                // After switching back to local maps the current zoom may have no map, so SetZoom
                // moves to the nearest level that has one, searching lower levels first.
                mapControl.TileFetcher = new NmapTileFetcher(settings.MapDirectory, 5);
                SetZoom(mapControl.ZoomLevel, true, true);
                mapControl.RenderMap();
            }
        }

        private void menuItemDownload_Click(object sender, EventArgs e)
        {
            // The dialog gets the visible area converted to latitude and longitude at the current
            // zoom. The as-cast yields null for a non-online fetcher, and the popup enables this
            // item only in online mode.
            DownloadForm form = new DownloadForm(Singleton<MapCore>.Instance.FromPixelToLatLngRect(mapControl.ViewAreaPixel, mapControl.ZoomLevel), mapControl.ZoomLevel, mapControl.TileFetcher as OsmTileFetcher, settings.MapDirectory);
            // ShowDialog blocks until the form closes, and a modally shown form is not disposed on
            // close, so it is disposed here.
            form.ShowDialog();
            form.Dispose();
        }

        #region IMultiViewPage Members

        public string Caption
        {
            get { return "MapView"; }
        }

        public Control PageControl
        {
            get { return this; }
        }

        public MultiView ParentMultiView
        {
            get
            {
                return parentMultiView;
            }
            set
            {
                parentMultiView = value;
            }
        }

        /// <summary>
        /// PageControl is this control itself, so the page resizes by setting its own bounds.
        /// </summary>
        public void Resize(Rectangle bounds)
        {
            if (PageControl != null)
            {
                PageControl.Bounds = bounds;
            }
        }

        #endregion

        private void menuItemAddPoi_Click(object sender, EventArgs e)
        {
            // The new point sits where the context menu was opened, with two empty strings for its
            // text fields.
            PoiItem newPoi = new PoiItem(mapControl.ScreenPixelToLatLng(contextmenuOrigin), "", "");

            // Relies on the parent's page order: page 1 must be the TrackView and page 2 the
            // overlays page, or the as-casts yield null.
            EditPoiForm form = new EditPoiForm(newPoi, (parentMultiView.Pages[1] as TrackView).TrackLoggingActive);
            if (form.ShowDialog() == DialogResult.OK)
            {
                // AddToSelection 0 stores the POI as a bookmark and also draws it on the map; 1
                // adds it as a waypoint to the track view; any other value adds it nowhere.
                if (form.AddToSelection == 0)
                {
                    (parentMultiView.Pages[2] as MultiViewPageOverlays).BookmarksPage.AddBookmark(newPoi);
                    AddMapOverlay(newPoi);
                    form.Dispose();
                    return;
                }
                else if (form.AddToSelection == 1)
                {
                    (parentMultiView.Pages[1] as TrackView).AddWaypoint(newPoi);
                }
            }
            form.Dispose();
        }

        /// <summary>
        /// In local mode a missing tile makes SetZoom look for the nearest level with a map.
        /// RenderMap is called here only when the result is the level already in use; a different
        /// level or -1 skips it.
        /// </summary>
        private void mapControl_NoTileAvailable(object sender, EventArgs e)
        {
            if (TileFetcher is NmapTileFetcher)
            {
                int currentZoom = mapControl.ZoomLevel;
                if (currentZoom == SetZoom(mapControl.ZoomLevel, true, true))
                {
                    mapControl.RenderMap();
                }
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MapView));
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.menuItemCenterMap = new System.Windows.Forms.MenuItem();
            this.menuItemScaleUp = new System.Windows.Forms.MenuItem();
            this.menuItemMap = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItemAddPoi = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItemOnlineMode = new System.Windows.Forms.MenuItem();
            this.menuItemDownload = new System.Windows.Forms.MenuItem();
            this.buttonZoomOut = new UILibrary.GradientButton();
            this.buttonZoomIn = new UILibrary.GradientButton();
            this.mapControl = new MiteVia.Map.MapControl();
            this.SuspendLayout();
            // 
            // contextMenu
            // 
            this.contextMenu.MenuItems.Add(this.menuItemCenterMap);
            this.contextMenu.MenuItems.Add(this.menuItemScaleUp);
            this.contextMenu.MenuItems.Add(this.menuItemMap);
            this.contextMenu.MenuItems.Add(this.menuItem1);
            this.contextMenu.MenuItems.Add(this.menuItemAddPoi);
            this.contextMenu.MenuItems.Add(this.menuItem2);
            this.contextMenu.MenuItems.Add(this.menuItemOnlineMode);
            this.contextMenu.MenuItems.Add(this.menuItemDownload);
            // 
            // menuItemCenterMap
            // 
            resources.ApplyResources(this.menuItemCenterMap, "menuItemCenterMap");
            this.menuItemCenterMap.Click += new System.EventHandler(this.menuItemCenterMap_Click);
            // 
            // menuItemScaleUp
            // 
            resources.ApplyResources(this.menuItemScaleUp, "menuItemScaleUp");
            this.menuItemScaleUp.Click += new System.EventHandler(this.menuItemScaleUp_Click);
            // 
            // menuItemMap
            // 
            resources.ApplyResources(this.menuItemMap, "menuItemMap");
            // 
            // menuItem1
            // 
            resources.ApplyResources(this.menuItem1, "menuItem1");
            // 
            // menuItemAddPoi
            // 
            resources.ApplyResources(this.menuItemAddPoi, "menuItemAddPoi");
            this.menuItemAddPoi.Click += new System.EventHandler(this.menuItemAddPoi_Click);
            // 
            // menuItem2
            // 
            resources.ApplyResources(this.menuItem2, "menuItem2");
            // 
            // menuItemOnlineMode
            // 
            resources.ApplyResources(this.menuItemOnlineMode, "menuItemOnlineMode");
            this.menuItemOnlineMode.Click += new System.EventHandler(this.menuItemOnlineMode_Click);
            // 
            // menuItemDownload
            // 
            resources.ApplyResources(this.menuItemDownload, "menuItemDownload");
            this.menuItemDownload.Click += new System.EventHandler(this.menuItemDownload_Click);
            // 
            // buttonZoomOut
            // 
            resources.ApplyResources(this.buttonZoomOut, "buttonZoomOut");
            this.buttonZoomOut.BackColor = System.Drawing.Color.Silver;
            this.buttonZoomOut.BoarderColor = System.Drawing.Color.Gray;
            this.buttonZoomOut.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonZoomOut.EndOffset = 0.55F;
            this.buttonZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.Image")));
            this.buttonZoomOut.Name = "buttonZoomOut";
            this.buttonZoomOut.StartColor = System.Drawing.Color.Silver;
            this.buttonZoomOut.StartOffset = 0.15F;
            this.buttonZoomOut.Click += new System.EventHandler(this.buttonZoomOut_Click);
            // 
            // buttonZoomIn
            // 
            resources.ApplyResources(this.buttonZoomIn, "buttonZoomIn");
            this.buttonZoomIn.BackColor = System.Drawing.Color.Silver;
            this.buttonZoomIn.BoarderColor = System.Drawing.Color.Gray;
            this.buttonZoomIn.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonZoomIn.EndOffset = 0.55F;
            this.buttonZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.Image")));
            this.buttonZoomIn.Name = "buttonZoomIn";
            this.buttonZoomIn.StartColor = System.Drawing.Color.Silver;
            this.buttonZoomIn.StartOffset = 0.15F;
            this.buttonZoomIn.Click += new System.EventHandler(this.buttonZoomIn_Click);
            // 
            // mapControl
            // 
            resources.ApplyResources(this.mapControl, "mapControl");
            this.mapControl.BackColor = System.Drawing.Color.LightSteelBlue;
            this.mapControl.ContextMenu = this.contextMenu;
            this.mapControl.ForeColor = System.Drawing.Color.Black;
            this.mapControl.Name = "mapControl";
            this.mapControl.ContextPopup += new UILibrary.ContextPopupEventHandler(this.contextMenu_Popup);
            this.mapControl.NoTileAvailable += new System.EventHandler(this.mapControl_NoTileAvailable);
            // 
            // MapView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.buttonZoomOut);
            this.Controls.Add(this.buttonZoomIn);
            this.Controls.Add(this.mapControl);
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "MapView";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
