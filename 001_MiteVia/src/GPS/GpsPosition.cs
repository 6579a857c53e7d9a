/*
 * Managed mirror of the driver's position record. It is filled by copying the record out of native
 * memory, and its read-only accessors pair each value with a flag telling whether the driver set
 * it. The constructor records the marshalled size, which is copied into native memory along with
 * the version before each driver call. Callers should read a value only after its Valid property
 * returns true.
 */
using System;
using System.Runtime.InteropServices;

namespace MiteVia.GPS
{
    /// <summary>
    /// The driver's GPS_POSITION record. Field order and sizes must stay as declared, because the
    /// driver fills the record in place. A value is meaningful only when its Valid flag is set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class GpsPosition
    {
        /// <summary>
        /// Written into dwVersion so the driver knows which record version the buffer holds.
        /// </summary>
        internal const int GPS_VERSION_1 = 1;

        [Flags]
        private enum ValidFields
        {
            /// <summary>
            /// Bits of dwValidFields; each marks one field as set by the driver, and bits not
            /// listed here are ignored.
            /// </summary>
            Latitude = 0x00000002,
            Longitude = 0x00000004,
            Speed = 0x00000008,
            Heading = 0x00000010,
            AltitudeWrtSeaLevel = 0x00000040,
            AltitudeWrtEllipsoid = 0x00000080,
            SatellitesInView = 0x00002000,
        }

        /// <summary>
        /// dwVersion and dwSize are the first two fields and are copied to native memory ahead of
        /// the driver call together with the rest of the record.
        /// </summary>
        internal int dwVersion = GPS_VERSION_1;
        internal int dwSize;
        private int dwValidFields;
        private int dwFlags;
        internal SystemTime stUTCTime;
        private double dblLatitude;
        private double dblLongitude;
        private float flSpeed;
        private float flHeading;
        private double dblMagneticVariation;
        private float flAltitudeWRTSeaLevel;
        private float flAltitudeWRTEllipsoid;
        internal FixQuality fixQuality = FixQuality.Unknown;
        internal FixType fixType = FixType.Unknown;
        internal FixSelection selectionType = FixSelection.Unknown;
        private float flPositionDilutionOfPrecision;
        private float flHorizontalDilutionOfPrecision;
        private float flVerticalDilutionOfPrecision;
        private int dwSatelliteCount;
        internal SatelliteArray rgdwSatellitesUsedPRNs;
        private int dwSatellitesInView;
        internal SatelliteArray rgdwSatellitesInViewPRNs;
        internal SatelliteArray rgdwSatellitesInViewElevation;
        internal SatelliteArray rgdwSatellitesInViewAzimuth;
        internal SatelliteArray rgdwSatellitesInViewSignalToNoiseRatio;

        public GpsPosition()
        {
            // Marshal.SizeOf measures the sequential native layout, including the SatelliteArray
            // fields, not the managed object.
            dwSize = Marshal.SizeOf(typeof(GpsPosition));
        }

        private bool IsValid(ValidFields field)
        {
            // Tests a single bit. With dwValidFields 0x6, Latitude (0x2) and Longitude (0x4)
            // report valid, while Speed (0x8) does not.
            return (dwValidFields & (int)field) != 0;
        }

        public bool LatitudeValid
        {
            get { return IsValid(ValidFields.Latitude); }
        }

        public bool LongitudeValid
        {
            get { return IsValid(ValidFields.Longitude); }
        }

        public double Latitude
        {
            // Returned whether or not the driver set it; check LatitudeValid first.
            get { return dblLatitude; }
        }

        public double Longitude
        {
            get { return dblLongitude; }
        }

        public bool SpeedValid
        {
            get { return IsValid(ValidFields.Speed); }
        }

        /// <summary>
        /// Speed in knots.
        /// </summary>
        public float Speed
        {
            get { return flSpeed; }
        }

        public bool HeadingValid
        {
            get { return IsValid(ValidFields.Heading); }
        }

        /// <summary>
        /// Heading in degrees, 0 is north.
        /// </summary>
        public float Heading
        {
            get { return flHeading; }
        }

        public bool SeaLevelAltitudeValid
        {
            get { return IsValid(ValidFields.AltitudeWrtSeaLevel); }
        }

        public float SeaLevelAltitude
        {
            get { return flAltitudeWRTSeaLevel; }
        }

        public bool EllipsoidAltitudeValid
        {
            get { return IsValid(ValidFields.AltitudeWrtEllipsoid); }
        }

        public float EllipsoidAltitude
        {
            get { return flAltitudeWRTEllipsoid; }
        }

        /// <summary>
        /// Satellites used for the fix.
        /// </summary>
        public int SatelliteCount
        {
            // Unlike most values here, this one has no validity flag of its own.
            get { return dwSatelliteCount; }
        }

        public bool SatellitesInViewCountValid
        {
            get { return IsValid(ValidFields.SatellitesInView); }
        }

        public int SatellitesInViewCount
        {
            get { return dwSatellitesInView; }
        }
    }
}
