using System;
using System.Drawing;

namespace MiteVia.Map
{
    /// <summary>
    /// A tile bitmap in a Cache; its size is the bitmap's pixel memory.
    /// </summary>
    public class CacheableImage : IDisposable
    {
        private Bitmap bmp;
        private int size;

        public CacheableImage(Bitmap bmp)
        {
            this.bmp = bmp;
            size = bmp.Width * bmp.Height * Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
        }

        public Bitmap Bmp
        {
            get { return bmp; }
        }

        public int Size
        {
            get { return size; }
        }

        public void Dispose()
        {
            bmp.Dispose();
        }
    }
}
