using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// Represents tile data.
    /// </summary>
    internal struct TileData
    {
        private Point pos;
        private int zoom;
        private byte[] data;

        /// <summary>
        /// Gets the tile position.
        /// </summary>
        /// <value>The position of the tile.</value>
        public Point Pos
        {
            get { return pos; }
        }

        /// <summary>
        /// Gets the tile zoom level.
        /// </summary>
        /// <value>The zoom level of the tile.</value>
        public int Zoom
        {
            get { return zoom; }
        }

        /// <summary>
        /// Gets the tile data as byte field.
        /// </summary>
        /// <value>The tile data byte field.</value>
        public byte[] Data
        {
            get { return data; }
        }
        
        /// <summary>
        /// Initializes a new tile.
        /// </summary>
        /// <param name="pos">The position.</param>
        /// <param name="zoom">The zoom level.</param>
        /// <param name="data">The data as byte field.</param>
        public TileData(Point pos, int zoom, byte[] data)
        {
            // The byte array is stored by reference. The struct copies the reference, not the
            // data.
            this.pos = pos;
            this.zoom = zoom;
            this.data = data;
        }
    }
}
