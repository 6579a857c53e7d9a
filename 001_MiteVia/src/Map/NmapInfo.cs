using System;
using System.Collections.Generic;
using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// What the MapInfo table of one .nmap file tells: per zoom level the map type and the
    /// tiles it holds (MinX..MaxX, MinY..MaxY).
    /// </summary>
    public class NmapInfo
    {
        private String path;
        private Dictionary<int, String> type = new Dictionary<int, String>();
        private Dictionary<int, Rectangle> tileArea = new Dictionary<int, Rectangle>();

        public NmapInfo(String path)
        {
            this.path = path;
        }

        public String Path
        {
            get { return path; }
        }

        public Dictionary<int, String> Type
        {
            get { return type; }
        }

        public Dictionary<int, Rectangle> TileArea
        {
            get { return tileArea; }
        }
    }
}
