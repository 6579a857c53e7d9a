/*
 * A Windows Forms control that shows a tiled map around a latitude/longitude centre at a zoom
 * level. MapCore converts that centre into a map-pixel point, and viewAreaPixel is the
 * control-sized rectangle around it. Painting asks MapCore which tiles cover that area and draws
 * the images from the tile fetcher into an off-screen bitmap, repainting whenever the fetcher
 * raises NeedInvalidation. Dragging with the right button slides the last bitmap and moves the
 * centre on release. Dragging with the left button builds a selection rectangle kept in map-pixel
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiteVia;
using MiteVia.Map;

namespace NaviMapper.Map
{
    public class MapControlDesktop : Control, IMapControl
    {
        /// <summary>
        /// Holds designer components; Dispose releases them.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Off-screen bitmap that the whole map is drawn into; OnResize recreates it at the
        /// control's size, so painting needs a resize to have happened first.
        /// </summary>
        private Image backBuffer;
        private Graphics backBufferGfx;
        private Brush backColorBrush;
        /// <summary>
        /// Kept within latitude -90..90 and longitude -180..180 by the CenterPosition setter.
        /// </summary>
        private PointLatLng centerPosition;
        private Point centerPositionPixel;
        private Brush foreColorBrush;
        /// <summary>
        /// Map-pixel rectangle the control shows: the control's size, centred on
        /// centerPositionPixel.
        /// </summary>
        private Rectangle viewAreaPixel = Rectangle.Empty;
        /// <summary>
        /// Start position minus current mouse position during a right drag; positive X means the
        /// map is pulled left.
        /// </summary>
        private Point mouseDragOffset;
        private Point mouseDragStartPos;
        private bool mouseIsDragging;
        private bool mouseIsSelecting;
        private Pen positionPen;
        private Point selectionEndScreen;
        /// <summary>
        /// Selection in map-pixel coordinates rather than screen coordinates, so it stays on the
        /// same map area when the view moves.
        /// </summary>
        private Rectangle selectionRectanglePixel;
        private Point selectionStartScreen;
        private OsmTileFetcher tileFetcher;
        private int zoomLevel;

        public MapControlDesktop()
        {
            this.InitializeComponent();

            // initialize our background brush
            backColorBrush = new SolidBrush(BackColor);
            foreColorBrush = new SolidBrush(ForeColor);
            positionPen = new Pen(Color.Blue) { Width = 2f };

            // The control creates and owns this fetcher, reading map sources from MapSources.xml
            // in the application's startup folder.
            this.tileFetcher = new OsmTileFetcher(
                    Path.Combine(Application.StartupPath, "MapSources.xml"),
                    25,
                    5) ;
            this.tileFetcher.NeedInvalidation += new EventHandler(tileFetcher_NeedInvalidation);
        }

        /// <summary>
        /// The fetcher may raise this event off the UI thread, so Invalidate is marshalled to the
        /// control's thread with Invoke.
        /// </summary>
        void tileFetcher_NeedInvalidation(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(this.Invalidate));
            }
            else
           {
                this.Invalidate();
            }
        }

        public PointLatLng CenterPosition
        {
            get
            {
                return centerPosition;
            }
            set
            {
                // Clamping runs after the assignment, so an out-of-range value such as latitude 95
                // is stored as 90 before the pixel position is computed.
                if (centerPosition != value)
                {
                    centerPosition = value;
                    // check bounds
                    if (centerPosition.Lat < -90)
                    {
                        centerPosition.Lat = -90;
                    }
                    else if (centerPosition.Lat > 90)
                    {
                        centerPosition.Lat = 90;
                    }
                    if (centerPosition.Lng < -180)
                    {
                        centerPosition.Lng = -180;
                    }
                    else if (centerPosition.Lng > 180)
                    {
                        centerPosition.Lng = 180;
                    }

                    // calucate new CenterPositionPixel
                    CenterPositionPixel = MapCore.Instance.FromLatLngToPixel(centerPosition, zoomLevel);
                }
            }
        }

        // accessor for the centerpositionpixel
        private Point CenterPositionPixel
        {
            get
            {
                return centerPositionPixel;
            }
            set
            {
                // Recomputes the view area and raises CenterPositionChanged only when the pixel
                // point actually changes. A lat/lng change that rounds to the same pixel raises
                // nothing. Example: centre (1000,800) in a 400x300 control gives a view area at
                // (800,650) of size 400x300.
                if (centerPositionPixel != value)
                {
                    centerPositionPixel = value;

                    // update viewArea
                    this.viewAreaPixel.X = centerPositionPixel.X - Width / 2;
                    this.viewAreaPixel.Y = centerPositionPixel.Y - Height / 2;
                    this.viewAreaPixel.Width = Width;
                    this.viewAreaPixel.Height = Height;

                    Invalidate();
                    this.OnCenterPositionChanged(new EventArgs());
                }
            }
        }

        public Rectangle SelectionRectanglePixel
        {
            get
            {
                return this.selectionRectanglePixel;
            }
            // The mouse handlers write the field directly, so OnMouseUp raises SelectionChanged
            // instead of this setter.
            private set
            {
                if (selectionRectanglePixel != value)
                {
                    selectionRectanglePixel = value;
                    OnSelectionChanged(new EventArgs());
                }
            }
        }

        [Browsable(false)]
        public ITileFetcher TileFetcher
        {
              get
            {
                return tileFetcher;
            }
        }

        public Rectangle ViewAreaPixel
        {
            get
            {
                return this.viewAreaPixel;
            }
        }

        public int ZoomLevel
        {
            get
            {
                return zoomLevel;
            }
            set
            {
                if (zoomLevel != value)
                {
                    zoomLevel = value;
                    // The same lat/lng gives a different pixel point at the new zoom, so the view
                    // area is rebuilt. The pixel selection no longer matches the map, so it is
                    // cleared.
                    CenterPositionPixel = MapCore.Instance.FromLatLngToPixel(centerPosition, zoomLevel);
                    selectionRectanglePixel = Rectangle.Empty;
                    Invalidate();
                }
            }
        }


        #region Events

        public event EventHandler SelectionChanged;
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            EventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler CenterPositionChanged;
        protected virtual void OnCenterPositionChanged(EventArgs e)
        {
            EventHandler handler = CenterPositionChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Right button starts a pan and left button starts a selection. Any other button
            // leaves both flags false, so move and up events do nothing but reset the cursor.
            if (e.Button == MouseButtons.Right)
            {
                this.mouseIsDragging = true;
                this.mouseDragStartPos = new Point(e.X, e.Y);
                this.mouseDragOffset.X = 0;
                this.mouseDragOffset.Y = 0;
                this.Cursor = Cursors.Hand;
            }
            else if (e.Button == MouseButtons.Left)
            {
                this.mouseIsSelecting = true;
                this.selectionStartScreen = new Point(e.X, e.Y);
                this.Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.mouseIsDragging)
            {
                this.mouseDragOffset.X = this.mouseDragStartPos.X - e.X;
                this.mouseDragOffset.Y = this.mouseDragStartPos.Y - e.Y;
                Invalidate();
            }
            else if (this.mouseIsSelecting)
            {
                this.selectionEndScreen = new Point(e.X, e.Y);
                // Normalises the two corners so dragging up or left still gives a positive size.
                // Example: start (50,80) and end (20,100) give location (20,80) and size 30x20.
                // Only the location is shifted into map pixels.
                Point location = new Point(Math.Min(selectionStartScreen.X, selectionEndScreen.X),
                                    Math.Min(selectionStartScreen.Y, selectionEndScreen.Y));
                int width = Math.Abs(selectionStartScreen.X - selectionEndScreen.X);
                int height = Math.Abs(selectionStartScreen.Y - selectionEndScreen.Y);

                this.selectionRectanglePixel = new Rectangle(ScreenPixelToPositionPixel(location), new Size(width, height));
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (this.mouseIsDragging)
            {
                this.mouseIsDragging = false;
                // The drag offset is added to the centre pixel. Example: dragging from (100,100)
                // to (70,90) gives offset (30,10), so the centre moves 30 right and 10 down and
                // the map follows the mouse.
                Point newPixel = new Point(centerPositionPixel.X + this.mouseDragOffset.X, centerPositionPixel.Y + this.mouseDragOffset.Y);
                this.CenterPosition = MapCore.Instance.FromPixelToLatLng(newPixel, this.zoomLevel);
            }
            else if (this.mouseIsSelecting)
            {
                this.selectionEndScreen = new Point(e.X, e.Y);

                // A press and release on the same point counts as a click and clears the
                // selection. SelectionChanged is still raised at the end of every left-button
                // gesture, even when nothing changed.
                if (this.selectionStartScreen == this.selectionEndScreen)
                {
                    this.selectionRectanglePixel = Rectangle.Empty;
                }

                this.mouseIsSelecting = false;
                OnSelectionChanged(new EventArgs());
                Invalidate();
            }
            this.Cursor = Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draw into the backBuffer, using the graphics surface backBufferGfx
            if (!this.mouseIsDragging)
            {
                // clear the background
                backBufferGfx.Clear(BackColor);
                DrawMap(backBufferGfx);
                if (this.selectionRectanglePixel != Rectangle.Empty)
                {
                    DrawSelectionRectangle(this.backBufferGfx);
                }
                // Draw the backBuffer
                e.Graphics.DrawImage(this.backBuffer, 0, 0);
            }
            else
            {
                // Draw while dragging
                DrawMovedMap(e.Graphics, this.backBuffer);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Don't draw our own background         
        }

        /// <summary>
        /// The view area is rebuilt from the unchanged centre pixel because its size follows the
        /// control. The bitmap is sized at least 1x1 because a Bitmap cannot have a zero width or
        /// height, which a minimised control can have.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
             // update viewArea
            this.viewAreaPixel.X =  centerPositionPixel.X - Width / 2;
            this.viewAreaPixel.Y = centerPositionPixel.Y - Height / 2;
            this.viewAreaPixel.Width = Width;
            this.viewAreaPixel.Height = Height;

            // reinitialize the backbuffer
            if (backBuffer != null)
            {
                backBuffer.Dispose();
            }
            if (backBufferGfx != null)
            {
                backBufferGfx.Dispose();
            }
            backBuffer = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1));
            backBufferGfx = Graphics.FromImage(backBuffer);
            Invalidate();
        }

        private void DrawMap(Graphics g)
        {
            List<Point> areaTileList = MapCore.Instance.GetAreaTileList(viewAreaPixel, zoomLevel);
            if (areaTileList.Count > 0)
            {
             
                // Draw tiles
                Point mapOffset = new Point();
                // The offset is where the first tile in the list lands on screen: its pixel from
                // FromTileXYToPixel minus the view origin. Every other tile is placed from its
                // column and row difference to that first tile.
                mapOffset.X =  MapCore.Instance.FromTileXYToPixel(areaTileList[0]).X - viewAreaPixel.X;
                mapOffset.Y =  MapCore.Instance.FromTileXYToPixel(areaTileList[0]).Y - viewAreaPixel.Y;
                for (int i = 0; i < areaTileList.Count; i++)
                {
                    Point thisPoint = new Point();

                 // Example: with TileSize 256 wide, a tile two columns right of the first tile is
                 // drawn 512 pixels to the right of it.
                 thisPoint.X = mapOffset.X + ((areaTileList[i].X - areaTileList[0].X) * MapCore.Instance.TileSize.Width);
                 thisPoint.Y = mapOffset.Y + ((areaTileList[i].Y - areaTileList[0].Y) * MapCore.Instance.TileSize.Height);

                    try
                    {
                        // A null tile is skipped and leaves the background colour. An exception
                        // from GetTile ends the loop, so the remaining tiles in the list are not
                        // drawn in this paint.
                        Image tile = tileFetcher.GetTile(areaTileList[i], zoomLevel);
                        if (tile != null)
                        {
                         g.DrawImage(tile, thisPoint.X, thisPoint.Y);
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }



        private void DrawMovedMap(Graphics g, Image map)
        {
            // The old image is drawn shifted opposite to the offset. The strips it uncovers are
            // then filled with the background colour.
            g.DrawImage(this.backBuffer, -mouseDragOffset.X, -mouseDragOffset.Y);

            // fill up the rest
            Rectangle rightRect = Rectangle.Empty;
            Rectangle bottomRect = Rectangle.Empty;

            if (this.mouseDragOffset.X > 0)
            {
                // Example: offset X of 30 uncovers a 30-pixel strip at the right edge, and offset
                // X of -30 uncovers one at the left.
                rightRect = new Rectangle(Width - this.mouseDragOffset.X, 0, this.mouseDragOffset.X, Height);
            }
            else if (this.mouseDragOffset.X < 0)
            {
                rightRect = new Rectangle(0, 0, -this.mouseDragOffset.X, Height);
            }
            if (this.mouseDragOffset.Y > 0)
            {
                bottomRect = new Rectangle(0, Height - this.mouseDragOffset.Y, Width, this.mouseDragOffset.Y);
            }
            else if (this.mouseDragOffset.Y < 0)
            {
                bottomRect = new Rectangle(0, 0, Width, -this.mouseDragOffset.Y);
            }

            g.FillRectangle(backColorBrush, rightRect);
            g.FillRectangle(backColorBrush, bottomRect);
        }


        private void DrawSelectionRectangle(Graphics g)
        {
            // Converts the stored map-pixel corner back to screen coordinates, so the rectangle
            // follows the map after a pan.
            Point pOffset = PositionPixelToScreenPixel(this.selectionRectanglePixel.Location);
            Rectangle rectSel = new Rectangle (pOffset.X, pOffset.Y,
                            this.selectionRectanglePixel.Width,
                            this.selectionRectanglePixel.Height);
            g.DrawRectangle(this.positionPen, rectSel);
        }

        public Point PositionPixelToScreenPixel(Point p)
        {
            // Points outside the view area give screen points outside the control.
            return new Point(p.X - this.viewAreaPixel.X, p.Y - this.viewAreaPixel.Y);
        }

        Rectangle IMapControl.ClientRectangle
        {
            get
            {
                return this.ClientRectangle;
            }
        }

        /// <summary>
        /// Inverse of PositionPixelToScreenPixel: adds the view-area origin to a screen point.
        /// </summary>
        private Point ScreenPixelToPositionPixel(Point p)
        {
            return new Point(this.viewAreaPixel.X + p.X, this.viewAreaPixel.Y + p.Y);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            if (disposing)
            {
                // The control made its fetcher, so it unhooks and disposes it.
                this.tileFetcher.NeedInvalidation -= new EventHandler(tileFetcher_NeedInvalidation);
                this.tileFetcher.Dispose();
                if (backBufferGfx != null)
                {
                    backBufferGfx.Dispose();
                }
                if (backBuffer != null)
                {
                    backBuffer.Dispose();
                }
                backColorBrush.Dispose();
                foreColorBrush.Dispose();
                positionPen.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MapControlDesktop
            // 
            this.ResumeLayout(false);

        }




    }
}
