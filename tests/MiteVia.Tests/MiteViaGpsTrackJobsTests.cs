/*
 * Drives the real MainForm through the GPS, track and point-of-interest features using a program
 * folder, settings and a GPS track file written for the test. The constructor writes 120 eastward
 * fixes, points the settings at the fixture's maps, sets up dialog answers, shows the form and
 * looks up its private controls by field name through F. Modal dialogs raised by the program take
 * the next action from the answers queue, so each test enqueues an answer before the call that
 * opens a dialog. The map's context menu is opened with real pointer input, and results are
 * checked in the controls, the saved GPX files and the Bookmarks SQLite database.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using MiteVia.GPS;
using MiteVia.Map;
using UILibrary;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;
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
        private readonly ProgramFolder program = new ProgramFolder();
        private readonly Dialogs dialogs = new Dialogs();
        private readonly string dir, logs;
        private readonly MainForm form;
        private readonly MapView mapView;
        private readonly MapControl map;
        private readonly TrackView trackView;
        private readonly TitleBar titleBar;
        private readonly Gps gps;
        /// <summary>The program's modal dialogs get these answers in turn (a DonateForm is closed).</summary>
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();

        public MiteViaGpsTrackJobsTests(MapLayerFixture maps)
        {
            dir = program.Dir;
            logs = program.Logs;
            string track = Path.Combine(dir, "walk.txt");
            List<string> fixes = new List<string>();
            // Trace: latitude 48.1, with longitude starting at 11.55 and growing by 0.0003 per
            // line up to 11.5857. Altitude 512, speed 2.5, heading 90, 7 satellites. Invariant
            // culture keeps the decimal point a dot on any locale.
            for (int i = 0; i < 120; i++)
                fixes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "48.1 {0:F4} 512 2.5 90 7", 11.55 + i * 0.0003));
            File.WriteAllLines(track, fixes.ToArray());
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", track);
            program.WriteSettings(s =>
            {
                s.MapDirectory = maps.Folder;
                s.LastMapZoom = 11;
                s.LastMapCenterPosition = MapLayerFixture.Inside;
            });

            // A DonateForm is closed whenever it appears, without using the answers queue.
            dialogs.Answer("DonateForm", f => f.Close());
            // Any other modal form takes the next queued answer; with an empty queue the dialog is
            // left untouched.
            dialogs.Answer(f =>
            {
                if (f != form && f.Modal && answers.Count > 0)
                    answers.Dequeue()(f);
                return false;
            });
            form = new MainForm();
            form.Show();
            // The form is ready once its main view holds its three pages.
            Pump(() => F<MultiView>(form, "multiViewMain").Pages.Count == 3);
            mapView = F<MapView>(form, "mapView");
            map = F<MapControl>(mapView, "mapControl");
            trackView = F<TrackView>(form, "trackView");
            titleBar = F<TitleBar>(form, "titleBar");
            gps = F<Gps>(form, "gpsDevice");
            // Sampled each second instead of every five, to keep the runs short.
            F<Timer>(trackView, "timerTrackpoint").Interval = 1000;
        }

        public void Dispose()
        {
            // Logging still running means closing raises a dialog, so a Cancel answer is queued
            // for it.
            if (trackView.TrackLoggingActive)
            {
                answers.Enqueue(f => f.DialogResult = DialogResult.Cancel);
            }
            form.Close();
            Application.DoEvents();
            form.Dispose();
            dialogs.Dispose();
            program.Dispose();
        }

        private void GpsOn()
        {
            // The popup handler is called directly so the GPS item's check mark reflects the
            // current state before it is read.
            Call(form, "menuItemMenu_Popup", form, EventArgs.Empty);
            Assert.False(F<MenuItem>(form, "menuItemGPS").Checked);
            F<MenuItem>(form, "menuItemGPS").PerformClick();
            Assert.True(Pump(() => F<LinkLabel>(titleBar, "labelGpsState").Text == "Fixed"));
        }

        /// <summary>
        /// Holds the right button on the map until its menu opens, then closes the menu with a tap
        /// beside the window, as a user dismisses it.
        /// </summary>
        private void HoldOnMap(Point at)
        {
            // The tick runs from the message loop. Once a popup has been counted, it releases the
            // right button and taps near the screen's bottom-right corner to close the menu, then
            // stops itself. Pump waits for exactly that state.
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
                Assert.True(Pump(() => popups > 0 && !dismiss.Enabled));
            }
            finally
            {
                // The finally block runs even when the wait fails: it releases the button and
                // unhooks the counter, so later tests don't see a held button or stray counts.
                dismiss.Dispose();
                XInput.Button(3, false);
                map.ContextPopup -= count;
            }
            // A single popup shows one hold opened the menu exactly once.
            Assert.Equal(1, popups);
        }

        private MenuItem MapMenu(string name)
        {
            return F<MenuItem>(mapView, name);
        }

        private static Action<Form> SaveGpx(string name)
        {
            return f =>
            {
                F<TextBox>(f, "textBoxFileName").Text = name;
                // An interval of 0 is entered before OK in the save dialog.
                F<NumericUpDown>(f, "numericUpDownIntervall").Value = 0;
                F<MenuItem>(f, "menuItemOk").PerformClick();
            };
        }

        private static XmlNodeList GpxNodes(string file, string name)
        {
            XmlDocument gpx = new XmlDocument();
            gpx.Load(file);
            XmlNamespaceManager ns = new XmlNamespaceManager(gpx.NameTable);
            // GPX 1.0 elements live in a namespace, so XPath needs a bound prefix to match them.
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
            // The type submenu lists the current map type first, with a check mark.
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
            // At 0.0003 degrees per fix, a move of more than 0.0005 degrees means at least two new
            // fixes, while the centre stays put.
            Assert.True(Pump(() => map.ActualGpsPosition.Lng > fix.Lng + 0.0005));
            Assert.Equal(centre, map.CenterPosition);

            HoldOnMap(new Point(100, 100));
            Assert.False(MapMenu("menuItemCenterMap").Checked);
            Assert.True(MapMenu("menuItemScaleUp").Checked);
            // After the switch, the new type heads the submenu and is checked.
            Assert.Equal(second, MapMenu("menuItemMap").MenuItems[0].Text);
            Assert.True(MapMenu("menuItemMap").MenuItems[0].Checked);

            MapMenu("menuItemCenterMap").PerformClick();
            MapMenu("menuItemScaleUp").PerformClick();
            Assert.True(map.Autoscroll);
            // Turning following back on snaps the centre to the current fix, and scaling back sets
            // the factor to 1.0.
            Assert.Equal(map.ActualGpsPosition, map.CenterPosition);
            Assert.Equal(1.0, map.ScaleFactor);
        }

        [Fact]
        public void Job6_GpsOnShowsTheFixInTheTitleBarAndOnTheMap_TheTitleBarSwitchesItOff()
        {
            GpsOn();
            Assert.True(gps.Opened);
            Call(form, "menuItemMenu_Popup", form, EventArgs.Empty);
            Assert.True(F<MenuItem>(form, "menuItemGPS").Checked);
            Assert.Equal("512m", F<TransparentLabel>(titleBar, "labelAltitude").Text);
            // The speed in the track file is multiplied by 1.852 for the label: 2.5 × 1.852 =
            // 4.63, shown as "4.6kmh". The satellite label reads "7(7)" here.
            Assert.Equal((2.5 * 1.852).ToString("F1") + "kmh", F<TransparentLabel>(titleBar, "labelSpeed").Text);
            Assert.Equal("7(7)", F<TransparentLabel>(titleBar, "labelSatCount").Text);

            // The marker heads east and the map follows it.
            Assert.Equal(48.1, map.ActualGpsPosition.Lat, 6);
            Assert.Equal(90.0, map.ActualGpsHeading);
            PointLatLng fix = map.ActualGpsPosition;
            Assert.True(Pump(() => map.ActualGpsPosition.Lng > fix.Lng + 0.0005));
            Assert.True(Pump(() => map.CenterPosition == map.ActualGpsPosition));
            Assert.True(map.ZoomLevel >= 10);
            Point marker = map.PositionPixelToScreenPixel(map.ActualGpsPositionPixel);
            // In the back buffer, the pixel 6 to the right of the marker's screen position is
            // blue.
            Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)F<Image>(map, "backBuffer")).GetPixel(marker.X + 6, marker.Y).ToArgb());

            // A tap on the state in the title bar switches the receiver off.
            LinkLabel state = F<LinkLabel>(titleBar, "labelGpsState");
            // A real tap on the state label closes the receiver. The label then reads Off on red,
            // and the map's GPS position becomes PointLatLng.Empty.
            XInput.MoveTo(state.PointToScreen(new Point(4, 4)).X, state.PointToScreen(new Point(4, 4)).Y);
            XInput.Button(1, true);
            XInput.Button(1, false);
            Assert.True(Pump(() => !gps.Opened && state.Text == "Off"));
            Assert.Equal(Color.Red, state.BackColor);
            Assert.True(Pump(() => map.ActualGpsPosition == PointLatLng.Empty));
        }

        [Fact]
        public void Job7_TrackPageLogsShowsAndSavesTheTrack_AndResumesOneCutOff()
        {
            GpsOn();
            F<MultiView>(form, "multiViewMain").SelectedIndex = 1;
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            Assert.True(trackView.TrackLoggingActive);
            Track track = F<Track>(trackView, "actualTrack");
            Assert.True(Pump(() => track.Points.Count >= 3));

            // Trace: at latitude 48.1, 0.0003 degrees of longitude is about 0.0003 × 111.32 × cos
            // 48.1° ≈ 0.022 km. Three points make two steps, about 0.045 km, above 0.04.
            Assert.True(track.Distance > 0.04f);
            Assert.Equal(track.Distance.ToString("F3") + " km", F<TransparentLabel>(trackView, "labelDistance").Text);
            Assert.EndsWith(" kmh", F<TransparentLabel>(trackView, "labelVAverage").Text);
            Assert.NotEqual("00:00:00", F<TransparentLabel>(trackView, "labelTrackTime").Text);
            Assert.Contains(track, map.Overlays);
            Assert.Same(track, F<TrackGraphControl>(trackView, "trackGraph").Track);

            // What the working file holds when the program is cut off here.
            int points = track.Points.Count;
            float distance = track.Distance;
            // This copy keeps act.track as it stands mid-run, so it can be put back later to act
            // as a program that was cut off.
            File.Copy(Path.Combine(logs, "act.track"), Path.Combine(dir, "cut.track"));

            // Stopping opens the save dialog. After saving, the working file is gone, and the GPX
            // holds at least the points seen so far.
            answers.Enqueue(SaveGpx("first"));
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            Assert.False(trackView.TrackLoggingActive);
            Assert.False(File.Exists(Path.Combine(logs, "act.track")));
            Assert.True(GpxNodes(Path.Combine(logs, "first.gpx"), "trkpt").Count >= points);

            // The saved working file is restored and logging started again. The Yes answer resumes
            // it as a new Track with the same points and distance, replacing the old overlay.
            File.Copy(Path.Combine(dir, "cut.track"), Path.Combine(logs, "act.track"));
            answers.Enqueue(f => f.DialogResult = DialogResult.Yes);
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            Track resumed = F<Track>(trackView, "actualTrack");
            Assert.NotSame(track, resumed);
            Assert.Equal(points, resumed.Points.Count);
            Assert.Equal(distance, resumed.Distance);
            Assert.Equal(distance.ToString("F3") + " km", F<TransparentLabel>(trackView, "labelDistance").Text);
            Assert.DoesNotContain(track, map.Overlays);
            Assert.Contains(resumed, map.Overlays);

            Assert.True(Pump(() => resumed.Points.Count > points + 1));
            answers.Enqueue(SaveGpx("second"));
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            XmlNodeList saved = GpxNodes(Path.Combine(logs, "second.gpx"), "trkpt");
            Assert.True(saved.Count > points + 1);
            // The GPX starts with the resumed track's first point, written with invariant
            // formatting.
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
                Assert.False(F<ComboBox>(f, "comboBoxAddTo").Enabled);
                F<TextBox>(f, "textBoxName").Text = "Bench";
                F<MenuItem>(f, "menuItemOk").PerformClick();
            });
            MapMenu("menuItemAddPoi").PerformClick();
            // An empty queue shows the dialog opened and took the answer.
            Assert.Empty(answers);
            POI bench = (POI)Assert.Single(map.Overlays, o => o is POI);
            Assert.Equal("Bench", bench.Name);
            // The POI sits at the latitude/longitude of the pressed pixel, and the Bookmarks table
            // holds exactly that one row.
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
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            Assert.True(Pump(() => F<Track>(trackView, "actualTrack").Points.Count >= 2));
            HoldOnMap(new Point(60, 80));
            answers.Enqueue(f =>
            {
                Assert.True(F<ComboBox>(f, "comboBoxAddTo").Enabled);
                F<TextBox>(f, "textBoxName").Text = "Gate";
                // Index 1 of the add-to choice is picked for Gate. It ends up in the track's
                // waypoints, and the bookmark count below stays at 1.
                F<ComboBox>(f, "comboBoxAddTo").SelectedIndex = 1;
                F<MenuItem>(f, "menuItemOk").PerformClick();
            });
            MapMenu("menuItemAddPoi").PerformClick();
            Assert.Empty(answers);
            POI gate = Assert.Single(F<List<POI>>(trackView, "waypoints"));
            Assert.Equal("Gate", gate.Name);
            Assert.Contains(gate, map.Overlays);

            answers.Enqueue(SaveGpx("walk"));
            Call(trackView, "buttonStartStop_Click", trackView, EventArgs.Empty);
            // Saving the track writes Gate as its only wpt element.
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
    }
}
