/*
 * Serves map tiles from SQLite .nmap files found in one directory. Each file's MapInfo rows become
 * an NmapInfo that holds, per zoom level, a map type name and the tile rectangle it covers.
 * SelectBestMap or ChangeMapType picks one of these as the actual map, whose connection stays open
 * for tile queries. GetTile looks in a size-bounded cache first and otherwise reads the tile blob
 * from the actual map. The type string is shared state that steers map selection and is part of
 * the cache key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Data.SQLite;

namespace MiteVia.Map
{
    class NmapTileFetcher : ITileFetcher, IDisposable
    {
        private String mapDirectory;

        /// <summary>
        /// The constructor sizes it as cachesizeMB * 1024 * 1024, so 16 becomes 16777216.
        /// </summary>
        private Cache<String, CacheableImage> tileCache;

        private string type;

        private List<NmapInfo> maps;
        public List<NmapInfo> Maps
        {
            get
            {
                return maps;
            }
        }

        private NmapInfo actualMap;
        public NmapInfo ActualMap
        {
            get { return actualMap; }
            // Switching maps closes the old connection before opening one on the new file, so at
            // most one map connection is open at a time; assigning null leaves none open.
            set
            {
                if (actualMap != value)
                {
                    if (actualMapConnection != null)
                    {
                        actualMapConnection.Close();
                    }
                    actualMap = value;
                    if (actualMap != null)
                    {
                        actualMapConnection = new SQLiteConnection(
                            String.Format("Data Source=\"{0}\";", actualMap.Path));
                        actualMapConnection.Open();
                    }
                }
            }
        }

        private SQLiteConnection actualMapConnection;

        public string Type
        {
            get { return type; }
        }

        public String MapDirectory
        {
            get
            {
                return mapDirectory;
            }
            set
            {
                // A new directory drops all known maps and the actual map, then scans the new
                // directory.
                if (mapDirectory != value)
                {
                    mapDirectory = value;
                    maps.Clear();
                    actualMap = null;
                    GetMapInfos();
                }
            }
        }

        public NmapTileFetcher(String mapDirectory, int cachesizeMB)
        {
            tileCache = new Cache<string, CacheableImage>(cachesizeMB * 1024 * 1024);
            this.mapDirectory = mapDirectory;
            maps = new List<NmapInfo>();
            GetMapInfos();
        }

        /// <summary>
        /// Files that fail to open or to query are skipped silently, so one bad file does not stop
        /// the scan.
        /// </summary>
        private void GetMapInfos()
        {
            if (Directory.Exists(mapDirectory))
            {
                NmapInfo mapInfo;
                foreach (String mapFileName in Directory.GetFiles(mapDirectory, "*.nmap"))
                {
                    try
                    {

                        mapInfo = GetMapInfo(mapFileName);
                        if (mapInfo != null)
                        {
                            maps.Add(mapInfo);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns null only if the connection does not reach the Open state. Otherwise a single
        /// NmapInfo collects every row, each keyed by its zoom.
        /// </summary>
        private NmapInfo GetMapInfo(String filename)
        {
            NmapInfo mapInfo = null;
            using (SQLiteConnection nmapFile = new SQLiteConnection())
            {
                nmapFile.ConnectionString = String.Format("Data Source=\"{0}\";", filename);
                nmapFile.Open();
                if (nmapFile.State == System.Data.ConnectionState.Open)
                {
                    using (SQLiteCommand command = new SQLiteCommand(nmapFile))
                    {
                        command.CommandText = "SELECT MapType, Zoom, MinX, MaxX, MinY, MaxY FROM MapInfo";
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            mapInfo = new NmapInfo(filename);
                            while (reader.Read())
                            {
                                // MapType may be stored as text or as an integer. Integers are
                                // turned into the MapType enum's name, so both end up as the same
                                // string form.
                                if (reader[0].GetType() == typeof(String))
                                {
                                    mapInfo.Type.Add(reader.GetInt32(1), reader.GetString(0));
                                }
                                else
                                {
                                    mapInfo.Type.Add(reader.GetInt32(1), ((MapType)reader.GetInt32(0)).ToString());
                                }
                                // Max values are inclusive in the table, but Rectangle.Contains
                                // excludes Right and Bottom, hence the +1. MinX 10 and MaxX 12
                                // give Left 10 and Right 13, so tile X 12 counts as inside.
                                mapInfo.TileArea.Add(reader.GetInt32(1),
                                    Rectangle.FromLTRB(reader.GetInt32(2), reader.GetInt32(4), reader.GetInt32(3) + 1, reader.GetInt32(5) + 1));
                            }
                        }
                        nmapFile.Close();
                    }
                }
            }
            return mapInfo;
        }

        private Image GetTileFromNmap(String path, Point pos, int zoom)
        {
            Image img = null;

            try
            {
                if (actualMapConnection.State == System.Data.ConnectionState.Open)
                {
                    using (SQLiteCommand command = new SQLiteCommand(actualMapConnection))
                    {
                        // Tiles maps X, Y and Zoom to an id, and the blob is fetched from
                        // TilesData by that id. A missing tile yields no row, so the method
                        // returns null.
                        command.CommandText = "SELECT Tile FROM TilesData WHERE id = (SELECT id FROM Tiles WHERE X=@x AND Y=@y AND Zoom=@zoom)";
                        command.Parameters.AddWithValue("@x", pos.X);
                        command.Parameters.AddWithValue("@y", pos.Y);
                        command.Parameters.AddWithValue("@zoom", zoom);
                        using (SQLiteDataReader sqlReader = command.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                // A null buffer makes GetBytes return the blob's length, which
                                // sizes the array for the second call.
                                long size = sqlReader.GetBytes(0, 0, null, 0, 0);
                                byte[] imgData = new byte[size];
                                sqlReader.GetBytes(0, 0, imgData, 0, imgData.Length);
                                // The bitmap reads its stream for as long as it lives, so the
                                // stream is left open.
                                img = new Bitmap(new MemoryStream(imgData));
                                imgData = null;
                            }
                        }
                    }
                }
            }
            catch { }
            // Any database or image-decoding error is swallowed, and the method returns null.
            return img;
        }

        /// <summary>
        /// Keeps every map whose area at this zoom contains the tile, in scan order; maps without
        /// that zoom are skipped.
        /// </summary>
        public List<NmapInfo> GetMaps(Point tile, int zoomLevel)
        {
            List<NmapInfo> maps = new List<NmapInfo>();

            foreach (NmapInfo mapinfo in this.maps)
            {
                if (mapinfo.TileArea.ContainsKey(zoomLevel))
                {
                    if (mapinfo.TileArea[zoomLevel].Contains(tile))
                    {
                        maps.Add(mapinfo);
                    }
                }
            }
            return maps;
        }

        public bool ChangeMapType(PointLatLng p, int zoomLevel, String type)
        {
            // The coordinate goes from lat/lng to pixel to tile at the given zoom, so coverage is
            // tested in tile units.
            Point pos = Singleton<MapCore>.Instance.FromPixelToTileXY(Singleton<MapCore>.Instance.FromLatLngToPixel(p, zoomLevel));
            NmapInfo newMap = maps.Find(delegate(NmapInfo item)
            {
                if (item.TileArea.ContainsKey(zoomLevel))
                {
                    if (item.TileArea[zoomLevel].Contains(pos))
                    {
                        return item.Type[zoomLevel] == type;
                    }
                }
                return false;
            });
            // The first covering map with the requested type wins. If there is none, neither the
            // actual map nor type changes.
            if (newMap != null)
            {
                ActualMap = newMap;
                this.type = type;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a zoom level at which a map covers the point, or -1. The current map is kept if
        /// it covers the point. Otherwise a covering map of the current type is preferred, and
        /// failing that the first covering map, whose type then becomes the current type.
        /// </summary>
        public int SelectBestMap(PointLatLng p, int zoom, MapSelectionMode selectionMode, int minMaxLevel)
        {
            // These bounds for the stepping modes end the recursion below once zoom passes
            // minMaxLevel.
            if ((selectionMode == MapSelectionMode.EqualOrLowerZoom) && (zoom < minMaxLevel)) return -1;
            if ((selectionMode == MapSelectionMode.EqualOrHigherZoom) && (zoom > minMaxLevel)) return -1;

            Point pos = Singleton<MapCore>.Instance.FromPixelToTileXY(Singleton<MapCore>.Instance.FromLatLngToPixel(p, zoom));
            if (actualMap != null && actualMap.TileArea.ContainsKey(zoom))
            {
                if (actualMap.TileArea[zoom].Contains(pos))
                {
                    return zoom;
                }
            }
            List<NmapInfo> maps = GetMaps(pos, zoom);
            if (maps.Count > 0)
            {
                NmapInfo newMap = maps.Find(delegate(NmapInfo item)
                    {
                        return item.Type[zoom] == type;
                    });
                if (newMap != null)
                {
                    ActualMap = newMap;
                }
                else
                {
                    ActualMap = maps[0];
                    type = actualMap.Type[zoom];

                }
                return zoom;
            }
            else
            {
                if (selectionMode == MapSelectionMode.EqualZoom)
                {
                    return -1;
                }
                // Steps the zoom by the mode's integer value and tries again; EqualZoom never
                // reaches this line.
                return SelectBestMap(p, zoom + (int)selectionMode, selectionMode, minMaxLevel);
            }
        }

        public Image GetTile(Point position, int zoom)
        {
            // The key joins type, Point.ToString(), a backslash and the zoom. For type Road, tile
            // (3, 4) and zoom 12, the key is Road{X=3,Y=4}\12.
            CacheableImage img = tileCache.GetValue(type + position.ToString() + "\\" + zoom.ToString());

            if (img == null)
            {
                // Only tiles inside the actual map's area at this zoom are queried. Missing tiles
                // are not cached, so they are looked up again on every call.
                if (actualMap != null && actualMap.TileArea.ContainsKey(zoom))
                {
                    if (actualMap.TileArea[zoom].Contains(position))
                    {
                        Bitmap tile = GetTileFromNmap(actualMap.Path, position, zoom) as Bitmap;
                        if (tile != null)
                        {
                            img = new CacheableImage(tile);
                            tileCache.Add(type + position.ToString() + "\\" + zoom.ToString(), img);
                            return img.Bmp;
                        }
                    }
                }
            }
            else
                return img.Bmp;
            return null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            tileCache.Dispose();
            if (actualMapConnection != null)
            {
                actualMapConnection.Close();
            }
        }

        #endregion

        #region ITileFetcher Members


        public event EventHandler NeedInvalidation;

        #endregion
    }
}
