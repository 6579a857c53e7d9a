/*
 * A Windows Forms map view that composes map tiles, a GPS marker and overlays into an off-screen
 * bitmap, then stretches that bitmap over the control in OnPaint. Position, zoom and scale setters
 * convert latitude/longitude to world pixels at the current zoom through MapCore. They recompute
 * viewAreaPixel and call RenderMap, which redraws the whole back buffer and invalidates. Rendering
 * starts suspended, so RenderMap only records a pending request until ResumeMapRendering is
 * called. The back buffer is created in OnResize. Dragging shifts the existing buffer on screen
 * until mouse up moves the center, and tile fetcher notifications re-render on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Imaging = System.Drawing.Imaging;
using MiteVia.Map;
using UILibrary;

namespace MiteVia.Map
{
	public class MapControl : ControlEx, IMapControl
	{
		/// <summary>
		/// Used with Invoke to run RenderMap on the UI thread when the tile fetcher signals from
		/// another thread.
		/// </summary>
		private delegate void RenderMapDelegate();
		
		/// <summary>
		/// Raised from OnMouseUp only when the button is released without a drag.
		/// </summary>
		public event MouseEventHandler	MouseClick;
		/// <summary>
		/// Raised by DrawMap when a pass draws no tile at all.
		/// </summary>
		public event EventHandler		NoTileAvailable;

		private IContainer	components = null;
		
		private PointLatLng		actualGpsPosition = PointLatLng.Empty;
		private Point			actualGpsPositionPixel = Point.Empty;
		/// <summary>
		/// A negative heading means no heading, and the marker is drawn as a cross. drawnGpsHeading
		/// keeps the last heading actually drawn, for the 10-degree redraw threshold.
		/// </summary>
		private double			actualGpsHeading = -100;
		private double			drawnGpsHeading = -100;

		private bool		autoscroll = true;
		private PointLatLng centerPosition;

		/// <summary>
		/// World pixel coordinates of centerPosition at the current zoomLevel.
		/// </summary>
		private Point		centerPositionPixel;
		/// <summary>
		/// Sized in map pixels, which is the control size divided by scaleFactor: a 480x640 control
		/// at scale 2 gets a 240x320 buffer, stretched back in OnPaint.
		/// </summary>
		private Image		backBuffer = null;

		private Graphics	backBufferGfx = null;
		private Brush		backColorBrush = null;
		private Brush		foreColorBrush = null;

		/// <summary>
		/// Starts true, so no drawing happens before ResumeMapRendering. RenderMap calls in between
		/// only set mapRenderingPending.
		/// </summary>
		private bool		mapRenderingSuspended = true;
		private bool		mapRenderingPending = false;

		/// <summary>
		/// Drag start minus current position, in screen pixels. Dragging the pointer left gives a
		/// positive X.
		/// </summary>
		private Point		mouseDragOffset;
		private Point		mouseDragStartPos;
		private bool		mouseIsDragging = false;

		private List<IOverlay>	overlays = null;
		
		/// <summary>
		/// Three reused vertices for the heading arrow: a tip and two base corners.
		/// </summary>
		private Point[]			positionArrow = null;
		private Brush			positionBrush = null;
		private Pen				positionPen = null;

		private RenderMapDelegate renderMapDele;
		
		/// <summary>
		/// Screen pixels per map pixel.
		/// </summary>
		private double				scaleFactor = 1d;
		private ITileFetcher		tileFetcher = null;

		private Pen				rulerPenBlack = null;
		private Pen				rulerPenWhite = null;

		/// <summary>
		/// The world-pixel rectangle shown, centered on centerPositionPixel and sized
		/// control/scaleFactor.
		/// </summary>
		private Rectangle		viewAreaPixel = Rectangle.Empty;
		private int				zoomLevel = 1;


		#region Constructor/Destructor

		public MapControl()
		{
			InitializeComponent();

			// Created once from the colors at construction. Later BackColor or ForeColor changes
			// do not reach these brushes.
			backColorBrush = new SolidBrush(BackColor);
			foreColorBrush = new SolidBrush(ForeColor);

			positionPen = new Pen(Color.Blue, 3f);
			// Ruler pens scale with DeviceProperties.ScaleFactor, unlike the marker pen.
			rulerPenBlack = new Pen(Color.Black, 8f * DeviceProperties.ScaleFactor);
			rulerPenWhite = new Pen(Color.White, 4f * DeviceProperties.ScaleFactor);

			positionBrush = new SolidBrush(Color.Blue);
			positionArrow = new Point[3];

			this.renderMapDele = new RenderMapDelegate(RenderMap);
		}

		#endregion

		#region Properties

		private Units		displayUnits = Units.Metric;
		public Units DisplayUnits
		{
			get { return displayUnits; }
			set
			{
				if (displayUnits != value)
				{
					displayUnits = value;
					// Only a repaint is needed: the units are used by DrawZoomInfo during OnPaint,
					// not by the back buffer.
					this.Invalidate();
				}
			}
		}

		public double ActualGpsHeading
		{
			get { return actualGpsHeading; }
			set
			{
				if (actualGpsHeading != value)
				{
					actualGpsHeading = value;

					// redraw only when the heading differs by more than 10 degrees from the drawn one
					if (actualGpsHeading > drawnGpsHeading + 10 ||
						actualGpsHeading < drawnGpsHeading - 10)
					{
						// draw only if point is visible
						if (viewAreaPixel.Contains(actualGpsPositionPixel))
						{
							RenderMap();
						}
					}
				}
			}
		}

		public PointLatLng ActualGpsPosition
		{
			get { return actualGpsPosition; }
			set
			{
				if (actualGpsPosition != value)
				{
					// True for the first fix. If that fix maps onto the current center pixel, the
					// recentering below renders nothing, so the marker is rendered explicitly
					// here.
					bool needRendering = (actualGpsPosition == PointLatLng.Empty);

					actualGpsPosition = value;

					if (autoscroll &&
						actualGpsPosition != PointLatLng.Empty)
					{
						// draw only if point is visible or not already centered
						actualGpsPositionPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(actualGpsPosition, zoomLevel); 
						if (actualGpsPositionPixel == centerPositionPixel)
						{
							if (needRendering)
							{
								RenderMap();
							}
						}

						CenterPosition = actualGpsPosition;
					}
					else if (actualGpsPosition != PointLatLng.Empty)
					{
						// Without autoscroll, the property setter renders only if the marker is
						// inside the view.
						ActualGpsPositionPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(actualGpsPosition, zoomLevel);
					}
					else
					{
						// Clearing the fix sets Point.Empty, which the property treats as a reason
						// to re-render and erase the marker.
						ActualGpsPositionPixel = Point.Empty;
					}
				}
			}
		}

		public Point ActualGpsPositionPixel
		{
			get { return actualGpsPositionPixel; }
			private set
			{
				if (actualGpsPositionPixel != value)
				{
					actualGpsPositionPixel = value;

					if (viewAreaPixel.Contains(actualGpsPositionPixel) ||
						actualGpsPositionPixel == Point.Empty)
					{
						RenderMap();
					}
				}
			}
		}

		public bool Autoscroll
		{
			get { return autoscroll; }
			set
			{
				if (autoscroll != value)
				{
					autoscroll = value;
					// Turning autoscroll back on jumps straight to the current fix.
					if (autoscroll &&
						actualGpsPosition != PointLatLng.Empty)
					{
						CenterPosition = actualGpsPosition;
					}
				}
			}
		}

		public PointLatLng CenterPosition
		{
			get { return centerPosition; }
			set
			{
				if (centerPosition != value)
				{
					centerPosition = value;

					// constrain to the valid coordinate range
					if (centerPosition.Lat < -90) centerPosition.Lat = -90;
					else if (centerPosition.Lat > 90) centerPosition.Lat = 90;

					if (centerPosition.Lng < -180) centerPosition.Lng = -180;
					else if (centerPosition.Lng > 180) centerPosition.Lng = 180;
					
					// Renders only if the resulting world pixel differs from the current one.
					CenterPositionPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(centerPosition, zoomLevel);
				}

			}
		}

		public Point CenterPositionPixel
		{
			get { return centerPositionPixel; }
			private set
			{
				if (centerPositionPixel != value)
				{
					centerPositionPixel = value;
					// Example: center (1000,800), control 480x640, scale 2 gives origin (880,640)
					// and size 240x320. OnResize uses the same formula.
					viewAreaPixel.X = centerPositionPixel.X - (int)(this.Width / 2d / scaleFactor);
					viewAreaPixel.Y = centerPositionPixel.Y - (int)(this.Height / 2d / scaleFactor);
					viewAreaPixel.Width = (int)(this.Width / scaleFactor);
					viewAreaPixel.Height = (int)(this.Height / scaleFactor);
					RenderMap();
				}
			}
		}

		public List<IOverlay> Overlays
		{
			get { return overlays; }
			// Overlays draw and receive clicks in list order. Assigning the list does not
			// re-render.
			set { overlays = value; }
		}

		public double ScaleFactor
		{
			get { return scaleFactor; }
			set
			{
				if (scaleFactor != value)
				{
					scaleFactor = value;
					// OnResize rebuilds the back buffer at the new scale and re-renders.
					OnResize(EventArgs.Empty);
				}
			}
		}

		public ITileFetcher TileFetcher
		{
			get { return tileFetcher; }
			set
			{
				if (tileFetcher != value)
				{
					// The control owns the fetcher: the previous one is unhooked and disposed when
					// replaced. Assigning a fetcher does not itself re-render.
					if (tileFetcher != null)
					{
						tileFetcher.NeedInvalidation -= new EventHandler(tileFetcher_NeedInvalidation);
						tileFetcher.Dispose();
					}

					tileFetcher = value;
					if (tileFetcher != null)
					{
						tileFetcher.NeedInvalidation += new EventHandler(tileFetcher_NeedInvalidation);
					}
				}
			}
		}

		public Rectangle ViewAreaPixel
		{
			get { return viewAreaPixel; }
		}

		public int ZoomLevel
		{
			get { return zoomLevel; }
			set
			{
				if (zoomLevel != value)
				{
					zoomLevel = value;
					if (actualGpsPosition != PointLatLng.Empty)
					{
						// The field is set directly; the single render happens through
						// CenterPositionPixel below.
						actualGpsPositionPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(actualGpsPosition, zoomLevel);
					}
					// The geographic center stays the same; only its pixel position changes with
					// zoom.
					CenterPositionPixel = Singleton<MapCore>.Instance.FromLatLngToPixel(centerPosition, zoomLevel);
				}
			}
		}

		#endregion
		
		#region IMapControl implementation
		
		Rectangle IMapControl.ClientRectangle
		{
			get { return ClientRectangle; }
		}
		
		#endregion

		/// <summary>
		/// World pixel to back-buffer pixel, without scaleFactor. Example: world (1000,800) with
		/// view origin (880,640) gives (120,160).
		/// </summary>
		public Point PositionPixelToScreenPixel(Point p)
		{
			return new Point(
				p.X - viewAreaPixel.X,
				p.Y - viewAreaPixel.Y);
		}

		// forces a complete redraw - should not be called unless nescessary
		public void RenderMap()
		{
			// Suspended: remember the request so ResumeMapRendering can replay it.
			if (mapRenderingSuspended)
			{
				mapRenderingPending = true;
				return;
			}
			
			// Tiles first, then the marker, then overlays on top.
			backBufferGfx.Clear(BackColor);
			DrawMap(backBufferGfx);
			DrawActualGpsPosition(backBufferGfx);
			DrawOverlays(backBufferGfx);
			mapRenderingPending = false;
			// Triggers OnPaint, which copies the finished buffer to the screen.
			base.Invalidate();
		}
		
		public void ResumeMapRendering()
		{
			mapRenderingSuspended = false;
			if (mapRenderingPending)
			{
				RenderMap();
			}
		}

		public PointLatLng ScreenPixelToLatLng(Point p)
		{
			// Inverse of the screen mapping. Example: screen (100,50), scale 2, origin (880,640)
			// gives world (930,665).
			return Singleton<MapCore>.Instance.FromPixelToLatLng(
				(int)(p.X / scaleFactor) + viewAreaPixel.X,
				(int)(p.Y / scaleFactor) + viewAreaPixel.Y,
				zoomLevel);
		}

		public void SuspendMapRendering()
		{
			// Does not clear mapRenderingPending, so a request from before suspension is still
			// replayed on resume.
			mapRenderingSuspended = true;
		}

		protected virtual void OnMouseClick(MouseEventArgs e)
		{
			if (MouseClick != null)
			{
				MouseClick(this, e);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			#region ContextMenu

			// Mouse down only handles the context menu. Drag tracking starts in OnMouseMove.
			if (CheckContext(e, this, Handle))
			{
				ShowContext(this, new ContextPopupEventArgs(e.X, e.Y));
			}

			#endregion
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// The drag starts at the first move with a button held, and that move's position
			// becomes the start. The mouse-down point is not used.
			if (mouseIsDragging == false &&
				e.Button != MouseButtons.None)
			{
				mouseIsDragging = true;
				mouseDragStartPos = new Point(e.X, e.Y);
				mouseDragOffset.X = 0;
				mouseDragOffset.Y = 0;
			}
			else if (mouseIsDragging == true)
			{
				mouseDragOffset.X = mouseDragStartPos.X - e.X;
				mouseDragOffset.Y = mouseDragStartPos.Y - e.Y;
				// Only repaints. During a drag, OnPaint shifts the existing buffer instead of
				// re-rendering.
				Invalidate();
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (mouseIsDragging)
			{
				// A drag over 50 screen pixels on either axis turns autoscroll off, so the map
				// stops following the GPS fix. Smaller drags still move the center.
				if (Math.Abs(mouseDragOffset.X) > 50 ||
					Math.Abs(mouseDragOffset.Y) > 50)
				{
					Autoscroll = false;
				}

				mouseIsDragging = false;
				// Converts the screen offset to map pixels. Example: offset (60,-20) at scale 2
				// moves the center by (30,-10).
				Point positionPixel = new Point(
					centerPositionPixel.X + (int)(mouseDragOffset.X / scaleFactor),
					centerPositionPixel.Y + (int)(mouseDragOffset.Y / scaleFactor));

				CenterPosition = Singleton<MapCore>.Instance.FromPixelToLatLng(positionPixel, zoomLevel);
			}
			else
			{
				// A click without a drag raises MouseClick. Overlays are then tested in order, and
				// the first one that returns true stops the loop.
				OnMouseClick(e);

				if (overlays != null)
				{
					foreach (IOverlay overlay in overlays)
					{
						if (overlay.ClickTest(new Point(e.X, e.Y)))
						{
							break;
						}
					}
				}
			}
		}

		protected virtual void OnNoTileAvailable(EventArgs e)
		{
			if (NoTileAvailable != null)
			{
				NoTileAvailable(this, e);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// While dragging, the shifted buffer is painted and the scale ruler is left out.
			if (!mouseIsDragging)
			{
				Rectangle target = new Rectangle(0, 0, this.Width, this.Height);
				Rectangle source = new Rectangle(0, 0, backBuffer.Width, backBuffer.Height);
				// Stretches the buffer, sized Width/scale by Height/scale, over the whole control.
				e.Graphics.DrawImage(backBuffer, target, source, GraphicsUnit.Pixel);
				DrawZoomInfo(e.Graphics);
			}
			else
			{
				DrawMovedMap(e.Graphics, backBuffer);
			}
		}

		// ignore the whole background clearing
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void OnResize(EventArgs e)
		{
			viewAreaPixel.X = centerPositionPixel.X - (int)(this.Width / 2d / scaleFactor);
			viewAreaPixel.Y = centerPositionPixel.Y - (int)(this.Height / 2d / scaleFactor);
			viewAreaPixel.Width = (int)(this.Width / scaleFactor);
			viewAreaPixel.Height = (int)(this.Height / scaleFactor);

			if (backBuffer != null)
			{
				backBuffer.Dispose();
			}

			if (backBufferGfx != null)
			{
				backBufferGfx.Dispose();
			}

			// 32-bit RGB: Mono's libgdiplus cannot draw into RGB565.
			backBuffer = new Bitmap((int)(Width / scaleFactor), (int)(Height / scaleFactor), System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			backBufferGfx = Graphics.FromImage(backBuffer);

			// If rendering is suspended, this only marks a render as pending.
			RenderMap();
		}

		private void DrawActualGpsPosition(Graphics g)
		{
			if (actualGpsPosition != PointLatLng.Empty)
			{
				Point positionPixel = PositionPixelToScreenPixel(actualGpsPositionPixel);
				// Example: heading 90 gives sin 1 and cos 0, so the tip is (x+20,y) and the base
				// corners are (x,y+8) and (x,y-8). Heading 0 points up.
				if (ClientRectangle.Contains(positionPixel))
				{
					// Recorded only when the marker is inside the client area; the
					// ActualGpsHeading setter compares against it.
					drawnGpsHeading = actualGpsHeading;
					if (actualGpsHeading >= 0)
					{
						double sin = Math.Sin(actualGpsHeading * Math.PI / 180);
						double cos = Math.Cos(actualGpsHeading * Math.PI / 180);
						positionArrow[1] = new Point(
							(int)(positionPixel.X + 20 * sin),
							(int)(positionPixel.Y - 20 * cos));
						positionArrow[0] = new Point(
							(int)(positionPixel.X + 8 * cos),
							(int)(positionPixel.Y + 8 * sin));
						positionArrow[2] = new Point(
							(int)(positionPixel.X - 8 * cos),
							(int)(positionPixel.Y - 8 * sin));

						g.FillPolygon(positionBrush, positionArrow);
					}
					else
					{
						g.DrawLine(positionPen, positionPixel.X - 5, positionPixel.Y - 5, positionPixel.X + 5, positionPixel.Y + 5);
						g.DrawLine(positionPen, positionPixel.X - 5, positionPixel.Y + 5, positionPixel.X + 5, positionPixel.Y - 5);
					}
				}
			}
		}

		private void DrawMap(Graphics g)
		{
			// Tiles covering the view. The first one fixes the origin; each other tile is placed
			// by its index difference times the tile size. Example: with 256-pixel tiles, tile
			// (5,3) after first tile (4,3) is drawn 256 pixels to the right.
			List<Point> tileArea = Singleton<MapCore>.Instance.GetAreaTileList(viewAreaPixel, zoomLevel);

			if (tileArea.Count > 0 &&
				tileFetcher != null)
			{
				Point tilePos = new Point();
				tilePos.X = Singleton<MapCore>.Instance.FromTileXYToPixel(tileArea[0]).X - viewAreaPixel.X;
				tilePos.Y = Singleton<MapCore>.Instance.FromTileXYToPixel(tileArea[0]).Y - viewAreaPixel.Y;

				// tile access
				Image tileImage;
				
				// track if there was at least one tile available
				bool tileAvailable = false;
				
				for (int i = 0; i < tileArea.Count; i++)
				{
					Point drawPos = new Point(
						tilePos.X + (tileArea[i].X - tileArea[0].X) * Singleton<MapCore>.Instance.TileSize.Width,
						tilePos.Y + (tileArea[i].Y - tileArea[0].Y) * Singleton<MapCore>.Instance.TileSize.Height
						);

					// A fetcher exception ends the loop. Tiles already drawn stay in the buffer.
					try
					{
						tileImage = tileFetcher.GetTile(tileArea[i], zoomLevel);
						if (tileImage != null)
						{
							g.DrawImage(tileImage, drawPos.X, drawPos.Y);
							tileAvailable = true;
						}
					}
					catch
					{
						// stop drawing tiles when fetching fails
						break;
					}
				}
				
				// Also true when every GetTile call returned null.
				if ( ! tileAvailable )
				{
					OnNoTileAvailable(EventArgs.Empty);
				}
			}
		}

		private void DrawMovedMap(Graphics g, Image map)
		{
			// Draws the buffer shifted by the negative drag offset. Example: offset X=40 draws it
			// at x=-40 and exposes a 40-pixel strip on the right, which is filled with the
			// background color.
			Rectangle target = new Rectangle(
				-mouseDragOffset.X,
				-mouseDragOffset.Y,
				this.Width,
				this.Height);
			Rectangle source = new Rectangle(0, 0, backBuffer.Width, backBuffer.Height);
			g.DrawImage(backBuffer, target, source, GraphicsUnit.Pixel);

			// An axis without offset keeps an empty rectangle, so the fill below draws nothing for
			// it.
			Rectangle columnStrip = Rectangle.Empty;
			Rectangle rowStrip = Rectangle.Empty;

			if (mouseDragOffset.X > 0)
			{
				columnStrip.X = Width - mouseDragOffset.X;
				columnStrip.Width = mouseDragOffset.X;
				columnStrip.Y = 0;
				columnStrip.Height = Height;
			}
			else if (mouseDragOffset.X < 0)
			{
				columnStrip.X = 0;
				columnStrip.Width = - mouseDragOffset.X;
				columnStrip.Y = 0;
				columnStrip.Height = Height;
			}
			if (mouseDragOffset.Y > 0)
			{
				rowStrip.X = 0;
				rowStrip.Width = Width;
				rowStrip.Y = Height - mouseDragOffset.Y;
				rowStrip.Height = mouseDragOffset.Y;
			}
			else if (mouseDragOffset.Y < 0)
			{
				rowStrip.X = 0;
				rowStrip.Width = Width;
				rowStrip.Y = 0;
				rowStrip.Height = -mouseDragOffset.Y;
			}

			g.FillRectangle(backColorBrush, columnStrip);
			g.FillRectangle(backColorBrush, rowStrip);
		}

		private void DrawOverlays(Graphics g)
		{
			if (overlays == null) return;

			foreach (IOverlay overlay in overlays)
			{
				// Each overlay draws into the back buffer; later overlays cover earlier ones.
				overlay.Render(g);
			}
		}

		private void DrawZoomInfo(Graphics g)
		{
			// meters per point
			double res = Singleton<MapCore>.Instance.GetGroundResolution(zoomLevel, centerPosition.Lat) / scaleFactor;
			if (displayUnits == Units.US)
			{
				// fix it to feet
				res *= 3.2809998989105225;
			}

			// distance covered by roughly a third of the screen width
			int dist = (int)(res * Width / 3.2);
			string str;

			if (displayUnits == Units.Metric)
			{
				// Example: 150000 becomes 1, then 100, shown as "100km".
				if (dist > 100000)
				{
					dist /= 100000;
					dist *= 100;
					str = dist + "km";
					dist = (int)(dist * 1000 / res);
				}
				else if (dist > 10000)
				{
					dist /= 10000;
					dist *= 10;
					str = dist + "km";
					dist = (int)(dist * 1000 / res);
				}
				else if (dist > 1000)
				{
					dist /= 1000;
					str = dist + "km";
					dist = (int)(dist * 1000 / res);
				}
				else if (dist > 100)
				{
					dist /= 100;
					dist *= 100;
					str = dist + "m";
					dist = (int)(dist / res);
				}
				else
				{
					dist /= 10;
					dist *= 10;
					str = dist + "m";
					dist = (int)(dist / res);
				}
			}
			else
			{
				// US Style
				if (dist > 528000)
				{
					dist /= 528000;
					dist *= 100;
					str = dist + "mi";
					dist = (int)(dist * 5280 / res);
				}
				else if (dist > 52800)
				{
					dist /= 52800;
					dist *= 10;
					str = dist + "mi";
					dist = (int)(dist * 5280 / res);
				}
				else if (dist > 5280)
				{
					dist /= 5280;
					str = dist + "mi";
					dist = (int)(dist * 5280 / res);
				}
				else if (dist > 100)
				{
					dist /= 100;
					dist *= 100;
					str = dist + "ft";
					dist = (int)(dist / res);
				}
				else
				{
					dist /= 10;
					dist *= 10;
					str = dist + "ft";
					dist = (int)(dist / res);
				}
			}
			
			// The zoom level is shown after the distance.
			str += " (" + zoomLevel.ToString() + ")";

			Point p1 = new Point((int)(10f * DeviceProperties.ScaleFactor), Height - (int)(14f * DeviceProperties.ScaleFactor));
			Point p2 = new Point(p1.X + dist, p1.Y);

			// Fifths of the bar: white segments over fifths 1–2 and 3–4 on the black bar make the
			// alternating ruler pattern.
			int wt = dist / 5;

			g.DrawLine(rulerPenBlack, p1.X, p1.Y, p2.X, p2.Y);
			g.DrawLine(rulerPenWhite, p1.X + wt, p1.Y, p1.X + 2 * wt, p2.Y);
			g.DrawLine(rulerPenWhite, p1.X + 3 * wt, p1.Y, p1.X + 4 * wt, p2.Y);

			// The label sits above the ruler bar, near the bottom-left corner.
			g.DrawString(str, this.Font, foreColorBrush, 30f * DeviceProperties.ScaleFactor, Height - (int)(44f * DeviceProperties.ScaleFactor));
		}

		private void tileFetcher_NeedInvalidation(object sender, EventArgs e)
		{
			// NeedInvalidation may arrive on a worker thread. Invoke runs RenderMap on the UI
			// thread and waits for it.
			if (this.InvokeRequired)
			{
				this.Invoke(renderMapDele);
			}
			else
			{
				RenderMap();
			}
		}

		#region IDisposable interface

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				// The control owns its fetcher: setting none unhooks and disposes it.
				TileFetcher = null;
				if (backBufferGfx != null)
				{
					backBufferGfx.Dispose();
				}
				if (backBuffer != null)
				{
					backBuffer.Dispose();
				}
				// The brushes and pens were all created in the constructor and are owned by this
				// control.
				backColorBrush.Dispose();
				foreColorBrush.Dispose();
				positionBrush.Dispose();
				positionPen.Dispose();
				rulerPenBlack.Dispose();
				rulerPenWhite.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// MapControl
			// 
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.ForeColor = System.Drawing.Color.Black;
			this.ResumeLayout(false);

		}

		#endregion
	}
}
