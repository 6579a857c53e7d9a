/*
 * Holds an ordered list of track points with running totals: distance along the track and the
 * highest and lowest altitude. The list is built point by point through AddTrackPoint or read from
 * a GPX file. Every point, including those read from a file, goes through AddTrackPoint, which
 * adds great-circle distances and raises PointAdded. As a map overlay, the track projects each
 * point through MapCore and the parent map to screen pixels and draws one connected red line; it
 * never claims a tap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace MiteVia.Map
{
    /// <summary>
    /// A recorded or loaded track, drawn on the map as a line through its points.
    /// </summary>
    public class Track : IOverlay
    {
        /// <summary>
        /// Distances come out in km because this radius is in km.
        /// </summary>
        private const double EarthRadiusKm = 6378.137;

        private IMapControl parentMap;
        private List<Trackpoint> points;
        private float distance;
        private float maxAltitude;
        private float minAltitude;
        private DateTime startTime;
        private Pen trackPen;

        public event EventHandler PointAdded;

        public Track()
        {
            points = new List<Trackpoint>();
            trackPen = new Pen(Color.Red, 3);
        }

        /// <summary>
        /// Reads the track points (trkpt) of a GPX file.
        /// </summary>
        public Track(string gpxFile)
            : this(gpxFile, false)
        {
        }

        /// <summary>
        /// Reads the route points (rtept) of a GPX file when isRoute is set, else its track points
        /// (trkpt). Times count from the first point that has one.
        /// </summary>
        public Track(string gpxFile, bool isRoute)
            : this()
        {
            string pointName = isRoute ? "rtept" : "trkpt";
            bool startTimeSet = false;

            XmlTextReader reader = new XmlTextReader(gpxFile);
            // With XmlResolver cleared, no external resource named by the file is fetched while
            // reading.
            reader.XmlResolver = null;
            reader.WhitespaceHandling = WhitespaceHandling.None;

            try
            {
                // ReadToFollowing finds the next element with that name at any depth, so points
                // are read in document order whatever segments surround them.
                while (reader.ReadToFollowing(pointName))
                {
                    // Invariant culture expects a dot as the decimal separator. A missing lat or
                    // lon attribute throws out of the constructor, and the finally block still
                    // closes the reader.
                    double lat = double.Parse(reader.GetAttribute("lat"), NumberFormatInfo.InvariantInfo);
                    double lon = double.Parse(reader.GetAttribute("lon"), NumberFormatInfo.InvariantInfo);
                    float altitude = 0f;
                    TimeSpan time = TimeSpan.Zero;

                    if (!reader.IsEmptyElement)
                    {
                        // Child elements are read until the reader climbs back to the point's own
                        // depth, that is, reaches its end tag.
                        int depth = reader.Depth;
                        reader.Read();
                        while (reader.Depth > depth)
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("ele"))
                            {
                                // ReadElementContentAs* already moves past the element, which is
                                // why only the else branch calls Read.
                                altitude = reader.ReadElementContentAsFloat();
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("time"))
                            {
                                DateTime t = XmlConvert.ToDateTime(reader.ReadElementContentAsString(), XmlDateTimeSerializationMode.Utc);
                                if (!startTimeSet)
                                {
                                    startTime = t;
                                    startTimeSet = true;
                                }
                                // The first timed point sets startTime, so its own offset is 0. A
                                // point 90 s later gets Time 00:01:30, and points before the first
                                // timed one stay at TimeSpan.Zero.
                                time = t - startTime;
                            }
                            else
                            {
                                reader.Read();
                            }
                        }
                    }
                    // A minimum distance of 0 keeps every point, even duplicates, since d < 0 is
                    // never true.
                    AddTrackPoint(new Trackpoint(lat, lon, time, altitude), 0f);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        public List<Trackpoint> Points
        {
            get { return points; }
        }

        /// <summary>
        /// Length of the track in km.
        /// </summary>
        public float Distance
        {
            get { return distance; }
        }

        public float MaxAltitude
        {
            get { return maxAltitude; }
        }

        public float MinAltitude
        {
            get { return minAltitude; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        /// <summary>
        /// Adds the point when it lies at least minDistanceKm from the last point, and returns
        /// whether it was added. The first point is always added.
        /// </summary>
        public bool AddTrackPoint(Trackpoint point, float minDistanceKm)
        {
            if (points.Count == 0)
            {
                // The first point seeds both altitude extremes; otherwise minAltitude would start
                // at 0 and miss tracks that stay above sea level.
                point.Distance = 0f;
                maxAltitude = point.Altitude;
                minAltitude = point.Altitude;
            }
            else
            {
                float d = GetDistance(points[points.Count - 1].Location, point.Location);
                if (d < minDistanceKm)
                {
                    // A rejected point changes neither the totals nor the list, and raises no
                    // event.
                    return false;
                }
                distance += d;
                // Point.Distance stores the running total: points 1.2 km and then 0.8 km apart get
                // 1.2 and 2.0.
                point.Distance = distance;
                if (point.Altitude > maxAltitude)
                    maxAltitude = point.Altitude;
                if (point.Altitude < minAltitude)
                    minAltitude = point.Altitude;
            }
            points.Add(point);

            if (PointAdded != null)
            {
                PointAdded(this, EventArgs.Empty);
            }
            return true;
        }

        /// <summary>
        /// Great-circle distance in km.
        /// </summary>
        private static float GetDistance(PointLatLng from, PointLatLng to)
        {
            double lat1 = from.Lat * Math.PI / 180;
            double lat2 = to.Lat * Math.PI / 180;
            double dLat = lat2 - lat1;
            double dLng = (to.Lng - from.Lng) * Math.PI / 180;

            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            // Haversine form; Min(1, ...) keeps Asin in range when rounding pushes the root
            // slightly above 1. Two points one degree of latitude apart give about 2 * 6378.137 *
            // 0.008727 ≈ 111.3 km.
            return (float)(2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(h))));
        }

        #region IOverlay

        public IMapControl ParentMap
        {
            get { return parentMap; }
            set { parentMap = value; }
        }

        public void Render(Graphics g)
        {
            // DrawLines needs at least two points, and without a parent map there is no zoom level
            // to project with.
            if (parentMap == null || points.Count < 2)
            {
                return;
            }

            Point[] screenPoints = new Point[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                Point pixel = Singleton<MapCore>.Instance.FromLatLngToPixel(points[i].Location, parentMap.ZoomLevel);
                screenPoints[i] = parentMap.PositionPixelToScreenPixel(pixel);
            }
            g.DrawLines(trackPen, screenPoints);
        }

        public bool ClickTest(Point clickLocation)
        {
            return false;
        }

        #endregion
    }
}
