/*
 * Checks MapCore's pixel and tile arithmetic on a 256-pixel tile grid whose size doubles with each
 * zoom level. It covers round trips between latitude/longitude and pixels, tile indexes, clamping
 * at the map's edges, area tile lists, ground resolution and bearing. It also checks that the
 * Singleton base publishes its instance only after construction, that Cache evicts by byte size in
 * least-recently-used order, and that MapSource hands out its URL templates in turn. All MapCore
 * tests share MapCore.Instance.
 */
using System.Collections.Generic;
using System.Drawing;
using MiteVia.Map;
using Xunit;

namespace MiteVia.Tests
{
    public class MapCoreTests
    {
        private readonly MapCore core = MapCore.Instance;

        [Theory]
        [InlineData(48.1372, 11.5756, 2)]
        [InlineData(-33.8568, 151.2153, 10)]
        [InlineData(40.7128, -74.0060, 17)]
        public void LatLngToPixelToTileAndBack(double lat, double lng, int zoom)
        {
            Point pixel = core.FromLatLngToPixel(new PointLatLng(lat, lng), zoom);
            PointLatLng back = core.FromPixelToLatLng(pixel, zoom);
            // One pixel of longitude: at zoom 2 the world is 256 << 2 = 1024 pixels wide, so the
            // tolerance is 360 / 1024 ≈ 0.35 degrees. A pixel spans less latitude than this, so
            // the same bound covers both axes.
            double tolerance = 360.0 / (256 << zoom);
            Assert.InRange(back.Lat, lat - tolerance, lat + tolerance);
            Assert.InRange(back.Lng, lng - tolerance, lng + tolerance);

            Point tile = core.FromPixelToTileXY(pixel);
            Point tileOrigin = core.FromTileXYToPixel(tile);
            // The offset from the tile's origin must lie within one 256-pixel tile, so the
            // pixel-to-tile step rounds down.
            Assert.InRange(pixel.X - tileOrigin.X, 0, 255);
            Assert.InRange(pixel.Y - tileOrigin.Y, 0, 255);
        }

        [Fact]
        public void KnownTileAndMapCentre()
        {
            // Munich lies in OSM tile 8718/5685 at zoom 14; the map's centre is 0/0.
            Assert.Equal(new Point(8718, 5685), core.FromPixelToTileXY(core.FromLatLngToPixel(new PointLatLng(48.1372, 11.5756), 14)));
            // At zoom 1 the map is 512 pixels square, so latitude 0, longitude 0 falls on pixel
            // 256/256.
            Assert.Equal(new Point(256, 256), core.FromLatLngToPixel(new PointLatLng(0, 0), 1));
        }

        [Fact]
        public void ClampsAtThePolesAndTheDateLine()
        {
            int zoom = 3;
            // At zoom 3 the map is 256 << 3 = 2048 pixels wide, so the last pixel index is 2047.
            int last = (256 << zoom) - 1;
            Assert.Equal(new Point(0, 0), core.FromLatLngToPixel(new PointLatLng(90, -180), zoom));
            // Latitude -90 and longitude 200 are out of range and clamp to the bottom-right pixel
            // rather than overflowing.
            Assert.Equal(new Point(last, last), core.FromLatLngToPixel(new PointLatLng(-90, 200), zoom));

            // Pixels outside the map clamp too: x -50 gives longitude -180, and y 99999 gives the
            // lowest latitude of the projection, just above -85.06.
            PointLatLng corner = core.FromPixelToLatLng(-50, 99999, zoom);
            Assert.Equal(-180, corner.Lng, 6);
            Assert.InRange(corner.Lat, -85.06, -85.0);
        }

