/*
 * Records a GPS track through a start/stop button. While logging, a 5-second timer turns the
 * latest position into a trackpoint, adds it to the in-memory Track drawn on the map and graph,
 * and appends it to a working file act.track in the log directory. LocationChanged hands positions
 * to the timer through lastPosition under positionLock, while GpsStateChanged maintains gpsFixed
 * and stops logging on a GPS error. StartLogging can resume an unfinished act.track, and
 * StopLogging offers a GPX export and then deletes the working file. GpsDevice, Map and Settings
 * must be set before the button is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using UILibrary;

using MiteVia.Map;
using MiteVia.GPS;

namespace MiteVia
{
	public class TrackView : UserControl, IMultiViewPage
	{
		// power
		[DllImport("CoreDLL.dll")] private static extern bool PowerPolicyNotify(int dwMessage, int onOrOff);	
		/// <summary>
		/// Sent with 1 in StartLogging and with 0 in StopLogging, so each start is paired with a
		/// stop.
		/// </summary>
		public const int PPN_UNATTENDEDMODE = 3;

		// power state name prefix
		public const int POWER_NAME = 1;
		// power state force flags
		public const int POWER_FORCE = 4096; // 0x00001000

		/// <summary>
		/// Null until the first start; it stays set after a stop, so the labels keep their last
		/// values. Replaced on the next start.
		/// </summary>
		private Track actualTrack;
		/// <summary>
		/// Created by the first AddWaypoint; on each start its overlays are removed and the list is
		/// cleared.
		/// </summary>
		private List<POI> waypoints;

		private Gps gpsDevice;
		/// <summary>
		/// Written by the LocationChanged handler and read by the timer tick. Both sides lock on
		/// positionLock.
		/// </summary>
		private GpsPosition lastPosition;
		private object positionLock = new object();
		/// <summary>
		/// Set only by Gps_StateChanged; the timer adds points only while it is true.
		/// </summary>
		private bool gpsFixed;
		/// <summary>
		/// Obtained in StartLogging and released in StopLogging.
		/// </summary>
		private IntPtr gpsPowerHandle;
		private TimeSpan trackTime;
		private MapView map;
		private MultiView parentMultiView;
		private Settings settings;
		/// <summary>
		/// Created on the first start and reused afterwards; its File path is checked for an
		/// unfinished track.
		/// </summary>
		private TrackFileWriter trackFile;

		[DllImport("CoreDll.dll")]
		private static extern IntPtr SetPowerRequirement (string DeviceName, int State, uint dwDeviceFlags, IntPtr name, ulong Reserved);

		[DllImport("CoreDll.dll")]		
		private static extern IntPtr ReleasePowerRequirement (IntPtr handle);

		#region class members
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timerTrackpoint;
		private GradientButton buttonStartStop;
		private MiteVia.Map.TrackGraphControl trackGraph;
		private TransparentLabel labelDistance;
		private TransparentLabel labelTrackTime;
		private TransparentLabel labelVAverage;
		private GradientPanel gradientPanelTime;
		private TransparentLabel transparentLabel1;
		private GradientPanel gradientPanelDistance;
		private TransparentLabel transparentLabel2;
		private GradientPanel gradientPanelVAverage;
		private TransparentLabel transparentLabel3;

		#endregion

		#region constructor
		public TrackView()
		{
			this.InitializeComponent();
			transparentLabel1.Text	= Properties.Translation.Time+":";
			transparentLabel2.Text	= Properties.Translation.Distance+":";
			transparentLabel3.Text	= Properties.Translation.AverageSpeed+":";
		}
		#endregion

		public Gps GpsDevice
		{
			get { return this.gpsDevice; }
			// The value must not be null, because the new device is subscribed without a check;
			// the old device is unsubscribed first.
			set
			{
				if(this.gpsDevice != value)
				{
					if(this.gpsDevice != null)
						gpsDevice.GpsStateChanged -= new EventHandler<GpsStateChangedEventArgs>(this.Gps_StateChanged);

					this.gpsDevice = value;
					gpsDevice.GpsStateChanged += new EventHandler<GpsStateChangedEventArgs>(this.Gps_StateChanged);
				}
			}
		}

		public MapView Map
		{
			get { return this.map; }
			set { this.map = value; }
		}

		public Settings Settings
		{
			get { return this.settings; }
			// Also syncs the graph's units and, while no track exists, resets the labels to zero
			// in the chosen units.
			set
			{
				this.settings = value;
				this.trackGraph.DisplayUnits = this.settings.DisplayUnits;
				this.settings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(settings_PropertyChanged);
				if(actualTrack == null)
				{
					if(settings.DisplayUnits == Units.Metric)
					{
						labelDistance.Text = "0 km";
						labelVAverage.Text = "0 kmh";
					}
					else
					{
						labelDistance.Text = "0 mi";
						labelVAverage.Text = "0 mph";
					}
				}
			}
		}

		/// <summary>
		/// The timer's Enabled flag is the logging state: StartLogging sets it and StopLogging
		/// clears it.
		/// </summary>
		public bool TrackLoggingActive
		{
			get { return this.timerTrackpoint.Enabled; }
		}

		#region public methods
		public void Activate()
		{
			if (!this.parentMultiView.Controls.Contains(this))
				this.parentMultiView.Controls.Add(this);

			this.Visible = true;
		}

		public void Deactivate()
		{
			this.Visible = false;
		}

		public void AddWaypoint(POI p)
		{
			if(waypoints == null)
				waypoints = new List<POI>();

			waypoints.Add(p);
			map.AddMapOverlay(p);
		}

		/// <summary>
		/// Stops the timer first so no further ticks write to trackFile, then releases the GPS
		/// subscription, power settings and file. On OK, MakeGpx exports the track with the chosen
		/// interval and the waypoints. act.track is deleted whatever the dialog result, while
		/// actualTrack stays in memory.
		/// </summary>
		public void StopLogging()
		{
			this.timerTrackpoint.Enabled = false;
			// A new delegate with the same target and method removes the subscription added in
			// StartLogging.
			this.gpsDevice.LocationChanged -= new EventHandler<LocationChangedEventArgs>(Gps_LocationChanged);
			ReleasePowerRequirement(this.gpsPowerHandle);
			TrackView.PowerPolicyNotify(TrackView.PPN_UNATTENDEDMODE, 0);
			trackFile.Stop();

			SaveGpxForm saveForm = new SaveGpxForm(this.settings.LogDirectory);
			if(saveForm.ShowDialog() == DialogResult.OK)
			{
				Cursor.Current = Cursors.WaitCursor;
				trackFile.MakeGpx(saveForm.GpxFileFullPath,saveForm.Intervall,waypoints);
			}
			// Same path that StartLogging gave to TrackFileWriter.
			System.IO.File.Delete(this.settings.LogDirectory + "\\act.track");
			Cursor.Current = Cursors.Default;
		}
		#endregion
		#region eventhandler
		/// <summary>
		/// When the GPS is closed the user is asked to open it; Cancel returns without starting.
		/// The button colors and text show the new state.
		/// </summary>
		private void buttonStartStop_Click(object sender, System.EventArgs e)
		{
			if(!this.TrackLoggingActive)
			{
				if(!this.gpsDevice.Opened)
				{
					if(MessageBox.Show(Properties.Translation.GpsNotActivated, Properties.Translation.Hint, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
						return;
					this.gpsDevice.Open();

				}
				this.StartLogging();
				buttonStartStop.StartColor = Color.Red;
				buttonStartStop.EndColor = Color.DarkRed;
				buttonStartStop.Text = Properties.Translation.StopTrack;
			}
			else
			{
				this.StopLogging();
				buttonStartStop.StartColor = Color.Lime;
				buttonStartStop.EndColor = Color.Green;
				buttonStartStop.Text = Properties.Translation.StartTrack;
			}
		}

		/// <summary>
		/// Only the reference is swapped under the lock; all processing happens in the timer tick.
		/// </summary>
		private void Gps_LocationChanged(object sender, LocationChangedEventArgs e)
		{
			lock(this.positionLock)
			{
				this.lastPosition = e.Position;
			}
		}

		/// <summary>
		/// A GPS error during logging goes through the button handler, so it stops like a user
		/// press, including the GPX dialog and the button reset.
		/// </summary>
		private void Gps_StateChanged(object sender, GpsStateChangedEventArgs e)
		{
			if(e.State == GpsState.Fixed)
			{
				this.gpsFixed = true;
			}
			else if(e.State == GpsState.Error)
			{
				this.gpsFixed = false;
				if(this.TrackLoggingActive)
					this.buttonStartStop_Click(this, EventArgs.Empty);
			}
			else
				this.gpsFixed = false;
		}

		private void settings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				case "DisplayUnits":
					this.trackGraph.DisplayUnits = this.settings.DisplayUnits;
					if(actualTrack == null)
					{
						if(settings.DisplayUnits == Units.Metric)
						{
							labelDistance.Text = "0 km";
							labelVAverage.Text = "0 kmh";
						}
						else
						{
							labelDistance.Text = "0 mi";
							labelVAverage.Text = "0 mph";
						}
					}
					break;
			}
		}
		#endregion


		#region private methods
		/// <summary>
		/// Subscribes to positions, removes the previous track and waypoints from the map, then
		/// offers to resume an existing act.track. If StartAppend returns null or the user
		/// declines, a new file and Track start at UtcNow. The overlay, graph, timer and power
		/// settings are set up last.
		/// </summary>
		private void StartLogging()
		{
			this.gpsDevice.LocationChanged += new EventHandler<LocationChangedEventArgs>(Gps_LocationChanged);

			if(trackFile == null)
				trackFile = new TrackFileWriter(settings.LogDirectory + "\\act.track");

			if(actualTrack != null)
			{
				map.RemoveMapOverlay(actualTrack);
				actualTrack = null;
			}
			if(waypoints != null)
			{
				foreach(POI p in waypoints)
				{
					map.RemoveMapOverlay(p);					
				}
				waypoints.Clear();
			}

			if(System.IO.File.Exists(trackFile.File))
			{
				if(MessageBox.Show(Properties.Translation.PreviousTrackNotFinished,Properties.Translation.Hint,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1) == DialogResult.Yes)
				{
					Cursor.Current = Cursors.WaitCursor;
					actualTrack = trackFile.StartAppend();
					Cursor.Current = Cursors.Default;
					if(actualTrack != null)
					{
						// Resumes the clock from the last point's Time, which the tick stores as
						// the time elapsed since StartTime.
						trackTime = actualTrack.Points[actualTrack.Points.Count-1].Time;
						labelTrackTime.Text = trackTime.ToString();
						if(settings.DisplayUnits == Units.Metric)
						{
							labelDistance.Text = actualTrack.Distance.ToString("F3") + " km";
							// Example: 3 km over 0.5 h gives "6.00 kmh"; in miles, 3 × 0.621 gives
							// "1.863 mi".
							labelVAverage.Text = (actualTrack.Distance/trackTime.TotalHours).ToString("F2") + " kmh";
						}
						else
						{
							labelDistance.Text = (actualTrack.Distance*0.621).ToString("F3") + " mi";
							labelVAverage.Text = (actualTrack.Distance/trackTime.TotalHours*0.621).ToString("F2") + " mph";
						}
					}
				}
			}

			// Covers no existing file, a declined resume and a failed append.
			if(actualTrack == null)
			{
				trackFile.Start();
				actualTrack = new Track();
				actualTrack.StartTime = DateTime.UtcNow;
				trackTime = TimeSpan.Zero;
			}
			map.AddMapOverlay(actualTrack);
			trackGraph.Track = actualTrack;
			this.timerTrackpoint.Enabled = true;
			
			TrackView.PowerPolicyNotify(TrackView.PPN_UNATTENDEDMODE, 1);
			this.gpsPowerHandle = SetPowerRequirement("gpd0:", 0, TrackView.POWER_FORCE | TrackView.POWER_NAME, IntPtr.Zero, 0UL);
		}

		/// <summary>
		/// Recomputes the elapsed time on every tick, even without a fix. A point is built only
		/// with a fix, valid latitude and longitude, and at least one valid altitude, with
		/// sea-level altitude preferred over ellipsoid altitude.
		/// </summary>
		private void timerTrackpoint_Tick(object sender, System.EventArgs e)
		{
			this.trackTime = DateTime.UtcNow - this.actualTrack.StartTime;
			labelTrackTime.Text = this.trackTime.ToString();

			if(lastPosition != null && gpsFixed)
			{
				lock(this.positionLock)
				{
					if(this.lastPosition.LatitudeValid && this.lastPosition.LongitudeValid &&
						(this.lastPosition.SeaLevelAltitudeValid || this.lastPosition.EllipsoidAltitudeValid) )
					{
						Trackpoint trPoint = new Trackpoint(lastPosition.Latitude, lastPosition.Longitude, trackTime, this.lastPosition.SeaLevelAltitudeValid ? this.lastPosition.SeaLevelAltitude : this.lastPosition.EllipsoidAltitude);
						// The labels refresh only when AddTrackPoint returns true.
						if(this.actualTrack.AddTrackPoint(trPoint, 0.003F))
						{
							if(settings.DisplayUnits == Units.Metric)
							{
								labelVAverage.Text = (actualTrack.Distance / trackTime.TotalHours).ToString("F2") + " kmh";
								labelDistance.Text = actualTrack.Distance.ToString("F3") + " km";
							}
							else
							{
								labelVAverage.Text = (actualTrack.Distance / trackTime.TotalHours * 0.621).ToString("F2") + " mph";
								labelDistance.Text = (actualTrack.Distance * 0.621).ToString("F3") + " mi";
							}
						}
						// Written for every valid position, whether or not AddTrackPoint accepted
						// it.
						this.trackFile.AddTrackpoint(trPoint);
					}
				}
			}
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrackView));
			this.timerTrackpoint = new System.Windows.Forms.Timer();
			this.trackGraph = new MiteVia.Map.TrackGraphControl();
			this.gradientPanelVAverage = new UILibrary.GradientPanel();
			this.transparentLabel3 = new UILibrary.TransparentLabel();
			this.labelVAverage = new UILibrary.TransparentLabel();
			this.gradientPanelDistance = new UILibrary.GradientPanel();
			this.transparentLabel2 = new UILibrary.TransparentLabel();
			this.labelDistance = new UILibrary.TransparentLabel();
			this.gradientPanelTime = new UILibrary.GradientPanel();
			this.transparentLabel1 = new UILibrary.TransparentLabel();
			this.labelTrackTime = new UILibrary.TransparentLabel();
			this.buttonStartStop = new UILibrary.GradientButton();
			this.gradientPanelVAverage.SuspendLayout();
			this.gradientPanelDistance.SuspendLayout();
			this.gradientPanelTime.SuspendLayout();
			this.SuspendLayout();
			// 
			// timerTrackpoint
			// 
			this.timerTrackpoint.Interval = 5000;
			this.timerTrackpoint.Tick += new System.EventHandler(this.timerTrackpoint_Tick);
			// 
			// trackGraph
			// 
			resources.ApplyResources(this.trackGraph, "trackGraph");
			this.trackGraph.EndColor = System.Drawing.Color.Silver;
			this.trackGraph.ForeColor = System.Drawing.Color.Black;
			this.trackGraph.Name = "trackGraph";
			this.trackGraph.RoundCorners = true;
			this.trackGraph.StartColor = System.Drawing.Color.White;
			// 
			// gradientPanelVAverage
			// 
			resources.ApplyResources(this.gradientPanelVAverage, "gradientPanelVAverage");
			this.gradientPanelVAverage.Controls.Add(this.transparentLabel3);
			this.gradientPanelVAverage.Controls.Add(this.labelVAverage);
			this.gradientPanelVAverage.EndColor = System.Drawing.Color.Silver;
			this.gradientPanelVAverage.Name = "gradientPanelVAverage";
			this.gradientPanelVAverage.RoundCorners = true;
			this.gradientPanelVAverage.StartColor = System.Drawing.Color.White;
			// 
			// transparentLabel3
			// 
			resources.ApplyResources(this.transparentLabel3, "transparentLabel3");
			this.transparentLabel3.ForeColor = System.Drawing.Color.Black;
			this.transparentLabel3.Name = "transparentLabel3";
			// 
			// labelVAverage
			// 
			resources.ApplyResources(this.labelVAverage, "labelVAverage");
			this.labelVAverage.BackColor = System.Drawing.Color.White;
			this.labelVAverage.ForeColor = System.Drawing.Color.Black;
			this.labelVAverage.Name = "labelVAverage";
			this.labelVAverage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// gradientPanelDistance
			// 
			resources.ApplyResources(this.gradientPanelDistance, "gradientPanelDistance");
			this.gradientPanelDistance.Controls.Add(this.transparentLabel2);
			this.gradientPanelDistance.Controls.Add(this.labelDistance);
			this.gradientPanelDistance.EndColor = System.Drawing.Color.Silver;
			this.gradientPanelDistance.Name = "gradientPanelDistance";
			this.gradientPanelDistance.RoundCorners = true;
			this.gradientPanelDistance.StartColor = System.Drawing.Color.White;
			// 
			// transparentLabel2
			// 
			resources.ApplyResources(this.transparentLabel2, "transparentLabel2");
			this.transparentLabel2.ForeColor = System.Drawing.Color.Black;
			this.transparentLabel2.Name = "transparentLabel2";
			// 
			// labelDistance
			// 
			resources.ApplyResources(this.labelDistance, "labelDistance");
			this.labelDistance.BackColor = System.Drawing.Color.White;
			this.labelDistance.ForeColor = System.Drawing.Color.Black;
			this.labelDistance.Name = "labelDistance";
			this.labelDistance.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// gradientPanelTime
			// 
			resources.ApplyResources(this.gradientPanelTime, "gradientPanelTime");
			this.gradientPanelTime.Controls.Add(this.transparentLabel1);
			this.gradientPanelTime.Controls.Add(this.labelTrackTime);
			this.gradientPanelTime.EndColor = System.Drawing.Color.Silver;
			this.gradientPanelTime.EndOffset = 0F;
			this.gradientPanelTime.Name = "gradientPanelTime";
			this.gradientPanelTime.RoundCorners = true;
			this.gradientPanelTime.StartColor = System.Drawing.Color.White;
			this.gradientPanelTime.StartOffset = 0F;
			// 
			// transparentLabel1
			// 
			resources.ApplyResources(this.transparentLabel1, "transparentLabel1");
			this.transparentLabel1.ForeColor = System.Drawing.Color.Black;
			this.transparentLabel1.Name = "transparentLabel1";
			// 
			// labelTrackTime
			// 
			resources.ApplyResources(this.labelTrackTime, "labelTrackTime");
			this.labelTrackTime.BackColor = System.Drawing.Color.White;
			this.labelTrackTime.ForeColor = System.Drawing.Color.Black;
			this.labelTrackTime.Name = "labelTrackTime";
			this.labelTrackTime.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// buttonStartStop
			// 
			resources.ApplyResources(this.buttonStartStop, "buttonStartStop");
			this.buttonStartStop.BackColor = System.Drawing.Color.LimeGreen;
			this.buttonStartStop.EndColor = System.Drawing.Color.Green;
			this.buttonStartStop.EndOffset = 0.46F;
			this.buttonStartStop.ForeColor = System.Drawing.Color.White;
			this.buttonStartStop.Name = "buttonStartStop";
			this.buttonStartStop.RoundCorners = true;
			this.buttonStartStop.StartColor = System.Drawing.Color.Lime;
			this.buttonStartStop.StartOffset = 0.16F;
			this.buttonStartStop.Click += new System.EventHandler(this.buttonStartStop_Click);
			// 
			// TrackView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			resources.ApplyResources(this, "$this");
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.Controls.Add(this.trackGraph);
			this.Controls.Add(this.gradientPanelVAverage);
			this.Controls.Add(this.gradientPanelDistance);
			this.Controls.Add(this.gradientPanelTime);
			this.Controls.Add(this.buttonStartStop);
			this.Name = "TrackView";
			this.gradientPanelVAverage.ResumeLayout(false);
			this.gradientPanelDistance.ResumeLayout(false);
			this.gradientPanelTime.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#region dispose managed/unmanaged resources
		/// <summary> 
		/// Bereinigen aller verwendeten Ressourcen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region IMultiViewPage Members

		/// <summary>
		/// Fixed text, unlike the translated captions used for labels.
		/// </summary>
		public string Caption
		{
			get {return "TrackView"; }
		}

		public System.Windows.Forms.Control PageControl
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
		/// PageControl is this, so the null check never returns early.
		/// </summary>
		public void Resize(System.Drawing.Rectangle bounds)
		{
			if(this.PageControl == null)
				return;
			this.PageControl.Bounds = bounds;
		}

		#endregion
	}
}
