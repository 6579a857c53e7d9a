/*
 * Fetches map tiles over HTTP from sources described in an XML config file. The constructor reads
 * an optional proxy address and a list of map sources, each with URL templates and zoom limits,
 * and makes the first source current. DownloadTileBytes returns a tile's raw bytes synchronously,
 * or null on any failure. GetTile serves images from a size-limited memory cache; on a miss it
 * starts a background thread that fills the cache and raises NeedInvalidation, so the caller can
 * ask again. URLs are built from templates with %x, %y, %z and %k placeholders.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using MiteVia.Map;

namespace MiteVia.Map
{
    public class OsmTileFetcher : ITileFetcher, IDisposable
    {
        private bool isCorrectedGoogleVersions;
        public WebProxy Proxy;
        /// <summary>
        /// Keyed by source name, position and zoom, and guarded by locking on the cache itself.
        /// </summary>
        private Cache<string, CacheableImage> tileCache;
        private MapSource type;
        private int maxThreads;
        // Event-Handler für Ereignis NeedInvalidation registrieren
        public event EventHandler NeedInvalidation;
        public bool CorrectGoogleVersions = true;
        private bool internetConnected = true;
        private List<MapSource> mapSources = new List<MapSource>();
        /// <summary>
        /// Positions with a display download in progress; its count caps the concurrent GetTile
        /// downloads at maxThreads.
        /// </summary>
        private List<Point> pendingTasks = new List<Point>(6);
        /// <summary>
        /// Hands each started thread its position, zoom and source, in the order the threads were
        /// started.
        /// </summary>
        private Queue<Tuple<Point, int, MapSource>> downloadTasks = new Queue<Tuple<Point, int, MapSource>>(6);
        public string SecGoogleWord = "Galileo";
        /// <summary>
        /// Response timeout in milliseconds; the read and write timeouts are multiples of it.
        /// </summary>
        private int Timeout = 10000;
        private string UserAgent = "Opera/9.62 (Windows NT 5.1; U; en) Presto/2.1.1";

        /// <param name="cachesizeMB">Cachesize for memory in megabytes </param>
        /// <param name="maxThreads">Maximum of parallel running downloads</param>
        public OsmTileFetcher(string configFile, int cachesizeMB, int maxThreads)
        {
            // Cache size is converted to bytes, so 20 MB gives 20971520.
            tileCache = new Cache<string, CacheableImage>(cachesizeMB * 1024 * 1024);
            this.maxThreads = maxThreads;
            if (File.Exists(configFile))
            {
                using (XmlTextReader reader = new XmlTextReader(configFile))
                {
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.MoveToContent();

                    // Only a Proxy element that is the document's root is seen here, since
                    // MoveToContent stops on the root element.
                    if (reader.Name.Equals("Proxy"))
                    {
                        if (reader.GetAttribute("Address") != String.Empty)
                        {
                            Proxy = new WebProxy(reader.GetAttribute("Address"));
                        }
                    }
                    // This skips forward to the first MapSource node. If the file has no MapSourceList
                    // or MapSource element, it stops at EOF with no source.
                    while (!reader.Name.Equals("MapSourceList") && !reader.EOF) { reader.Read(); }
                    while (!reader.Name.Equals("MapSource") && !reader.EOF) { reader.Read(); }

                    // One pass for each consecutive MapSource element, reading child elements
                    // until this source's end tag.
                    while (reader.Name.Equals("MapSource"))
                    {
                        MapSource ms = new MapSource(reader.GetAttribute("ID"));

                        do
                        {
                            reader.Read();
                            if (reader.Name.Equals("Copyright"))
                                ms.Copyright = reader.ReadElementContentAsString();
                            if (reader.Name.Equals("MinZoom"))
                                ms.MinZoom = reader.ReadElementContentAsInt();
                            if (reader.Name.Equals("MaxZoom"))
                                ms.MaxZoom = reader.ReadElementContentAsInt();

                            if (reader.Name.Equals("Referer"))
                                ms.Referer = reader.ReadElementContentAsString();
                            // ReadElementContentAsString moves past the element, so consecutive
                            // TileUrl elements are all collected.
                            while (reader.Name.Equals("TileUrl"))
                            {
                                ms.TileUrl.Add(reader.ReadElementContentAsString());
                            }
                            // finsh reading MapSource (<MapSource> ... </MapSource>) if it has no child elements
                            if (reader.Name.Equals("MapSource") && reader.NodeType == XmlNodeType.EndElement)
                            {
                                break;
                            }
                        }
                        while (!reader.EOF);

                        // Moves past the MapSource end tag to whatever follows; the outer loop
                        // ends unless that is another MapSource.
                        reader.Skip();
                        // MaxZoom is capped at the MapCore maximum.
                        if (ms.MaxZoom > Singleton<MapCore>.Instance.MaxZoom) ms.MaxZoom = Singleton<MapCore>.Instance.MaxZoom;
                        this.mapSources.Add(ms);
                    }
                }
                // The first configured source becomes the default. A file without sources makes
                // this index throw.
                this.type = this.mapSources[0];
            }
            else
            {
                // Only a placeholder entry is listed and Type stays null, so GetTile returns null
                // until a source is assigned.
                this.mapSources.Add(new MapSource("no map source available"));
            }
        }

        public bool InternetConnected { get { return this.internetConnected; } }

        internal bool IsCorrectedGoogleVersions
        {
            get
            {
                return isCorrectedGoogleVersions;
            }
            set
            {
                isCorrectedGoogleVersions = value;
            }
        }

        public List<MapSource> MapSources
        {
            get { return this.mapSources; }
            set { this.mapSources = value; }
        }

        public MapSource Type
        {
            get { return this.type; }
            set { if (type != value) type = value; }
        }

        /// <summary>
        /// Synchronous fetch used for bulk downloads. Returns the response body, or null for
        /// negative coordinates or when any step throws, such as a timeout or an HTTP error status.
        /// </summary>
        public byte[] DownloadTileBytes(Point position, int zoom)
        {
            if (position.X < 0 || position.Y < 0) return null;

            // Bild im Internet suchen
            string url = MakeImageUrl(this.type, position, zoom, "en");

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // Raises the per-host connection limit, so parallel downloads to one server are
                // not held back by the default limit.
                if (req.ServicePoint != null) req.ServicePoint.ConnectionLimit = 50;
                if (Proxy != null) req.Proxy = Proxy;
                // GZip responses are decompressed while reading, so the bytes returned are the
                // decompressed body.
                req.AutomaticDecompression = DecompressionMethods.GZip;
                req.UserAgent = UserAgent;
                req.Timeout = this.Timeout;
                // Reading the body may take up to six times the response timeout, which is 60
                // seconds with the default of 10000 ms.
                req.ReadWriteTimeout = this.Timeout * 6;
                if (this.type.Referer != String.Empty)
                {
                    req.Referer = this.type.Referer;
                }
                using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            // Pre-sizes the stream to the announced length. Writes start at
                            // position 0 and fill it.
                            if (response.ContentLength > 0) memStream.SetLength(response.ContentLength);
                            int read;
                            byte[] buffer = new byte[5000];
                            do
                            {
                                read = responseStream.Read(buffer, 0, buffer.Length);
                                memStream.Write(buffer, 0, read);
                            }
                            while (read > 0);

                            return memStream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Display fetch. Exceptions propagate to the caller, DownloadTileTask, and the body read
        /// times out at twice the response timeout.
        /// </summary>
        internal Image DownloadTile(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            if (req.ServicePoint != null) req.ServicePoint.ConnectionLimit = 50;
            req.Proxy = Proxy;
            req.UserAgent = UserAgent;
            req.Timeout = this.Timeout;
            req.ReadWriteTimeout = this.Timeout * 2;
            if (this.type.Referer != String.Empty)
            {
                req.Referer = this.type.Referer;
            }
            using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    // The bitmap reads its stream for as long as it lives, so it gets a memory copy
                    // that stays open instead of the response stream.
                    MemoryStream memStream = new MemoryStream();
                    responseStream.CopyTo(memStream);
                    memStream.Position = 0;
                    return new Bitmap(memStream);
                }
            }
        }

        /// <summary>
        /// Derives two parts from the tile position. seclen = (3x + y) % 8, so x=5, y=2 gives 1 and
        /// sec2 is the first character of SecGoogleWord. For non-negative positions seclen is 0 to
        /// 7, so the word needs at least 7 characters. sec1 is set only for y from 10000 to 99999.
        /// </summary>
        internal void GetSecGoogleWords(Point pos, out string sec1, out string sec2)
        {
            sec1 = ""; // after &x=...
            sec2 = ""; // within 'quest'
            int seclen = ((pos.X * 3) + pos.Y) % 8;
            sec2 = this.SecGoogleWord.Substring(0, seclen);
            if (pos.Y >= 10000 && pos.Y < 100000)
            {
                sec1 = @"&s=";
            }
        }

        internal string MakeImageUrl(MapSource type, Point pos, int zoom, string language)
        {
            // Substitutes the placeholders in the source's next template. With '/%z/%x/%y.png' and
            // x=3, y=5, zoom 4 the path becomes '/4/3/5.png'. %k becomes the quadkey.
            string url = type.NextTileUrl.Replace("%x", pos.X.ToString());
            url = url.Replace("%y", pos.Y.ToString());
            url = url.Replace("%z", zoom.ToString());
            if (url.Contains("%k"))
            {
                url = url.Replace("%k", this.TileXYToQuadKey(pos.X,pos.Y, zoom));
            }
            return url;
        }

        /// <summary>
        /// Interleaves the bits of X and Y from the highest level down: each digit is 0, plus 1 for
        /// an X bit, plus 2 for a Y bit. x=3 (011) and y=5 (101) at level 3 give the digits 2, 1,
        /// 3, so the key is '213'. Level 0 gives an empty string.
        /// </summary>
        internal string TileXYToQuadKey(int tileX, int tileY,
         int levelOfDetail)
        {
            StringBuilder quadKey = new StringBuilder();
            for (int i = levelOfDetail; i > 0; i--)
            {
                char digit = '0';
                int mask = 1 << (i - 1);
                if ((tileX & mask) != 0)
                {
                    digit++;
                }
                if ((tileY & mask) != 0)
                {
                    digit++;
                    digit++;
                }
                quadKey.Append(digit);
            }
            return quadKey.ToString();
        }

        /// <summary>
        /// Spreads tiles over max servers: x=3, y=5, max=4 gives 13 % 4 = 1.
        /// </summary>
        internal int GetServerNum(Point pos, int max)
        {
            return (pos.X + 2 * pos.Y) % max;
        }

        protected virtual void OnNeedInvalidation(EventArgs e)
        {
            if (NeedInvalidation != null)
                NeedInvalidation(this, e);
        }

        /// <summary>
        /// Split a string into array of strings using the specified delimeter
        /// Keeps empty entries unless removeEmpty is set.
        /// </summary>
        /// <param name="s">The string to be splitted.</param>
        /// <param name="delimeter">The delimeter that separates the string.</param>
        /// <param name="removeEmpty">to remove empty elements</param>
        private string[] SplitString(string s, string delimeter, bool removeEmpty)
        {
            #region ERROR HANDLING
            if (s == null)
                throw new ArgumentNullException("stringToBeSplitted is null.");
            if (delimeter == null)
                throw new ArgumentNullException("delimeter is null.");
            #endregion

            // Keeps a running sum of the character codes in a delimiter-wide window as a cheap
            // filter. The substring is compared only where that sum equals the delimiter's sum.
            int sumDeli = 0;
            int sumChars = 0;
            int delimeterLen = delimeter.Length;
            int stringLen = s.Length;

            // An empty string or delimiter, or a delimiter longer than the string, returns the
            // string whole.
            if (delimeterLen == 0 || stringLen == 0 || stringLen < delimeterLen)
                return new string[] { s };

            char[] deli = delimeter.ToCharArray();
            char[] chars = s.ToCharArray();


            List<string> arrayOfStrings = new List<string>();

            // Seeds the window with the first delimiterLen characters.
            for (int i = 0; i < delimeterLen; ++i)
            {
                sumDeli += deli[i];
                sumChars += chars[i];
            }

            int istart = 0;
            for (int i = istart; i < stringLen - delimeterLen; ++i)
            {
                // The check i >= istart stops a match from overlapping the previous one.
                if (i >= istart && sumDeli == sumChars)
                {
                    if (s.Substring(i, delimeterLen) == delimeter)
                    {
                        arrayOfStrings.Add(s.Substring(istart, i - istart));

                        istart = i + delimeterLen;
                    }
                }
                // Slides the window one character to the right.
                sumChars += chars[i + delimeterLen] - chars[i];
            }

            // A delimiter at the very end adds the last piece and then an empty one, so 'a,' gives
            // 'a' and ''. 'a,,b' split on ',' gives 'a', '' and 'b', or only 'a' and 'b' with
            // removeEmpty.
            if (sumDeli == sumChars && s.Substring(stringLen - delimeterLen, delimeterLen) == delimeter)
            {
                arrayOfStrings.Add(s.Substring(istart, stringLen - delimeterLen - istart));
                arrayOfStrings.Add("");
            }
            else
            {
                arrayOfStrings.Add(s.Substring(istart, stringLen - istart));
            }

            if (removeEmpty == true)
            {
                for (int i = 0; i < arrayOfStrings.Count; ++i)
                    if (arrayOfStrings[i] == "")
                        arrayOfStrings.RemoveAt(i--);
            }

            return arrayOfStrings.ToArray();
        }

        #region ITileFetcher Member
        /// <summary>
        /// Gets tile from network or cache.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="zoom">The zoom.</param>
        public Image GetTile(Point position, int zoom)
        {
            // Does not block: returns the cached image or null. On a miss it starts a download
            // unless that position is already pending or maxThreads downloads are running. The
            // image comes back on a later call after NeedInvalidation.
            if (this.Type == null) return null;
            if (position.X < 0 || position.Y < 0) return null;

            CacheableImage ret;
            lock (tileCache)
            {
                // Try to get it from cache first
                ret = tileCache.GetValue(Type.Name + position.ToString() + (@"\") + zoom.ToString());
            }

            if (ret == null)
            {
                lock (pendingTasks)
                {
                    // Pending entries are keyed by position only, so the same X and Y at another
                    // zoom or source is not started while one is running.
                    if (!pendingTasks.Contains(position) && pendingTasks.Count < this.maxThreads)
                    {
                        pendingTasks.Add(position);
                        // The zoom and source go with the position, so a later call at another
                        // zoom or after a source change does not alter this download.
                        lock (downloadTasks) { downloadTasks.Enqueue(Tuple.Create(position, zoom, Type)); }
                        Thread t = new Thread(new ThreadStart(DownloadTileTask));
                        t.IsBackground = true;
                        t.Start();
                    }
                    return null;
                }
            }
            else
            {
                return ret.Bmp;
            }
        }

        private void DownloadTileTask()
        {
            bool updateControl = false;
            Point pos;
            Tuple<Point, int, MapSource> task;
            // Each started thread dequeues exactly one position with its zoom and source, matching
            // the one Enqueue made before it was started.
            lock (downloadTasks) { task = downloadTasks.Dequeue(); }
            pos = task.Item1;
            string url = MakeImageUrl(task.Item3, pos, task.Item2, "en");

            try
            {
                Bitmap img = DownloadTile(url) as Bitmap;

                if (img != null)
                {
                    // Store in cache.
                    CacheableImage c = new CacheableImage(img);
                    lock (tileCache)
                    {
                        tileCache.Add(task.Item3.Name + pos.ToString() + (@"\") + task.Item2.ToString(), c);
                    }
                    updateControl = true;
                }
            }
            catch
            {
                updateControl = false;
            }
            finally
            {
                // Whether or not the download succeeded, the position leaves pendingTasks so it
                // can be requested again. The redraw event is raised only when an image was
                // cached, and it runs on this background thread.
                lock (pendingTasks) { pendingTasks.Remove(pos); }
                if (updateControl) OnNeedInvalidation(EventArgs.Empty);
            }
        }
        #endregion
        /// <summary>
        /// Reports true when the first address resolved for the local host name is not the loopback
        /// address, and false on any exception.
        /// </summary>
        private bool checkForInternetConnection()
        {
            try
            {
                string myHost = System.Net.Dns.GetHostName();
                IPHostEntry myIPs = Dns.GetHostEntry(myHost);
                return myIPs.AddressList[0].ToString() != System.Net.IPAddress.Loopback.ToString();
            }
            catch { return false; }
        }
        /// <summary>
        /// Releases the tile cache.
        /// </summary>
        public void Dispose()
        {
            this.tileCache.Dispose();
        }
    }
}