        [Fact]
        public void AreaTileListRunsFromUpperLeftToLowerRightAndMatchesCount()
        {
            // The area spans pixels x 300..999 and y 600..899. Dividing by 256 gives tile columns
            // 1..3 and rows 2..3, so 3 × 2 = 6 tiles, with (1, 2) first and (3, 3) last.
            Rectangle area = new Rectangle(300, 600, 700, 300);
            List<Point> tiles = core.GetAreaTileList(area, 5);

            Assert.Equal(new Point(1, 2), tiles[0]);
            Assert.Equal(new Point(3, 3), tiles[tiles.Count - 1]);
            Assert.Equal(6, tiles.Count);
            Assert.Equal(tiles.Count, core.GetAreaTileCount(area));

            // Converting the pixel rectangle to a latitude/longitude rectangle and listing its
            // tiles must give the same six tiles in the same order.
            RectLatLng geo = core.FromPixelToLatLngRect(area, 5);
            Assert.Equal(tiles, core.GetAreaTileList(geo, 5));
        }

        [Fact]
        public void GroundResolutionShrinksWithZoomAndLatitude()
        {
            // At zoom 0 on the equator one pixel covers about 156543.03 m. Each zoom level halves
            // it, so zoom 10 divides by 1024. At latitude 60 it halves again, since cos 60° = 0.5.
            Assert.Equal(156543.03, core.GetGroundResolution(0, 0), 2);
            Assert.Equal(156543.03 / 1024, core.GetGroundResolution(10, 0), 4);
            Assert.Equal(156543.03 / 2, core.GetGroundResolution(0, 60), 1);
        }

        [Fact]
        public void BearingInWholeDegreesClockwiseFromNorth()
        {
            PointLatLng origin = new PointLatLng(0, 0);
            Assert.Equal(0, core.GetBearing(origin, new PointLatLng(1, 0)));
            Assert.Equal(90, core.GetBearing(origin, new PointLatLng(0, 1)));
            Assert.Equal(180, core.GetBearing(origin, new PointLatLng(-1, 0)));
            Assert.Equal(270, core.GetBearing(origin, new PointLatLng(0, -1)));
        }

        [Fact]
        public void InstanceIsNullWhileTheFirstIsMade()
        {
            // MapCore.Instance and Singleton<MapCore>.Instance are the same object.
            Assert.Same(MapCore.Instance, Singleton<MapCore>.Instance);
            Assert.True(Probe.Instance.SawNull);
        }

        /// <summary>
        /// Probe reads Instance inside its own constructor; SawNull being true shows the base
        /// assigns Instance only after the constructor returns.
        /// </summary>
        public class Probe : Singleton<Probe>
        {
            public bool SawNull;

            public Probe()
            {
                SawNull = Instance == null;
            }
        }
    }

    public class CacheAndMapSourceTests
    {
        [Fact]
        public void CacheDropsLeastRecentlyUsedPastItsByteLimit()
        {
            // A 16x16 32-bit bitmap takes 1024 bytes; three fit in 3000 bytes only twice over.
            Cache<string, CacheableImage> cache = new Cache<string, CacheableImage>(3000);
            cache.Add("a", new CacheableImage(new Bitmap(16, 16)));
            cache.Add("b", new CacheableImage(new Bitmap(16, 16)));
            Assert.NotNull(cache.GetValue("a"));
            cache.Add("c", new CacheableImage(new Bitmap(16, 16)));

            Assert.NotNull(cache.GetValue("a"));
            Assert.Null(cache.GetValue("b"));
            Assert.NotNull(cache.GetValue("c"));
            Assert.Null(cache.GetValue("missing"));

            cache.Add("big", new CacheableImage(new Bitmap(64, 64)));
            Assert.Null(cache.GetValue("big"));
        }

        [Fact]
        public void NextTileUrlTakesTheTemplatesInTurn()
        {
            MapSource source = new MapSource("OSM");
            // With no templates NextTileUrl is empty. Otherwise it returns the templates in list
            // order and wraps after the last.
            Assert.Equal(string.Empty, source.NextTileUrl);
            source.TileUrl.Add("a/%z/%x/%y");
            source.TileUrl.Add("b/%z/%x/%y");
            source.TileUrl.Add("c/%z/%x/%y");

            Assert.Equal("a/%z/%x/%y", source.NextTileUrl);
            Assert.Equal("b/%z/%x/%y", source.NextTileUrl);
            Assert.Equal("c/%z/%x/%y", source.NextTileUrl);
            Assert.Equal("a/%z/%x/%y", source.NextTileUrl);
        }
    }
}
