/*
 * Draws an altitude profile of a track on a gradient background with a border, and labels it with
 * the highest altitude, the lowest altitude and the total distance. Everything is drawn to an
 * off-screen bitmap that OnResize recreates at the client size. OnPaint fills that bitmap with the
 * background, then the graph line, then the labels, and copies it to the screen in one call. The
 * Track setter subscribes to the track's PointAdded event, so each new point triggers a repaint,
 * and most appearance setters also invalidate the control. Metric or imperial units change only
 * the label text, not the graph's shape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using UILibrary;
using MiteVia.Properties;

namespace MiteVia.Map
{
    public partial class TrackGraphControl : Control, IControlBackground
    {
        /// <summary>
        /// Default gradient settings; the gradient runs from startColorValue to endColorValue in
        /// the area left between the two offset bands.
        /// </summary>
        private Color endColorValue = Color.Blue;
        private GradientFill.FillDirection fillDirectionValue = GradientFill.FillDirection.TopToBottom;
        private Color startColorValue = Color.Red;
        /// <summary>
        /// Read once by the constructor to build boarderPen; later changes go through BoarderColor,
        /// which recolours that same pen.
        /// </summary>
        private Color boarderColor = Color.Black;

        /// <summary>
        /// The pens and brush created here are kept for the life of the control. BoarderColor and
        /// GraphColor recolour them in place rather than replacing them.
        /// </summary>
        public TrackGraphControl()
            : base()
        {
            InitializeComponent();

            boarderPen = new Pen(boarderColor);
            graphPen = new Pen(Color.Blue, 2);
            textBrush = new SolidBrush(Color.Black);
        }

        /// <summary>
        /// The off-screen image and its Graphics are created and replaced together in OnResize.
        /// Painting relies on a resize with a non-zero client size having created them first.
        /// </summary>
        private Image backBuffer;
        private Graphics backBufferGfx;

        #region Paint methods

        /// <summary>
        /// Later draws cover earlier ones, so the labels sit over the graph line and the line over
        /// the background. Clearing with the parent's colour first leaves that colour wherever the
        /// background draws nothing, such as the pixels outside the cut corners.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Clear
            backBufferGfx.Clear(Parent.BackColor);

            // Draw on back buffer
            DrawBackground(backBufferGfx);
            DrawGraph(backBufferGfx);
            DrawLabels(backBufferGfx);

            // Draw backbuffer
            pe.Graphics.DrawImage(backBuffer, 0, 0);
        }

        /// <summary>
        /// Left empty so no separate erase happens before OnPaint, which repaints the whole client
        /// area from the back buffer.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnResize(EventArgs e)
        {
            // A Bitmap can't be created with a zero width or height, so zero-sized layouts keep
            // the previous buffer.
            if (ClientSize.Width > 0 && ClientSize.Height > 0)
            {
                // The old buffer and its Graphics are disposed before new ones sized to the client
                // area replace them. Any image obtained earlier through BackImage is therefore
                // disposed after a resize.
                if (backBuffer != null)
                    backBuffer.Dispose();

                if (backBufferGfx != null)
                    backBufferGfx.Dispose();

                backBuffer = new Bitmap(ClientSize.Width, ClientSize.Height);
                backBufferGfx = Graphics.FromImage(backBuffer);

                base.OnResize(e);
                Invalidate();
            }
        }

        /// <summary>
        /// With at least two points, writes the maximum altitude at the top left, the minimum at
        /// the bottom left and the distance at the bottom right; otherwise writes only the profile
        /// caption.
        /// </summary>
        private void DrawLabels(Graphics gr)
        {
            if (track != null && track.Points.Count > 1)
            {
                double maxAlt, minAlt;
                float dist;
                string altUnits, distUnits;

                // Altitudes are taken as metres and distance as kilometres. The imperial branch
                // converts them at 3.281 feet per metre and 0.621 miles per kilometre.
                if (displayUnits == MiteVia.Units.Metric)
                {
                    maxAlt = track.MaxAltitude;
                    minAlt = track.MinAltitude;
                    dist = track.Distance;
                    altUnits = "m";
                    distUnits = "km";
                }
                else
                {
                    maxAlt = track.MaxAltitude * 3.281;
                    minAlt = track.MinAltitude * 3.281;
                    dist = track.Distance * 0.621f;
                    altUnits = "ft";
                    distUnits = "mi";
                }

                // Offsets from the bottom and right edges are multiplied by
                // DeviceProperties.ScaleFactor, so they grow with the screen scale.
                using (Font f = new Font("Tahoma", 5, FontStyle.Regular))
                {
                    gr.DrawString(maxAlt.ToString("F0") + altUnits, f, textBrush, 2, 0);
                    gr.DrawString(minAlt.ToString("F0") + altUnits, f, textBrush, 2, Height - (int)(18 * DeviceProperties.ScaleFactor));

                    // Below one display unit, the distance is shown in the smaller unit, computed
                    // from the raw kilometre value: 0.25 km gives "250m", and in imperial 0.4 km
                    // gives 0.4 * 3281 = 1312.4, shown as "1312ft". Larger distances get fewer
                    // decimals as they grow: 3.456 gives "3.46", 45.67 gives "45.7" and 123.4
                    // gives "123". The small-unit text is placed 34 scaled pixels from the right
                    // edge, and the others 50.
                    if (dist < 1)
                    {
                        if (displayUnits == MiteVia.Units.Metric)
                            gr.DrawString((track.Distance * 1000).ToString("000") + "m", f, textBrush,
                                Width - (int)(34 * DeviceProperties.ScaleFactor), Height - (int)(18 * DeviceProperties.ScaleFactor));
                        else
                            gr.DrawString((track.Distance * 3281).ToString("000") + "ft", f, textBrush,
                                Width - (int)(34 * DeviceProperties.ScaleFactor), Height - (int)(18 * DeviceProperties.ScaleFactor));
                    }
                    else if (dist < 10)
                        gr.DrawString(dist.ToString("F2") + distUnits, f, textBrush,
                            Width - (int)(50 * DeviceProperties.ScaleFactor), Height - (int)(18 * DeviceProperties.ScaleFactor));
                    else if (dist < 100)
                        gr.DrawString(dist.ToString("F1") + distUnits, f, textBrush,
                            Width - (int)(50 * DeviceProperties.ScaleFactor), Height - (int)(18 * DeviceProperties.ScaleFactor));
                    else
                        gr.DrawString(dist.ToString("F0") + distUnits, f, textBrush,
                            Width - (int)(50 * DeviceProperties.ScaleFactor), Height - (int)(18 * DeviceProperties.ScaleFactor));
                }
            }
            else
                gr.DrawString(Translation.AltitudeProfile + ":", base.Font, textBrush, 4, 2);
        }

        /// <summary>
        /// Plots one point per trackpoint, with x taken from the distance along the track and y
        /// from the altitude, inside a 4 px margin on every side. The y axis is inverted so the
        /// highest altitude is at the top: with Height 108, max 200 and min 100, an altitude of 150
        /// gives (200 - 150) / 100 * 100 + 4 = 54.
        /// </summary>
        private void DrawGraph(Graphics gr)
        {
            if (track != null)
            {
                List<Point> points = new List<Point>();

                int x;
                int y;

                foreach (Trackpoint point in track.Points)
                {
                    // For example, on a 108 px wide control, a point halfway along the track lands
                    // at x = 0.5 * 100 + 4 = 54.
                    // A track of zero length stays at the left edge.
                    x = track.Distance > 0 ? (int)(point.Distance / track.Distance * (Width - 8)) + 4 : 4;
                    // When max and min altitude are equal, the flat profile is drawn at half height.
                    y = track.MaxAltitude > track.MinAltitude ? (int)((track.MaxAltitude - point.Altitude) / (track.MaxAltitude - track.MinAltitude) * (Height - 8)) + 4 : Height / 2;

                    points.Add(new Point(x, y));
                }

                // A single point forms no line segment, so tracks with fewer than two points draw
                // nothing.
                if (points.Count > 1)
                    gr.DrawLines(graphPen, points.ToArray());
            }
        }

        /// <summary>
        /// Paints the solid start band, the gradient, the solid end band and then the border.
        /// Offsets are fractions of the width or height. LeftToRight lays them out
        /// horizontally; TopToBottom lays them out vertically.
        /// </summary>
        private void DrawBackground(Graphics gr)
        {
            // One brush is used for both bands: it starts as StartColor, is recoloured to EndColor
            // for the end band, and is disposed at the end.
            SolidBrush bandBrush = new SolidBrush(StartColor);

            if (startOffsetValue > 0)
            {
                if (fillDirectionValue == GradientFill.FillDirection.LeftToRight)
                {

                    // With rounded corners, the bands are inset by one pixel from the outer edges
                    // so they stay inside the border lines.
                    if (roundCorners)
                        gr.FillRectangle(bandBrush, 1, 1, (int)(startOffsetValue * Width), Height - 2);
                    else
                        gr.FillRectangle(bandBrush, 0, 0, (int)(startOffsetValue * Width), Height);
                }
                else
                {
                    if (roundCorners)
                        gr.FillRectangle(bandBrush, 1, 1, Width - 2, (int)(startOffsetValue * Height));
                    else
                        gr.FillRectangle(bandBrush, 0, 0, Width, (int)(startOffsetValue * Height));
                }
            }

            // Worked example for LeftToRight with Width 100, StartOffset 0.1 and EndOffset 0.2.
            // The start band covers x 0 to 10, the gradient starts at x 10 with width 100 - 10 -
            // 20 = 70, and the end band starts at x 80 with width 20. An offset sum of 1 or more
            // leaves no width for the gradient.
            Rectangle brushRect = ClientRectangle;

            if (fillDirectionValue == GradientFill.FillDirection.LeftToRight)
            {
                brushRect.X = (int)(startOffsetValue * Width);
                brushRect.Width = brushRect.Width - (int)(startOffsetValue * Width) -
                    (int)(endOffsetValue * Width);
            }
            else
            {
                brushRect.Y = (int)(startOffsetValue * Height);
                brushRect.Height = brushRect.Height - (int)(startOffsetValue * Height) -
                    (int)(endOffsetValue * Height);
            }

            // Where the gradient rectangle touches an outer edge, it is pulled in by one pixel on
            // that side, keeping the fill inside the one-pixel border.
            if (roundCorners)
            {

                if (brushRect.X == 0)
                {
                    brushRect.X += 1;
                    brushRect.Width -= 1;
                }
                if (brushRect.X + brushRect.Width == ClientRectangle.Width)
                    brushRect.Width -= 1;

                if (brushRect.Y == 0)
                {
                    brushRect.Y += 1;
                    brushRect.Height -= 1;
                }
                if (brushRect.Y + brushRect.Height == ClientRectangle.Height)
                    brushRect.Height -= 1;
            }

            GradientFill.Fill(gr, brushRect, startColorValue, endColorValue, fillDirectionValue);

            // The end band starts where the gradient rectangle ends, so its position depends on
            // the insets applied above.
            if (endOffsetValue > 0)
            {
                bandBrush.Color = EndColor;
                if (fillDirectionValue == GradientFill.FillDirection.LeftToRight)
                {
                    if (roundCorners)
                        gr.FillRectangle(bandBrush, brushRect.X + brushRect.Width, 1, (int)(endOffsetValue * Width), Height - 2);
                    else
                        gr.FillRectangle(bandBrush, brushRect.X + brushRect.Width, 0, (int)(endOffsetValue * Width), Height);
                }
                else
                {
                    if (roundCorners)
                        gr.FillRectangle(bandBrush, 1, brushRect.Y + brushRect.Height, Width - 2, (int)(endOffsetValue * Height) - 1);
                    else
                        gr.FillRectangle(bandBrush, 0, brushRect.Y + brushRect.Height, Width, (int)(endOffsetValue * Height));
                }
            }

            // Resets to the full client area for the border, discarding the gradient insets.
            brushRect = ClientRectangle;

            if (roundCorners)
            {
                // Each edge stops two pixels short of the corners, and the diagonal strokes below
                // join the edges, giving bevelled corners instead of square ones.
                gr.DrawLine(boarderPen, 0, 2, 0, brushRect.Height - 3);
                gr.DrawLine(boarderPen, 2, 0, brushRect.Width - 3, 0);
                gr.DrawLine(boarderPen, 2, brushRect.Height - 1, brushRect.Width - 3, brushRect.Height - 1);
                gr.DrawLine(boarderPen, brushRect.Width - 1, 2, brushRect.Width - 1, brushRect.Height - 3);

                // Corners
                gr.DrawLine(boarderPen, 0, 2, 2, 0);
                gr.DrawLine(boarderPen, brushRect.Width - 3, 0, brushRect.Width - 1, 2);
                gr.DrawLine(boarderPen, 0, brushRect.Height - 3, 2, brushRect.Height - 1);
                gr.DrawLine(boarderPen, brushRect.Width - 3, brushRect.Height - 1, brushRect.Width - 1, brushRect.Height - 3);
            }
            else
            {
                // DrawRectangle covers Width + 1 by Height + 1 pixels, so one is subtracted to
                // keep the right and bottom edges inside the control.
                brushRect.Width -= 1;
                brushRect.Height -= 1;

                gr.DrawRectangle(boarderPen, brushRect);
            }
            bandBrush.Dispose();
        }
        #endregion

        /// <summary>
        /// Only the label text depends on this value; the graph is drawn from raw altitudes and
        /// distances either way.
        /// </summary>
        public Units DisplayUnits
        {
            get { return displayUnits; }
            set
            {
                if (displayUnits != value)
                {
                    displayUnits = value;
                    Invalidate();
                }
            }
        }

        private Track track;
        private Pen graphPen;
        private Brush textBrush;
        Units displayUnits;

        public Track Track
        {
            get { return track; }
            set
            {
                // Assigning the same track again does nothing. Otherwise the handler moves from
                // the old track to the new one, so only the current track's point additions cause
                // repaints.
                if (track != value)
                {
                    // Remove PointAdded event in case there was a previous track
                    if (track != null)
                        track.PointAdded -= new EventHandler(track_PointAdded);

                    // Set new track
                    track = value;

                    // Setup events
                    if (track != null)
                        track.PointAdded += new EventHandler(track_PointAdded);

                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Redraws the whole control so the graph and labels include the new point.
        /// </summary>
        private void track_PointAdded(object sender, EventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// Recolours the existing pen, which DrawBackground uses for every border line.
        /// </summary>
        public Color BoarderColor
        {
            get { return boarderColor; }
            set
            {
                if (boarderColor != value)
                {
                    boarderColor = value;
                    if (boarderPen != null)
                        boarderPen.Color = value;
                    this.Invalidate();
                }
            }
        }

        #region IControlBackground functions

        /// <summary>
        /// Returns the back buffer itself, which holds the last painted frame.
        /// </summary>
        public Image BackImage
        {
            get { return backBuffer; }
        }

        public Color EndColor
        {
            get
            {
                return this.endColorValue;
            }

            set
            {
                this.endColorValue = value;
                this.Invalidate();
            }
        }

        public float EndOffset
        {
            get
            {
                return this.endOffsetValue;
            }

            set
            {
                this.endOffsetValue = value;
                this.Invalidate();
            }
        }

        public GradientFill.FillDirection FillDirection
        {
            get
            {
                return this.fillDirectionValue;
            }

            set
            {
                this.fillDirectionValue = value;
                this.Invalidate();
            }
        }

        public bool RoundCorners
        {
            get { return roundCorners; }
            set { roundCorners = value; }
        }

        public Color StartColor
        {
            get
            {
                return this.startColorValue;
            }

            set
            {
                this.startColorValue = value;
                this.Invalidate();
            }
        }

        public float StartOffset
        {
            get
            {
                return this.startOffsetValue;
            }

            set
            {
                this.startOffsetValue = value;
                this.Invalidate();
            }
        }
        #endregion

        bool roundCorners;
        float endOffsetValue = 0;
        float startOffsetValue = 0;
        Pen boarderPen;

        #region Properties

        /// <summary>
        /// Reads and writes the pen's own colour, so graphPen is the only place the graph colour is
        /// stored.
        /// </summary>
        public Color GraphColor
        {
            get { return graphPen.Color; }
            set
            {
                if (graphPen.Color != value)
                {
                    graphPen.Color = value;
                    Invalidate();
                }
            }
        }

        #endregion
    }
}
