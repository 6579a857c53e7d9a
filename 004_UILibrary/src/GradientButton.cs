/*
 * Draws a push button into an offscreen bitmap and then copies that bitmap to the screen in one
 * call. Each frame holds a solid start band, a two-color gradient, a solid end band, an optional
 * color-keyed image, centered text and a one-pixel border. OnResize creates the bitmap and its
 * Graphics, and DrawButton, which OnPaint calls, needs both, so a resize must happen before the
 * first paint. The mouse handlers use the control's Capture flag as the pressed state; pressed
 * swaps the two colors and moves the image by one pixel. The finished bitmap is exposed as
 * BackImage, which TransparentControlBase children placed on the button copy their background
 * from.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UILibrary
{
    /// <summary>
    /// Inherits TransparentControlBase but replaces its background pass with an empty method. The
    /// parent's image is copied only when RoundCorners is set, and only from inside DrawButton.
    /// </summary>
    public class GradientButton : TransparentControlBase , IControlBackground
    {
        #region Properties

        private Color endColorValue = Color.Blue;
        private GradientFill.FillDirection fillDirectionValue = GradientFill.FillDirection.TopToBottom;
        private Image image;
        /// <summary>
        /// Last mouse position seen while captured. The next move is compared with it to detect a
        /// crossing of the client edge.
        /// </summary>
        private Point lastCursorCoordinates;
        /// <summary>
        /// Offscreen frame, sized to the client area by OnResize and returned by BackImage.
        /// </summary>
        private Bitmap bmDoubleBuffer;
        /// <summary>
        /// Graphics bound to bmDoubleBuffer; it is replaced together with that bitmap.
        /// </summary>
        private Graphics backBufferGfx;
        private bool roundCorners;
        private Color startColorValue = Color.Red;
        Color boarderColor = Color.Black;


        public Color BoarderColor
        {
            get { return boarderColor; }
            // The existing pen's color is changed in place rather than a new pen being made.
            // Setting the same color causes no repaint.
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


        /// <summary>
        /// Returns the buffer itself, not a copy. It shows the last drawn frame, and OnResize
        /// disposes and replaces it.
        /// </summary>
        public Image BackImage
        {
            get
            {
                return bmDoubleBuffer;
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
        /// Fraction of the width (LeftToRight) or height (otherwise) given to the solid end band.
        /// DrawButton multiplies it by that size and truncates the result.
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
        
        public Image Image
        {
            get 
            { 
                return this.image; 
            }
            set 
            {
                if (this.image != value)
                {
                    // The previous scaled copy is this button's own, so it is disposed. Null
                    // clears the image.
                    if (this.image != null)
                    {
                        this.image.Dispose();
                        this.image = null;
                    }
                    if (value == null)
                    {
                        this.Invalidate();
                        return;
                    }
                    // Any other value is scaled by ScaleFactor into a new 32bpp premultiplied
                    // bitmap, and the passed image is then disposed, so the caller must not use it
                    // again. At 96 DPI, 64x64 becomes 32x32.
                    image = new Bitmap((int)(value.Width * DeviceProperties.ScaleFactor), (int)(value.Height*DeviceProperties.ScaleFactor),
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                    Graphics g = Graphics.FromImage(image);

                    g.DrawImage(value, new Rectangle(0, 0, image.Width, image.Height), new Rectangle(0, 0, value.Width, value.Height),
                        GraphicsUnit.Pixel);
                    
                    g.Dispose();
                    value.Dispose();

                    this.Invalidate(); 
                }
            }
        }

        /// <summary>
        /// Unlike the color and offset setters, this one does not call Invalidate, so the change
        /// shows at the next repaint.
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

        /// <summary>
        /// Fraction for the solid start band, measured the same way as EndOffset.
        /// </summary>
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
        #endregion
        #region Constructor

        /// <summary>
        /// Switches to a bold version of the inherited font and creates the border pen. The back
        /// buffer is left for OnResize to create.
        /// </summary>
        public GradientButton()
        {
            Font = new Font(Font.Name, Font.Size, FontStyle.Bold);
            this.boarderPen = new Pen(boarderColor);
        }
        #endregion

        #region Event handling

        /// <summary>
        /// A left press captures the mouse and takes focus. The repaint shows the pressed look
        /// because OnPaint passes Capture as the pressed flag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Capture = true;
                this.Focus(); 
                this.Invalidate();
            }
            
            base.OnMouseDown(e);
        }
        
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.Capture)
            {
                Point newPoint = new Point(e.X, e.Y);

                // Acts only when the cursor has crossed the client edge since the last move.
                // Leaving sets Capture to false, which ends the pressed look. After that this
                // block no longer runs for the press, so moving back inside does not restore it.
                if (ClientRectangle.Contains(newPoint) != ClientRectangle.Contains(lastCursorCoordinates))
                {
                    this.Capture = this.ClientRectangle.Contains(newPoint);
                    this.Invalidate();
                }

                lastCursorCoordinates = newPoint;
            }
            base.OnMouseMove(e);
        }
        
        /// <summary>
        /// Any button release clears the capture and redraws the button unpressed.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            this.Capture = false;
            this.Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DrawButton(e.Graphics, this.Capture);
        }

        /// <summary>
        /// Left empty because DrawButton clears the whole buffer itself, so no separate background
        /// pass is needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Disposes the old buffer and its Graphics before making new ones at the current client
        /// size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (bmDoubleBuffer != null)
            {
                bmDoubleBuffer.Dispose();
            }
            if (backBufferGfx != null)
            {
                backBufferGfx.Dispose();
            }
            // At least 1x1, since a bitmap cannot be empty.
            this.bmDoubleBuffer = new Bitmap(Math.Max(ClientSize.Width, 1), Math.Max(ClientSize.Height, 1));

            backBufferGfx = Graphics.FromImage(this.bmDoubleBuffer);
            
            base.OnResize(e);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Copies the image into a new Bitmap and reads its top-left pixel, which DrawButton uses
        /// as the transparent color key. The copy is disposed before the method returns.
        /// </summary>
        private Color BackgroundImageColor(Image image)
        {
            using (Bitmap bmp = new Bitmap(image))
            {
                return bmp.GetPixel(0, 0);
            }
        }

        /// <summary>
        /// Composes one frame into backBufferGfx from back to front, then copies it to gr at (0,
        /// 0).
        /// </summary>
        private void DrawButton(Graphics gr, bool pressed)
        {
            // Starts from the parent's back color so nothing from the previous frame remains. With
            // RoundCorners, the region of the parent's image under the button is drawn over it, so
            // the cut corners show the parent.
            this.backBufferGfx.Clear(this.Parent.BackColor);
            if (this.roundCorners)
            {
                this.DrawBackground(backBufferGfx);
            }

            // Start band example: with Width 100, StartOffset 0.2 and LeftToRight, the band is 20
            // pixels wide from x 0. When pressed it uses EndColor. With RoundCorners it starts at
            // (1, 1) and leaves room for the border.
            if (this.startOffsetValue > 0)
            {
                SolidBrush startBrush = new SolidBrush(pressed ? this.EndColor : this.StartColor);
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

            // The gradient covers what the bands leave. With Width 100, StartOffset 0.2 and
            // EndOffset 0.1, X is 20 and Width is 100 - 20 - 10 = 70.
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

            // With RoundCorners, each gradient side that touches the client edge is pulled in by
            // one pixel so the border line is not painted over. With Width 100 and no offsets, X
            // becomes 1 and Width becomes 98.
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
            // When pressed, the ends are swapped, so the gradient runs from EndColor to
            // StartColor.
            GradientFill.Fill(this.backBufferGfx, rect, pressed ? this.endColorValue : this.startColorValue, pressed ? this.startColorValue : this.endColorValue, this.fillDirectionValue);

            // The end band starts where the gradient stopped, at rect.X + rect.Width. When pressed
            // it uses StartColor.
            if (this.endOffsetValue > 0)
            {
                SolidBrush endBrush = new SolidBrush(pressed ? this.StartColor : this.EndColor);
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

            // An image larger than the control in either dimension is stretched to fill the client
            // area. Otherwise it is centered: for example, 20x20 in 60x40 is drawn at (20, 10), or
            // at (21, 11) while pressed.
            if (this.image != null)
            {
                Rectangle destRect;
 
                int offsetX;
                int offsetY;

                if (image.Width > this.Width || image.Height > this.Height)
                {
                    destRect = new Rectangle(0, 0, this.Width, this.Height);
                }
                else
                {

                    offsetX = (this.Width - image.Width) / 2;
                    offsetY = (this.Height - image.Height) / 2;

                    if (!pressed)
                    {
                        destRect = new Rectangle(offsetX, offsetY, image.Width, image.Height);
                    }
                    else
                    {
                        destRect = new Rectangle(offsetX + 1, offsetY + 1, image.Width, image.Height);
                    }
                }

                // Every image pixel that matches the image's top-left color is left undrawn.
                ImageAttributes attribute = new ImageAttributes();
                attribute.SetColorKey(BackgroundImageColor(image), BackgroundImageColor(image));

                backBufferGfx.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attribute);
                attribute.Dispose();
            }

            // Text is drawn after the image so it stays on top, centered both ways across the full
            // client area in ForeColor.
            if (this.Text != string.Empty)
            {
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;

                SolidBrush textBrush = new SolidBrush(this.ForeColor);
                backBufferGfx.DrawString(this.Text, this.Font, textBrush, ClientRectangle, format);
                textBrush.Dispose();
                format.Dispose();
            }
            // rect is reset to the full client area for the border.
            rect = ClientRectangle;
            // The four edges stop two pixels short of each corner, and four short diagonals join
            // them, which gives cut corners.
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
                // DrawRectangle with a one-pixel pen covers x through x + Width inclusive.
                // Shrinking by one keeps a 100x30 border on pixels 0 to 99 and 0 to 29.
                rect.Width -= 1;
                rect.Height -= 1;
                this.backBufferGfx.DrawRectangle(this.boarderPen, rect);
            }

            // The finished frame reaches the screen in a single draw.
            gr.DrawImage(bmDoubleBuffer, 0, 0);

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
            // The buffer's Graphics is disposed before the bitmap it draws on. image is the scaled
            // copy that the Image setter made, so the button disposes it.
            if (disposing)
            {
                if (backBufferGfx != null)
                {
                    backBufferGfx.Dispose();
                }
                if (bmDoubleBuffer != null)
                {
                    bmDoubleBuffer.Dispose();
                }
                if (image != null)
                {
                    image.Dispose();
                }
                boarderPen.Dispose();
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
