using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiteVia.Map;
using UILibrary;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;

namespace MiteVia.Tests
{
    /// <summary>
    /// A program folder whose Maps hold two maps of MapLayerFixture.Area from the tile-server
    /// stand-in: streets at zoom 10 and 11, topo at zoom 11. The stand-in's MapSources.xml,
    /// pointed at that port, stands beside MiteVia.exe, where MapView reads it for online mode;
    /// the file it replaces comes back afterwards.
    /// </summary>
    public class MiteViaProgramFolder : ProgramFolder
    {
        private readonly string sources = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), "MapSources.xml");
        private readonly byte[] sourcesBefore;

        public MiteViaProgramFolder()
        {
            int port = StartTileServer();
            sourcesBefore = File.Exists(sources) ? File.ReadAllBytes(sources) : null;
            File.Copy(MapLayerFixture.WriteSources(Dir, port), sources, true);

            OsmTileFetcher fetcher = new OsmTileFetcher(sources, 5, 3);
            Download(fetcher, new List<int> { 10, 11 }, Path.Combine(Maps, "streets.nmap"));
            fetcher.Type = fetcher.MapSources[1];
            Download(fetcher, new List<int> { 11 }, Path.Combine(Maps, "topo.nmap"));
        }

        public override void Dispose()
        {
            if (sourcesBefore == null)
                File.Delete(sources);
            else
                File.WriteAllBytes(sources, sourcesBefore);
            base.Dispose();
        }
    }

    /// <summary>
    /// Issue 7, jobs 2 (offline map), 4 (online mode) and 5 (download the visible area), on the
    /// real MainForm as it starts from settings.config. Modal dialogs are answered from a timer.
    /// </summary>
    [Collection("MiteVia UI")]
    public class MiteViaMapJobsTests : IClassFixture<MiteViaProgramFolder>, IDisposable
    {
        private readonly MiteViaProgramFolder program;
        private readonly Dialogs dialogs = new Dialogs();
        private MainForm form;
        private MapView mapView;
        private MapControl map;

        public MiteViaMapJobsTests(MiteViaProgramFolder program)
        {
            this.program = program;
            // A trial that is over shows the DonateForm on start; closing it goes on.
            dialogs.Answer("DonateForm", f => f.Close());
        }

        public void Dispose()
        {
            if (form != null)
            {
                form.Close();
                form.Dispose();
            }
            dialogs.Dispose();
        }

        private void Start(int zoom)
        {
            program.WriteSettings(s =>
            {
                s.LastMapZoom = zoom;
                s.LastMapCenterPosition = MapLayerFixture.Inside;
            });
            form = new MainForm();
            form.Show();
            Assert.True(Pump(() => F<MultiView>(form, "multiViewMain").Pages.Count == 3, 20));
            mapView = F<MapView>(form, "mapView");
            map = F<MapControl>(mapView, "mapControl");
        }

        /// <summary>The map's menu as a hold on the map opens it (the menu itself not shown).</summary>
        private MenuItem Menu(string name)
        {
            Call(map, "OnContextPopup", new ContextPopupEventArgs(100, 100));
            return F<MenuItem>(mapView, name);
        }

        /// <summary>
        /// The back buffer holds the stand-in's tile of that source under the map's centre (at a
        /// point of the tile clear of its border and text).
        /// </summary>
        private bool ShowsTile(string source)
        {
            Rectangle view = map.ViewAreaPixel;
            Point centre = new Point(view.X + view.Width / 2, view.Y + view.Height / 2);
            Point tile = new Point(centre.X / 256, centre.Y / 256);
            Point inTile = new Point(Math.Max(64, Math.Min(240, centre.X % 256)), Math.Max(64, Math.Min(240, centre.Y % 256)));
            using (Bitmap expected = new Bitmap(new MemoryStream(TileServer.TileServer.DrawTile(source, map.ZoomLevel, tile.X, tile.Y))))
            {
                Color shown = ((Bitmap)F<Image>(map, "backBuffer")).GetPixel(tile.X * 256 + inTile.X - view.X, tile.Y * 256 + inTile.Y - view.Y);
                return shown.ToArgb() == expected.GetPixel(inTile.X, inTile.Y).ToArgb();
            }
        }

        private static string Source(string type)
        {
            return type == "Stand-in Topo" ? "topo" : "streets";
        }

        [Fact]
        public void Job2_OfflineMapShowsTheNmapTiles_ZoomButtonsPickTheBestMap_DragPans_ScaleBar()
        {
            Start(11);
            NmapTileFetcher maps = Assert.IsType<NmapTileFetcher>(mapView.TileFetcher);
            Assert.Equal(program.Maps, maps.MapDirectory);
            Assert.Equal(2, maps.Maps.Count);
            Assert.Equal(11, map.ZoomLevel);
            Assert.True(ShowsTile(Source(maps.Type)));

            // No map above 11 and none below 10: the buttons stay at the last level with a map;
            // only the streets map has zoom 10.
            GradientButton zoomIn = F<GradientButton>(mapView, "buttonZoomIn");
            GradientButton zoomOut = F<GradientButton>(mapView, "buttonZoomOut");
            Call(zoomIn, "OnClick", EventArgs.Empty);
            Assert.Equal(11, map.ZoomLevel);
            Call(zoomOut, "OnClick", EventArgs.Empty);
            Assert.Equal(10, map.ZoomLevel);
            Assert.Equal("Stand-in Streets", maps.Type);
            Assert.True(ShowsTile("streets"));
            Call(zoomOut, "OnClick", EventArgs.Empty);
            Assert.Equal(10, map.ZoomLevel);
            Call(zoomIn, "OnClick", EventArgs.Empty);
            Assert.Equal(11, map.ZoomLevel);

            // A drag moves the map with the finger: the centre goes the opposite way.
            Point before = map.CenterPositionPixel;
            Mouse(map, "OnMouseMove", MouseButtons.Left, 200, 150);
            Mouse(map, "OnMouseMove", MouseButtons.Left, 120, 100);
            Mouse(map, "OnMouseUp", MouseButtons.Left, 120, 100);
            Assert.InRange(map.CenterPositionPixel.X - before.X, 79, 81);
            Assert.InRange(map.CenterPositionPixel.Y - before.Y, 49, 51);
            Assert.True(ShowsTile(Source(maps.Type)));

            // The scale bar at the bottom left: black with white second and fourth fifths, as
            // long as a round distance at this zoom and latitude.
            using (Bitmap shot = new Bitmap(map.Width, map.Height))
            {
                map.DrawToBitmap(shot, new Rectangle(0, 0, map.Width, map.Height));
                int y = map.Height - (int)(14f * DeviceProperties.ScaleFactor), x = (int)(10f * DeviceProperties.ScaleFactor), length = 0;
                while (shot.GetPixel(x + length, y).ToArgb() == Color.Black.ToArgb() || shot.GetPixel(x + length, y).ToArgb() == Color.White.ToArgb())
                    length++;
                Assert.True(length > 20, "no scale bar");
                Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(x + length / 10, y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), shot.GetPixel(x + length * 3 / 10, y).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(x + length / 2, y).ToArgb());
                Assert.Equal(Color.White.ToArgb(), shot.GetPixel(x + length * 7 / 10, y).ToArgb());
                double res = MapCore.Instance.GetGroundResolution(11, map.CenterPosition.Lat);
                double metres = length * res;
                double unit = Math.Pow(10, Math.Floor(Math.Log10(metres)));
                Assert.InRange(Math.Abs(metres - Math.Round(metres / unit) * unit), 0, 2 * res);
            }
        }

        [Fact]
        public void Job4_OnlineModeFromTheMapMenuShowsTilesOfTheMapSources()
        {
            Start(11);
            Assert.False(Menu("menuItemOnlineMode").Checked);
            Assert.False(F<MenuItem>(mapView, "menuItemDownload").Enabled);
            F<MenuItem>(mapView, "menuItemOnlineMode").PerformClick();
            OsmTileFetcher online = Assert.IsType<OsmTileFetcher>(mapView.TileFetcher);
            Assert.Equal(11, map.ZoomLevel);
            Assert.True(Pump(() => ShowsTile("streets"), 20));

            Assert.True(Menu("menuItemOnlineMode").Checked);
            Assert.True(F<MenuItem>(mapView, "menuItemDownload").Enabled);
            Menu.MenuItemCollection types = F<MenuItem>(mapView, "menuItemMap").MenuItems;
            Assert.Equal(new[] { "Stand-in Streets", "Stand-in Topo" }, types.Cast<MenuItem>().Select(m => m.Text).ToArray());
            Assert.True(types[0].Checked);
            types[1].PerformClick();
            Assert.Equal("Stand-in Topo", online.Type.Name);
            Assert.True(Pump(() => ShowsTile("topo"), 20));

            // Off again: the maps of the map folder.
            Menu("menuItemOnlineMode").PerformClick();
            Assert.IsType<NmapTileFetcher>(mapView.TileFetcher);
            Assert.Equal(11, map.ZoomLevel);
        }

        [Fact]
        public void Job5_DownloadTheVisibleAreaFromOnlineModeIntoANewMap()
        {
            Start(11);
            Menu("menuItemOnlineMode").PerformClick();
            Assert.True(Menu("menuItemDownload").Enabled);
            RectLatLng visible = MapCore.Instance.FromPixelToLatLngRect(map.ViewAreaPixel, 11);
            int[] counts = new int[2];
            bool succeeded = false;
            dialogs.Answer("DownloadForm", f =>
            {
                CheckList levels = F<CheckList>(f, "checkListZoomLevels");
                // Zoom 11 (the map's) up to the source's 18.
                Assert.Equal(8, levels.Items.Count);
                for (int i = 0; i < 2; i++)
                {
                    counts[i] = MapCore.Instance.GetAreaTileCount(MapCore.Instance.FromLatLngToPixelRect(visible, 11 + i));
                    Assert.Equal("Zoom " + (11 + i) + ", " + counts[i] + " Tiles", ((CheckItem)levels.Items[i]).Headline);
                    Mouse(levels, "OnMouseDown", MouseButtons.Left, 20, i * levels.ItemHeight + levels.ItemHeight / 2);
                    Mouse(levels, "OnMouseUp", MouseButtons.Left, 20, i * levels.ItemHeight + levels.ItemHeight / 2);
                }
                Assert.Equal("0 / " + (counts[0] + counts[1]), F<Label>(f, "labelStatusTotal").Text);
                F<TextBox>(f, "textBoxMapName").Text = "Visible";
                dialogs.Answer("MessageBoxForm", m =>
                {
                    // The success message has one button; a map with errors asks yes or no.
                    succeeded = m.Controls.OfType<Button>().Count() == 1;
                    m.Controls.OfType<Button>().First().PerformClick();
                });
                F<MenuItem>(f, "menuItemStart").PerformClick();
            });
            F<MenuItem>(mapView, "menuItemDownload").PerformClick();
            Assert.True(succeeded);

            // The new map holds every tile of both levels once the dialog has closed.
            string file = Path.Combine(program.Maps, "Visible.nmap");
            using (SQLiteConnection db = new SQLiteConnection("Data Source=\"" + file + "\";"))
            {
                db.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM TilesData", db))
                    Assert.Equal(counts[0] + counts[1], Convert.ToInt32(cmd.ExecuteScalar()));
            }
            try
            {
                Menu("menuItemOnlineMode").PerformClick();
                NmapInfo made = ((NmapTileFetcher)mapView.TileFetcher).Maps.Single(m => m.Path == file);
                Assert.Equal(new[] { 11, 12 }, made.TileArea.Keys.ToArray());
                Assert.Equal("Stand-in Streets", made.Type[12]);
            }
            finally
            {
                form.Close();
                form.Dispose();
                form = null;
                File.Delete(file);
            }
        }
    }
}
