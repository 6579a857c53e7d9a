using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MiteVia.GPS;
using MiteVia.Map;
using UILibrary;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace MiteVia.Tests
{
    /// <summary>
    /// Issue 7, jobs 3 (map context menu), 6 (GPS on and off), 7 (track page) and 8 (add a POI),
    /// on the real MainForm as it starts from a program folder of its own: the GPS stand-in plays
    /// a walk heading east inside the maps of MapLayerFixture (two types at zoom 11), and
    /// settings.config names those maps, a fresh log folder and zoom 11 at the walk's start. A
    /// held right press (real X input) opens the map menu.
    /// </summary>
    [Collection("MiteVia UI")]
    public class MiteViaGpsTrackJobsTests : IClassFixture<MapLayerFixture>, IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mitevia-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string logs;
        private readonly string programPath = MainForm.ApplicationPath;
        private readonly object trialMinutes = Registry.CurrentUser.GetValue("SysCount");
        private readonly MainForm form;
        private readonly MapView mapView;
        private readonly MapControl map;
        private readonly TrackView trackView;
        private readonly TitleBar titleBar;
        private readonly Gps gps;
        /// <summary>The program's modal dialogs get these answers in turn (a DonateForm is closed).</summary>
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly Timer dialogTimer = new Timer { Interval = 100 };

        public MiteViaGpsTrackJobsTests(MapLayerFixture maps)
        {
            logs = Path.Combine(dir, "Logs");
            Directory.CreateDirectory(logs);
            string track = Path.Combine(dir, "walk.txt");
            List<string> fixes = new List<string>();
            for (int i = 0; i < 120; i++)
                fixes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "48.1 {0:F4} 512 2.5 90 7", 11.55 + i * 0.0003));
            File.WriteAllLines(track, fixes.ToArray());
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", track);
            Settings settings = Settings.LoadSettings(Path.Combine(dir, "none"));
            settings.MapDirectory = maps.Folder;
            settings.LogDirectory = logs;
            settings.LastMapZoom = 11;
            settings.LastMapCenterPosition = MapLayerFixture.Inside;
            Settings.SaveSettings(Path.Combine(dir, "settings.config"), settings);
            MainForm.ApplicationPath = dir;

            dialogTimer.Tick += AnswerDialogs;
            dialogTimer.Start();
            form = new MainForm();
            form.Show();
            WaitFor(() => Field<MultiView>(form, "multiViewMain").Pages.Count == 3);
            mapView = Field<MapView>(form, "mapView");
            map = Field<MapControl>(mapView, "mapControl");
            trackView = Field<TrackView>(form, "trackView");
            titleBar = Field<TitleBar>(form, "titleBar");
            gps = Field<Gps>(form, "gpsDevice");
            // Sampled each second instead of every five, to keep the runs short.
            Field<Timer>(trackView, "timerTrackpoint").Interval = 1000;
        }

        public void Dispose()
        {
            if (trackView.TrackLoggingActive)
            {
                answers.Enqueue(f => f.DialogResult = DialogResult.Cancel);
            }
            form.Close();
            Application.DoEvents();
            form.Dispose();
            dialogTimer.Dispose();
            MainForm.ApplicationPath = programPath;
            // The licence counts trial minutes for each run: the machine's count is kept.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (trialMinutes == null)
                Registry.CurrentUser.DeleteValue("SysCount", false);
            else
                Registry.CurrentUser.SetValue("SysCount", trialMinutes, RegistryValueKind.DWord);
            Directory.Delete(dir, true);
        }

        private void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (Form dialog in new ArrayList(Application.OpenForms))
            {
                if (dialog == form || !dialog.Visible || !dialog.Modal)
                    continue;
                if (dialog is DonateForm)
                    dialog.Close();
                else if (answers.Count > 0)
                    answers.Dequeue()(dialog);
            }
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Call(object owner, string handler)
        {
            owner.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { owner, EventArgs.Empty });
        }

        private static bool WaitFor(Func<bool> done, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
            return done();
        }

        private void GpsOn()
        {
            Call(form, "menuItemMenu_Popup");
            Assert.False(Field<MenuItem>(form, "menuItemGPS").Checked);
            Field<MenuItem>(form, "menuItemGPS").PerformClick();
            Assert.True(WaitFor(() => Field<LinkLabel>(titleBar, "labelGpsState").Text == "Fixed"));
        }

        /// <summary>
        /// Holds the right button on the map until its menu opens, then closes the menu with a tap
        /// beside the window, as a user dismisses it.
        /// </summary>
        private void HoldOnMap(Point at)
        {
            int popups = 0;
            ContextPopupEventHandler count = (s, e) => popups++;
            map.ContextPopup += count;
            Timer dismiss = new Timer { Interval = 300 };
            dismiss.Tick += (s, e) =>
            {
                if (popups == 0)
                    return;
                dismiss.Stop();
                XInput.Button(3, false);
                XInput.MoveTo(Screen.PrimaryScreen.Bounds.Right - 4, Screen.PrimaryScreen.Bounds.Bottom - 4);
                XInput.Button(1, true);
                XInput.Button(1, false);
            };
            dismiss.Start();
            try
            {
                XInput.MoveTo(map.PointToScreen(at).X, map.PointToScreen(at).Y);
                XInput.Button(3, true);
                Assert.True(WaitFor(() => popups > 0 && !dismiss.Enabled));
            }
            finally
            {
                dismiss.Dispose();
                XInput.Button(3, false);
                map.ContextPopup -= count;
            }
            Assert.Equal(1, popups);
        }

        private MenuItem MapMenu(string name)
        {
            return Field<MenuItem>(mapView, name);
        }

        private static Action<Form> SaveGpx(string name)
        {
            return f =>
            {
                Field<TextBox>(f, "textBoxFileName").Text = name;
                Field<NumericUpDown>(f, "numericUpDownIntervall").Value = 0;
                Field<MenuItem>(f, "menuItemOk").PerformClick();
            };
        }

        private static XmlNodeList GpxNodes(string file, string name)
        {
            XmlDocument gpx = new XmlDocument();
            gpx.Load(file);
            XmlNamespaceManager ns = new XmlNamespaceManager(gpx.NameTable);
            ns.AddNamespace("g", "http://www.topografix.com/GPX/1/0");
            return gpx.SelectNodes("//g:" + name, ns);
        }

        [Fact]
        public void Job3_MapMenuTogglesFollowGpsAndScaleAndSwitchesTheMapType()
        {
            GpsOn();
            Assert.Equal(11, map.ZoomLevel);
            NmapTileFetcher maps = (NmapTileFetcher)mapView.TileFetcher;
            string first = maps.Type;

            HoldOnMap(new Point(100, 100));
            Assert.True(MapMenu("menuItemCenterMap").Enabled);
            Assert.True(MapMenu("menuItemCenterMap").Checked);
            Assert.False(MapMenu("menuItemScaleUp").Checked);
            Menu.MenuItemCollection types = MapMenu("menuItemMap").MenuItems;
            Assert.Equal(2, types.Count);
            Assert.Equal(first, types[0].Text);
            Assert.True(types[0].Checked);
            Assert.Equal(new[] { "Stand-in Streets", "Stand-in Topo" }, new[] { types[0].Text, types[1].Text }.OrderBy(t => t));

            MapMenu("menuItemCenterMap").PerformClick();
            MapMenu("menuItemScaleUp").PerformClick();
            string second = types[1].Text;
            types[1].PerformClick();
            Assert.False(map.Autoscroll);
            Assert.Equal(2.0, map.ScaleFactor);
            Assert.Equal(second, maps.Type);
            Assert.Equal(11, map.ZoomLevel);

            // Not following: the centre stays while the fixes move on.
            PointLatLng centre = map.CenterPosition;
            PointLatLng fix = map.ActualGpsPosition;
            Assert.True(WaitFor(() => map.ActualGpsPosition.Lng > fix.Lng + 0.0005));
            Assert.Equal(centre, map.CenterPosition);

            HoldOnMap(new Point(100, 100));
            Assert.False(MapMenu("menuItemCenterMap").Checked);
            Assert.True(MapMenu("menuItemScaleUp").Checked);
            Assert.Equal(second, MapMenu("menuItemMap").MenuItems[0].Text);
            Assert.True(MapMenu("menuItemMap").MenuItems[0].Checked);

            MapMenu("menuItemCenterMap").PerformClick();
            MapMenu("menuItemScaleUp").PerformClick();
            Assert.True(map.Autoscroll);
            Assert.Equal(map.ActualGpsPosition, map.CenterPosition);
            Assert.Equal(1.0, map.ScaleFactor);
        }

        [Fact]
        public void Job6_GpsOnShowsTheFixInTheTitleBarAndOnTheMap_TheTitleBarSwitchesItOff()
        {
            GpsOn();
            Assert.True(gps.Opened);
            Call(form, "menuItemMenu_Popup");
            Assert.True(Field<MenuItem>(form, "menuItemGPS").Checked);
            Assert.Equal("512m", Field<TransparentLabel>(titleBar, "labelHeigth").Text);
            Assert.Equal((2.5 * 1.852).ToString("F1") + "kmh", Field<TransparentLabel>(titleBar, "labelSpeed").Text);
            Assert.Equal("7(7)", Field<TransparentLabel>(titleBar, "labelSatCount").Text);

            // The marker heads east and the map follows it.
            Assert.Equal(48.1, map.ActualGpsPosition.Lat, 6);
            Assert.Equal(90.0, map.ActualGpsHeading);
            PointLatLng fix = map.ActualGpsPosition;
            Assert.True(WaitFor(() => map.ActualGpsPosition.Lng > fix.Lng + 0.0005));
            Assert.True(WaitFor(() => map.CenterPosition == map.ActualGpsPosition));
            Assert.True(map.ZoomLevel >= 10);
            Point marker = map.PositionPixelToScreenPixel(map.ActualGpsPositionPixel);
            Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)Field<Image>(map, "backBuffer")).GetPixel(marker.X + 6, marker.Y).ToArgb());

            // A tap on the state in the title bar switches the receiver off.
            LinkLabel state = Field<LinkLabel>(titleBar, "labelGpsState");
            XInput.MoveTo(state.PointToScreen(new Point(4, 4)).X, state.PointToScreen(new Point(4, 4)).Y);
            XInput.Button(1, true);
            XInput.Button(1, false);
            Assert.True(WaitFor(() => !gps.Opened && state.Text == "Off"));
            Assert.Equal(Color.Red, state.BackColor);
            Assert.True(WaitFor(() => map.ActualGpsPosition == PointLatLng.Empty));
        }

        [Fact]
        public void Job7_TrackPageLogsShowsAndSavesTheTrack_AndResumesOneCutOff()
        {
            GpsOn();
            Field<MultiView>(form, "multiViewMain").SelectedIndex = 1;
            Call(trackView, "buttonStartStop_Click");
            Assert.True(trackView.TrackLoggingActive);
            Track track = Field<Track>(trackView, "actualTrack");
            Assert.True(WaitFor(() => track.Points.Count >= 3));

            Assert.True(track.Distance > 0.04f);
            Assert.Equal(track.Distance.ToString("F3") + " km", Field<TransparentLabel>(trackView, "labelDistance").Text);
            Assert.EndsWith(" kmh", Field<TransparentLabel>(trackView, "labelVAverage").Text);
            Assert.NotEqual("00:00:00", Field<TransparentLabel>(trackView, "labelTrackTime").Text);
            Assert.Contains(track, map.Overlays);
            Assert.Same(track, Field<TrackGraphControl>(trackView, "trackGraph").Track);

            // What the working file holds when the program is cut off here.
            int points = track.Points.Count;
            float distance = track.Distance;
            File.Copy(Path.Combine(logs, "act.track"), Path.Combine(dir, "cut.track"));

            answers.Enqueue(SaveGpx("first"));
            Call(trackView, "buttonStartStop_Click");
            Assert.False(trackView.TrackLoggingActive);
            Assert.False(File.Exists(Path.Combine(logs, "act.track")));
            Assert.True(GpxNodes(Path.Combine(logs, "first.gpx"), "trkpt").Count >= points);

            File.Copy(Path.Combine(dir, "cut.track"), Path.Combine(logs, "act.track"));
            answers.Enqueue(f => f.DialogResult = DialogResult.Yes);
            Call(trackView, "buttonStartStop_Click");
            Track resumed = Field<Track>(trackView, "actualTrack");
            Assert.NotSame(track, resumed);
            Assert.Equal(points, resumed.Points.Count);
            Assert.Equal(distance, resumed.Distance);
            Assert.Equal(distance.ToString("F3") + " km", Field<TransparentLabel>(trackView, "labelDistance").Text);
            Assert.DoesNotContain(track, map.Overlays);
            Assert.Contains(resumed, map.Overlays);

            Assert.True(WaitFor(() => resumed.Points.Count > points + 1));
            answers.Enqueue(SaveGpx("second"));
            Call(trackView, "buttonStartStop_Click");
            XmlNodeList saved = GpxNodes(Path.Combine(logs, "second.gpx"), "trkpt");
            Assert.True(saved.Count > points + 1);
            Assert.Equal(resumed.Points[0].Location.Lng.ToString(System.Globalization.CultureInfo.InvariantCulture), saved[0].Attributes["lon"].Value);
        }

        [Fact]
        public void Job8_AddPoiFromTheMapMenuAsBookmarkOrAsWaypointOfTheTrack()
        {
            HoldOnMap(new Point(100, 100));
            PointLatLng at = map.ScreenPixelToLatLng(new Point(100, 100));
            answers.Enqueue(f =>
            {
                // No track runs: only bookmarks.
                Assert.False(Field<ComboBox>(f, "comboBoxAddTo").Enabled);
                Field<TextBox>(f, "textBoxName").Text = "Bench";
                Field<MenuItem>(f, "menuItemOk").PerformClick();
            });
            MapMenu("menuItemAddPoi").PerformClick();
            Assert.Empty(answers);
            POI bench = (POI)Assert.Single(map.Overlays, o => o is POI);
            Assert.Equal("Bench", bench.Name);
            Assert.Equal(at.Lat, bench.Location.Lat, 9);
            Assert.Equal(at.Lng, bench.Location.Lng, 9);
            using (SQLiteConnection db = new SQLiteConnection("Data Source=\"" + Path.Combine(dir, "Bookmarks.nbm") + "\";"))
            {
                db.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT Name, Lat, Lng FROM Bookmarks", db))
                using (SQLiteDataReader row = cmd.ExecuteReader())
                {
                    Assert.True(row.Read());
                    Assert.Equal("Bench", row.GetString(0));
                    Assert.Equal(at.Lat, row.GetDouble(1), 9);
                    Assert.Equal(at.Lng, row.GetDouble(2), 9);
                    Assert.False(row.Read());
                }
            }

            GpsOn();
            Call(trackView, "buttonStartStop_Click");
            Assert.True(WaitFor(() => Field<Track>(trackView, "actualTrack").Points.Count >= 2));
            HoldOnMap(new Point(60, 80));
            answers.Enqueue(f =>
            {
                Assert.True(Field<ComboBox>(f, "comboBoxAddTo").Enabled);
                Field<TextBox>(f, "textBoxName").Text = "Gate";
                Field<ComboBox>(f, "comboBoxAddTo").SelectedIndex = 1;
                Field<MenuItem>(f, "menuItemOk").PerformClick();
            });
            MapMenu("menuItemAddPoi").PerformClick();
            Assert.Empty(answers);
            POI gate = Assert.Single(Field<List<POI>>(trackView, "waypoints"));
            Assert.Equal("Gate", gate.Name);
            Assert.Contains(gate, map.Overlays);

            answers.Enqueue(SaveGpx("walk"));
            Call(trackView, "buttonStartStop_Click");
            XmlNodeList wpt = GpxNodes(Path.Combine(logs, "walk.gpx"), "wpt");
            Assert.Equal(1, wpt.Count);
            Assert.Equal("Gate", wpt[0]["name"].InnerText);
            using (SQLiteConnection db = new SQLiteConnection("Data Source=\"" + Path.Combine(dir, "Bookmarks.nbm") + "\";"))
            {
                db.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM Bookmarks", db))
                    Assert.Equal(1L, Convert.ToInt64(cmd.ExecuteScalar()));
            }
        }

        /// <summary>Real pointer input through the X server's XTest extension.</summary>
        private static class XInput
        {
            [DllImport("libX11.so.6")]
            private static extern IntPtr XOpenDisplay(string name);
            [DllImport("libX11.so.6")]
            private static extern int XFlush(IntPtr display);
            [DllImport("libXtst.so.6")]
            private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
            [DllImport("libXtst.so.6")]
            private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int isPress, UIntPtr delay);

            private static readonly IntPtr display = XOpenDisplay(null);

            public static void MoveTo(int x, int y)
            {
                XTestFakeMotionEvent(display, -1, x, y, UIntPtr.Zero);
                XFlush(display);
            }

            public static void Button(int button, bool press)
            {
                XTestFakeButtonEvent(display, (uint)button, press ? 1 : 0, UIntPtr.Zero);
                XFlush(display);
            }
        }
    }
}
