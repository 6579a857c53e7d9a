/*
 * Tests logging a track to a binary file with TrackFileWriter, resuming it, exporting GPX and
 * reading it back through Track, WayPoints and GpxItem, then the distance filter of AddTrackPoint
 * and drawing a track on a fake map. Each TrackTests instance works in its own temporary
 * directory, created by the constructor and deleted with its contents in Dispose, so tests never
 * see each other's files. TrackGraphTests draws the altitude profile and list rows on real bitmaps
 * and a shown form, and shares the "MiteVia UI" collection with the other UI tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiteVia.Controls;
using MiteVia.Map;
using Xunit;

namespace MiteVia.Tests
{
    public class TrackTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps parallel or repeated runs from sharing a directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "trk" + Guid.NewGuid().ToString("N"));

        // Record seconds of the logged points; with an interval of 10 MakeGpx keeps 10 and 21.
        private static readonly int[] seconds = { 0, 4, 10, 13, 21 };

        public TrackTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        // Points about 111 m apart going north, climbing 5 m each.
        private static Trackpoint Point(int i)
        {
            // Each step adds 0.001° of latitude, so neighbouring points are about 111 m apart;
            // index i also picks its time from seconds, so i must stay below 5.
            return new Trackpoint(48.0 + i * 0.001, 11.0, TimeSpan.FromSeconds(seconds[i]), 500f + 5 * i);
        }

        private TrackFileWriter Log(int count)
        {
            // Every call logs to the same track.bin, so a test that calls Log twice starts over in
            // one file.
            TrackFileWriter writer = new TrackFileWriter(Path.Combine(dir, "track.bin"));
            writer.Start();
            for (int i = 0; i < count; i++)
                writer.AddTrackpoint(Point(i));
            writer.Stop();
            return writer;
        }

        [Fact]
        public void LogStopResumeAndAppend()
        {
            // Three points: latitudes 48.000 to 48.002, altitudes 500 to 510, times 0, 4 and 10 s.
            TrackFileWriter writer = Log(3);
            // A partial record left by a crash is dropped on resume and overwritten by the next one.
            using (FileStream s = new FileStream(writer.File, FileMode.Append))
                s.Write(new byte[10], 0, 10);

            Track resumed = writer.StartAppend();
            Assert.NotNull(resumed);
            Assert.Equal(3, resumed.Points.Count);
            // The resumed track's start time is taken near the moment of resuming, not from the
            // logged points.
            Assert.InRange((DateTime.UtcNow - resumed.StartTime).TotalMinutes, 0, 1);
            Assert.Equal(TimeSpan.FromSeconds(10), resumed.Points[2].Time);
            Assert.Equal(510f, resumed.MaxAltitude);
            Assert.Equal(500f, resumed.MinAltitude);
            // Two legs of 0.001° latitude, about 0.111 km each, give a distance of about 0.222 km.
            Assert.InRange(resumed.Distance, 0.220f, 0.225f);
            writer.AddTrackpoint(Point(3));
            writer.Stop();

            // 12 + 4 × 24 = 108 bytes: four records of 24 bytes plus 12, and none of the 10 stray
            // bytes remain, so the fourth record overwrote them.
            Assert.Equal(12 + 4 * 24, new FileInfo(writer.File).Length);
            Assert.Equal(4, writer.StartAppend().Points.Count);
            writer.Stop();
        }

        [Fact]
        public void ResumeNeedsTwoPoints()
        {
            TrackFileWriter writer = Log(1);
            // A log with a single point is not enough to resume, so StartAppend returns null.
            Assert.Null(writer.StartAppend());

            // Cut off before its first point, the log is still empty on disk: a new one starts.
            File.WriteAllText(writer.File, "");
            Assert.Null(writer.StartAppend());
            // After a failed resume, Start must still open a new log on the same file.
            writer.Start();
            writer.Stop();
        }

        [Fact]
        public void MakeGpxAndReadItBack()
        {
            TrackFileWriter writer = Log(5);
            List<POI> waypoints = new List<POI>();
            waypoints.Add(new POI(48.5, 11.25, 0f, "Hut", "water"));
            waypoints.Add(new POI(new PointLatLng(48.75, 11.5), "Top", ""));

            string all = Path.Combine(dir, "all.gpx");
            // An interval of 0 writes every logged point, and the list adds two waypoints.
            writer.MakeGpx(all, 0, waypoints);
            string thinned = Path.Combine(dir, "thinned.gpx");
            // With an interval of 10 and no waypoint list, only the points at 10 and 21 s are
            // written and no wpt elements.
            writer.MakeGpx(thinned, 10, null);

            GpxItem item = new GpxItem(all);
            Assert.True(item.ParseGpxContent());
            // Counts in the order waypoints, routes, tracks.
            Assert.Equal(new[] { 2, 0, 1 }, new[] { item.WptCount, item.RteCount, item.TrkCount });

            WayPoints wpts = new WayPoints(all);
            Assert.Equal(2, wpts.Points.Count);
            Assert.Equal("Hut", wpts.Points[0].Name);
            Assert.Equal("water", wpts.Points[0].Comment);
            Assert.Equal(new PointLatLng(48.75, 11.5), wpts.Points[1].Location);

            // The same five points added in memory with no minimum distance give the reference
            // distance for the file read back.
            Track logged = new Track();
            for (int i = 0; i < 5; i++)
                logged.AddTrackPoint(Point(i), 0f);
            Track track = new Track(all);
            Assert.Equal(5, track.Points.Count);
            // The GPX round trip may round coordinates, so the distances are compared to four
            // decimal places.
            Assert.Equal(logged.Distance, track.Distance, 4);
            Assert.Equal(TimeSpan.FromSeconds(21), track.Points[4].Time);
            Assert.Equal(520f, track.Points[4].Altitude);
            // A point's Distance is cumulative, so the last one equals the track total.
            Assert.Equal(track.Distance, track.Points[4].Distance);

            Track few = new Track(thinned);
            Assert.Equal(2, few.Points.Count);
            // Times are counted from the first written point: 21 s − 10 s = 11 s.
            Assert.Equal(TimeSpan.FromSeconds(11), few.Points[1].Time);
            Assert.Equal(Point(4).Location, few.Points[1].Location);
            Assert.Equal(0, new WayPoints(thinned).Points.Count);
        }

        [Fact]
        public void RouteAndTrackPointsOfOneFile()
        {
            string gpx = Write("route.gpx",
                "<?xml version=\"1.0\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
                "<wpt lat=\"1\" lon=\"2\"><ele>12.5</ele><name>A</name><cmt>first</cmt></wpt>" +
                "<wpt lat=\"3\" lon=\"4\"/>" +
                "<rte><name>r</name><rtept lat=\"48.0\" lon=\"11.0\"><ele>400</ele></rtept>" +
                "<rtept lat=\"48.01\" lon=\"11.0\"/><rtept lat=\"48.02\" lon=\"11.0\"/></rte>" +
                "<rte><rtept lat=\"0\" lon=\"0\"/></rte>" +
                "<trk><trkseg><trkpt lat=\"10\" lon=\"10\"/><trkpt lat=\"10\" lon=\"11\"/></trkseg></trk></gpx>");

            // With the second argument true, route points are read instead of track points: three
            // from the first rte and one from the second make four.
            Track route = new Track(gpx, true);
            Assert.Equal(4, route.Points.Count);
            Assert.Equal(400f, route.Points[0].Altitude);
            // The third route point lies 0.02° north of the first, about 2.22 km.
            Assert.InRange(route.Points[2].Distance, 2.22f, 2.23f);
            // Route points carry no time, so it stays zero.
            Assert.Equal(TimeSpan.Zero, route.Points[2].Time);
            // Without the flag only the two trkpt elements are read.
            Assert.Equal(2, new Track(gpx).Points.Count);

            GpxItem item = new GpxItem(gpx);
            Assert.True(item.ParseGpxContent());
            // Two wpt, two rte and one trk element.
            Assert.Equal(new[] { 2, 2, 1 }, new[] { item.WptCount, item.RteCount, item.TrkCount });

            List<PoiItem> wpts = new WayPoints(gpx).Points;
            Assert.Equal(2, wpts.Count);
            Assert.Equal(new object[] { "A", "first", 12.5f }, new object[] { wpts[0].Name, wpts[0].Comment, wpts[0].Altitude });
            // A waypoint without name, cmt or ele gets empty strings and altitude 0.
            Assert.Equal(new object[] { "", "", 0f }, new object[] { wpts[1].Name, wpts[1].Comment, wpts[1].Altitude });
        }

        [Fact]
        public void GpxItemRejectsOtherFiles()
        {
            Assert.False(new GpxItem(Write("a.gpx", "not xml at all")).ParseGpxContent());
            // Well-formed GPX with no waypoint, route or track is rejected as well.
            GpxItem empty = new GpxItem(Write("b.gpx", "<gpx version=\"1.1\"><metadata/></gpx>"));
            Assert.False(empty.ParseGpxContent());
            // Asked again, the answer stays the same.
            Assert.False(empty.ParseGpxContent());
        }

        [Fact]
        public void WayPointsLetGoOfTheFile()
        {
            // A waypoint without its latitude fails the read; the file can be written again after.
            string gpx = Write("broken.gpx", "<gpx><wpt lon=\"2\"/></gpx>");
            // The read fails on the missing lat attribute; writing the file afterwards must
            // succeed, so the failed read may not leave it open.
            Assert.ThrowsAny<Exception>(() => new WayPoints(gpx));
            File.WriteAllText(gpx, "<gpx><wpt lat=\"1\" lon=\"2\"/></gpx>");
            Assert.Single(new WayPoints(gpx).Points);
            File.WriteAllText(gpx, "<gpx/>");
        }

        [Fact]
        public void AddTrackPointKeepsAMinimumDistance()
        {
            Track track = new Track();
            int added = 0;
            // PointAdded counts only the points that are accepted.
            track.PointAdded += delegate { added++; };

            // The minimum distance is in kilometres: 0.003 is 3 m.
            Assert.True(track.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 300f), 0.003f));
            // About 1 m north: closer than 3 m, so skipped.
            Assert.False(track.AddTrackPoint(new Trackpoint(48.00001, 11.0, TimeSpan.FromSeconds(5), 900f), 0.003f));
            // About 11 m north of the first point.
            Assert.True(track.AddTrackPoint(new Trackpoint(48.0001, 11.0, TimeSpan.FromSeconds(10), 290f), 0.003f));

            Assert.Equal(2, track.Points.Count);
            Assert.Equal(2, added);
            Assert.InRange(track.Distance, 0.0110f, 0.0112f);
            // The skipped point's 900 m does not reach MaxAltitude; only accepted points count.
            Assert.Equal(300f, track.MaxAltitude);
            Assert.Equal(290f, track.MinAltitude);
        }

        [Fact]
        public void TrackIsDrawnAsALineOnTheMap()
        {
            Track track = new Track();
            track.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 0f), 0f);
            track.AddTrackPoint(new Trackpoint(48.0, 11.001, TimeSpan.Zero, 0f), 0f);
            // At zoom 16, 0.001° of longitude is more than 40 pixels, so the two points stay apart
            // on screen.
            Point start = MapCore.Instance.FromLatLngToPixel(track.Points[0].Location, 16);
            Point end = MapCore.Instance.FromLatLngToPixel(track.Points[1].Location, 16);
            Assert.True(end.X - start.X > 40);

            FakeMap map = new FakeMap();
            // This origin puts the first point at screen pixel (20, 100) and the second more than
            // 40 px to its right.
            map.Origin = new Point(start.X - 20, start.Y - 100);
            track.ParentMap = map;
            // A click exactly on the first point's screen position is not reported as a hit.
            Assert.False(track.ClickTest(new Point(20, 100)));
            using (Bitmap bmp = new Bitmap(200, 200))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    track.Render(g);
                }
                // A pixel on the line between the points is painted, while one 10 px below stays
                // white.
                Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(40, 100).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(40, 110).ToArgb());
            }
        }
    }
    /// <summary>
    /// Stands in for a map control: fixed zoom 16, a 200×200 client area, and screen pixels found
    /// by subtracting Origin from map pixels.
    /// </summary>
    internal class FakeMap : IMapControl
    {
        public Point Origin;
        public int ZoomLevel { get { return 16; } }
        public Rectangle ClientRectangle { get { return new Rectangle(0, 0, 200, 200); } }
        public Point PositionPixelToScreenPixel(Point p) { return new Point(p.X - Origin.X, p.Y - Origin.Y); }
    }

    // Needs the stand-ins for the phone's libraries (GetDeviceCaps, GradientFill) and a display.
    [Collection("MiteVia UI")]
    public class TrackGraphTests
    {
        [Fact]
        public void AltitudeProfileFollowsTheTrack()
        {
            Track track = new Track();
            using (Form form = new Form())
            {
                // The graph is 208×108 px, so x 104 is its horizontal centre.
                TrackGraphControl graph = new TrackGraphControl();
                graph.Bounds = new Rectangle(0, 0, 208, 108);
                // A white gradient makes the drawn line the only coloured pixels.
                graph.StartColor = graph.EndColor = Color.White;
                graph.Track = track;
                form.ClientSize = new Size(220, 120);
                form.Controls.Add(graph);
                form.Show();
                // The form must be shown and its messages handled before the graph paints.
                Application.DoEvents();

                // Up 100 m and down again over two equal legs: the peak is drawn at the top centre.
                track.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 0f), 0f);
                track.AddTrackPoint(new Trackpoint(48.0, 11.01, TimeSpan.Zero, 100f), 0f);
                track.AddTrackPoint(new Trackpoint(48.0, 11.02, TimeSpan.Zero, 0f), 0f);
                graph.Refresh();
                Bitmap back = (Bitmap)graph.BackImage;
                // With two equal legs rising 0 to 100 m and back, the highest point is at the
                // centre and near the top.
                Color peak = back.GetPixel(104, 5);
                Assert.True(peak.B > 200 && peak.R < 80, peak.ToString());
                // The area under the profile is not filled: low at the centre stays white.
                Assert.Equal(Color.White.ToArgb(), back.GetPixel(104, 100).ToArgb());
                // x 54 and y 54 lie halfway along the first rising leg.
                Color flank = back.GetPixel(54, 54);
                Assert.True(flank.B > 200 && flank.R < 80, flank.ToString());

                // A flat track is a line at half height; a track that never moves, one at the left.
                Track flat = new Track();
                flat.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 500f), 0f);
                flat.AddTrackPoint(new Trackpoint(48.0, 11.01, TimeSpan.Zero, 500f), 0f);
                Track still = new Track();
                still.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 0f), 0f);
                still.AddTrackPoint(new Trackpoint(48.0, 11.0, TimeSpan.Zero, 100f), 0f);
                foreach (Track t in new[] { flat, still })
                {
                    graph.Track = t;
                    graph.Refresh();
                    // The flat track's line crosses the centre at half height; the track with no
                    // distance has all points at the left edge, x 4.
                    Color line = back.GetPixel(t == flat ? 104 : 4, 54);
                    Assert.True(line.B > 200 && line.R < 80, line.ToString());
                }
            }
        }

        [Fact]
        public void WaypointsAndListRowsDraw()
        {
            // Markers and pins are scaled copies (ColorKeyBitmap) that libgdiplus must draw into.
            WayPoints wpts = new WayPoints();
            wpts.Points.Add(new PoiItem(48.0, 11.0, 0f, "Hut", "water"));
            FakeMap map = new FakeMap();
            Point pixel = MapCore.Instance.FromLatLngToPixel(wpts.Points[0].Location, 16);
            // This origin puts the waypoint at screen pixel (100, 100) inside the fake map's
            // 200×200 area.
            map.Origin = new Point(pixel.X - 100, pixel.Y - 100);
            wpts.ParentMap = map;
            // Setting ParentMap on the list also sets it on each waypoint already in it.
            Assert.Same(map, wpts.Points[0].ParentMap);

            NmapInfo nmap = new NmapInfo("/maps/alps.nmap");
            nmap.Type[12] = "OSM";
            // The item describes a map of type OSM at zoom 12 covering a 2×2 tile area.
            nmap.TileArea[12] = new Rectangle(1, 1, 2, 2);
            List<UILibrary.KTouchList.ITouchListItem> rows = new List<UILibrary.KTouchList.ITouchListItem>();
            rows.Add(wpts.Points[0]);
            // The test assembly path serves only as an existing file for the row; the row is
            // drawn, not parsed.
            rows.Add(new GpxItem(typeof(TrackGraphTests).Assembly.Location));
            rows.Add(new NmapItem(nmap));
            using (Bitmap bmp = new Bitmap(300, 100))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                wpts.Render(g);
                foreach (UILibrary.KTouchList.ITouchListItem row in rows)
                {
                    // A black background shows whether the selected row paints over the whole
                    // rectangle up to its corner.
                    g.Clear(Color.Black);
                    row.Selected = true;
                    row.RenderListItem(g, new Rectangle(0, 0, 300, 100));
                    // A selected row is shaded from white to silver.
                    Assert.InRange(bmp.GetPixel(298, 98).G, 180, 200);
                }
            }
        }
    }
}
