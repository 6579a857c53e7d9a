/*
 * Shows an image over the see-through background from TransparentControlBase, leaving out every
 * pixel that matches the image's top-left color.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;

namespace UILibrary
{
    public class TransparentImage : TransparentControlBase
    {
        #region --- Component Designer generated code ---

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        #region --- Private members ---
        private Image image;
        #endregion

        #region --- Public properties ---

        public Image Image
        {
            get { return this.image; }
            // Stores the caller's image as given, without scaling or copying it, and does not
            // dispose it.
            set { this.image = value; this.Invalidate(); }
        }
        #endregion

        #region --- Constructor ---
        public TransparentImage()
        {
            InitializeComponent();
        }
        #endregion

        #region --- Event handling ---
        /// <summary>
        /// The background is already painted by the base class. An image larger than the control in
        /// either dimension is stretched to fill it, for example 50x20 in 40x30. Otherwise it is
        /// centered, for example 16x16 in 40x30 at (12, 7).
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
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

                    destRect = new Rectangle(offsetX, offsetY, image.Width, image.Height);

                }

                ImageAttributes attribute = new ImageAttributes();
                attribute.SetColorKey(BackgroundImageColor(image), BackgroundImageColor(image));

                pe.Graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attribute);
                attribute.Dispose();
            }
        }

        /// <summary>
        /// Reads the top-left pixel from a temporary full-size copy of the image. OnPaint calls
        /// this twice per paint.
        /// </summary>
        private Color BackgroundImageColor(Image image)
        {
            using (Bitmap bmp = new Bitmap(image))
            {
                return bmp.GetPixel(0, 0);
            }
        }

        #endregion
    }
}
