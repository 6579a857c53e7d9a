/*
 * Draws one map entry in a touch list. A selected entry gets a silver gradient, the map's file
 * name appears at the top, its type and zoom range at the bottom, and the shared rolled-map icon
 * at the right edge. The name is taken once in the constructor; everything else is recomputed from
 * the held NmapInfo on each render.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using UILibrary;
using MiteVia.Map;

namespace MiteVia.Controls
{
    public class NmapItem : UILibrary.KTouchList.ITouchListItem
    {
        private Map.NmapInfo nmapInfo;
        private string mapName;
        private bool selected;

        public NmapInfo NmapInfo
        {
            get { return nmapInfo; }
        }

        public string MapName
        {
            get { return mapName; }
        }

        public NmapItem(NmapInfo nmap)
        {
            nmapInfo = nmap;
            // FileInfo.Name keeps only the last part of the path, with its extension.
            mapName = new FileInfo(nmapInfo.Path).Name;
        }

        #region ITouchListItem Members

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }



        public void RenderListItem(Graphics g, Rectangle bounds)
        {

            if (Selected)
            {
                GradientFill.Fill(g, bounds, Color.White, Color.Silver, GradientFill.FillDirection.TopToBottom);
            }

            using (SolidBrush br = new SolidBrush(Color.Black))
            {
                Rectangle textRect = bounds;

                using (StringFormat format = new StringFormat())
                {
                    using (Font fnt = new Font("Tahoma", 9, FontStyle.Regular))
                    {

                        format.Alignment = StringAlignment.Near;
                        format.LineAlignment = StringAlignment.Near;
                        // The margins are scaled: at scale factor 2 the text sits 30 px in from
                        // each side and 8 px from the top and bottom.
                        textRect.Inflate((int)(-15 * UILibrary.DeviceProperties.ScaleFactor), (int)(-4 * UILibrary.DeviceProperties.ScaleFactor));
                        // This leaves room at the right for the icon drawn below.
                        textRect.Width -= BitmapPool.MapRolled.Bmp.Width;
                        g.DrawString(MapName, fnt, br, textRect, format);

                        // The same rectangle is reused but bottom-aligned, so the info line sits
                        // under the name.
                        format.LineAlignment = StringAlignment.Far;
                        br.Color = Color.DimGray;

                        // The zoom levels are the TileArea keys. Enumerable.Min and Max throw on
                        // an empty key set, so a map with no tile areas cannot be rendered. For
                        // example, keys 12 to 16 produce the type string for level 12 followed by
                        // " Zoom 12 - 16".
                        int minLevel = Enumerable.Min(NmapInfo.TileArea.Keys);
                        int maxLevel = Enumerable.Max(NmapInfo.TileArea.Keys);
                        StringBuilder b = new StringBuilder(NmapInfo.Type[minLevel]);
                        b.Append(" Zoom ");
                        b.Append(minLevel);
                        b.Append(" - ");
                        b.Append(maxLevel);
                        string info = b.ToString();
                        g.DrawString(info, fnt, br, textRect, format);
                    }
                }

                // The icon is right-aligned 10 scaled px from the edge and centred vertically. For
                // example, an 80 px row with a 48 px icon puts the icon's top 16 px below the
                // row's top.
                Rectangle imgRect = new Rectangle(
                        bounds.Right - BitmapPool.MapRolled.Bmp.Width - (int)(10 * UILibrary.DeviceProperties.ScaleFactor),
                        bounds.Top + (bounds.Height - BitmapPool.MapRolled.Bmp.Height) / 2,
                        BitmapPool.MapRolled.Bmp.Width,
                        BitmapPool.MapRolled.Bmp.Height);

                g.DrawImage(BitmapPool.MapRolled.Bmp,
                                imgRect,
                                0,
                                0,
                                imgRect.Width,
                                imgRect.Height,
                                GraphicsUnit.Pixel,
                                BitmapPool.MapRolled.ImageAttr);

            }

        }
        #endregion
    }
}
