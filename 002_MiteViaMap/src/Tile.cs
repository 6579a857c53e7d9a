/*
 * Holds a tile's position as a System.Drawing Point with its zoom level, both settable without
 * validation.
 */
using System.Drawing;

namespace MiteVia.Map
{
    class Tile
    {
        private Point position;
        private int zoom;

        public Tile(Point pos, int zoom)
        {
            position = pos;
            this.zoom = zoom;
        }

        /// <summary>
        /// Point is a struct, so editing the returned value leaves the tile unchanged; assign a
        /// whole Point to move it.
        /// </summary>
        public Point Position
        {
            get
            {
                return position;
            }

            set
            {
                position = value;
            }
        }

        public int Zoom
        {
            get
            {
                return zoom;
            }

            set
            {
                zoom = value;
            }
        }
    }
}
