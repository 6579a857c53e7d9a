/*
 * Loads map tiles for a source chosen from an XML config, either as raw bytes on the calling
 * thread or as cached bitmaps fetched on background threads. The constructor reads an optional
 * Proxy address and a list of MapSource entries, clamps each MaxZoom to MapCore's limit and makes
 * the first entry current. GetTile answers from a size-bounded cache keyed by source name,
 * position and zoom; on a miss it queues the request and starts a thread, at most maxThreads at
 * once and one pending download per position whatever its zoom. Each thread downloads, caches the
 * bitmap, frees its position and raises NeedInvalidation so the caller can redraw and ask again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace MiteVia.Map
{
	/// <summary>
	/// OSM Tile loader
	/// </summary>
	public class OsmTileFetcher : ITileFetcher, IDisposable
	{
		public bool CorrectGoogleVersions = true;
		public WebProxy Proxy = null;

        private bool isCorrectedGoogleVersions = false;

        private bool internetConnected = true;
        /// <summary>
        /// GetTile and DownloadTileTask build the same key from source name, position and zoom, so
        /// both must keep that format in step.
        /// </summary>
        private Cache<string, CacheableImage> tileCache;  
        private List<MapSource> mapSources = new List<MapSource>();
        private MapSource type;
        private int maxThreads;
        /// <summary>
        /// Positions with a download in flight; a position is added in GetTile and removed in the
        /// finally of DownloadTileTask.
        /// </summary>
        private List<Point> pendingTasks = new List<Point>(6);
        /// <summary>
        /// Holds one entry per started thread, each carrying the position together with its zoom
        /// and source.
        /// </summary>
        private Queue<Tuple<Point, int, MapSource>> downloadTasks = new Queue<Tuple<Point, int, MapSource>>(6);
        
        #region config
        /// <summary>
        /// GetSecGoogleWords takes a prefix of up to 7 characters, so this word must have at least
        /// 7.
        /// </summary>
        public string SecGoogleWord = "Galileo";
        /// <summary>
        /// Milliseconds for HttpWebRequest.Timeout; the read/write timeouts are multiples of it.
        /// </summary>
        private int Timeout = 10000;
        private string UserAgent = "Opera/9.62 (Windows NT 5.1; U; en) Presto/2.1.1";
        #endregion


        /// <summary>
        /// Raised on a download thread, so handlers that touch controls must marshal to the UI
        /// thread themselves.
        /// </summary>
        public event EventHandler NeedInvalidation;

        public OsmTileFetcher(string configFile, int cachesizeMB, int maxThreads)
        {
            // Megabytes are turned into bytes for the cache limit, e.g. 8 MB gives 8 * 1024 * 1024
            // = 8388608.
            tileCache = new Cache<string, CacheableImage>(cachesizeMB * 1024 * 1024);
			this.maxThreads = maxThreads;

            if (File.Exists(configFile))
            {
                using (XmlTextReader reader = new XmlTextReader(configFile))
                {
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    // The Address attribute is read only when the root element itself is named
                    // Proxy.
                    if (reader.Name.Equals("Proxy") && (reader.GetAttribute("Address") != string.Empty))
                    {
                        Proxy = new WebProxy(reader.GetAttribute("Address"));
                    }
                    // These loops skip forward to the first MapSource element. A file without both
                    // elements ends them at EOF with no source, so mapSources[0] below throws.
                    while (!(reader.Name.Equals("MapSourceList")) && !reader.EOF)
                    {
                        reader.Read();
                    }
                    while (!(reader.Name.Equals("MapSource")) && !reader.EOF)
                    {
                        reader.Read();
                    }

                    // Each pass reads one MapSource element; after reader.Skip the reader rests on
                    // the next node, and the loop goes on while that is another MapSource.
                    while (reader.Name.Equals("MapSource"))
                    {
                        MapSource ms = new MapSource(reader.GetAttribute("ID"));

                        // ReadElementContentAs* moves past the element it reads, so the checks
                        // below can each consume a different child in the same pass.
                        do 
                        {
                            reader.Read();
                            if (reader.Name.Equals("Copyright"))
                            {
                                ms.Copyright = reader.ReadElementContentAsString();
                            }
                            if (reader.Name.Equals("MinZoom"))
                            {
                                ms.MinZoom = reader.ReadElementContentAsInt();
                            }
                            if (reader.Name.Equals("MaxZoom"))
                            {
                                ms.MaxZoom = reader.ReadElementContentAsInt();
                            }
                            if (reader.Name.Equals("Referer"))
                            {
                                ms.Referer = reader.ReadElementContentAsString();
                            }
                            // A while handles several TileUrl elements in a row, adding each to
                            // the source's list.
                            while (reader.Name.Equals("TileUrl"))
                            {
                                ms.TileUrl.Add(reader.ReadElementContentAsString());
                            }

                        } while (!((reader.Name.Equals("MapSource")) && (reader.NodeType == XmlNodeType.EndElement)) && (!reader.EOF));

                        // Steps past the MapSource end tag to the next sibling.
                        reader.Skip();
                        // A source may not claim more zoom levels than MapCore supports.
                        if (ms.MaxZoom > Singleton<MapCore>.Instance.MaxZoom)
                        {
                            ms.MaxZoom = Singleton<MapCore>.Instance.MaxZoom;
                        }
                        mapSources.Add(ms);
                    }
                }

                type = mapSources[0];
            }
            else
            {
                // Without a config file a placeholder source is listed but type stays null, so
                // GetTile returns null for every request.
                mapSources.Add(new MapSource("no map source available"));
            }
        }

        public bool InternetConnected
        {
            get { return internetConnected; }
        }

        internal bool IsCorrectedGoogleVersions
        {
            get { return isCorrectedGoogleVersions; }
            set { isCorrectedGoogleVersions = value; }
        }

	    public List<MapSource> MapSources
	    {
		    get { return mapSources; }
		    set { mapSources = value; }
	    }

	    public MapSource Type
	    {
            get { return type; }
            // Assigns only on a change; nothing else reacts to the new source here, and cached
            // tiles of other sources keep their own keys.
            set
            {                
                if (type != value)
                {
                    type = value;
                }
            }
	    }

        /// <summary>
        /// Returns the tile image in bytes.
        /// </summary>
        public byte[] DownloadTileBytes(Point position, int zoom)
        {
            // Negative tile coordinates return null without any request.
            if ((position.X < 0) || (position.Y < 0))
            {
                return null;
            }

            string tileUrl = MakeImageUrl(type, position, zoom, "en");

            try
            {               
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tileUrl);
                if (request.ServicePoint != null)
                {
                    // Raises the per-host connection limit on the shared ServicePoint to 50.
                    request.ServicePoint.ConnectionLimit = 50;
                }
                if (Proxy != null)
                {
                    request.Proxy = Proxy;
                }
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = UserAgent;
                request.Timeout = this.Timeout;
                // With the default 10000 ms timeout this allows 60000 ms for reading the body.
                request.ReadWriteTimeout = this.Timeout * 6;
                if (type.Referer != string.Empty)
                {
                    request.Referer = type.Referer;
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // The stream is presized when the length is known; writes start at
                            // position 0 and fill that space.
                            if (response.ContentLength > 0)
                            {
                                memoryStream.SetLength(response.ContentLength);
                            }

                            byte[] buffer = new byte[5000];
                            int read = 0;
                            do
                            {
                                // Reads in 5000 byte chunks until Read returns 0; the final Write
                                // of 0 bytes changes nothing.
                                read = responseStream.Read(buffer, 0, buffer.Length);
                                memoryStream.Write(buffer, 0, read);
                            }
                            while (read > 0);

                            return memoryStream.ToArray();                            
                        }
                    }
                }
            }
            catch
            {
                // Any failure, including a timeout or HTTP error, yields null.
                return null;
            }
        }

        #region download stuff
        /// <summary>
        /// Unlike DownloadTileBytes this lets exceptions escape; DownloadTileTask catches them.
        /// </summary>
        internal Image DownloadTile(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (request.ServicePoint != null)
            {
                request.ServicePoint.ConnectionLimit = 50;
            }
            request.Proxy = Proxy;
            request.UserAgent = UserAgent;
            request.Timeout = this.Timeout;
            // Body reads get twice the connect timeout, 20000 ms by default.
            request.ReadWriteTimeout = this.Timeout * 2;
            if (type.Referer != string.Empty)
            {
                request.Referer = type.Referer;
            }

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    // The bitmap reads its stream for as long as it lives, so it gets a memory copy
                    // that stays open instead of the response stream.
                    MemoryStream memoryStream = new MemoryStream();
                    responseStream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return new Bitmap(memoryStream);
                }
            }    
        }
        #endregion

        internal void GetSecGoogleWords(Point pos, out string sec1, out string sec2)
        {
            sec1 = ""; // after &x=...
            sec2 = ""; // after &zoom=...

            // Gives a length from 0 to 7. Example: X=3, Y=4 gives (9 + 4) % 8 = 5, so sec2 is
            // "Galil".
            int seclen = ((pos.X * 3) + pos.Y) % 8;
            sec2 = SecGoogleWord.Substring(0, seclen);
            // sec1 is set only for Y values with exactly five digits.
            if (pos.Y >= 10000 && pos.Y < 100000)
            {
                sec1 = "&s=";
            }            
        }

        internal string MakeImageUrl(MapSource type, Point pos, int zoom, string language)
        {
            // The placeholders %x, %y and %z take the tile column, row and zoom; %k takes a
            // quadkey.
            string url = type.NextTileUrl.Replace("%x", pos.X.ToString());
            url = url.Replace("%y", pos.Y.ToString());
            url = url.Replace("%z", zoom.ToString());
            if (url.Contains("%k"))
            {
                url = url.Replace("%k", TileXYToQuadKey(pos.X, pos.Y, zoom));
            }
            return url;
        }

        /// <summary>
        /// Builds a Bing Maps style quadkey with one digit per zoom level, most significant bit
        /// first; an X bit adds 1 and a Y bit adds 2. Example: X=3, Y=5, level 3 gives "2", then
        /// "1", then "3", so "213".
        /// </summary>
        internal string TileXYToQuadKey(int tileX, int tileY, int levelOfDetail)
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

        internal int GetServerNum(Point pos, int max)
        {
            // Spreads neighbouring tiles over servers, e.g. (3, 4) with max 4 gives (3 + 8) % 4 =
            // 3.
            return (pos.X + 2 * pos.Y) % max;
        }

        protected virtual void OnNeedInvalidation(EventArgs e)
        {
            // Nothing is raised when no handler is attached.
            if (NeedInvalidation != null)
            {
                NeedInvalidation(this, e);
            }
        }

        /// <summary>
        /// Splits on a multi-character delimiter, using a rolling sum of the char codes in a window
        /// as a cheap filter before the exact Substring compare. Example: "a,b," with "," gives
        /// "a", "b", "" and with removeEmpty just "a", "b".
        /// </summary>
        private string[] SplitString(string s, string delimeter, bool removeEmpty)
        {
            if (s == null) throw new ArgumentNullException("stringToBeSplitted is null.");
            if (delimeter == null) throw new ArgumentNullException("delimeter is null.");

            int sumChars = 0;
            int sumDeli = 0;
            int delimeterLen = delimeter.Length;
            int stringLen = s.Length;

            // An empty string, an empty delimiter or a string shorter than the delimiter comes
            // back as a single element holding s.
            if (delimeterLen == 0 || stringLen == 0 || stringLen < delimeterLen)
                return new string[] { s };

            char[] deli = delimeter.ToCharArray();
            char[] chars = s.ToCharArray();

            List<string> splittedStrings = new List<string>();

            for (int i = 0; i < delimeterLen; i++)
            {
                sumDeli += deli[i];
                sumChars += chars[i];
            }

            int j = 0;
            for (int i = j; i < stringLen - delimeterLen; i++)
            {
                // Windows that start inside a delimiter just matched are not tested, so matches
                // cannot overlap.
                if (i >= j)
                {
                    if (sumChars == sumDeli)
                    {
                        if (s.Substring(i, delimeterLen) == delimeter)
                        {
                            splittedStrings.Add(s.Substring(j, i - j));
                            j = i + delimeterLen;
                        }
                    }
                }
                // Slides the window one character right by adding the new last char and dropping
                // the old first one.
                sumChars += chars[i + delimeterLen];
                sumChars -= chars[i];
            }
            // The loop stops before the last window, which is tested here; a trailing delimiter
            // adds a final empty element.
            if (sumChars == sumDeli)
            {
                if (s.Substring(stringLen - delimeterLen, delimeterLen) == delimeter)
                {
                    splittedStrings.Add(s.Substring(j, stringLen - delimeterLen - j));
                    splittedStrings.Add("");
                }
                else
                {
                    splittedStrings.Add(s.Substring(j, stringLen - j));
                }
            }
            else
            {
                splittedStrings.Add(s.Substring(j, stringLen - j));
            }

            if (removeEmpty)
            {
                for (int i = 0; i < splittedStrings.Count; i++)
                {
                    if (splittedStrings[i] == "")
                    {
                        splittedStrings.RemoveAt(i);
                        i--;
                    }
                }
            }

            return splittedStrings.ToArray();
        }

        #region ITileFetcher Members
        public System.Drawing.Image GetTile(Point position, int zoom)
        {
            if (Type == null)
            {
                return null;
            }

            if ((position.X < 0) || (position.Y < 0))
            {
                return null;
            }

            CacheableImage ci;
            lock (tileCache)
            {
                // The lock is needed because download threads add to the cache at the same time.
                ci = (tileCache.GetValue(Type.Name + position.ToString() + "\\" + zoom.ToString()));
            }
            // On a miss the call returns null at once; the tile appears on a later call after
            // NeedInvalidation.
            if (ci == null)
            {
                lock (pendingTasks)
                {
                    // A request for a position already pending, or one made while maxThreads
                    // downloads run, is dropped, and the caller has to ask again.
                    if (!pendingTasks.Contains(position) && pendingTasks.Count < maxThreads)
                    {
                        pendingTasks.Add(position);
                        // Locks are taken here as pendingTasks, then downloadTasks;
                        // DownloadTileTask never holds both at once.
                        lock (downloadTasks)
                        {
                            // The zoom and source go with the position, so a later call at another
                            // zoom or after a source change does not alter this download.
                            downloadTasks.Enqueue(Tuple.Create(position, zoom, Type));
                        }                        
                        Thread t = new Thread(DownloadTileTask);
                        // Background threads do not keep the process alive on exit.
                        t.IsBackground = true;
                        t.Start();
                    }
                }
            }
            else
            {
                return ci.Bmp;
            }

            return null;
        }
        #endregion

        private void DownloadTileTask()
        {
            bool found = false;
            Tuple<Point, int, MapSource> task;
            Point pos;            
            string url;

            lock (downloadTasks)
            {
                // Each thread dequeues one position with its zoom and source. Enqueues and thread
                // starts are paired, so the queue is never empty here.
                task = downloadTasks.Dequeue();
            }
            pos = task.Item1;
            // The URL comes from the queued source and zoom, not from the current Type.
            url = MakeImageUrl(task.Item3, pos, task.Item2, "en");

            try
            {
                Bitmap img = DownloadTile(url) as Bitmap;
                if (img != null)
                {
                    CacheableImage ci = new CacheableImage(img);  
                    lock (tileCache)
                    {                    
                        // Stored under the same key format that GetTile looks up.
                        tileCache.Add(task.Item3.Name + pos.ToString() + "\\" + task.Item2.ToString(), ci);                    
                    }
                    found = true;
                }
            }
            catch
            {
                found = false;
            }
            finally
            {
                // The position is freed even after a failure, so a later GetTile can start it
                // again.
                lock (pendingTasks)
                {
                    pendingTasks.Remove(pos);
                }
                if (found)
                {
                    // Only a successful download asks for a redraw.
                    OnNeedInvalidation(EventArgs.Empty);
                }
            }
        }

        private bool checkForInternetConnection()
        {
            try
            {
                string myHost = Dns.GetHostName();
                IPHostEntry myIpInfo = Dns.GetHostEntry(myHost);

                // Connected means the host's first resolved address is not the loopback address;
                // any DNS error gives false.
                return myIpInfo.AddressList[0].ToString() != IPAddress.Loopback.ToString();               
            }
            catch 
            {
                return false;
            }            
        }

        #region IDisposable Members
        public void Dispose()
        {
            // Releases the cached tile images.
            tileCache.Dispose();
        }
        #endregion
    }
}
