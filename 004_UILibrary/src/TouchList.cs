/*
 * Provides an owner-drawn list control that paints rows through a back buffer and scrolls by
 * scroll bar, arrow keys or finger drag. vs.Value is the index of the top visible row, and
 * viewableItemCount is the number of whole rows that fit. OnResize computes viewableItemCount,
 * then RefreshLayout rebuilds the buffer and sets the scroll bar range. OnPaint renders the
 * visible rows into the buffer through the virtual DrawItem. Mouse down, move and up share
 * fingerScrollStart, fingerScrollDrag and scrolled, and together tell a tap from a drag. Changing
 * Items does not update the scroll bar or the buffer by itself; RefreshLayout does that.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
namespace UILibrary
{
	public class TouchList : Control 
	{
		#region Private Members
		/// <summary>
		/// Point.Empty means no drag is being tracked; OnMouseDown sets a start point only while
		/// the scroll bar is visible.
		/// </summary>
		private Point fingerScrollStart=Point.Empty;
		/// <summary>
		/// Set once a drag has moved at least one full row, so the following mouse-up is not
		/// treated as a tap.
		/// </summary>
		private bool scrolled=false;
		private bool toggleSelection=false;
		/// <summary>
		/// Kept in scaled pixels; the ItemHeight setter multiplies its input by ScaleFactor.
		/// </summary>
		int itemHeight=1;
		/// <summary>
		/// A value of -1 means no row is selected.
		/// </summary>
		int selectedIndex=-1;
		string noItemText=string.Empty;
		protected SolidBrush textBrush;
		/// <summary>
		/// This is the partial drag of less than one row, in pixels, and it is positive when the
		/// finger moves down. While it is nonzero, OnPaint reuses the old buffer instead of
		/// redrawing it.
		/// </summary>
		private int fingerScrollDrag=0; //tracks amount to shift backbuffer
		protected SolidBrush backBrush;

		private int scrollWidth;
		protected int viewableItemCount;
		private Image backBuffer;
		private Graphics backBufferGfx;
		private VScrollBar vs;
		private ArrayList items;
		protected Pen borderPen;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Properties
		#region NoItemText
		public string NoItemText
		{
			get
			{
				return noItemText;
			}
			set
			{
				this.noItemText=value;
			}
		}
		#endregion

		#region ToggleSelection
		public bool ToggleSelection
		{
			get
			{
				return toggleSelection;
			}
			set
			{
				toggleSelection=value;
			}
		}
		#endregion
		#endregion

		#region Construction
		public TouchList()
		{
			InitializeComponent();
			
			borderPen=new Pen(Color.DimGray);
			this.textBrush=new SolidBrush(this.ForeColor);
			this.backBrush=new SolidBrush(this.BackColor);
			this.vs=new VScrollBar();
			this.scrollWidth=this.vs.Width;
			this.vs.Parent=this;
			this.vs.Visible=false;
			this.vs.SmallChange=1;
			this.vs.ValueChanged+=new EventHandler(ScrollValueChanged);
			
			this.items=new ArrayList();
		}
		#endregion
		
		#region Public Methods
		public ArrayList Items
		{
			get
			{
				return items;
			}
		}
		
		protected VScrollBar VScrollBar
		{
			get 
			{
				return vs;
			}
		}

		protected virtual void OnSelectedIndexChanged (EventArgs e)
		{
			if (SelectedIndexChanged != null)
			{
				SelectedIndexChanged(this, e);
			}

		}

		protected virtual void OnItemClick(Object item)
		{
			if (ItemClick != null)
			{
				ItemClick(item, EventArgs.Empty);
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
				if (this.selectedIndex!=value)
				{
					this.selectedIndex=value;
					OnSelectedIndexChanged(EventArgs.Empty);
					this.Invalidate();
				}
			}
		}

		public event EventHandler SelectedIndexChanged;
		public event EventHandler ItemClick;

		protected void ScrollValueChanged(object o, EventArgs e)
		{
			this.Refresh();
		}

		public int ItemHeight
		{
			get
			{
				return this.itemHeight;
			}
			// Takes an unscaled height: with a value of 30 and ScaleFactor 1.5, itemHeight becomes
			// 45. RefreshLayout is not called from here.
			set
			{
					//scale both up to compare or we will lose accuracy
					if (this.itemHeight!=(int)(value*DeviceProperties.ScaleFactor))
					{
						this.itemHeight=(int)(value*DeviceProperties.ScaleFactor);
						// Whole rows only: height 200 with item height 45 gives 4.
						this.viewableItemCount=this.ClientSize.Height/this.ItemHeight;
					}
					
			}
		}
		/// <summary>
		/// Scrolls by the smallest step that brings the row into view. With Value 3 and 4 viewable
		/// rows (rows 3 to 6), index 8 sets Value to 5, so rows 5 to 8 are shown.
		/// </summary>
		public void EnsureVisible(int index)
		{
			if (index<this.vs.Value)
			{
				this.vs.Value=index;
				this.Refresh();
			}
			else if (index>=(this.vs.Value+this.viewableItemCount))
			{
				this.vs.Value=index-this.viewableItemCount+1;
				this.Refresh();
			}
		}
		#endregion
		#region Event Handlers

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Down:
					// vs.Maximum is Count-1, so Down stops at the last item; ++SelectedIndex goes
					// through the setter and raises SelectedIndexChanged. From -1, Down selects
					// row 0.
					if (this.SelectedIndex<this.vs.Maximum)
					{
						this.EnsureVisible(++SelectedIndex);
						this.Refresh();
					}
					break;
				case Keys.Up:
					if (this.SelectedIndex>this.vs.Minimum)
					{
						this.EnsureVisible(--SelectedIndex);
						this.Refresh();
					}
					break;
			}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// viewableItemCount must be set before RefreshLayout runs, because that method uses it to
		/// choose scroll bar visibility and LargeChange.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
		
			
			this.viewableItemCount=this.ClientSize.Height/this.ItemHeight;
			this.vs.Bounds=new Rectangle(this.ClientSize.Width-this.scrollWidth,0, scrollWidth,this.ClientSize.Height);
			
			this.RefreshLayout();
			base.OnResize (e);
			
			this.Invalidate();
		}

		/// <summary>
		/// Creates new back buffer and scroll bar to ensure proper layout
		/// when changes effect buffer size or scroll bar visibility.
		/// </summary>
		public void RefreshLayout()
		{
			
			if (backBuffer!=null)
				backBuffer.Dispose();
			if (backBufferGfx!=null)
				backBufferGfx.Dispose();

			// The scroll bar is shown only when there are more items than whole rows fit.
			if (items.Count>viewableItemCount)
			{
				vs.Visible=true;
				

				// A page step moves by one screen of whole rows.
				vs.LargeChange=viewableItemCount;
				// The buffer is narrowed by the scroll bar width so drawing stops short of the
				// bar. It is at least 1x1 either way, since a bitmap cannot be empty.
				this.backBuffer=new Bitmap(Math.Max(this.ClientSize.Width-this.scrollWidth,1), Math.Max(this.ClientSize.Height,1));
			}
			else
			{
				vs.Visible=false;
				vs.LargeChange=items.Count;
				
				this.backBuffer=new Bitmap(Math.Max(this.ClientSize.Width,1), Math.Max(this.ClientSize.Height,1));
			}
			
			this.backBufferGfx=Graphics.FromImage(this.backBuffer);
			// Top-row indexes range over 0..Count-1; an empty list keeps 0, since a Maximum of -1
			// would pull Minimum and Value to -1 too.
			this.vs.Maximum=Math.Max(items.Count-1,0);

			this.Invalidate();
		}
		#endregion

		#region Control Overrides
		protected override void OnMouseUp(MouseEventArgs e)
		{
			fingerScrollStart=Point.Empty;
			// This counts as a tap only if no full-row scroll happened and the finger moved less
			// than a fifth of a row.
			if (this.scrolled==false && Math.Abs(fingerScrollDrag)<(this.itemHeight/5))
			{
				// The row is found by e.Y/itemHeight plus the top index: with itemHeight 40, e.Y
				// 95 and Value 3, row 2 on screen is item 5. A tap below the last item clears the
				// selection.
				if (((e.Y/this.itemHeight)<this.viewableItemCount) && ((e.Y/this.itemHeight+this.VScrollBar.Value)<this.Items.Count))
				{
					this.OnItemClick(this.Items[(e.Y/itemHeight)+this.VScrollBar.Value]);
					// Tapping the already-selected row clears it only when ToggleSelection is set;
					// otherwise the selection stays as it is.
					if (selectedIndex==((e.Y/itemHeight)+this.VScrollBar.Value))
					{
						if (this.toggleSelection)
						{
							this.SelectedIndex=-1;
						}
					}
					else
					{
						this.SelectedIndex=(e.Y/itemHeight)+this.VScrollBar.Value;
					}
				}
				else
					this.SelectedIndex=-1;
			}
			// A leftover partial drag of more than half a row snaps one row. With itemHeight 40, a
			// drag of 25 lowers Value by one. fingerScrollDrag is zeroed first so that the Refresh
			// triggered by ValueChanged redraws the buffer.
			if(fingerScrollDrag!=0)
			{
					if(fingerScrollDrag>this.itemHeight/2)
					{
						fingerScrollDrag=0;
						this.vs.Value--;
					}
					else if(-fingerScrollDrag>this.itemHeight/2)
					{
						fingerScrollDrag=0;
						this.vs.Value++;
					}
					else
					{
						fingerScrollDrag=0;
						this.Invalidate();
					}
			}
			this.scrolled=false;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if(this.vs.Visible)
				fingerScrollStart=new Point(e.X, e.Y);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (fingerScrollStart!=Point.Empty)
			{
				// Each full row of upward movement advances the top index by one and restarts from
				// the current point, so a long drag steps row by row.
				if(fingerScrollStart.Y-e.Y>=this.ItemHeight)
				{
					scrolled=true;
					// Stops at the last possible top index, (Maximum+1)-viewableItemCount.
					if(vs.Value < (vs.Maximum+1)-this.viewableItemCount)
					{
						fingerScrollDrag=0;
						this.vs.Value++;
						fingerScrollStart=new Point(e.X,e.Y);
					}
				}
				else if(e.Y-fingerScrollStart.Y>=this.ItemHeight)
				{
					scrolled=true;
					if(vs.Value > 0)
					{
						fingerScrollDrag=0;
						this.vs.Value--;
						fingerScrollStart=new Point(e.X,e.Y);
					}
				}
				else
				{
					// For a move under one row, only the pixel offset is stored; it is forced to 0
					// when the list is already at the top or bottom, so the content cannot be
					// pulled past either end.
					fingerScrollDrag=e.Y-fingerScrollStart.Y;
					if ((vs.Value==0 && fingerScrollDrag>0) || vs.Value==((vs.Maximum+1)-this.viewableItemCount)&&fingerScrollDrag<0)
					{
						fingerScrollDrag=0;
					}
					this.Invalidate();
				}
			}
		}
		/// <summary>
		/// Left empty because OnPaint covers the whole area, either from the buffer or with
		/// backBrush.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
		protected override void OnPaint(PaintEventArgs pe)
		{
			if (this.fingerScrollDrag==0)
			{
				this.backBufferGfx.Clear(this.BackColor);
				//Draw all the items
				if (items.Count==0 && this.noItemText != string.Empty)
				{
					StringFormat sf=new StringFormat();
					sf.Alignment=StringAlignment.Center;
					sf.LineAlignment=StringAlignment.Center;
					backBufferGfx.DrawString(this.noItemText, this.Font, this.textBrush, new RectangleF(0,0,this.Width,this.Height), sf);
					sf.Dispose();
				}
				else
				{
					int yOffset=0;
					int endIndex=0;
					// Clamps the last drawn row to the list: with Value 8, 4 viewable rows and
					// Count 10, endIndex is 9.
					if ((vs.Value + viewableItemCount) > items.Count)
					{
						endIndex=items.Count-1;
					}
					else
						endIndex = vs.Value+viewableItemCount-1;
					for(int i = vs.Value; i <= endIndex; i++)
					{
						// Each row's width excludes the scroll bar when it is visible.
						this.DrawItem(this.backBufferGfx, new Rectangle(0,yOffset,this.ClientSize.Width-(this.VScrollBar.Visible?this.VScrollBar.Width:0),this.itemHeight), i);
				
						backBufferGfx.DrawLine(this.borderPen, 1,yOffset+this.ItemHeight-1, this.ClientSize.Width-(this.VScrollBar.Visible?this.VScrollBar.Width:2),yOffset+this.ItemHeight-1);
						yOffset+=this.ItemHeight;
					}
				}
				pe.Graphics.DrawImage(this.backBuffer,0,0);
			}
			else
			{
				// During a partial drag, the previous frame is shifted and the uncovered strip is
				// filled. A drag of 12 fills rows 0 to 12 at the top, and a drag of -12 fills a
				// strip starting at Height-12.
				pe.Graphics.DrawImage(this.backBuffer,0,fingerScrollDrag);
				if(fingerScrollDrag>0)
					pe.Graphics.FillRectangle(this.backBrush, new Rectangle(0,0,this.Width,fingerScrollDrag));
				else
					pe.Graphics.FillRectangle(this.backBrush, new Rectangle(0, this.Height+fingerScrollDrag,this.Width,-fingerScrollDrag));
			}
			// The border is drawn last, on top of the rows or the shifted frame.
			this.DrawBoarder(pe.Graphics);
		}
		/// <summary>
		/// Subclasses override this to paint item index into itemArea in the buffer; the base draws
		/// nothing, and TouchList adds the separator line after each call.
		/// </summary>
		protected virtual void DrawItem(Graphics g, Rectangle itemArea, int index)
		{
		}
		protected virtual void DrawBoarder(Graphics g)
		{
			Rectangle fullRect=new Rectangle(0,0,this.Width-1,this.Height-1);
			g.DrawRectangle(this.borderPen,fullRect);
		}
		#endregion
		#region Dispose
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The buffer, its Graphics object, the pen and both brushes were all created by this
			// control, so they are released here.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				if (backBuffer!=null)
					backBuffer.Dispose();
				if (backBufferGfx!=null)
					backBufferGfx.Dispose();
				borderPen.Dispose();
				textBrush.Dispose();
				backBrush.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// TouchList
			// 
			this.SuspendLayout();
			this.ForeColor = System.Drawing.Color.Black;
			this.ResumeLayout(false);
		}
		#endregion

	}
}
