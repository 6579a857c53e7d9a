/*
 * Exercises the NaviMapper program, loaded under an extern alias so that its MainForm, NmapMapper
 * and OsmTileFetcher are told apart from the MiteVia types of the same names. The constructor
 * starts a tile server process on a free port, waits for its first output line and writes
 * MapSources files for that port into a temporary folder. Dispose kills the process and deletes
 * the folder. One test drives the download form through a finished and a cancelled download, one
 * answers tile requests by hand to check the fetcher's cache, and one runs the mapper again and
 * again.
 */
extern alias NaviMapperApp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MiteVia.Map;
using Xunit;
using NaviMainForm = NaviMapperApp::NaviMapper.MainForm;
using NaviNmapMapper = NaviMapperApp::MiteVia.Map.NmapMapper;
using NaviOsmTileFetcher = NaviMapperApp::MiteVia.Map.OsmTileFetcher;
using NaviSettings = NaviMapperApp::NaviMapper.Properties.Settings;

namespace MiteVia.Tests
{
    /// <summary>
    /// Tests in the TileServer collection do not run in parallel with one another.
    /// </summary>
    [Collection("TileServer")]
    public class NaviMapperTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "navimapper-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public NaviMapperTests()
        {
            Directory.CreateDirectory(folder);
            // The stand-in in a process of its own: libgdiplus draws text on one thread at a time.
            int port = MapLayerFixture.FreePort();
            // The port, 16 and 120 are passed to the server as they stand. Reading the first
            // output line blocks until the server has written it, so the tests start only after
            // that.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TileServer.exe") + "\" " + port + " 16 120") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            MapLayerFixture.WriteSources(folder, port);
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MainFormDownloadsTheSelectionAndCancels()
        {
            using (NaviMainForm form = new NaviMainForm())
            {
                // The map control reads MapSources.xml beside the program; here the stand-in's.
                NaviOsmTileFetcher fetcher = (NaviOsmTileFetcher)form.mapControl.TileFetcher;
                // Only the source list and the type are taken from a fetcher built on the written
                // file, so the form's own fetcher then asks the local server for tiles.
                fetcher.MapSources = new NaviOsmTileFetcher(Directory.GetFiles(folder, "MapSources-*.xml")[0], 5, 3).MapSources;
                fetcher.Type = fetcher.MapSources[0];
                // Downloads are saved into the temporary folder, where selection.nmap is looked
                // for later.
                NaviSettings.Default.MapFolder = folder;
                form.Show();
                Application.DoEvents();
                Assert.Equal(10, form.mapControl.ZoomLevel);
                // At zoom 10 the list offers levels 10 to 18 as bare numbers, nine entries, before
                // any area is selected.
                Assert.Equal(new[] { "10", "11", "12", "13", "14", "15", "16", "17", "18" }, Items(form));

                // A drag from 100,100 to 500,400 selects an area; the handlers are called by
                // reflection.
                Mouse(form.mapControl, "OnMouseDown", 100, 100);
                Mouse(form.mapControl, "OnMouseMove", 500, 400);
                Mouse(form.mapControl, "OnMouseUp", 500, 400);
                int[] counts = new int[2];
                for (int i = 0; i < 2; i++)
                {
                    // The expected count converts the selection from zoom-10 pixels to latitude
                    // and longitude and back to pixels at zoom 10 + i, then counts the tiles
                    // covered. The entry must then read, for instance, "11: 12 tiles" when that
                    // count is 12.
                    Rectangle pixels = MapCore.Instance.FromLatLngToPixelRect(MapCore.Instance.FromPixelToLatLngRect(form.mapControl.SelectionRectanglePixel, 10), 10 + i);
                    counts[i] = MapCore.Instance.GetAreaTileCount(pixels);
                    Assert.Equal((10 + i) + ": " + counts[i] + " tiles", Items(form)[i]);
                    form.listZoomLevels.SetItemChecked(i, true);
                }
                form.textBoxName.Text = "selection";
                // The download runs in the background: the button is disabled at once, and WaitFor
                // pumps messages until the state label reports the end.
                form.buttonDownload.PerformClick();
                Assert.False(form.buttonDownload.Enabled);
                WaitFor(form, "Download Finished: map saved.");
                Assert.Equal(100, form.progressTotal.Value);

                string file = Path.Combine(folder, "selection.nmap");
                // Waits until the file holds counts[0] + counts[1] tiles, the sum for both levels.
                MapLayerFixture.WaitForTiles(file, counts[0] + counts[1]);
                using (NmapTileFetcher maps = new NmapTileFetcher(folder, 5))
                {
                    NmapInfo map = maps.Maps.Find(m => m.Path == file);
                    // The map's levels come back as 10 and 11, in that order, and level 11 records
                    // the source's name.
                    Assert.Equal(new[] { 10, 11 }, new System.Collections.Generic.List<int>(map.TileArea.Keys).ToArray());
                    Assert.Equal("Stand-in Streets", map.Type[11]);
                }

                // Checking entries 2 to 6 adds levels 12 to 16 to the two already checked, and
                // Cancel is pressed right after the start.
                for (int i = 2; i < 7; i++)
                {
                    form.listZoomLevels.SetItemChecked(i, true);
                }
                form.textBoxName.Text = "cancelled";
                form.buttonDownload.PerformClick();
                form.buttonCancel.PerformClick();
                WaitFor(form, "Download Canceled: the map is not complete.");
                Assert.True(form.buttonDownload.Enabled);
                Assert.False(form.buttonCancel.Enabled);
            }
        }

