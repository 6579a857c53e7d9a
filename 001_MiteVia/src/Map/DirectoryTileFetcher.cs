/*
 * Loads map tiles from individual PNG files under a root folder. Decoded bitmaps are kept in a
 * size-limited cache keyed by the full file path, so repeated requests for the same tile skip the
 * disk.
 */
using System;
using System.Drawing;
using System.IO;

namespace MiteVia.Map
{
    /// <summary>
    /// Serves tiles stored as image files in a folder, one file a tile:
    /// TileDirectory/zoom/x/y.png. The cache is keyed by the file's path.
    /// </summary>
    public class DirectoryTileFetcher : ITileFetcher, IDisposable
    {
        private String tileDirectory;

        private Cache<String, CacheableImage> tileCache;

        public DirectoryTileFetcher(String tileDirectory, int cachesizeMB)
        {
            // The limit is given in bytes: 20 MB becomes 20 * 1024 * 1024 = 20,971,520.
            tileCache = new Cache<string, CacheableImage>(cachesizeMB * 1024 * 1024);
            this.tileDirectory = tileDirectory;
        }

        public String TileDirectory
        {
            set { tileDirectory = value; }
        }

        public Image GetTile(Point position, int zoom)
        {
            // Zoom 12, tile (2200, 1343) maps to tileDirectory/12/2200/1343.png.
            String file = Path.Combine(Path.Combine(Path.Combine(tileDirectory, zoom.ToString()), position.X.ToString()), position.Y + ".png");
            CacheableImage img = tileCache.GetValue(file);
            // A tile missing from disk returns null without being cached, so it is looked for
            // again on the next call.
            if (img == null && File.Exists(file))
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
                    {
                        img = new CacheableImage(new Bitmap(ms));
                    }
                    tileCache.Add(file, img);
                }
                catch
                {
                    // A file that cannot be read or decoded yields null for this call and is not
                    // cached.
                    return null;
                }
            }
            return img == null ? null : img.Bmp;
        }

        public void Dispose()
        {
            tileCache.Dispose();
        }

        public event EventHandler NeedInvalidation;
    }
}
