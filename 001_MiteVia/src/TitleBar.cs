/*
 * Title bar control that shows the GPS fix state, altitude, speed and satellite counts. Assigning
 * GpsDevice moves the LocationChanged and GpsStateChanged handlers onto the new device. Events
 * raised off the UI thread are posted with BeginInvoke through delegates cached in the
 * constructor, and SetGpsPosition and SetGpsState then update the labels. Settings must be
 * assigned before the first position arrives, because its DisplayUnits picks metric or imperial
 * text. Tapping the state or satellite label opens or closes the device.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using MiteVia.GPS;

namespace MiteVia
{
    public class TitleBar : UserControl
    {
        private Settings settings;
        public Settings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        #region GpsDevice
        Gps gpsDevice;
        public Gps GpsDevice
        {
            get { return gpsDevice; }
            set
            {
                // Handlers are removed from the previous device first, so only the current device
                // updates the labels.
                if (gpsDevice != value)
                {
                    if (gpsDevice != null)
                    {
                        gpsDevice.LocationChanged -= Gps_LocationChanged;
                        gpsDevice.GpsStateChanged -= Gps_StateChanged;
                    }

                    gpsDevice = value;

                    gpsDevice.LocationChanged += Gps_LocationChanged;
                    gpsDevice.GpsStateChanged += Gps_StateChanged;
                }
            }
        }
        #endregion

        #region Invoker
        /// <summary>
        /// Delegates matching SetGpsPosition and SetGpsState, built once and reused by every
        /// BeginInvoke.
        /// </summary>
        private delegate void Invoker<T>(T value);
        Invoker<GpsPosition> UpdateGpsPosHandler;
        Invoker<GpsState> UpdateGpsStateHandler;
        #endregion

        public TitleBar()
        {
            InitializeComponent();
            UpdateGpsPosHandler = new Invoker<GpsPosition>(SetGpsPosition);
            UpdateGpsStateHandler = new Invoker<GpsState>(SetGpsState);

            labelAltitudeCaption.Text = Properties.Translation.Altitude + ":";
            labelSpeedCaption.Text = Properties.Translation.Speed + ":";
        }

        #region GpsEvents
        void Gps_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            if (this.InvokeRequired)
            {
                // A disposed control cannot accept BeginInvoke, so late events are dropped.
                if (this.IsDisposed) { return; }
                this.BeginInvoke(UpdateGpsPosHandler, new object[] { args.Position });
                return;
            }
            SetGpsPosition(args.Position);
        }

        void Gps_StateChanged(object sender, GpsStateChangedEventArgs args)
        {
            if (this.InvokeRequired)
            {
                if (this.IsDisposed) { return; }
                this.BeginInvoke(UpdateGpsStateHandler, new Object[] { args.State });
                return;
            }
            SetGpsState(args.State);
        }
        #endregion

        /// <summary>
        /// A null position leaves every label unchanged.
        /// </summary>
        public void SetGpsPosition(GpsPosition pos)
        {
            if (pos != null)
            {
                // Sea-level altitude is preferred, and the ellipsoid value is used only when it
                // alone is valid. An invalid altitude only grays the label, so the last text stays
                // visible.
                if (pos.SeaLevelAltitudeValid || pos.EllipsoidAltitudeValid)
                {
                    float altitude = pos.SeaLevelAltitudeValid ? pos.SeaLevelAltitude : pos.EllipsoidAltitude;

                    labelAltitude.ForeColor = Color.White;


                    if (settings.DisplayUnits == Units.Metric)
                    {
                        labelAltitude.Text = altitude.ToString("F0") + "m";
                    }
                    else
                    {
                        // Meters to feet: 100 becomes 328.1 and prints as 328ft.
                        labelAltitude.Text = (altitude * 3.281).ToString("F0") + "ft";
                    }
                }
                else
                {
                    labelAltitude.ForeColor = Color.Gray;
                }

                if (pos.SpeedValid)
                {
                    labelSpeed.ForeColor = Color.White;
                    if (settings.DisplayUnits == Units.Metric)
                    {
                        // Speed is scaled per unit and shown with one decimal: 10 gives 18.5kmh or
                        // 11.5mph.
                        labelSpeed.Text = (pos.Speed * 1.852).ToString("F1") + "kmh";
                    }
                    else
                    {
                        labelSpeed.Text = (pos.Speed * 1.152).ToString("F1") + "mph";
                    }
                }
                else
                {
                    labelSpeed.ForeColor = Color.Gray;
                }

                // The in-view flag only sets the color; the text is always written as the
                // satellite count followed by the in-view count in parentheses, such as 5(9).
                if (pos.SatellitesInViewCountValid)
                {
                    labelSatCount.ForeColor = Color.White;
                }
                else
                {
                    labelSatCount.ForeColor = Color.Gray;
                }

                labelSatCount.Text = pos.SatelliteCount.ToString() + "(" + pos.SatellitesInViewCount.ToString() + ")";
            }
        }

        public void SetGpsState(GpsState state)
        {
            // Off and Error also reset the satellite text to 0 Sat; Waiting grays the readings but
            // keeps the last count; Fixed turns them white. Any state not listed changes nothing.
            switch (state)
            {
                case GpsState.Off:
                    {
                        labelGpsState.Text = "Off";
                        labelGpsState.BackColor = Color.Red;

                        labelAltitude.ForeColor = Color.Gray;
                        labelSpeed.ForeColor = Color.Gray;
                        labelSatCount.Text = "0 Sat";
                    }
                    break;
                case GpsState.Waiting:
                    {
                        // Only the searching text is translated; the other states use fixed
                        // English words.
                        labelGpsState.Text = Properties.Translation.Search;
                        labelGpsState.BackColor = Color.Yellow;

                        labelAltitude.ForeColor = Color.Gray;
                        labelSpeed.ForeColor = Color.Gray;
                    }
                    break;
                case GpsState.Fixed:
                    {
                        labelGpsState.Text = "Fixed";
                        labelGpsState.BackColor = Color.Green;
                        labelAltitude.ForeColor = Color.White;
                        labelSpeed.ForeColor = Color.White;
                    }
                    break;
                case GpsState.Error:
                    {
                        labelGpsState.Text = "Error";
                        labelGpsState.BackColor = Color.Red;

                        labelAltitude.ForeColor = Color.Gray;
                        labelSpeed.ForeColor = Color.Gray;
                        labelSatCount.Text = "0 Sat";
                    }
                    break;
            }
        }

        /// <summary>
        /// Toggles the device, and a failed Open shows the translated GPS error. The satellite
        /// count label is wired here too, and GpsDevice must be set before either label is tapped.
        /// </summary>
        private void labelGpsState_Click(object sender, EventArgs e)
        {
            if (!gpsDevice.Opened)
            {
                if (!gpsDevice.Open())
                {
                    MessageBox.Show(Properties.Translation.GpsError);
                }
            }
            else
            {
                gpsDevice.Close();
            }
        }

        #region GUI Init
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Unsubscribing stops the device's event lists from still pointing at this disposed
            // control.
            if (disposing && (gpsDevice != null))
            {
                gpsDevice.LocationChanged -= Gps_LocationChanged;
                gpsDevice.GpsStateChanged -= Gps_StateChanged;
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private UILibrary.TransparentLabel labelAltitude;
        private UILibrary.TransparentLabel labelAltitudeCaption;
        private UILibrary.TransparentLabel labelSpeed;
        private UILibrary.TransparentLabel labelSpeedCaption;
        private UILibrary.TransparentLabel labelSatCount;
        private UILibrary.GradientPanel gradientPanelBackGround;
        private UILibrary.TransparentImage transparentImageSat;
        private System.Windows.Forms.LinkLabel labelGpsState;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TitleBar));
            this.gradientPanelBackGround = new UILibrary.GradientPanel();
            this.transparentImageSat = new UILibrary.TransparentImage();
            this.labelAltitudeCaption = new UILibrary.TransparentLabel();
            this.labelSatCount = new UILibrary.TransparentLabel();
            this.labelGpsState = new System.Windows.Forms.LinkLabel();
            this.labelAltitude = new UILibrary.TransparentLabel();
            this.labelSpeedCaption = new UILibrary.TransparentLabel();
            this.labelSpeed = new UILibrary.TransparentLabel();
            this.gradientPanelBackGround.SuspendLayout();
            this.SuspendLayout();
            // 
            // gradientPanelBackGround
            // 
            this.gradientPanelBackGround.BackColor = System.Drawing.Color.DimGray;
            this.gradientPanelBackGround.BoarderColor = System.Drawing.Color.DarkGray;
            this.gradientPanelBackGround.Controls.Add(this.transparentImageSat);
            this.gradientPanelBackGround.Controls.Add(this.labelAltitudeCaption);
            this.gradientPanelBackGround.Controls.Add(this.labelSatCount);
            this.gradientPanelBackGround.Controls.Add(this.labelGpsState);
            this.gradientPanelBackGround.Controls.Add(this.labelAltitude);
            this.gradientPanelBackGround.Controls.Add(this.labelSpeedCaption);
            this.gradientPanelBackGround.Controls.Add(this.labelSpeed);
            this.gradientPanelBackGround.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gradientPanelBackGround.EndColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.gradientPanelBackGround.Location = new System.Drawing.Point(0, 0);
            this.gradientPanelBackGround.Name = "gradientPanelBackGround";
            this.gradientPanelBackGround.RoundCorners = true;
            this.gradientPanelBackGround.Size = new System.Drawing.Size(480, 60);
            this.gradientPanelBackGround.StartColor = System.Drawing.Color.Gray;
            // 
            // transparentImageSat
            // 
            this.transparentImageSat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.transparentImageSat.Image = ((System.Drawing.Image)(resources.GetObject("transparentImageSat.Image")));
            this.transparentImageSat.Location = new System.Drawing.Point(350, 2);
            this.transparentImageSat.Name = "transparentImageSat";
            this.transparentImageSat.Size = new System.Drawing.Size(57, 54);
            this.transparentImageSat.TabIndex = 6;
            this.transparentImageSat.Text = "transparentImage1";
            // 
            // labelAltitudeCaption
            // 
            this.labelAltitudeCaption.ForeColor = System.Drawing.Color.White;
            this.labelAltitudeCaption.Location = new System.Drawing.Point(3, 0);
            this.labelAltitudeCaption.Name = "labelAltitudeCaption";
            this.labelAltitudeCaption.Size = new System.Drawing.Size(110, 29);
            this.labelAltitudeCaption.TabIndex = 0;
            this.labelAltitudeCaption.Text = "Altitude:";
            // 
            // labelSatCount
            // 
            this.labelSatCount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelSatCount.ForeColor = System.Drawing.Color.White;
            this.labelSatCount.Location = new System.Drawing.Point(407, 28);
            this.labelSatCount.Name = "labelSatCount";
            this.labelSatCount.Size = new System.Drawing.Size(72, 30);
            this.labelSatCount.TabIndex = 1;
            this.labelSatCount.Text = "0(0)";
            this.labelSatCount.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.labelSatCount.Click += new System.EventHandler(this.labelGpsState_Click);
            // 
            // labelGpsState
            // 
            this.labelGpsState.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelGpsState.BackColor = System.Drawing.Color.Red;
            this.labelGpsState.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.labelGpsState.ForeColor = System.Drawing.Color.Black;
            this.labelGpsState.Location = new System.Drawing.Point(407, 1);
            this.labelGpsState.Name = "labelGpsState";
            this.labelGpsState.Size = new System.Drawing.Size(72, 28);
            this.labelGpsState.TabIndex = 7;
            this.labelGpsState.Text = "off";
            this.labelGpsState.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelGpsState.Click += new System.EventHandler(this.labelGpsState_Click);
            // 
            // labelAltitude
            // 
            this.labelAltitude.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelAltitude.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelAltitude.ForeColor = System.Drawing.Color.Gray;
            this.labelAltitude.Location = new System.Drawing.Point(2, 25);
            this.labelAltitude.Name = "labelAltitude";
            this.labelAltitude.Size = new System.Drawing.Size(110, 34);
            this.labelAltitude.TabIndex = 3;
            this.labelAltitude.Text = "  --";
            // 
            // labelSpeedCaption
            // 
            this.labelSpeedCaption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelSpeedCaption.ForeColor = System.Drawing.Color.White;
            this.labelSpeedCaption.Location = new System.Drawing.Point(180, 0);
            this.labelSpeedCaption.Name = "labelSpeedCaption";
            this.labelSpeedCaption.Size = new System.Drawing.Size(118, 28);
            this.labelSpeedCaption.TabIndex = 4;
            this.labelSpeedCaption.Text = "Speed:";
            this.labelSpeedCaption.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // labelSpeed
            // 
            this.labelSpeed.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelSpeed.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelSpeed.ForeColor = System.Drawing.Color.Gray;
            this.labelSpeed.Location = new System.Drawing.Point(127, 25);
            this.labelSpeed.Name = "labelSpeed";
            this.labelSpeed.Size = new System.Drawing.Size(226, 34);
            this.labelSpeed.TabIndex = 5;
            this.labelSpeed.Text = "--";
            this.labelSpeed.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // TitleBar
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.Controls.Add(this.gradientPanelBackGround);
            this.ForeColor = System.Drawing.Color.White;
            this.Name = "TitleBar";
            this.Size = new System.Drawing.Size(480, 60);
            this.gradientPanelBackGround.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
