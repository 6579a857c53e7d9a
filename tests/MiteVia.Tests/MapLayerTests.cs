/*
 * Integration tests for tile download and storage. The fixture starts a local HTTP tile server on
 * a free port, writes a map-source config pointing at that port, and uses NmapMapper to download
 * two SQLite .nmap files, both fed by one OsmTileFetcher. The tests then read those files through
 * NmapTileFetcher, fetch live tiles through OsmTileFetcher, and drive the failure paths: a stopped
 * server, tiles out of range, and a partly failing level. Images are checked against the server's
 * own DrawTile output. The fixture is shared by the class, and some tests add files to its folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MiteVia.Map;
using Xunit;

namespace MiteVia.Tests
{
    /// <summary>
    /// The tile-server stand-in on a free loopback port, the stand-in's MapSources.xml pointed at
    /// it, and two maps downloaded from it by NmapMapper into one folder: the first source at
    /// zoom 10 and 11, the second source at zoom 11.
    /// </summary>
    public class MapLayerFixture : IDisposable
    {
        /// <summary>
        /// The download area: upper-left corner 48.3/11.2, lower-right corner 47.9/11.9. Inside is
        /// a point within it, used to pick tiles that every downloaded level contains.
        /// </summary>
        public static readonly RectLatLng Area = new RectLatLng(new PointLatLng(48.3, 11.2), new PointLatLng(47.9, 11.9));
        public static readonly PointLatLng Inside = new PointLatLng(48.1, 11.55);

        /// <summary>
        /// A fresh GUID-named folder keeps the fixture's files apart from other runs; Dispose
        /// deletes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "maplayer-" + Guid.NewGuid().ToString("N"));
        public readonly TileServer.TileServer Server;
        public readonly string Sources;
        public readonly List<DownloadProgressEventArgs> Progress = new List<DownloadProgressEventArgs>();
        public readonly bool Success;
        public readonly int TileCount;

        public MapLayerFixture()
        {
            Directory.CreateDirectory(Folder);
            int port = FreePort();
            Server = new TileServer.TileServer(port, 16);
            Server.Start();
            Sources = WriteSources(Folder, port);

            OsmTileFetcher fetcher = new OsmTileFetcher(Sources, 5, 3);
            // Progress is reported against this total, so it must be the sum of the tile lists of
            // both levels.
            TileCount = Tiles(10).Count + Tiles(11).Count;
            Success = Download(fetcher, new List<int> { 10, 11 }, Path.Combine(Folder, "streets.nmap"), TileCount, Progress);
            WaitForTiles(Path.Combine(Folder, "streets.nmap"), TileCount);
            // The second map reuses the same fetcher after switching its Type to the config's
            // second source, and downloads zoom 11 only.
            fetcher.Type = fetcher.MapSources[1];
            Download(fetcher, new List<int> { 11 }, Path.Combine(Folder, "topo.nmap"), Tiles(11).Count, new List<DownloadProgressEventArgs>());
            WaitForTiles(Path.Combine(Folder, "topo.nmap"), Tiles(11).Count);
        }

        public static Point InsideTile(int zoom)
        {
            return MapCore.Instance.FromPixelToTileXY(MapCore.Instance.FromLatLngToPixel(Inside, zoom));
        }

        public static List<Point> Tiles(int zoom)
        {
            return MapCore.Instance.GetAreaTileList(Area, zoom);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free loopback port. The listener is
            // stopped at once so the tile server can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The stand-in's MapSources.xml with the port the test server listens on.</summary>
        public static string WriteSources(string folder, int port)
        {
            string file = Path.Combine(folder, "MapSources-" + port + ".xml");
            // The port in the template's URLs is replaced with the test server's port. Each port
            // gets its own config file, so configs for different servers don't clash.
            File.WriteAllText(file, File.ReadAllText("StandInMapSources.xml").Replace(":8642/", ":" + port + "/"));
            return file;
        }

        /// <summary>Runs NmapMapper to its end and gives its Success.</summary>
        public static bool Download(OsmTileFetcher fetcher, List<int> zooms, string file, int tiles, List<DownloadProgressEventArgs> progress)
        {
            NmapMapper mapper = new NmapMapper(fetcher, 3);
            ManualResetEvent done = new ManualResetEvent(false);
            // Progress events come from the mapper's download work, so the list is locked while it
            // is appended to; the Finished event releases the waiting test thread.
            mapper.DownloadProgressChanged += delegate(object sender, DownloadProgressEventArgs e)
            {
                lock (progress)
                {
                    progress.Add(e);
                }
                if (e.Finished)
                {
                    done.Set();
                }
            };
            mapper.BeginDownloadMap(Area, zooms, file, tiles);
            // The wait is bounded at 60 s so a stalled download fails the test instead of hanging
            // it.
            Assert.True(done.WaitOne(60000), "download did not finish");
            return mapper.Success;
        }

        /// <summary>
        /// Three downloads by one mapper through run (area, zoom, file; gives Success): a row of 21
        /// tiles whose last keeps failing, the area again, and a file name without a folder.
        /// </summary>
        public static void DownloadAgainAndAgain(string folder, MapSource streets, Action<MapSource> type, Func<RectLatLng, int, string, bool> run)
        {
            // The stand-in asked for zoom 5 at every zoom: at zoom 6 the tile of column 32 is a 404.
            MapSource zoom5 = new MapSource("Zoom 5");
            // Trace: at zoom 6 the map has 64 columns. Longitude -110 maps to column 12 and
            // longitude 2 to column 32, giving 21 tiles in one row. Zoom 5 has only columns 0..31,
            // so column 32 fails.
            zoom5.TileUrl.Add(streets.TileUrl[0].Replace("%z", "5"));
            type(zoom5);
            // After its retries one tile of the level's 21 is missing: at most one in twenty may be.
            Assert.True(run(new RectLatLng(new PointLatLng(48.3, -110), new PointLatLng(47.9, 2)), 6, Path.Combine(folder, "row.nmap")));
            type(streets);
            Assert.True(run(Area, 10, Path.Combine(folder, "again.nmap")));
            // Only the 20 tiles that downloaded are stored in the row file.
            WaitForTiles(Path.Combine(folder, "row.nmap"), 20);
            WaitForTiles(Path.Combine(folder, "again.nmap"), Tiles(10).Count);
            using (NmapTileFetcher maps = new NmapTileFetcher(folder, 5))
            {
                // Each file records only the single zoom level that was downloaded into it.
                Assert.Equal(6, maps.Maps.Find(m => m.Path.EndsWith("row.nmap")).TileArea.Keys.Single());
                Assert.Equal(10, maps.Maps.Find(m => m.Path.EndsWith("again.nmap")).TileArea.Keys.Single());
            }
            // No database can be made there, so nothing is downloaded.
            File.Delete("nofolder.nmap");
            Assert.False(run(Area, 10, "nofolder.nmap"));
            Assert.False(File.Exists("nofolder.nmap"));
        }

        /// <summary>The writer thread stores the last tiles after the finish is reported.</summary>
        public static void WaitForTiles(string file, int count)
        {
            // Polls every 100 ms for up to 10 s. Any SQLiteException counts as not ready yet. On
            // timeout the method just returns, and a later assert catches the missing tiles.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                try
                {
                    using (SQLiteConnection conn = new SQLiteConnection("Data Source=\"" + file + "\";"))
                    {
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM TilesData", conn))
                        {
                            if (Convert.ToInt32(cmd.ExecuteScalar()) == count)
                            {
                                return;
                            }
                        }
                    }
                }
                catch (SQLiteException)
                {
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted. An IOException during the delete
            // is ignored, so cleanup never fails the run.
            Server.Stop();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// libgdiplus draws text from one thread at a time only: the tests that draw tiles run alone.
    /// </summary>
    [CollectionDefinition("TileServer", DisableParallelization = true)]
    public class TileServerCollection
    {
    }

    [Collection("TileServer")]
    public class MapLayerTests : IClassFixture<MapLayerFixture>
    {
        private readonly MapLayerFixture f;

        public MapLayerTests(MapLayerFixture f)
        {
            this.f = f;
        }

        [Fact]
        public void NmapMapperDownloadsTwoZoomLevelsWithProgress()
        {
            Assert.True(f.Success);
            // The last event is the finish. Every earlier event stands for one tile, so their
            // count equals the fixture's tile total, and each carries a percentage from 1 to 100.
            DownloadProgressEventArgs last = f.Progress[f.Progress.Count - 1];
            Assert.True(last.Finished);
            Assert.Equal("Download Finished", last.Text);
            List<DownloadProgressEventArgs> steps = f.Progress.FindAll(e => !e.Finished);
            Assert.Equal(f.TileCount, steps.Count);
            Assert.Contains(steps, e => e.Text == "Loading Zoomlevel 10");
            Assert.Contains(steps, e => e.Text == "Loading Zoomlevel 11");
            Assert.All(steps, e => Assert.InRange(e.TotalPercentage, 1, 100));
        }

        [Fact]
        public void NmapTileFetcherListsSelectsAndServesTheMaps()
        {
            using (NmapTileFetcher fetcher = new NmapTileFetcher(f.Folder, 5))
            {
                Assert.Equal(2, fetcher.Maps.Count);
                NmapInfo streets = fetcher.Maps.Find(m => m.Path.EndsWith("streets.nmap"));
                List<Point> z10 = MapLayerFixture.Tiles(10);
                // TileArea spans from the first tile to one past the last tile, so its right and
                // bottom edges are exclusive.
                Assert.Equal(Rectangle.FromLTRB(z10[0].X, z10[0].Y, z10[z10.Count - 1].X + 1, z10[z10.Count - 1].Y + 1), streets.TileArea[10]);
                // The map's zoom keys come back in ascending order: 10, then 11.
                Assert.Equal(new[] { 10, 11 }, new List<int>(streets.TileArea.Keys).ToArray());
                Assert.Equal("Stand-in Streets", streets.Type[10]);
                Assert.Equal("Stand-in Streets", streets.Type[11]);

                PointLatLng p = MapLayerFixture.Inside;
                // The streets map has zooms 10 and 11. Asking for 13 in lower mode gives 11.
                // Asking for 9 in lower mode finds no level, giving -1. Asking for 8 in higher
                // mode gives 10. Asking for 12 in higher mode finds nothing, giving -1. Equal mode
                // matches only 10.
                Assert.Equal(11, fetcher.SelectBestMap(p, 13, MapSelectionMode.EqualOrLowerZoom, 1));
                Assert.Equal(-1, fetcher.SelectBestMap(p, 9, MapSelectionMode.EqualOrLowerZoom, 1));
                Assert.Equal(10, fetcher.SelectBestMap(p, 8, MapSelectionMode.EqualOrHigherZoom, 18));
                Assert.Equal(-1, fetcher.SelectBestMap(p, 12, MapSelectionMode.EqualOrHigherZoom, 18));
                Assert.Equal(10, fetcher.SelectBestMap(p, 10, MapSelectionMode.EqualZoom, 1));
                Assert.Equal(-1, fetcher.SelectBestMap(p, 9, MapSelectionMode.EqualZoom, 1));
                PointLatLng outside = new PointLatLng(40, 0);
                // A point outside the area gets -1 in every mode, whatever the zoom.
                Assert.Equal(-1, fetcher.SelectBestMap(outside, 10, MapSelectionMode.EqualZoom, 1));
                Assert.Equal(-1, fetcher.SelectBestMap(outside, 13, MapSelectionMode.EqualOrLowerZoom, 1));
                Assert.Equal(-1, fetcher.SelectBestMap(outside, 8, MapSelectionMode.EqualOrHigherZoom, 18));

                // ChangeMapType switches Type and ActualMap only when a map of that type covers
                // the point at that zoom. Topo has only zoom 11, so topo at zoom 10 is refused.
                Assert.True(fetcher.ChangeMapType(p, 11, "Stand-in Topo"));
                Assert.Equal("Stand-in Topo", fetcher.Type);
                Assert.EndsWith("topo.nmap", fetcher.ActualMap.Path);
                Assert.False(fetcher.ChangeMapType(p, 10, "Stand-in Topo"));
                Assert.True(fetcher.ChangeMapType(p, 10, "Stand-in Streets"));
                // ActualMap is the same NmapInfo object that Maps lists, not a copy.
                Assert.Same(streets, fetcher.ActualMap);

                Point tile = MapLayerFixture.InsideTile(10);
                AssertIsTile("streets", 10, tile, fetcher.GetTile(tile, 10));
                // The lower right tile is part of the map too.
                AssertIsTile("streets", 10, z10[z10.Count - 1], fetcher.GetTile(z10[z10.Count - 1], 10));
                // Tile 0/0 lies outside every map, so GetTile returns null.
                Assert.Null(fetcher.GetTile(new Point(0, 0), 10));
            }
        }

        [Fact]
        public void OsmTileFetcherLoadsTheTileInTheBackground()
        {
            using (OsmTileFetcher fetcher = new OsmTileFetcher(f.Sources, 5, 3))
            {
                Assert.Equal(new[] { "Stand-in Streets", "Stand-in Topo" }, fetcher.MapSources.ConvertAll(s => s.Name).ToArray());
                Assert.Same(fetcher.MapSources[0], fetcher.Type);
                // MaxZoom 16 is read from the config file.
                Assert.Equal(16, fetcher.MapSources[1].MaxZoom);
                fetcher.Type = fetcher.MapSources[1];

                ManualResetEvent invalidated = new ManualResetEvent(false);
                fetcher.NeedInvalidation += delegate { invalidated.Set(); };
                Point tile = MapLayerFixture.InsideTile(10);
                // The first request returns null and starts the load. NeedInvalidation signals
                // that the tile has arrived, and the second request then returns it.
                Assert.Null(fetcher.GetTile(tile, 10));
                Assert.True(invalidated.WaitOne(10000));
                AssertIsTile("topo", 10, tile, fetcher.GetTile(tile, 10));
            }
        }

        [Fact]
        public void OsmTileFetcherConfigWithoutSourcesEnds()
        {
            // Two configs without any map source. Each must end in an ArgumentOutOfRangeException.
            foreach (string xml in new[] { "<Proxy Address=\"\" />", "<MapSourceList />" })
            {
                string config = Path.Combine(f.Folder, "NoSources.xml");
                File.WriteAllText(config, xml);
                Exception thrown = null;
                // The config is read on a background thread so a reader that never returns fails
                // on the Join timeout instead of blocking the test run.
                Thread reading = new Thread(delegate()
                {
                    try
                    {
                        new OsmTileFetcher(config, 5, 3);
                    }
                    catch (Exception e)
                    {
                        thrown = e;
                    }
                });
                reading.IsBackground = true;
                reading.Start();
                Assert.True(reading.Join(10000), "reading " + xml + " did not end");
                Assert.IsType<ArgumentOutOfRangeException>(thrown);
            }
        }

        [Fact]
        public void WithoutTilesTheDownloadFails()
        {
            int port = MapLayerFixture.FreePort();
            // Starting and stopping the server leaves a port with nothing listening, so every tile
            // request fails.
            TileServer.TileServer stopped = new TileServer.TileServer(port, 16);
            stopped.Start();
            stopped.Stop();
            OsmTileFetcher fetcher = new OsmTileFetcher(MapLayerFixture.WriteSources(f.Folder, port), 5, 3);
            Assert.Null(fetcher.DownloadTileBytes(MapLayerFixture.InsideTile(10), 10));

            string file = Path.Combine(f.Folder, "failed", "none.nmap");
            List<DownloadProgressEventArgs> progress = new List<DownloadProgressEventArgs>();
            // The target folder "failed" does not exist. The download fails, and its progress
            // reports the error after its retries.
            Assert.False(MapLayerFixture.Download(fetcher, new List<int> { 3 }, file, 1, progress));
            Assert.Contains(progress, e => e.Text == "Error! Retries: 5");

            // The running stand-in answers a tile outside the zoom's range with a 404.
            OsmTileFetcher running = new OsmTileFetcher(f.Sources, 5, 3);
            // Zoom 3 has 8 × 8 tiles (indexes 0..7): 7/7 exists, 8/0 lies past the edge, and zoom
            // 17 is above the configured maximum of 16. Both of the last two give null.
            Assert.NotNull(running.DownloadTileBytes(new Point(7, 7), 3));
            Assert.Null(running.DownloadTileBytes(new Point(8, 0), 3));
            Assert.Null(running.DownloadTileBytes(new Point(0, 0), 17));
        }

        [Fact]
        public void NmapMapperKeepsALevelWithAFewFailedTilesRunsAgainAndNeedsItsDatabase()
        {
            OsmTileFetcher fetcher = new OsmTileFetcher(f.Sources, 5, 3);
            // One mapper serves all three runs. The AutoResetEvent rearms after each wait, so each
            // run waits for its own Finished event.
            NmapMapper mapper = new NmapMapper(fetcher, 3);
            AutoResetEvent done = new AutoResetEvent(false);
            mapper.DownloadProgressChanged += (sender, e) => { if (e.Finished) done.Set(); };
            MapLayerFixture.DownloadAgainAndAgain(Path.Combine(f.Folder, "again"), fetcher.MapSources[0], s => fetcher.Type = s, (area, zoom, file) =>
            {
                mapper.BeginDownloadMap(area, new List<int> { zoom }, file, MapCore.Instance.GetAreaTileList(area, zoom).Count);
                Assert.True(done.WaitOne(60000), "download did not finish");
                return mapper.Success;
            });
        }

        static void AssertIsTile(string source, int zoom, Point tile, Image image)
        {
            Assert.NotNull(image);
            // Size and the pixel at 200/200 are compared with the server's rendering of the same
            // source, zoom and tile.
            using (Bitmap expected = new Bitmap(new MemoryStream(TileServer.TileServer.DrawTile(source, zoom, tile.X, tile.Y))))
            {
                Bitmap actual = (Bitmap)image;
                Assert.Equal(expected.Size, actual.Size);
                Assert.Equal(expected.GetPixel(200, 200), actual.GetPixel(200, 200));
            }
        }
    }
}
