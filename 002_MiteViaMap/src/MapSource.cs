using System.Collections.Generic;

namespace MiteVia.Map
{
    /// <summary>
    /// An online tile source from MapSources.xml. TileUrl holds one or more templates with %x,
    /// %y and %z (or %k for a quad key); NextTileUrl hands them out in turn to spread the load
    /// over the servers.
    /// </summary>
    public class MapSource
    {
        private string name;
        private string copyright = string.Empty;
        private int minZoom;
        private int maxZoom;
        private string referer = string.Empty;
        private List<string> tileUrl = new List<string>();
        private int nextUrl;

        public MapSource(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public string Copyright
        {
            get { return copyright; }
            set { copyright = value; }
        }

        public int MinZoom
        {
            get { return minZoom; }
            set { minZoom = value; }
        }

        public int MaxZoom
        {
            get { return maxZoom; }
            set { maxZoom = value; }
        }

        public string Referer
        {
            get { return referer; }
            set { referer = value; }
        }

        public List<string> TileUrl
        {
            get { return tileUrl; }
        }

        public string NextTileUrl
        {
            get
            {
                lock (tileUrl)
                {
                    if (tileUrl.Count == 0)
                    {
                        return string.Empty;
                    }
                    string url = tileUrl[nextUrl % tileUrl.Count];
                    nextUrl = (nextUrl + 1) % tileUrl.Count;
                    return url;
                }
            }
        }
    }
}
