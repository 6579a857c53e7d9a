/*
 * Drives three Overlays-page jobs end to end through a real MainForm. Each test starts the form in
 * a temporary program folder, opens a nav-bar page and acts on its KTouchList through taps and
 * context-menu items. It then checks the list, the map's overlays, the map centre and the files on
 * disk. Modal dialogs are answered by Dialogs timers, and these must be queued before the click
 * that opens the dialog, because that click returns only once the dialog has closed. Every
 * MainForm that is started is kept in forms and disposed, along with the timers and the folder,
 * when the test ends.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MiteVia.Controls;
using MiteVia.Map;
using UILibrary;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;

namespace MiteVia.Tests
{
    /// <summary>
    /// Jobs 9 to 11 of the Overlays page (bookmarks, GPX files, offline maps), driven through
    /// MainForm as the program joins it: its folder (settings.config, Bookmarks.nbm) is a
    /// temporary one, the window is shown and Load runs the licence check.
    /// </summary>
    [Collection("MiteVia UI")]
    public class MiteViaOverlayJobsTests : IDisposable
    {
        /// <summary>
        /// Points MainForm.ApplicationPath at a temporary folder holding Maps and Logs; disposing
        /// it puts the path and the registry value back and deletes the folder.
        /// </summary>
        private readonly ProgramFolder program = new ProgramFolder();
        private readonly Dialogs dialogs = new Dialogs();
        private readonly string dir;
        /// <summary>
        /// Every form from Start is kept here, including ones a test has already disposed, so a
        /// test that fails midway still leaves no form behind.
        /// </summary>
        private readonly List<MainForm> forms = new List<MainForm>();

        public MiteViaOverlayJobsTests()
        {
            dir = program.Dir;
            // Written before any Start, so the form's next start finds Maps and Logs inside the
            // temporary folder.
            program.WriteSettings();
        }

        public void Dispose()
        {
            foreach (MainForm form in forms)
            {
                form.Dispose();
            }
            // The timers are disposed before the folder goes, so no queued answer is left ticking
            // once the test's files are gone.
            dialogs.Dispose();
            program.Dispose();
        }

        /// <summary>MainForm after its licence check: a DonateForm (trial over) is closed.</summary>
        private MainForm Start()
        {
            MainForm form = new MainForm();
            forms.Add(form);
            // Load shows the DonateForm modally, so it comes and goes within Show.
            dialogs.Answer("DonateForm", f => f.Close());
            form.Show();
            // Lets the load and layout messages queued by Show run before the form is used.
            Application.DoEvents();
            return form;
        }

        /// <summary>Opens the Overlays page and, on its nav bar, the page of the given button.</summary>
        private static IMultiViewPage Overlays(MainForm form, int button)
        {
            MultiView main = F<MultiView>(form, "multiViewMain");
            // Index 2 of the main MultiView is the Overlays page; index 0, which the tests expect
            // after going to the map, is the map.
            main.SelectedIndex = 2;
            // overlaysPage is a field of the form and multiView a field of that page, both read by
            // reflection through F.
            MultiView nested = F<MultiView>(F<object>(form, "overlaysPage"), "multiView");
            // Tapping the nav-bar button runs the same click path a user takes. In these tests
            // button 0 is the GPX list, 1 the offline maps and 2 the bookmarks.
            Tap(F<GradientButton[]>(nested.NavBar, "buttons")[button]);
            Assert.Equal(button, nested.SelectedIndex);
            return nested.Pages[button];
        }

        /// <summary>What a held press does: the row under it selected, then the menu's item.</summary>
        private static void Menu(KTouchList list, int row, string text)
        {
            // The row is selected first because the menu items act on the list's current
            // selection.
            list.SelectedIndex = row;
            // Single throws if no item, or more than one, has that text, so a renamed item fails
            // the test at once.
            list.ContextMenu.MenuItems.Cast<MenuItem>().Single(i => i.Text == text).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Queues an answer for the next EditPoiForm that fills in name, latitude and longitude as
        /// text and presses its OK menu item. Forms of any other type are passed over.
        /// </summary>
        private void AnswerPoi(string name, string lat, string lng)
        {
            // With closeAfter 10, any modal dialog still open after ten seconds is closed instead,
            // so an editor that never appears fails the test rather than hanging it.
            dialogs.Answer(f =>
            {
                if (!(f is EditPoiForm))
                {
                    return false;
                }
                F<TextBox>(f, "textBoxName").Text = name;
                F<TextBox>(f, "textBoxLat").Text = lat;
                F<TextBox>(f, "textBoxLng").Text = lng;
                F<MenuItem>(f, "menuItemOk").PerformClick();
                return true;
            }, 10);
        }

        private static List<IOverlay> MapOverlays(MainForm form)
        {
            // A null Overlays list becomes an empty one, so the Contains and DoesNotContain checks
            // still work.
            return F<MapControl>(F<object>(form, "mapView"), "mapControl").Overlays ?? new List<IOverlay>();
        }

        private List<string> Rows()
        {
            List<string> rows = new List<string>();
            // Reads Bookmarks.nbm directly, past the form, so the checks see what was saved rather
            // than what the list shows.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=\"" + Path.Combine(dir, "Bookmarks.nbm") + "\";"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT Name, Lat, Lng FROM Bookmarks", conn))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The invariant culture keeps the text fixed: name Cafe, latitude 47.5 and
                        // longitude 8.5 give "Cafe 47.5 8.5", whatever the machine's decimal
                        // separator.
                        rows.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", r.GetString(0), r.GetDouble(1), r.GetDouble(2)));
                    }
                }
            }
            return rows;
        }

        [Fact]
        public void Job9_BookmarksListToggleGoToMapEditDelete()
        {
            MainForm form = Start();
            MapView map = F<MapView>(form, "mapView");
            KTouchList list = (KTouchList)Overlays(form, 2).PageControl;
            Assert.Equal(0, list.Count);

            // Added from the map's context menu: saved, listed, shown on the map.
            AnswerPoi("Cafe", "47.5", "8.5");
            // The editor's answer was queued above because PerformClick returns only after the
            // editor closes.
            F<MenuItem>(map, "menuItemAddPoi").PerformClick();
            Assert.Equal(new[] { "Cafe 47.5 8.5" }, Rows());
            // Ending this run means the next Start has to load the bookmark from the file.
            form.Dispose();

            // The next start lists it from Bookmarks.nbm, off the map until tapped.
            form = Start();
            map = F<MapView>(form, "mapView");
            list = (KTouchList)Overlays(form, 2).PageControl;
            Assert.Equal(1, list.Count);
            // The list item itself is what the map draws, so the checks look for this same object
            // among the overlays.
            PoiItem cafe = (PoiItem)list[0];
            Assert.Equal("Cafe", cafe.Name);
            Assert.DoesNotContain(cafe, MapOverlays(form));
            // Each tap toggles the bookmark on the map: the first tap adds it and the second
            // removes it again.
            Tap(list, 0);
            Assert.Contains(cafe, MapOverlays(form));
            Tap(list, 0);
            Assert.DoesNotContain(cafe, MapOverlays(form));

            // Go to map switches to the map page, shows the bookmark even though it was just
            // hidden, and centres on 47.5, 8.5, compared to six decimal places.
            Menu(list, 0, "Go to map");
            Assert.Equal(0, F<MultiView>(form, "multiViewMain").SelectedIndex);
            Assert.Contains(cafe, MapOverlays(form));
            Assert.Equal(47.5, map.CenterPosition.Lat, 6);
            Assert.Equal(8.5, map.CenterPosition.Lng, 6);

            // The page is opened again because Go to map left the main view on the map.
            list = (KTouchList)Overlays(form, 2).PageControl;
            AnswerPoi("Bridge", "47.25", "8.75");
            // Edit changes the same PoiItem in place: the stored row, the list name and the
            // marker's latitude all follow, and the marker stays on the map.
            Menu(list, 0, "Edit");
            Assert.Equal(new[] { "Bridge 47.25 8.75" }, Rows());
            Assert.Equal("Bridge", ((PoiItem)list[0]).Name);
            Assert.Contains(cafe, MapOverlays(form));
            Assert.Equal(47.25, cafe.Location.Lat, 6);

            // Delete asks in a message box whose text holds the bookmark's name; once OK is
            // pressed, the row, the list item and the marker are all gone.
            dialogs.AnswerOk("Bridge");
            Menu(list, 0, "Delete");
            Assert.Empty(Rows());
            Assert.Equal(0, list.Count);
            Assert.DoesNotContain(cafe, MapOverlays(form));
        }

        [Fact]
        public void Job10_GpxListOpenShowsTrackGraphWaypointsMapBackDelete()
        {
            // Eleven points 0.001 degrees apart along a meridian (111 m each), a minute apart.
            StringBuilder gpx = new StringBuilder("<?xml version=\"1.0\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\">");
            gpx.Append("<wpt lat=\"47.0\" lon=\"8.5\"><ele>400</ele><name>Start</name><desc>a</desc></wpt>");
            gpx.Append("<wpt lat=\"47.01\" lon=\"8.5\"><ele>410</ele><name>End</name><desc>b</desc></wpt><trk><trkseg>");
            for (int i = 0; i <= 10; i++)
            {
                // Point i lies at latitude 47 + i × 0.001, with elevation 400 + i and a time i
                // minutes later than point 0. Point 10 is therefore ten minutes and 0.01 degrees
                // from the start.
                gpx.AppendFormat(CultureInfo.InvariantCulture, "<trkpt lat=\"{0}\" lon=\"8.5\"><ele>{1}</ele><time>2026-05-01T09:{2:00}:00Z</time></trkpt>", 47 + i * 0.001, 400 + i, i);
            }
            File.WriteAllText(Path.Combine(dir, "Logs", "Walk.gpx"), gpx.Append("</trkseg></trk></gpx>").ToString());
            // notes.txt sits beside the track in Logs but is not a .gpx file, so the list must
            // count only Walk.gpx.
            File.WriteAllText(Path.Combine(dir, "Logs", "notes.txt"), "");

            MainForm form = Start();
            MapView map = F<MapView>(form, "mapView");
            IMultiViewPage page = Overlays(form, 0);
            KTouchList list = (KTouchList)page.PageControl;
            Assert.Equal(1, list.Count);
            Assert.Equal("Walk.gpx", ((GpxItem)list[0]).Filename);

            // Tapping the row opens the file in gpxFileView, a field of the page rather than of
            // the form.
            Tap(list, 0);
            GpxFileView view = F<GpxFileView>(page, "gpxFileView");
            Assert.True(view.Visible);
            // Ten steps of about 111 m make about 1.11 km; only the start of the text and the unit
            // are checked, so the digits after that are left free.
            Assert.StartsWith("Distance: 1.11", F<Label>(view, "labelDistance").Text);
            Assert.EndsWith(" km", F<Label>(view, "labelDistance").Text);
            // From the first point to the last is ten minutes, shown as 00:10:00.
            Assert.Equal("Time: 00:10:00", F<Label>(view, "labelDuration").Text);
            TrackGraphControl graph = F<TrackGraphControl>(view, "trackGraphControl");
            Assert.True(graph.Visible);
            Assert.Equal(11, graph.Track.Points.Count);
            // Opening the file also puts its track on the map as an overlay.
            Assert.Contains(graph.Track, MapOverlays(form));

            KTouchList waypoints = F<KTouchList>(view, "kTouchListWpt");
            // The waypoints link swaps the graph for the waypoint list, in file order.
            Tap(F<Control>(view, "linkLabelWaypoints"));
            Assert.True(waypoints.Visible);
            Assert.False(graph.Visible);
            Assert.Equal(new[] { "Start", "End" }, Enumerable.Range(0, waypoints.Count).Select(i => ((PoiItem)waypoints[i]).Name));

            // The map button switches to the map page; the check expects latitude 47.0, where both
            // the track and the first waypoint begin.
            Tap(F<Control>(view, "gradientButtonMap"));
            Assert.Equal(0, F<MultiView>(form, "multiViewMain").SelectedIndex);
            Assert.Equal(47.0, map.CenterPosition.Lat, 6);

            // A file saved meanwhile is listed on the way back; the open file stays in front.
            File.Copy(Path.Combine(dir, "Logs", "Walk.gpx"), Path.Combine(dir, "Logs", "Saved.gpx"));
            F<MultiView>(form, "multiViewMain").SelectedIndex = 2;
            Assert.Equal(2, list.Count);
            Assert.True(view.Visible);
            // The track is held here so that the check after Back looks for this same object.
            Track track = graph.Track;
            // Back hides the file view and takes its track off the map.
            Tap(F<Control>(view, "gradientButtonBack"));
            Assert.False(view.Visible);
            Assert.DoesNotContain(track, MapOverlays(form));

            dialogs.AnswerOk("Walk.gpx");
            // The test does not rely on the order of the two files, so the row of Walk.gpx is
            // found by name.
            Menu(list, ((GpxItem)list[0]).Filename == "Walk.gpx" ? 0 : 1, "Delete");
            Assert.Equal("Saved.gpx", ((GpxItem)list[0]).Filename);
            Assert.Equal(1, list.Count);
            Assert.False(File.Exists(Path.Combine(dir, "Logs", "Walk.gpx")));
        }

        [Fact]
        public void Job11_MapsListShowOneDeleteAnother()
        {
            // The tile server runs in this process on a free port and is stopped in finally, even
            // when an assertion fails.
            int port = MapLayerFixture.FreePort();
            TileServer.TileServer server = new TileServer.TileServer(port, 16);
            server.Start();
            try
            {
                OsmTileFetcher fetcher = new OsmTileFetcher(MapLayerFixture.WriteSources(dir, port), 5, 3);
                List<int> zooms = new List<int> { 10 };
                // The zoom-10 tile count is both what Download must report and what WaitForTiles
                // waits for in each file.
                int tiles = MapLayerFixture.Tiles(10).Count;
                foreach (string name in new[] { "Streets.nmap", "Topo.nmap" })
                {
                    string file = Path.Combine(dir, "Maps", name);
                    Assert.True(MapLayerFixture.Download(fetcher, zooms, file, tiles, new List<DownloadProgressEventArgs>()));
                    MapLayerFixture.WaitForTiles(file, tiles);
                    // Switching the source after Streets.nmap makes Topo.nmap come from the second
                    // map source.
                    fetcher.Type = fetcher.MapSources[1];
                }

                // In online mode (as the map's menu sets it, here with the stand-in's sources).
                MainForm form = Start();
                MapView map = F<MapView>(form, "mapView");
                // A fresh fetcher on the local sources replaces the form's own, so Show map starts
                // out from online mode against this server.
                map.TileFetcher = new OsmTileFetcher(MapLayerFixture.WriteSources(dir, port), 5, 3);
                KTouchList list = (KTouchList)Overlays(form, 1).PageControl;
                // Names are read in list order, whatever it is, and compared sorted; topo keeps
                // the row of Topo.nmap for the menu.
                List<string> names = Enumerable.Range(0, list.Count).Select(i => ((NmapItem)list[i]).MapName).ToList();
                Assert.Equal(new[] { "Streets.nmap", "Topo.nmap" }, names.OrderBy(n => n));
                int topo = names.IndexOf("Topo.nmap");

                // Show map switches to the map page at zoom 10 and hands the view to an
                // NmapTileFetcher whose ActualMap is Topo.nmap. The centre must lie inside the
                // downloaded area, with latitude between the bottom-right and top-left corners.
                Menu(list, topo, "Show map");
                Assert.Equal(0, F<MultiView>(form, "multiViewMain").SelectedIndex);
                Assert.Equal(10, map.Zoom);
                NmapInfo shown = ((NmapTileFetcher)map.TileFetcher).ActualMap;
                Assert.EndsWith("Topo.nmap", shown.Path);
                Assert.InRange(map.CenterPosition.Lat, MapLayerFixture.Area.BottomRight.Lat, MapLayerFixture.Area.TopLeft.Lat);
                Assert.InRange(map.CenterPosition.Lng, MapLayerFixture.Area.TopLeft.Lng, MapLayerFixture.Area.BottomRight.Lng);

                // Back on the page, the map on show cannot be deleted, the other one can.
                list = (KTouchList)Overlays(form, 1).PageControl;
                // The row of Topo.nmap is found again by name instead of reusing the earlier
                // index.
                topo = ((NmapItem)list[0]).MapName == "Topo.nmap" ? 0 : 1;
                MenuItem delete = list.ContextMenu.MenuItems.Cast<MenuItem>().Single(i => i.Text == "Delete");
                list.SelectedIndex = topo;
                // OnPopup is called directly, as when the menu opens; it decides, for the selected
                // row, whether Delete is enabled.
                Call(list.ContextMenu, "OnPopup", EventArgs.Empty);
                Assert.False(delete.Enabled);
                list.SelectedIndex = 1 - topo;
                Call(list.ContextMenu, "OnPopup", EventArgs.Empty);
                Assert.True(delete.Enabled);

                dialogs.AnswerOk("Streets.nmap");
                // Deleting Streets.nmap removes the file and its row, and leaves the fetcher
                // holding only the map on show.
                Menu(list, 1 - topo, "Delete");
                Assert.False(File.Exists(Path.Combine(dir, "Maps", "Streets.nmap")));
                Assert.Equal(1, list.Count);
                Assert.Equal(new[] { shown }, ((NmapTileFetcher)map.TileFetcher).Maps);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
