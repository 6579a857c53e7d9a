/*
 * Base class for controls that look see-through. When the parent implements IControlBackground,
 * each one paints the part of the parent's BackImage under it as its background; otherwise it uses
 * normal background painting.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace UILibrary
{
    public abstract class TransparentControlBase : Control
    {
        protected bool HasBackground
        {
            get { return this.Parent is IControlBackground; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!this.HasBackground)
            {
                base.OnPaintBackground(e);
                return;
            }

            DrawBackground(e.Graphics);
        }

        protected void DrawBackground(Graphics g)
        {

            if (this.HasBackground)
            {
                var parent = this.Parent as IControlBackground;
                // The source rectangle is this control's Bounds in parent coordinates. A control
                // at (10, 20) sized 50x30 copies parent pixels 10 to 59 and 20 to 49 to its own
                // (0, 0).
                g.DrawImage(parent.BackImage, 0, 0, this.Bounds, GraphicsUnit.Pixel);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            this.Invalidate();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            this.Invalidate();
        }

        protected TransparentControlBase()
        { 
        }
    }
}
