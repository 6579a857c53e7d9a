/*
 * Draws a compass card with a north–south needle and an optional point-of-interest marker, rotated
 * so that the top of the control is the direction of travel. Property setters store their values
 * and call Invalidate only when a value changes. OnPaint then renders everything into an
 * off-screen bitmap and copies it to the screen with one DrawImage to avoid flicker. OnResize
 * recreates that bitmap at the client size and sets the centre and marker radius, so it must run
 * before the first paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using UILibrary;
using MiteVia;

namespace MiteVia.Controls
{
    public class CompassControl : System.Windows.Forms.Control
    {
        private Image compassBG;
        private Graphics backBufferGfx;
        private Image backBuffer;
        private int heading = 0;
        /// <summary>
        /// A value of -1 means no POI marker is drawn; any value from 0 up is a bearing in degrees
        /// clockwise from north.
        /// </summary>
        private int poiHeading = -1;
        private int northHeading = 0;
        private Point centerPoint;
        private Brush redBrush;
        private Brush blueBrush;
        private Pen contourPen;
        private bool headingValid = false;
        private string poiName;
        private int poiRadius;

        public string PoiName
        {
            get { return poiName; }
            set { poiName = value; }
        }
        public int PoiHeading
        {
            get { return poiHeading; }
            set
            {
                if (poiHeading != value)
                {
                    poiHeading = value;
                    Invalidate();
                }
            }
        }

        public bool HeadingValid
        {
            get { return headingValid; }
            set
            {
                if (value != headingValid)
                {
                    headingValid = value;
                    Invalidate();
                }
            }
        }

        public int Heading
        {
            get { return heading; }
            set
            {
                if (heading != value)
                {
                    heading = value;
                    if (value != 0)
                    {
                        // Angle from the top of the control to north, measured clockwise. A
                        // heading of 90 gives 270, so north points left; a heading of 0 gives 0
                        // rather than 360.
                        northHeading = 360 - heading;
                    }
                    else
                    {
                        northHeading = 0;
                    }
                    Invalidate();
                }
            }
        }

        public Image CompassBG
        {
            get { return compassBG; }
            set
            {
                if (compassBG != null) compassBG.Dispose();
                // Scales the image by the device factor into a 32-bit buffer (Mono's libgdiplus
                // cannot draw into 16-bit RGB565). With a factor of 2,
                // a 200x200 source becomes 400x400.
                compassBG = new Bitmap((int)(value.Width * DeviceProperties.ScaleFactor), (int)(value.Height * DeviceProperties.ScaleFactor), System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                Graphics g = Graphics.FromImage(compassBG);
                g.DrawImage(value, new Rectangle(0, 0, compassBG.Width, compassBG.Height), new Rectangle(0, 0, value.Width, value.Height), GraphicsUnit.Pixel);
                g.Dispose();
                // The passed image is disposed after copying, so the caller gives up ownership of
                // it.
                value.Dispose();
            }
        }

        public CompassControl()
        {
            InitializeComponent();

            redBrush = new SolidBrush(Color.Red);
            blueBrush = new SolidBrush(Color.Blue);
            contourPen = new Pen(Color.Black, 1);
        }

        protected override void OnResize(EventArgs e)
        {
            if (backBuffer != null)
                backBuffer.Dispose();
            if (backBufferGfx != null)
                backBufferGfx.Dispose();
            backBuffer = new Bitmap(ClientSize.Width, ClientSize.Height);
            backBufferGfx = Graphics.FromImage(backBuffer);
            centerPoint = new Point(Width / 2, Height / 2);
            // The marker orbits at the smaller dimension divided by 2.4; at 480x391 that is
            // 391/2.4, truncated to 162 pixels.
            if (Width < Height)
                poiRadius = (int)(Width / 2.4);
            else
                poiRadius = (int)(Height / 2.4);
            
            base.OnResize(e);
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            DrawCompass(pe.Graphics);
        }

        private void DrawCompass(Graphics g)
        {
            backBufferGfx.Clear(this.BackColor);

            if (compassBG != null)
            {
                int compassX = (Width - compassBG.Width) / 2;
                int compassY = (Height - compassBG.Height) / 2;
                backBufferGfx.DrawImage(compassBG, compassX, compassY);
            }

            // Both sin and cos already include the device factor, so the 80 and 18 below are
            // lengths at factor 1.
            double sin = DeviceProperties.ScaleFactor * Math.Sin(northHeading * Math.PI / 180.0);
            double cos = DeviceProperties.ScaleFactor * Math.Cos(northHeading * Math.PI / 180.0);

            // The tip points lie 80 units along the north direction, one on each side of the
            // centre, and the side points lie 18 units perpendicular to it. With northHeading 0,
            // factor 1 and centre (240,195), this gives n (240,115), s (240,275), nl (222,195) and
            // nr (258,195).
            Point n = new Point((int)(centerPoint.X + 80.0 * sin), (int)(centerPoint.Y - 80.0 * cos));
            Point s = new Point((int)(centerPoint.X - 80.0 * sin), (int)(centerPoint.Y + 80.0 * cos));
            Point nl = new Point((int)(centerPoint.X - 18.0 * cos), (int)(centerPoint.Y - 18.0 * sin));
            Point nr = new Point((int)(centerPoint.X + 18.0 * cos), (int)(centerPoint.Y + 18.0 * sin));
            // Without a valid heading only the outline is drawn, and the needle stays unfilled.
            if (headingValid)
            {
                backBufferGfx.FillPolygon(redBrush, new Point[] { n, nl, nr });
                backBufferGfx.FillPolygon(blueBrush, new Point[] { s, nl, nr });
            }
            backBufferGfx.DrawPolygon(contourPen, new Point[] { n, nl, s, nr });

            if (poiHeading > -1)
            {
                // Adding northHeading turns the absolute bearing into a screen angle: a bearing of
                // 90 with a heading of 90 gives 360, which is straight up.
                double sinPoi = Math.Sin((poiHeading + northHeading) * Math.PI / 180.0);
                double cosPoi = Math.Cos((poiHeading + northHeading) * Math.PI / 180.0);
                Point poiPos = new Point((int)(centerPoint.X + poiRadius * sinPoi), (int)(centerPoint.Y - poiRadius * cosPoi));

                // The marker is centred horizontally on the orbit point and raised a quarter of
                // its height above it.
                Rectangle bounds = new Rectangle(poiPos.X - BitmapPool.Marker_red.Bmp.Width/2, poiPos.Y - BitmapPool.Marker_green.Bmp.Height / 4, BitmapPool.Marker_green.Bmp.Width, BitmapPool.Marker_green.Bmp.Height);
                backBufferGfx.DrawImage(BitmapPool.Marker_green.Bmp, bounds, 0, 0, BitmapPool.Marker_green.Bmp.Width, BitmapPool.Marker_green.Bmp.Height, GraphicsUnit.Pixel, BitmapPool.Marker_green.ImageAttr);

                using (SolidBrush sb = new SolidBrush(Color.White))
                {
                    using (Font f = new Font("Tahoma", 9, FontStyle.Regular))
                    {
                        SizeF stringSize = g.MeasureString(poiName, f);
                        // The name is centred over the marker and placed just above its top edge.
                        // It is measured with the screen Graphics but drawn into the buffer.
                        Rectangle textBounds = new Rectangle((int)(bounds.X - (stringSize.Width - bounds.Width) / 2.0f), (int)(bounds.Y - stringSize.Height), (int)stringSize.Width, (int)stringSize.Height);
                        backBufferGfx.DrawString(poiName, f, sb, textBounds);
                    }
                }
            }
            g.DrawImage(backBuffer, 0, 0);
        }

        /// <summary>
        /// Left empty so the background is not erased before each paint; DrawCompass clears the
        /// buffer itself, which avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                if (backBufferGfx != null)
                    backBufferGfx.Dispose();
                if (backBuffer != null)
                    backBuffer.Dispose();
                if (compassBG != null)
                    compassBG.Dispose();
                // The brushes and pen are created in the constructor, so they are non-null here.
                redBrush.Dispose();
                blueBrush.Dispose();
                contourPen.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

    }
}
