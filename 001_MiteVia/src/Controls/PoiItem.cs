/*
 * Wraps a map point of interest as a row for a touch list. Each row shows a highlight gradient
 * while selected, with the name at the top and the comment at the bottom of its text area. A pin
 * sits at the right edge, and its image depends on whether the item is attached to a map. Sizes
 * follow the device scale factor, and the pin's width is taken out of the text area so the text
 * and the pin never overlap.
 */
using System.Drawing;
using MiteVia.Map;

namespace MiteVia.Controls
{
    public class PoiItem : POI, UILibrary.KTouchList.ITouchListItem
    {
        private int id;
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Both constructors pass straight to POI; the location-only one leaves Altitude at zero.
        /// </summary>
        public PoiItem(double lat, double lng, float altitude, string name, string comment)
            : base(lat, lng, altitude, name, comment) { }
        public PoiItem(PointLatLng location, string name, string comment)
            : base(location, name, comment) { }

        #region ITouchListItem
        bool selected;
        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public void RenderListItem(Graphics g, Rectangle bounds)
        {
            if (Selected)
            {
                UILibrary.GradientFill.Fill(g, bounds, Color.White, Color.Silver, UILibrary.GradientFill.FillDirection.LeftToRight);
            }

            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            {
                Rectangle textBounds = bounds;

                using (StringFormat format = new StringFormat())
                {
                    using (Font textFont = new Font("Tahoma", 9, FontStyle.Regular))
                    {
                        // Shrinks the text area by 15 scaled pixels on each side and 4 on top and
                        // bottom; at scale factor 2 a 480x80 row gives 420x64 before the pin width
                        // is taken off.
                        textBounds.Inflate((int)(-15 * UILibrary.DeviceProperties.ScaleFactor), (int)(-4 * UILibrary.DeviceProperties.ScaleFactor));
                        textBounds.Width -= BitmapPool.Pin_Up.Bmp.Width;

                        g.DrawString(Name, textFont, textBrush, textBounds, format);

                        // The same format and brush are reused: far alignment puts the comment at
                        // the bottom of the text area, drawn in gray.
                        format.LineAlignment = StringAlignment.Far;
                        textBrush.Color = Color.DimGray;

                        g.DrawString(Comment, textFont, textBrush, textBounds, format);
                    }
                }
            }

            // The pin sits 10 scaled pixels in from the right and is centered vertically: a
            // 32-pixel-high pin in a 60-pixel row starts 14 pixels below the top.
            Rectangle destinationRect = new Rectangle(bounds.Right - BitmapPool.Pin_Up.Bmp.Width - (int)(10 * UILibrary.DeviceProperties.ScaleFactor), bounds.Top + (bounds.Height - BitmapPool.Pin_Up.Bmp.Height) / 2, BitmapPool.Pin_Up.Bmp.Width, BitmapPool.Pin_Up.Bmp.Height);

            // Pin_Up marks an item with no parent map, and Pin_Down one attached to a map, which
            // is the case in which POI.Render draws it.
            if (ParentMap == null)
            {
                g.DrawImage(BitmapPool.Pin_Up.Bmp,
                destinationRect,
                0, 0, destinationRect.Width, destinationRect.Height,
                GraphicsUnit.Pixel,
                BitmapPool.Pin_Up.ImageAttr);
            }
            else
            {
                g.DrawImage(BitmapPool.Pin_Down.Bmp,
destinationRect,
0, 0, destinationRect.Width, destinationRect.Height,
GraphicsUnit.Pixel,
BitmapPool.Pin_Down.ImageAttr);
            }
        }
        #endregion
    }
}
