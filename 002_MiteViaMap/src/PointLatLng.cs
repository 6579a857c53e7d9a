/*
 * Holds a latitude and longitude in degrees and compares them by exact value. No range is enforced
 * here; clipping is left to MapCore's conversions.
 */
namespace MiteVia.Map
{
    /// <summary>
    /// A geographic position in degrees.
    /// </summary>
    public struct PointLatLng
    {
        /// <summary>
        /// The default struct is (0, 0), so Empty compares equal to a real position on the equator
        /// at the prime meridian.
        /// </summary>
        public static readonly PointLatLng Empty = new PointLatLng();

        private double lat;
        private double lng;

        public PointLatLng(double lat, double lng)
        {
            this.lat = lat;
            this.lng = lng;
        }

        public double Lat
        {
            get { return lat; }
            set { lat = value; }
        }

        public double Lng
        {
            get { return lng; }
            set { lng = value; }
        }

        public static bool operator ==(PointLatLng a, PointLatLng b)
        {
            // Plain double comparison: a point holding NaN is not equal to itself under == or
            // Equals.
            return a.lat == b.lat && a.lng == b.lng;
        }

        public static bool operator !=(PointLatLng a, PointLatLng b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is PointLatLng && this == (PointLatLng)obj;
        }

        public override int GetHashCode()
        {
            // The XOR makes a point and its swapped twin (lat and lng exchanged) hash alike. Equal
            // points still hash alike.
            return lat.GetHashCode() ^ lng.GetHashCode();
        }
    }
}
