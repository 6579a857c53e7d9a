/*
 * A named map point with altitude and comment that draws itself as a red marker on its parent map.
 * Rendering needs ParentMap: the location goes through MapCore to world pixels at the map's zoom,
 * then through the map to screen pixels. It never reports a click hit.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiteVia.Map
{
    public class POI : IOverlay
    {
        private IMapControl parentMap;
        public IMapControl ParentMap
        {
            get { return parentMap; }
            set { parentMap = value; }
        }

        private PointLatLng location;
        /// <summary>
        /// Position of POI
        /// </summary>
        public PointLatLng Location
        {
            get { return location; }
            set { location = value; }
        }

        private float altitude;
        public float Altitude
        {
            get { return altitude; }
            set { altitude = value; }
        }

        private string name;
        /// <summary>
        /// Name of POI
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string comment;
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public POI(double lat, double lng, float altitude, string name, string comment)
        {
            this.location = new PointLatLng(lat, lng);
            this.altitude = altitude;
            this.name = name;
            this.comment = comment;
        }

        /// <summary>
        /// Altitude stays 0 with this constructor.
        /// </summary>
        public POI(PointLatLng location, string name, string comment)
        {
            this.location = location;
            this.name = name;
            this.comment = comment;
        }

        #region IOverlay
        public void Render(System.Drawing.Graphics g)
        {
            if (parentMap == null)
            {
                return;
            }

            Point posPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(location, ParentMap.ZoomLevel);

            Point centerRelative = parentMap.PositionPixelToScreenPixel(posPixel);

            // Point.Empty from the conversion is taken as nothing to draw.
            if (centerRelative != Point.Empty)
            {
                // The marker's bottom center sits on the point: a 20x32 bitmap at (100,200) fills
                // the rectangle starting at (90,168).
                g.DrawImage(BitmapPool.Marker_red.Bmp,
               new Rectangle(centerRelative.X - BitmapPool.Marker_red.Bmp.Width / 2, centerRelative.Y - BitmapPool.Marker_red.Bmp.Height, BitmapPool.Marker_red.Bmp.Width, BitmapPool.Marker_red.Bmp.Height),
               0,
               0,
               BitmapPool.Marker_red.Bmp.Width, BitmapPool.Marker_red.Bmp.Height,
               GraphicsUnit.Pixel,
               BitmapPool.Marker_red.ImageAttr);
            }
        }

        /// <summary>
        /// Always false, so this overlay never reports a hit.
        /// </summary>
        public bool ClickTest(Point clickLocation)
        {
            return false;
        }
        #endregion
    }
} //Namespace
