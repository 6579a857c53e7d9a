using System;

namespace MiteVia.GPS
{
    #region Satellite Array

    /// <summary>
    /// Structure of <see cref="Satellites"/>
    /// </summary>
    internal struct SatelliteArray
    {
        private int p0;
        private int p1;
        private int p2;
        private int p3;
        private int p4;
        private int p5;
        private int p6;
        private int p7;
        private int p8;
        private int p9;
        private int p10;
        private int p11;

        /// <summary>
        /// Gets the number of elements contained in the SatelliteArray.
        /// </summary>
        public int Count
        {
            get { return 12; } // size of array
        }

        /// <summary>
        /// Gets the value at the specified <see cref="SatelliteArray"/> index.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public int this[int value]
        {
            // Valid indices are 0 through 11. Any other index throws ArgumentOutOfRangeException.
            get
            {
                if (value == 0)
                    return p0;
                else if (value == 1)
                    return p1;
                else if (value == 2)
                    return p2;
                else if (value == 3)
                    return p3;
                else if (value == 4)
                    return p4;
                else if (value == 5)
                    return p5;
                else if (value == 6)
                    return p6;
                else if (value == 7)
                    return p7;
                else if (value == 8)
                    return p8;
                else if (value == 9)
                    return p9;
                else if (value == 10)
                    return p10;
                else if (value == 11)
                    return p11;
                else
                    throw new ArgumentOutOfRangeException("value must be 0 - 11");
            }
        }
    }
    #endregion

    /// <summary>
    /// Holds Satellite info
    /// </summary>
    public class Satellite
    {
        private int id;
        private int elevation;
        private int azimuth;
        private int signalStrength;

        /// <summary>
        /// Constructor
        /// </summary>
        public Satellite()
        {
        }

        /// <summary>
        /// Constructor with prefilled values
        /// </summary>
        public Satellite(int id, int elevation, int azimuth, int signalStrength)
        {
            this.id = id;
            this.elevation = elevation;
            this.azimuth = azimuth;
            this.signalStrength = signalStrength;
        }

        /// <summary>
        /// Gets or sets the id
        /// </summary>
        public int Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Gets or sets the elevation
        /// </summary>
        public int Elevation
        {
            get { return this.elevation; }
            set { this.elevation = value; }
        }

        /// <summary>
        /// Gets or sets the azimuth
        /// </summary>
        public int Azimuth
        {
            get { return this.azimuth; }
            set { this.azimuth = value; }
        }

        /// <summary>
        /// Gets or sets the signal strength
        /// </summary>
        public int SignalStrength
        {
            get { return this.signalStrength; }
            set { this.signalStrength = value; }
        }
    }
}
