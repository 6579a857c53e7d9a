/*
 * Loads image resources once, scales them to the device scale factor, and draws them with one
 * background colour made transparent. BitmapPool creates each ColorKeyBitmap on first access and
 * keeps it in a static field, so every later caller gets the same instance. A ColorKeyBitmap owns
 * its bitmap. Once ImageAttr has been read, it also owns an ImageAttributes whose colour key is
 * the top-left pixel. Callers pass Bmp and ImageAttr together to Graphics.DrawImage so that pixels
 * of that colour are left out, and Dispose releases both objects.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using UILibrary;

namespace MiteVia
{
    /// <summary>
    /// All five properties follow one pattern: a null field means the image is not loaded yet, the
    /// first get builds it at DeviceProperties.ScaleFactor, and later gets return that same object.
    /// </summary>
    public static class BitmapPool {
        private static ColorKeyBitmap mapRolled;
        private static ColorKeyBitmap marker_red;
        private static ColorKeyBitmap marker_green;
        private static ColorKeyBitmap pin_up;
        private static ColorKeyBitmap pin_down;

        public static ColorKeyBitmap MapRolled {
            get {
                if (mapRolled == null) {
                    mapRolled = new ColorKeyBitmap(Properties.Resources.MapRolled, DeviceProperties.ScaleFactor);
                }
                return mapRolled;
            }
        }

        public static ColorKeyBitmap Marker_red {
            get {
                if (marker_red == null) {
                    marker_red = new ColorKeyBitmap(Map.Resources.marker, DeviceProperties.ScaleFactor);
                }
                return marker_red;
            }
        }

        public static ColorKeyBitmap Marker_green {
            get {
                if (marker_green == null) {
                    marker_green = new ColorKeyBitmap(Map.Resources.marker_green, DeviceProperties.ScaleFactor);
                }
                return marker_green;
            }
        }

        public static ColorKeyBitmap Pin_Up {
            get {
                if (pin_up == null) {
                    pin_up = new ColorKeyBitmap(Properties.Resources.pin_up, DeviceProperties.ScaleFactor);
                }
                return pin_up;
            }
        }

        public static ColorKeyBitmap Pin_Down {
            get {
                if (pin_down == null) {
                    pin_down = new ColorKeyBitmap(Properties.Resources.pin_down, DeviceProperties.ScaleFactor);
                }
                return pin_down;
            }
        }
    }

    /// <summary>
    /// The object owns the wrapped bitmap: Dispose releases it. The one-argument constructor keeps
    /// the bitmap it is given, while the scaling constructor copies the source and then disposes
    /// it.
    /// </summary>
    public class ColorKeyBitmap : IDisposable
    {
        private ImageAttributes imageAttr;
        private Bitmap bmp;

        /// <summary>
        /// The bitmap is kept with no scaling or format change, so the colour key later comes from
        /// its own top-left pixel.
        /// </summary>
        public ColorKeyBitmap(Bitmap bmp)
        {
            this.bmp = bmp;
        }

        public ColorKeyBitmap(
                                Bitmap bmp, 
                                float scaleFactor
                            )
        {
            // Scales once into 32-bit RGB (Mono's libgdiplus cannot draw into RGB565), and the cast
            // truncates the size. Example: a 24 x 32 source at scale 1.5 becomes 36 x 48.
            this.bmp = new Bitmap(
                (int)(bmp.Width * scaleFactor),
                (int)(bmp.Height * scaleFactor),
                PixelFormat.Format32bppRgb);
            
            Graphics g = Graphics.FromImage(this.bmp);

            g.DrawImage(
                bmp, 
                new Rectangle(
                        0, 
                        0, 
                        this.bmp.Width, 
                        this.bmp.Height),
                new Rectangle(
                        0,
                        0,
                        bmp.Width,
                        bmp.Height), 
                GraphicsUnit.Pixel);
            
            g.Dispose();
            // The source bitmap is released here, so callers must not use the bitmap they passed
            // in.
            bmp.Dispose();
        }

        public Bitmap Bmp
        {
            get { return bmp; }
        }

        public ImageAttributes ImageAttr
        {
            get
            {
                // The attributes are built on first use only, so a bitmap that is never drawn with
                // a key never allocates them.
                if (imageAttr == null)
                {
                    imageAttr = new ImageAttributes();
                    SetBackgroundColorKey(imageAttr);
                }
                return imageAttr;
            }
        }

        private void SetBackgroundColorKey(ImageAttributes attr)
        {
            // The key is read from the converted bitmap, so it matches the converted pixels exactly.
            // Every pixel of this colour is drawn transparent.
            System.Drawing.Color backGroundColor = bmp.GetPixel(0, 0);
            attr.SetColorKey(backGroundColor, backGroundColor);
        }

        public void Dispose()
        {
            bmp.Dispose();
            // The attributes exist only if ImageAttr was read at least once.
            if (imageAttr != null)
            {
                imageAttr.Dispose();
            }
        }
        
    }
}
