/*
 * Owner-drawn list control that paints each row with its own background and, for GpxItem rows, the
 * file name, the date and a pin icon. The selected row gets a silver background and a red pin;
 * every other row gets light steel blue and a grey pin. The pin background is keyed out using the
 * colour of the red pin's top-left pixel, which the constructor reads once. The border drawing of
 * the base list is suppressed.
 */
using System.Drawing;
using MiteVia.Properties;
using UILibrary;

namespace MiteVia.Controls
{
    public class OverlayListView : TouchList
    {
        private SolidBrush selectedBrush;
        private Image pinImgRed;
        private Image pinImgGrey;
        private Color transparentColor;
        private System.ComponentModel.IContainer components;

        public OverlayListView()
        {
            InitializeComponent();
            selectedBrush = new SolidBrush(Color.Silver);
            this.backBrush.Color = this.BackColor;
            pinImgRed = Resources.pin_red;
            pinImgGrey = Resources.pin_grey;
            // The red pin's corner colour is used as the transparency key for both pins, so the
            // grey pin must share that background colour.
            transparentColor = BackgroundImageColor(pinImgRed);
        }

        protected override void DrawItem(System.Drawing.Graphics g, System.Drawing.Rectangle itemArea, int index)
        {
            if (index == this.SelectedIndex)
            {
                using (SolidBrush brush = new SolidBrush(Color.Silver))
                {
                    g.FillRectangle(brush, itemArea);
                }
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(Color.LightSteelBlue))
                {
                    g.FillRectangle(brush, itemArea);
                }
            }
            GpxItem item = this.Items[index] as GpxItem;
            if (item != null)
            {
                // Text is placed at fixed offsets: the name 10px in from the top-left, and the
                // date 30px above the row's bottom (Y+50 with the ItemHeight of 80 that
                // OverlayView sets).
                g.DrawString(item.Filename, this.Font, textBrush, itemArea.X + 10, itemArea.Y + 10);
                g.DrawString(item.Date.ToShortDateString(), this.Font, textBrush, itemArea.X + 10, itemArea.Y + ItemHeight - 30);
                System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                // Passing the same colour as low and high bound makes exactly that one colour
                // transparent.
                imageAttributes.SetColorKey(transparentColor, transparentColor);
                // The pin is anchored 80px left of the row's right edge and 10px from its top,
                // sized from the red pin.
                Rectangle destRect = new Rectangle(itemArea.Right - 80, itemArea.Top + 10, pinImgRed.Width, pinImgRed.Height);
                if (index == this.SelectedIndex)
                {
                    g.DrawImage(pinImgRed, destRect, 0, 0, pinImgRed.Width, pinImgRed.Height, GraphicsUnit.Pixel, imageAttributes);
                }
                else
                {
                    // The grey pin is drawn with the red pin's width and height as its source size
                    // as well.
                    g.DrawImage(pinImgGrey, destRect, 0, 0, pinImgRed.Width, pinImgRed.Height, GraphicsUnit.Pixel, imageAttributes);
                }
                imageAttributes.Dispose();
            }
        }

        Color BackgroundImageColor(Image image)
        {
            // GetPixel exists only on Bitmap, so the image is copied into a temporary bitmap that
            // is disposed after the read.
            using (Bitmap bitmap = new Bitmap(image))
            {
                return bitmap.GetPixel(0, 0);
            }
        }

        /// <summary>
        /// Left empty so the list is drawn without a border.
        /// </summary>
        protected override void DrawBoarder(Graphics g)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.ForeColor = System.Drawing.Color.Black;
            this.ResumeLayout(false);
        }
    }
}