        [Fact]
        public void FetcherCachesATileUnderTheZoomItWasAskedAt()
        {
            int port = MapLayerFixture.FreePort();
            // An HttpListener on a free port takes the place of the tile server, so the test
            // decides when each request is answered.
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                using (NaviOsmTileFetcher fetcher = new NaviOsmTileFetcher(MapLayerFixture.WriteSources(folder, port), 5, 3))
                {
                    int loaded = 0;
                    fetcher.NeedInvalidation += delegate { Interlocked.Increment(ref loaded); };
                    Point tile = MapLayerFixture.InsideTile(10);
                    // A tile that is not cached yet returns null and starts a request.
                    Assert.Null(fetcher.GetTile(tile, 10));
                    // The zoom-10 tile is on its way when the map asks for a tile at zoom 11.
                    HttpListenerContext first = Request(listener);
                    Assert.Null(fetcher.GetTile(MapLayerFixture.InsideTile(11), 11));
                    HttpListenerContext second = Request(listener);
                    // Both requests are answered only after the zoom-11 request has arrived, so
                    // the zoom-10 tile comes back after the fetcher has been asked about zoom 11.
                    Answer(first);
                    Answer(second);
                    Stopwatch watch = Stopwatch.StartNew();
                    // The wait ends once NeedInvalidation has fired twice, or after ten seconds.
                    while (loaded < 2 && watch.ElapsedMilliseconds < 10000)
                    {
                        Thread.Sleep(20);
                    }
                    // The zoom-10 tile must now come from the cache under zoom 10 and match, at
                    // pixel 200,200, the tile drawn for that zoom and position.
                    Bitmap cached = (Bitmap)fetcher.GetTile(tile, 10);
                    Assert.NotNull(cached);
                    using (Bitmap expected = new Bitmap(new MemoryStream(TileServer.TileServer.DrawTile("streets", 10, tile.X, tile.Y))))
                    {
                        Assert.Equal(expected.GetPixel(200, 200), cached.GetPixel(200, 200));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        static HttpListenerContext Request(HttpListener listener)
        {
            System.Threading.Tasks.Task<HttpListenerContext> request = listener.GetContextAsync();
            // Waits up to ten seconds for the fetcher's next request.
            Assert.True(request.Wait(10000), "no tile request");
            return request.Result;
        }

        /// <summary>Answers /source/z/x/y.png with the stand-in's tile.</summary>
        static void Answer(HttpListenerContext context)
        {
            // A path such as /streets/10/5/7.png splits into source, zoom, x and y.
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Replace(".png", "").Split('/');
            byte[] png = TileServer.TileServer.DrawTile(parts[0], int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            context.Response.OutputStream.Write(png, 0, png.Length);
            context.Response.Close();
        }

        [Fact]
        public void MapperKeepsALevelWithAFewFailedTilesRunsAgainAndNeedsItsDatabase()
        {
            NaviOsmTileFetcher fetcher = new NaviOsmTileFetcher(Directory.GetFiles(folder, "MapSources-*.xml")[0], 5, 3);
            NaviNmapMapper mapper = new NaviNmapMapper(fetcher, 3);
            AutoResetEvent done = new AutoResetEvent(false);
            // The AutoResetEvent is set by the Finished progress event and reset by each WaitOne,
            // so every call waits for its own download.
            mapper.DownloadProgressChanged += (sender, e) => { if (e.Finished) done.Set(); };
            MapLayerFixture.DownloadAgainAndAgain(Path.Combine(folder, "again"), fetcher.MapSources[0], s => fetcher.Type = s, (area, zoom, file) =>
            {
                // Each call starts one download of the area at one zoom and waits up to a minute;
                // the mapper's Success is then reported back to DownloadAgainAndAgain.
                mapper.BeginDownloadMap(area, new List<int> { zoom }, file, MapCore.Instance.GetAreaTileList(area, zoom).Count);
                Assert.True(done.WaitOne(60000), "download did not finish");
                return mapper.Success;
            });
        }

        static string[] Items(NaviMainForm form)
        {
            string[] items = new string[form.listZoomLevels.Items.Count];
            form.listZoomLevels.Items.CopyTo(items, 0);
            return items;
        }

        static void Mouse(Control control, string handler, int x, int y)
        {
            // Unlike the kit's Mouse, this calls the protected handler declared on Control, with
            // the left button, and pumps no messages afterwards.
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        static void WaitFor(NaviMainForm form, string state)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Messages are pumped for up to sixty seconds, and then the label must read exactly
            // the expected state.
            while (form.labelState.Text != state && watch.ElapsedMilliseconds < 60000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(state, form.labelState.Text);
        }
    }
}
