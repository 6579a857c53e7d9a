/*
 * Turns GPS fixes into a smoothed compass needle and a bearing to the map's selected point of
 * interest. Location events are marshalled to the UI thread and stored by SetGpsPosition. A 50 ms
 * timer then eases the displayed heading toward the stored value and passes it to the
 * CompassControl. Activate and Deactivate start and stop that timer, and the timer's state also
 * decides whether GPS events are processed at all.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using MiteVia.GPS;
using MiteVia.Map;
using MiteVia.Controls;
using UILibrary;

namespace MiteVia
{
    public class CompassView : UserControl, IMultiViewPage
    {
        /// <summary>
        /// Local delegate type, so SetGpsPosition can be passed to BeginInvoke with one typed
        /// argument.
        /// </summary>
        private delegate void Invoker<T>(T value);

        /// <summary>
        /// Latest GPS heading in whole degrees, written by SetGpsPosition and read by the timer
        /// tick; it is 0 when the fix has no valid heading.
        /// </summary>
        private int compassHeading;
        private float smoothHeading;
        private float headingPrevious;
        private MultiView parentMultiView;

        private Gps gpsDevice;
        Invoker<GpsPosition> UpdateGPSPosHandler;

        private MapView map;

        public MapView Map
        {
            get { return this.map; }
            set { if (this.map != value)
                {
                    this.map = value;
                    if (map != null)
                        map.SelectedPOIChanged += new EventHandler(map_SelectedPOIChanged);
                }
            }
        }

        private void map_SelectedPOIChanged(object sender, EventArgs e)
        {
            // Clearing the selection hides the marker by setting PoiHeading to -1. A new selection
            // only updates the label, and its bearing follows on the next GPS fix.
            if (map.SelectedPoi == null)
                compassControl.PoiHeading = -1;
            else
                compassControl.PoiName = map.SelectedPoi.Name;
        }


        public Gps GpsDevice
        {
            get
            {
                return gpsDevice;
            }
            set
            {
                if (gpsDevice != value)
                {
                    if (gpsDevice != null)
                        gpsDevice.LocationChanged -= new EventHandler<LocationChangedEventArgs>(Gps_LocationChanged);
                    gpsDevice = value;
                    gpsDevice.LocationChanged += new EventHandler<LocationChangedEventArgs>(Gps_LocationChanged);
                }
            }
        }

        public CompassView()
        {
            InitializeComponent();

            UpdateGPSPosHandler = new Invoker<GpsPosition>(this.SetGpsPosition);
        }

        public void Activate()
        {
            // ParentMultiView must be set before this is called; the view adds itself to that
            // container only once.
            if (!parentMultiView.Controls.Contains(this))
                parentMultiView.Controls.Add(this);
            this.Visible = true;
            timerCompass.Enabled = true;
        }

        public void Deactivate()
        {
            timerCompass.Enabled = false;
            this.Visible = false;
        }

        void Gps_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            // Fixes are ignored while the page is inactive, since the timer is only enabled
            // between Activate and Deactivate.
            if (timerCompass.Enabled)
            {
                // GPS events may arrive off the UI thread; BeginInvoke queues the update without
                // blocking the caller.
                if (this.InvokeRequired)
                    this.BeginInvoke(UpdateGPSPosHandler, args.Position);
                else
                    SetGpsPosition(args.Position);
            }
        }

        public void SetGpsPosition(GpsPosition pos)
        {
            if (pos.HeadingValid)
            {
                compassControl.HeadingValid = true;
                // The heading is truncated to whole degrees, so 123.8 becomes 123.
                compassHeading = (int)pos.Heading;
            }
            else
            {
                compassControl.HeadingValid = false;
                compassHeading = 0;
            }

            if (map.SelectedPoi != null)
            {
                // Without a valid position no bearing can be computed, so -1 tells the control to
                // hide the POI marker.
                if (pos.LatitudeValid && pos.LongitudeValid)
                {
                    compassControl.PoiHeading = Singleton<MapCore>.Instance.GetBearing(new PointLatLng(pos.Latitude, pos.Longitude), map.SelectedPoi.Location);
                }
                else
                    compassControl.PoiHeading = -1;
            }
        }

        private void timerCompass_Tick(object sender, EventArgs e)
        {
            lock (this)
            {
                // Exponential moving average that gives the new reading a quarter of the weight.
                // Moving from 0 toward a steady 100 gives 25, then 43.75, then 57.8, nearly
                // reaching 100 within about a second of ticks.
                smoothHeading = 0.25f * compassHeading + 0.75f * headingPrevious;
                headingPrevious = smoothHeading;
                labelHeading.Text = compassHeading.ToString() + "°";
            }
            compassControl.Heading = (int)smoothHeading;
        }


        #region UILibrary.IMultiViewPage Members

        public string Caption
        {
            get { return "Compass"; }
        }

        public Control PageControl
        {
            get { return this; }
        }

        public MultiView ParentMultiView
        {
            get { return this.parentMultiView; }
            set { this.parentMultiView = value; }
        }

        public void Resize(Rectangle bounds)
        {
            if (this.PageControl == null)
                return;
            this.PageControl.Bounds = bounds;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // Unsubscribing stops the GPS device from raising events into a disposed control.
                if (gpsDevice != null)
                    gpsDevice.LocationChanged -= new EventHandler<LocationChangedEventArgs>(Gps_LocationChanged);
                timerCompass.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        private MiteVia.Controls.CompassControl compassControl;
        private System.Windows.Forms.Timer timerCompass;
        private UILibrary.GradientPanel gradientPanelHeading;
        private UILibrary.TransparentLabel labelHeading;
        private UILibrary.TransparentImage transparentImage1;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompassView));
            this.timerCompass = new System.Windows.Forms.Timer();
            this.compassControl = new MiteVia.Controls.CompassControl();
            this.gradientPanelHeading = new UILibrary.GradientPanel();
            this.transparentImage1 = new UILibrary.TransparentImage();
            this.labelHeading = new UILibrary.TransparentLabel();
            this.gradientPanelHeading.SuspendLayout();
            this.SuspendLayout();
            // 
            // timerCompass
            // 
            this.timerCompass.Interval = 50;
            this.timerCompass.Tick += new System.EventHandler(this.timerCompass_Tick);
            // 
            // compassControl
            // 
            this.compassControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.compassControl.BackColor = System.Drawing.Color.LightSteelBlue;
            this.compassControl.CompassBG = ((System.Drawing.Image)(resources.GetObject("compassControl.CompassBG")));
            this.compassControl.Location = new System.Drawing.Point(0, 89);
            this.compassControl.Name = "compassControl";
            this.compassControl.Size = new System.Drawing.Size(480, 391);
            this.compassControl.TabIndex = 1;
            this.compassControl.Text = "compassControl1";
            // 
            // gradientPanelHeading
            // 
            this.gradientPanelHeading.Controls.Add(this.transparentImage1);
            this.gradientPanelHeading.Controls.Add(this.labelHeading);
            this.gradientPanelHeading.EndColor = System.Drawing.Color.Silver;
            this.gradientPanelHeading.Location = new System.Drawing.Point(87, 7);
            this.gradientPanelHeading.Name = "gradientPanelHeading";
            this.gradientPanelHeading.RoundCorners = true;
            this.gradientPanelHeading.Size = new System.Drawing.Size(306, 81);
            this.gradientPanelHeading.StartColor = System.Drawing.Color.White;
            // 
            // transparentImage1
            // 
            this.transparentImage1.Image = ((System.Drawing.Image)(resources.GetObject("transparentImage1.Image")));
            this.transparentImage1.Location = new System.Drawing.Point(115, 6);
            this.transparentImage1.Name = "transparentImage1";
            this.transparentImage1.Size = new System.Drawing.Size(80, 30);
            this.transparentImage1.TabIndex = 1;
            this.transparentImage1.Text = "transparentImage1";
            // 
            // labelHeading
            // 
            this.labelHeading.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular);
            this.labelHeading.ForeColor = System.Drawing.Color.Black;
            this.labelHeading.Location = new System.Drawing.Point(105, 38);
            this.labelHeading.Name = "labelHeading";
            this.labelHeading.Size = new System.Drawing.Size(100, 38);
            this.labelHeading.TabIndex = 0;
            this.labelHeading.Text = "0°";
            this.labelHeading.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // CompassView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.Controls.Add(this.gradientPanelHeading);
            this.Controls.Add(this.compassControl);
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "CompassView";
            this.Size = new System.Drawing.Size(480, 480);
            this.gradientPanelHeading.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
