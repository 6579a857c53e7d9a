/*
 * Paints a panel in the same layers as the gradient button, but without a pressed state, image or
 * text. Each frame holds a start band, a gradient, an end band and either a one-pixel or a
 * cut-corner border, composed in an offscreen bitmap and copied to the screen. The bitmap is
 * exposed as BackImage through IControlBackground. After each paint, every TransparentControlBase
 * child is invalidated so it copies its part of the new frame as its background. The constructor
 * creates the buffer at the initial client size, and OnResize recreates it after each resize.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UILibrary
{
    /// <summary>
    /// Children read BackImage during their own background pass, so they see whatever frame this
    /// panel drew last.
    /// </summary>
    public class GradientPanel : Panel , IControlBackground
    {
        #region Properties

        private Color endColorValue = Color.Blue;
        private GradientFill.FillDirection fillDirectionValue = GradientFill.FillDirection.TopToBottom;
        /// <summary>
        /// The buffer is created in the constructor and again in OnResize at each resize.
        /// </summary>
        private Bitmap backBuffer;
        /// <summary>
        /// Graphics bound to backBuffer; it is always disposed and recreated together with that
        /// bitmap.
        /// </summary>
        private Graphics backBufferGfx;
        private bool roundCorners;
        private Color startColorValue = Color.Red;

        /// <summary>
        /// Returns the buffer itself. A reference kept across a resize points at a bitmap that
        /// OnResize has disposed.
        /// </summary>
        public Image BackImage
        {
            get
            {
                return backBuffer;
            }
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
        
        /// <summary>
        /// Fraction of the width (LeftToRight) or height (otherwise) for the solid end band.
        /// DrawPanel multiplies it by that size and truncates the result.
        /// </summary>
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

        /// <summary>
        /// This setter does not call Invalidate, so the new corner style shows at the next repaint.
        /// </summary>
        public bool RoundCorners
        {
            get 
            {
                return this.roundCorners;
            }
            set 
            {
                this.roundCorners = value;  
            }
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

        private float endOffsetValue;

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

        private float startOffsetValue;
        Color boarderColor = Color.Black;

        /// <summary>
        /// Changes the existing pen's color in place. Setting the same color causes no repaint.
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
                    {
                        boarderPen.Color = value;
                    }
                    this.Invalidate();
                }
            }
        }
        Pen boarderPen;
        #endregion
        
        /// <summary>
        /// Uses the same layering as the button: clear to the parent's BackColor, then start band,
        /// gradient, end band, border, and a single copy to gr. Unlike the button, round corners
        /// show the parent's BackColor, because no parent image is copied in.
        /// </summary>
        private void DrawPanel(Graphics gr)
        {
            this.backBufferGfx.Clear(this.Parent.BackColor);

            // Start band example: with Height 200, TopToBottom and StartOffset 0.25, the band is
            // 50 pixels tall from y 0. With RoundCorners it starts at (1, 1) and is Width - 2
            // wide.
            if (this.startOffsetValue > 0)
                {
                SolidBrush startBrush = new SolidBrush(this.StartColor);
                if (this.fillDirectionValue == GradientFill.FillDirection.LeftToRight)
                {
                    if (this.roundCorners)
                    {
                        this.backBufferGfx.FillRectangle(startBrush, 1, 1, (int)(this.startOffsetValue * this.Width), this.Height - 2);
                    }
                    else
                    {
                        this.backBufferGfx.FillRectangle(startBrush, 0, 0, (int)(this.startOffsetValue * this.Width), this.Height);
                    }
                }
                else
                {
                    if (this.roundCorners)
                    {
                        this.backBufferGfx.FillRectangle(startBrush, 1, 1, this.Width - 2, (int)(this.startOffsetValue * this.Height));
                    }
                    else
                    {
                        this.backBufferGfx.FillRectangle(startBrush, 0, 0, this.Width, (int)(this.startOffsetValue * this.Height));
                    }
                }
                startBrush.Dispose();
                }

            // Gradient example, TopToBottom: with Height 200, StartOffset 0.25 and EndOffset 0.1,
            // Y is 50 and Height is 200 - 50 - 20 = 130.
            var rect = ClientRectangle;
            if (this.fillDirectionValue == GradientFill.FillDirection.LeftToRight)
            {
                rect.X = (int)(this.startOffsetValue * this.Width);
                rect.Width = rect.Width - (int)(this.startOffsetValue * this.Width) - (int)(this.endOffsetValue * this.Width);
            }
            else
            {
                rect.Y = (int)(this.startOffsetValue * this.Height);
                rect.Height = rect.Height - (int)(this.startOffsetValue * this.Height) - (int)(this.endOffsetValue * this.Height);
            }

            // Edges that touch the client border move in by one pixel so the border stays visible.
            // With no offsets and Height 200, the gradient spans rows 1 to 198.
            if (this.roundCorners)
            {
                if (rect.X == 0)
                {
                    rect.X += 1;
                    rect.Width -= 1;
                }
                if (rect.X + rect.Width == ClientRectangle.Width)
                    rect.Width -= 1;

                if (rect.Y == 0)
                {
                    rect.Y += 1;
                    rect.Height -= 1;
                }
                if (rect.Y + rect.Height == ClientRectangle.Height)
                    rect.Height -= 1;
            }
            // The panel has no pressed state, so the colors are never swapped.
            GradientFill.Fill(this.backBufferGfx, rect, this.startColorValue, this.endColorValue, this.fillDirectionValue);

            // The end band starts at the gradient's far edge. Continuing the example, it starts at
            // row 180 and is 20 rows tall, or 19 with RoundCorners, so it stops above the bottom
            // border row 199.
            if (this.endOffsetValue > 0)
            {
                SolidBrush endBrush = new SolidBrush(this.EndColor);
                if (this.fillDirectionValue == GradientFill.FillDirection.LeftToRight)
                {
                    if (this.roundCorners)
                    {
                        this.backBufferGfx.FillRectangle(endBrush, rect.X + rect.Width, 1, (int)(this.endOffsetValue * this.Width), this.Height - 2);
                    }
                    else
                    {
                        this.backBufferGfx.FillRectangle(endBrush, rect.X + rect.Width, 0, (int)(this.endOffsetValue * this.Width), this.Height);
                    }
                }
                else
                {
                    if (this.roundCorners)
                    {
                        this.backBufferGfx.FillRectangle(endBrush, 1, rect.Y + rect.Height, this.Width - 2, (int)(this.endOffsetValue * this.Height) - 1);
                    }
                    else
                    {
                        this.backBufferGfx.FillRectangle(endBrush, 0, rect.Y + rect.Height, this.Width, (int)(this.endOffsetValue * this.Height));
                    }
                }
                endBrush.Dispose();
            }


            rect = ClientRectangle;

            // The edges stop two pixels short of each corner, and diagonals close the gaps to form
            // cut corners.
            if (this.roundCorners)
            {
                this.backBufferGfx.DrawLine(this.boarderPen, 0, 2, 0, rect.Height - 3);
                this.backBufferGfx.DrawLine(this.boarderPen, 2, 0, rect.Width - 3, 0);
                this.backBufferGfx.DrawLine(this.boarderPen, 2, rect.Height - 1, rect.Width - 3, rect.Height - 1);
                this.backBufferGfx.DrawLine(this.boarderPen, rect.Width - 1, 2, rect.Width - 1, rect.Height - 3);

                this.backBufferGfx.DrawLine(this.boarderPen, 0, 2, 2, 0);
                this.backBufferGfx.DrawLine(this.boarderPen, rect.Width - 3, 0, rect.Width - 1, 2);
                this.backBufferGfx.DrawLine(this.boarderPen, 0, rect.Height - 3, 2, rect.Height - 1);
                this.backBufferGfx.DrawLine(this.boarderPen, rect.Width - 3, rect.Height - 1, rect.Width - 1, rect.Height - 3);
            }
            else
            {
                // Shrinks by one because DrawRectangle draws the right and bottom lines at x +
                // Width and y + Height.
                rect.Width -= 1;
                rect.Height -= 1;
                this.backBufferGfx.DrawRectangle(this.boarderPen, rect);
            }



           // The composed frame is copied to the screen in one call.
           gr.DrawImage(this.backBuffer, 0, 0);
        }
        #region Constructor

        /// <summary>
        /// InitializeComponent runs first, then the pen and the first buffer are created; OnPaint
        /// needs all of them.
        /// </summary>
        public GradientPanel()
        {
            this.InitializeComponent();
            this.boarderPen = new Pen(boarderColor);
            // A panel left at its default size is never resized, so it needs a buffer now.
            this.backBuffer = new Bitmap(ClientSize.Width, ClientSize.Height);
            this.backBufferGfx = Graphics.FromImage(this.backBuffer);
        }
        #endregion

        #region Event handling

        /// <summary>
        /// Draws the frame, then invalidates each TransparentControlBase child so its background
        /// pass copies the matching region of the new BackImage. Other children are not invalidated
        /// here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            this.DrawPanel(pe.Graphics);

            foreach (Control c in this.Controls)
            {
                if (c is TransparentControlBase)
                {
                    c.Invalidate();
                }
            }

        }

        /// <summary>
        /// Left empty because DrawPanel clears the whole buffer before drawing.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnResize(EventArgs e)
        {
            // The old buffer and its Graphics are disposed before new ones are made at the current
            // client size, at least 1x1 since a bitmap cannot be empty.
            if (backBuffer != null)
            {
                this.backBuffer.Dispose();
            }
            if (backBufferGfx != null)
            {
                this.backBufferGfx.Dispose();
            }
            this.backBuffer = new Bitmap(Math.Max(ClientSize.Width, 1), Math.Max(ClientSize.Height, 1));
            this.backBufferGfx = Graphics.FromImage(this.backBuffer);
            base.OnResize(e);
            // Repaints the whole panel at the new size, which in turn invalidates the transparent
            // children.
            Invalidate();
        }
        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The Graphics is disposed before the bitmap it draws on; the pen is the one made in
            // the constructor.
            if (disposing)
            {
                if (backBufferGfx != null)
                {
                    this.backBufferGfx.Dispose();
                }
                if (backBuffer != null)
                {
                    this.backBuffer.Dispose();
                }
                this.boarderPen.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
