/*
 * Reads the wpt elements of a GPX file into PoiItem objects and draws them as red markers on a map
 * control. Every item is handed the map whenever ParentMap changes. Render converts each location
 * to world pixels at the map's zoom level, then to screen pixels, and anchors the marker's bottom
 * centre at that point. ClickTest always reports no hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Globalization;
using MiteVia.Controls;

namespace MiteVia.Map {
    /// <summary>
    /// Draws waypoints that are loaded from a GPX file.
    /// </summary>
    public class WayPoints : IOverlay {


        private IMapControl parentMap;
        private List<PoiItem> points;

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public WayPoints() {
            points = new List<PoiItem>();
        }

        /// <summary>
        /// Sets the waypoints by reading a GPX file.
        /// </summary>
        /// <param name="gpxFile">Path to GPX file</param>
        public WayPoints(string gpxFile) {
            points = new List<PoiItem>();

            using (XmlTextReader reader = new XmlTextReader(gpxFile)) {
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;

                reader.MoveToContent();

                // Only a run of consecutive wpt siblings is read. The loop ends at the first
                // following node with a different name, so waypoints placed after a trk element
                // are not loaded.
                if (reader.ReadToFollowing("wpt")) {
                    while (reader.Name.Equals("wpt")) {
                        // The lat and lon attributes must be present and use '.' as the decimal
                        // mark. A missing or malformed value makes double.Parse throw, and the
                        // constructor fails.
                        double lat = double.Parse(reader.GetAttribute("lat"), NumberFormatInfo.InvariantInfo);
                        double lon = double.Parse(reader.GetAttribute("lon"), NumberFormatInfo.InvariantInfo);

                        float altitude = 0f;
                        string name = "";
                        string cmt = "";

                        // A self-closing wpt has no children, so it keeps altitude 0 and an empty
                        // name and comment.
                        if (!reader.IsEmptyElement) {
                            do {
                                reader.Read();
                                // ReadElementContentAs* leaves the reader on the node after the
                                // end tag, so the later checks in the same pass look at the
                                // following sibling.
                                if (reader.Name.Equals("ele")) {
                                    altitude = reader.ReadElementContentAsFloat();
                                }
                                if (reader.Name.Equals("name")) {
                                    name = reader.ReadElementContentAsString();
                                }
                                if (reader.Name.Equals("cmt")) {
                                    cmt = reader.ReadElementContentAsString();
                                }
                                if (reader.Name.Equals("wpt") && reader.NodeType == XmlNodeType.EndElement) {
                                    break;
                                }
                            } while (!reader.EOF);
                        }
                        points.Add(new PoiItem(lat, lon, altitude, name, cmt));
                        // Skip moves past the wpt end tag, or past the empty element, to the next
                        // sibling, which the while condition then tests.
                        reader.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a list of waypoints
        /// </summary>
        public List<PoiItem> Points {
            get { return points; }
            set { points = value; }
        }

        /// <summary>
        /// Gets or sets the map control that should be drawn on.
        /// </summary>
        public IMapControl ParentMap {
            get { return parentMap; }
            set { 
                // Items receive the map only here, and only when it changes. A list assigned
                // through Points afterwards keeps whatever ParentMap its items already had.
                if( parentMap != value) {
                    parentMap = value;
                    if(this.points != null) {
                        foreach(PoiItem poi in this.points) {
                            poi.ParentMap = this.parentMap;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws all waypoints.
        /// </summary>
        public void Render(Graphics g) {
            if (parentMap == null) {
                return;
            }
            Point lastPoint = Point.Empty;
            foreach (POI poi in this.points) {
                Point pixel = Singleton<MapCore>.Instance.FromLatLngToPixel(poi.Location, this.parentMap.ZoomLevel);
                Point bmpPoint = this.parentMap.PositionPixelToScreenPixel(pixel);
                // A waypoint within 10 screen pixels of the previous one is skipped. For example,
                // a previous point at (100,100) and a current one at (106,108) give 36 + 64 = 100,
                // which is not above 100, so no marker is drawn.
                if (bmpPoint != Point.Empty &&(bmpPoint.X - lastPoint.X) * (bmpPoint.X - lastPoint.X) +
                   (bmpPoint.Y - lastPoint.Y) * (bmpPoint.Y - lastPoint.Y) > 100) {
                    g.DrawImage(
                        BitmapPool.Marker_red.Bmp,
                        new Rectangle(bmpPoint.X - BitmapPool.Marker_red.Bmp.Width / 2,
                                        bmpPoint.Y - BitmapPool.Marker_red.Bmp.Height,
                                        BitmapPool.Marker_red.Bmp.Width,
                                        BitmapPool.Marker_red.Bmp.Height),
                        0,
                        0,
                        BitmapPool.Marker_red.Bmp.Width,
                        BitmapPool.Marker_red.Bmp.Height,
                        GraphicsUnit.Pixel,
                        BitmapPool.Marker_red.ImageAttr
                    );
                }
                // This is updated for skipped points too, so each distance test is against the
                // previous waypoint in the list, not the last marker drawn.
                lastPoint = bmpPoint;
            }
        }

        #region IOverlay

        public bool ClickTest(Point clickLocation) {
            return false;
        }

        #endregion
    }
}
