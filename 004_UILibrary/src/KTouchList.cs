/*
 * A vertically scrolling list whose items render themselves into an off-screen bitmap, with
 * kinetic scrolling. Dragging moves offsetY directly and records the last step as velocity.
 * Releasing after a long enough drag starts a 20 ms timer, which keeps scrolling by velocity and
 * lets it decay. The same timer slides the list in sideways after StartSlideIn. A short press and
 * release selects the item under the pointer and raises ItemClicked. Adding, removing, clearing,
 * resizing or changing the item height calls Reset, which drops the selection and scrolls back to
 * the top. BeginUpdate holds Reset off until EndUpdate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UILibrary
{
	public class KTouchList : ControlEx
	{
		public interface ITouchListItem
		{
			bool Selected { get; set; }
			void RenderListItem( Graphics g, Rectangle bounds );
		}

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Holds the height in scaled pixels. The ItemHeight setter multiplies by
		/// DeviceProperties.ScaleFactor, so with a factor of 2, setting 40 stores 80 and reading
		/// back returns 80.
		/// </summary>
		private int itemHeight = 40;

		private Bitmap backBuffer;
		private Graphics backBufferGfx;

		private List<ITouchListItem> items = new List<ITouchListItem>();

		/// <summary>
		/// Caps the velocity recorded while dragging, in pixels per timer tick, in both directions.
		/// </summary>
		private int maxVelocity = 25;

		private string noItemText;

		/// <summary>
		/// Horizontal shift of the buffer while it slides in; it is 0 when the list is at rest.
		/// </summary>
		private int offsetX;

		/// <summary>
		/// Pixels scrolled past the top of the list, kept between 0 and MaxOffset by
		/// ClipScrollPosition.
		/// </summary>
		private int offsetY;
		private Point mouseDown = new Point( -1, -1 );
		private Point mousePrev = new Point( -1, -1 );
		private int selectedIndex = -1;

		private Timer timer = new Timer();

		private int timerCount;

		private bool updating;

		private int velocity;
		/// <summary>
		/// Forces one full render into the buffer while offsetX is not zero. After that, the slide
		/// only moves the same picture.
		/// </summary>
		private bool drawItemsOnce;

		public KTouchList()
		{
			timer.Interval = 20;
			timer.Tick += new System.EventHandler( timer_Tick );
		}

		public int Count
		{
			get
			{
				return items.Count;
			}
		}

		public int ItemHeight
		{
			get
			{
				return itemHeight;
			}
			set
			{
				// Compares against the scaled value, so setting the same logical height again does
				// not reset the list.
				if( itemHeight != (int)( value * DeviceProperties.ScaleFactor ) )
				{
					itemHeight = (int)( value * DeviceProperties.ScaleFactor );
					Reset();
				}
			}
		}

		private int MaxOffset
		{
			get
			{
				// For example, 10 items of 40 px in a control 300 px high give 400 - 300 = 100. A
				// list that does not fill the control gives 0.
				return Math.Max( items.Count * ItemHeight - Height, 0 );
			}
		}

		public int MaxVelocity
		{
			get
			{
				return maxVelocity;
			}
			set
			{
				maxVelocity = value;
			}
		}

		public string NoItemText
		{
			get
			{
				return noItemText;
			}
			set
			{
				noItemText = value;
			}
		}

		public int SelectedIndex
		{
			get
			{
				return selectedIndex;
			}
			set
			{
				// The old item is unmarked before the index changes and the new one is marked
				// after. The index is stored even when it is past the end, and then SelectedItem
				// is null.
				if( selectedIndex != value )
				{
					if( SelectedItem != null )
					{
						SelectedItem.Selected = false;
					}
					selectedIndex = value;
					if( SelectedItem != null )
					{
						SelectedItem.Selected = true;
					}
					if( SelectedItemChanged != null )
					{
						SelectedItemChanged( this, EventArgs.Empty );
					}
					Refresh();
				}
			}
		}

		public ITouchListItem SelectedItem
		{
			get
			{
				if( selectedIndex != -1 && selectedIndex < Count )
				{
					return items[selectedIndex];
				}
				return null;
			}
		}

		public event EventHandler ItemClicked;

		public event EventHandler SelectedItemChanged;

		public ITouchListItem this[int index]
		{
			get
			{
				return items[index];
			}
		}

		public void AddItem( ITouchListItem item )
		{
			items.Add( item );
			Reset();
		}

		public void BeginUpdate()
		{
			updating = true;
		}

		public void Clear()
		{
			items.Clear();
			Reset();
		}

		public void EndUpdate()
		{
			updating = false;
			Reset();
		}

		public int FindIndex( int y )
		{
			// Converts a client y to a list index with no upper bound. For example, y 30 with
			// offsetY 100 and item height 40 gives 130 / 40 = 3, which can be Count or more below
			// the last item.
			return ( y + offsetY ) / itemHeight;
		}

		public void Invalidate( int index )
		{
			var itemBounds = ItemBounds( index );
			// Item bounds are in list coordinates, so they are shifted by the scroll offset before
			// the check against the visible area.
			itemBounds.Offset( 0, -offsetY );
			if( ClientRectangle.IntersectsWith( itemBounds ) )
			{
				Invalidate( itemBounds );
			}
		}

		public void RemoveItem( ITouchListItem item )
		{
			if( items.Contains( item ) )
			{
				items.Remove( item );
			}
			Reset();
		}

		/// <summary>
		/// Starts one full width off to that side. Any other alignment leaves offsetX as it is.
		/// </summary>
		public void StartSlideIn( HorizontalAlignment startPosition )
		{
			if( startPosition == HorizontalAlignment.Left )
			{
				offsetX = -1 * Width;
			}
			else if( startPosition == HorizontalAlignment.Right )
			{
				offsetX = Width;
			}
			drawItemsOnce = true;
			timer.Enabled = true;
		}

		protected override void Dispose( bool disposing )
		{
			if( backBuffer != null )
			{
				backBuffer.Dispose();
			}
			if( backBufferGfx != null )
			{
				backBufferGfx.Dispose();
			}
			timer.Dispose();
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		protected virtual void OnItemClicked( ITouchListItem item, EventArgs e )
		{
			if( ItemClicked != null )
				ItemClicked( item, e );
		}

		protected override void OnMouseDown( MouseEventArgs e )
		{
			base.OnMouseDown( e );
			if( CheckContext( e, this, Handle ) )
			{
				// A context press selects the row and returns before Capture is set, so no drag or
				// tap tracking begins.
				SelectedIndex = FindIndex( e.Y );
				ShowContext( this, new ContextPopupEventArgs( e.X, e.Y ) );
				return;
			}
			Capture = true;
			mouseDown.X = e.X;
			mouseDown.Y = e.Y;
			mousePrev = mouseDown;
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			base.OnMouseMove( e );
			if( e.Button == MouseButtons.Left )
			{
				var point = new Point( e.X, e.Y );
				// Positive when the finger moves up, which scrolls the content toward later items.
				var offset = mousePrev.Y - point.Y;
				velocity = offset;
				ClipVelocity();
				offsetY += offset;
				ClipScrollPosition();
				mousePrev = point;
				Invalidate();
			}
		}

		protected override void OnMouseUp( MouseEventArgs e )
		{
			base.OnMouseUp( e );
			if( !justDidContext )
			{
				// Counts as a tap when vertical travel is under half an item. With 40 px items,
				// travel below 20 px selects. Otherwise the timer coasts with the last drag
				// velocity, and it stops on its first tick if that velocity is 0.
				if( Math.Abs( e.Y - mouseDown.Y ) < itemHeight / 2 )
				{
					SelectedIndex = FindIndex( e.Y );
					OnItemClicked( SelectedItem, EventArgs.Empty );
					velocity = 0;
				}
				else
				{
					timer.Enabled = true;
				}
			}
			mouseDown.Y = -1;
			Capture = false;
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			if( backBufferGfx != null )
			{
				// During a slide the buffer is redrawn only on the first frame and is then just
				// drawn at the moving offsetX.
				if( offsetX == 0 || drawItemsOnce )
				{
					backBufferGfx.Clear( BackColor );
					if( Count > 0 )
					{
						// Renders only rows from the top to the bottom edge, and stops at Count in
						// case the last visible index runs past the list.
						var firstIndex = FindIndex( 0 );
						var lastIndex = FindIndex( Height );
						for( var index = firstIndex; index <= lastIndex; index++ )
						{
							if( index == Count )
							{
								break;
							}
							var itemBounds = ItemBounds( index );
							itemBounds.Offset( 0, -offsetY );
							// Rows outside the paint clip are skipped; only the clip area reaches
							// the screen anyway.
							if( e.ClipRectangle.IntersectsWith( itemBounds ) )
							{
								items[index].RenderListItem( backBufferGfx, itemBounds );
								var pen = new Pen( ForeColor );
								try
								{
									backBufferGfx.DrawLine( pen, itemBounds.Left, itemBounds.Top, itemBounds.Right, itemBounds.Top );
									backBufferGfx.DrawLine( pen, itemBounds.Left, itemBounds.Bottom, itemBounds.Right, itemBounds.Bottom );
								}
								finally
								{
									pen.Dispose();
								}
							}
						}
					}
					else if( noItemText != string.Empty )
					{
						// With no items, the placeholder text is centred in the whole control.
						var stringFormat = new StringFormat();
						stringFormat.Alignment = StringAlignment.Center;
						stringFormat.LineAlignment = StringAlignment.Center;
						var solidBrush = new SolidBrush( ForeColor );
						try
						{
							backBufferGfx.DrawString( noItemText, Font, solidBrush, new RectangleF( 0f, 0f, Width, Height ), stringFormat );
						}
						finally
						{
							solidBrush.Dispose();
							stringFormat.Dispose();
						}
					}
					drawItemsOnce = false;
				}
				e.Graphics.DrawImage( backBuffer, offsetX, 0 );
				return;
			}
			// Reached only before the first resize has created a buffer.
			base.OnPaint( e );
		}


		protected override void OnPaintBackground( PaintEventArgs e )
		{

		}

		protected override void OnResize( EventArgs e )
		{
			if( backBuffer != null )
			{
				backBuffer.Dispose();
			}
			if( backBufferGfx != null )
			{
				backBufferGfx.Dispose();
			}
			// The buffer always matches the client size, at least 1x1 since a bitmap cannot be
			// empty, and a resize scrolls back to the top.
			backBuffer = new Bitmap( Math.Max( ClientSize.Width, 1 ), Math.Max( ClientSize.Height, 1 ) );
			backBufferGfx = Graphics.FromImage( backBuffer );
			base.OnResize( e );
			// Each resize also clears the selection and scrolls to the top, unless an update is
			// pending.
			Reset();
		}

		private void ClipScrollPosition()
		{
			if( offsetY < 0 )
			{
				offsetY = 0;
				velocity = 0;
				return;
			}
			if( offsetY > MaxOffset )
			{
				offsetY = MaxOffset;
				velocity = 0;
			}
		}

		private void ClipVelocity()
		{
			velocity = Math.Min( velocity, maxVelocity );
			velocity = Math.Max( velocity, -maxVelocity );
		}

		private Rectangle ItemBounds( int index )
		{
			return new Rectangle( 0, itemHeight * index, Width, ItemHeight );
		}

		private void Reset()
		{
			// While BeginUpdate is in effect this does nothing; EndUpdate clears the flag first
			// and then calls it.
			if( !updating )
			{
				if( SelectedItem != null )
				{
					SelectedItem.Selected = false;
				}
				selectedIndex = -1;
				Capture = false;
				velocity = 0;
				offsetY = 0;
				Invalidate();
			}
		}

		private void timer_Tick( object sender, EventArgs e )
		{
			if( offsetX != 0 )
			{
				if( offsetX < 0 )
				{
					// Moves a sixth of the width per tick and clamps at 0. For a width of 240,
					// that is 40 px per 20 ms tick, so about six ticks.
					offsetX += Width / 6;
					if( offsetX > 0 )
					{
						offsetX = 0;
					}
				}
				else if( offsetX > 0 )
				{
					offsetX -= Width / 6;
					if( offsetX < 0 )
					{
						offsetX = 0;
					}
				}
				Invalidate();
			}
			// Coasts only after release, because a drag that is still held sets offsetY itself.
			if( !Capture && velocity != 0 )
			{
				offsetY += velocity;
				ClipScrollPosition();
				// Velocity shrinks by 1 every fifth tick, so 25 takes 125 ticks, about 2.5 s, to
				// stop. timerCount is never reset, so the first step can come sooner.
				if( ++timerCount % 5 == 0 )
				{
					if( velocity < 0 )
					{
						velocity++;
					}
					else if( velocity > 0 )
					{
						velocity--;
					}
				}
				Invalidate();
			}
			// The timer stops only when both the slide and the coasting have finished.
			if( velocity == 0 && offsetX == 0 )
			{
				timer.Enabled = false;
			}
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
