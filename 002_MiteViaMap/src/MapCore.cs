/*
 * Converts between geographic degrees, pixels of the whole world map at a zoom level, and tile
 * numbers, using web Mercator with square 256-pixel tiles. Degrees are clipped to the projectable
 * range and pixels to the map's edges, so out-of-range input lands on the border instead of
 * failing. The area helpers build on the single-point conversions: a geographic area becomes a
 * pixel rectangle, and GetAreaTileBounds turns that into its first and last tile. Ground
 * resolution and bearing are standalone formulas. Callers share one object through
 * Singleton.Instance, and its tile size and maximum zoom are only read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// The spherical (web) Mercator projection with 256-pixel tiles: converts between
    /// geographic positions, map pixels at a zoom level and tile numbers.
    /// </summary>
    public class MapCore : Singleton<MapCore>
    {
        /// <summary>
        /// Mercator y grows without bound towards the poles; at this latitude the projected world
        /// is exactly as tall as it is wide, so clipping here keeps y within 0..1.
        /// </summary>
        private const double MinLatitude = -85.05112878;
        private const double MaxLatitude = 85.05112878;
        private const double MinLongitude = -180;
        private const double MaxLongitude = 180;
        /// <summary>
        /// Equatorial radius in metres, used only by GetGroundResolution.
        /// </summary>
        private const double EarthRadius = 6378137;

        private Size tileSize = new Size(256, 256);
        private int maxZoom = 18;

        public Size TileSize
        {
            get { return tileSize; }
        }

        public int MaxZoom
        {
            get { return maxZoom; }
        }

        private static double Clip(double n, double minValue, double maxValue)
        {
            return Math.Min(Math.Max(n, minValue), maxValue);
        }

        /// <summary>
        /// World width in pixels: 256 at zoom 0, doubling per level, e.g. 256 &lt;&lt; 10 = 262144.
        /// It is a long so the shift cannot overflow int for large zoom values.
        /// </summary>
        private long MapSize(int zoom)
        {
            return (long)tileSize.Width << zoom;
        }

        public Point FromLatLngToPixel(PointLatLng p, int zoom)
        {
            double lat = Clip(p.Lat, MinLatitude, MaxLatitude);
            double lng = Clip(p.Lng, MinLongitude, MaxLongitude);

            double x = (lng + 180) / 360;
            double sinLatitude = Math.Sin(lat * Math.PI / 180);
            // y is 0 at the top latitude limit, 1 at the bottom and 0.5 at the equator, where sin
            // 0 = 0 and log 1 = 0.
            double y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI);

            long mapSize = MapSize(zoom);
            // The cast truncates, so adding 0.5 rounds to the nearest pixel. Clipping to mapSize -
            // 1 keeps 180° and the bottom edge on the last pixel; e.g. (0, 0) at zoom 0 gives 0.5
            // · 256 + 0.5 = 128.5, so (128, 128).
            return new Point(
                (int)Clip(x * mapSize + 0.5, 0, mapSize - 1),
                (int)Clip(y * mapSize + 0.5, 0, mapSize - 1));
        }

        public PointLatLng FromPixelToLatLng(Point p, int zoom)
        {
            return FromPixelToLatLng(p.X, p.Y, zoom);
        }

        public PointLatLng FromPixelToLatLng(int x, int y, int zoom)
        {
            double mapSize = MapSize(zoom);
            // xx runs from -0.5 to just under 0.5, so 360 · xx is the longitude.
            double xx = (Clip(x, 0, mapSize - 1) / mapSize) - 0.5;
            double yy = 0.5 - (Clip(y, 0, mapSize - 1) / mapSize);

            // Inverse of the projection above: on the middle row yy = 0, exp(0) = 1 and atan(1) =
            // π/4, so the latitude is 90 - 90 = 0.
            return new PointLatLng(
                90 - 360 * Math.Atan(Math.Exp(-yy * 2 * Math.PI)) / Math.PI,
                360 * xx);
        }

        /// <summary>
        /// The tile that holds the pixel; pixels left of or above the map give negative tiles.
        /// </summary>
        public Point FromPixelToTileXY(Point p)
        {
            // Floor division instead of C# integer division: pixel -1 gives tile -1, where -1 /
            // 256 would give tile 0.
            return new Point(FloorDiv(p.X, tileSize.Width), FloorDiv(p.Y, tileSize.Height));
        }

        public Point FromTileXYToPixel(Point p)
        {
            return new Point(p.X * tileSize.Width, p.Y * tileSize.Height);
        }

        private static int FloorDiv(int a, int b)
        {
            return (int)Math.Floor((double)a / b);
        }

        public Rectangle FromLatLngToPixelRect(RectLatLng rect, int zoom)
        {
            Point topLeft = FromLatLngToPixel(rect.TopLeft, zoom);
            Point bottomRight = FromLatLngToPixel(rect.BottomRight, zoom);
            // A geographic top-left has the larger latitude and so the smaller y; corners given
            // the other way round produce a negative width or height.
            return Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        }

        public RectLatLng FromPixelToLatLngRect(Rectangle rect, int zoom)
        {
            // Right and Bottom lie just past the rectangle, so the second corner is the first
            // point outside the area.
            return new RectLatLng(
                FromPixelToLatLng(rect.Left, rect.Top, zoom),
                FromPixelToLatLng(rect.Right, rect.Bottom, zoom));
        }

        /// <summary>
        /// The tiles that cover the pixel area, row by row from the upper left to the lower
        /// right tile.
        /// </summary>
        public List<Point> GetAreaTileList(Rectangle rect, int zoom)
        {
            Point topLeft;
            Point bottomRight;
            GetAreaTileBounds(rect, out topLeft, out bottomRight);

            List<Point> ret = new List<Point>();
            // Rows are the outer loop, which gives the row-by-row order. E.g. pixels (0, 0, 512,
            // 256) give tiles (0, 0) and (1, 0).
            for (int y = topLeft.Y; y <= bottomRight.Y; y++)
            {
                for (int x = topLeft.X; x <= bottomRight.X; x++)
                {
                    ret.Add(new Point(x, y));
                }
            }
            return ret;
        }

        public List<Point> GetAreaTileList(RectLatLng rect, int zoom)
        {
            // The area is projected at the given zoom, so one zoom level deeper needs roughly
            // twice the tiles in each direction.
            return GetAreaTileList(FromLatLngToPixelRect(rect, zoom), zoom);
        }

        public int GetAreaTileCount(Rectangle rect)
        {
            Point topLeft;
            Point bottomRight;
            GetAreaTileBounds(rect, out topLeft, out bottomRight);
            // Both bounds are inclusive, hence the + 1 on each side; an empty rectangle still
            // counts one tile.
            return (bottomRight.X - topLeft.X + 1) * (bottomRight.Y - topLeft.Y + 1);
        }

        private void GetAreaTileBounds(Rectangle rect, out Point topLeft, out Point bottomRight)
        {
            topLeft = FromPixelToTileXY(rect.Location);
            // Right - 1 and Bottom - 1 are the last pixels inside. For example x = 0 and width 256
            // gives 255, which is still tile 0. Max keeps a zero-size rectangle on its own tile
            // instead of the one before it.
            bottomRight = FromPixelToTileXY(new Point(
                Math.Max(rect.Left, rect.Right - 1),
                Math.Max(rect.Top, rect.Bottom - 1)));
        }

        /// <summary>
        /// Metres on the ground that one pixel covers at the latitude.
        /// </summary>
        public double GetGroundResolution(int zoom, double lat)
        {
            lat = Clip(lat, MinLatitude, MaxLatitude);
            // Equator length divided by the map width, scaled by cos(lat). At zoom 0 on the
            // equator this is 2π · 6378137 / 256 ≈ 156543 m per pixel.
            return Math.Cos(lat * Math.PI / 180) * 2 * Math.PI * EarthRadius / MapSize(zoom);
        }

        /// <summary>
        /// The initial great-circle bearing from one position to the other, in whole degrees
        /// clockwise from north (0 to 359).
        /// </summary>
        public int GetBearing(PointLatLng from, PointLatLng to)
        {
            double lat1 = from.Lat * Math.PI / 180;
            double lat2 = to.Lat * Math.PI / 180;
            double dLng = (to.Lng - from.Lng) * Math.PI / 180;

            double y = Math.Sin(dLng) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLng);
            double bearing = Math.Atan2(y, x) * 180 / Math.PI;
            // Atan2 gives -180..180 degrees. Adding 360 before the modulo maps negatives, e.g. -90
            // becomes 270. Two identical points give atan2(0, 0) = 0.
            return ((int)Math.Round(bearing) + 360) % 360;
        }
    }
}
