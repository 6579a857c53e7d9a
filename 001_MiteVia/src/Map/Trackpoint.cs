using System;

namespace MiteVia.Map
{
    /// <summary>
    /// One recorded position of a track.
    /// </summary>
    public class Trackpoint
    {
        private PointLatLng location;
        private TimeSpan time;
        private float altitude;
        private float distance;

        public Trackpoint(double lat, double lng, TimeSpan time, float alt)
        {
            this.location = new PointLatLng(lat, lng);
            this.time = time;
            this.altitude = alt;
        }

        public PointLatLng Location
        {
            get { return location; }
        }

        /// <summary>
        /// Time since the track's start.
        /// </summary>
        public TimeSpan Time
        {
            get { return time; }
        }

        public float Altitude
        {
            get { return altitude; }
        }

        /// <summary>
        /// Distance along the track from its start in km, set when the track takes the point.
        /// </summary>
        public float Distance
        {
            get { return distance; }
            set { distance = value; }
        }
    }
}
