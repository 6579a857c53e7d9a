/*
 * Draws a chosen image over the back colour into an off-screen bitmap the size of the client area,
 * then copies that bitmap to the screen in one draw. Setting Image or Alignment only invalidates,
 * and the next paint redraws the whole buffer. OnResize creates a new buffer and its Graphics, and
 * DrawBackgroundImage relies on that having happened before painting. BackImage hands out the same
 * buffer so other code can read the last painted background.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UILibrary
{
	public interface IControlBackground
	{
		Image BackImage { get; }
	}

	public class BackgroundImage : ContainerControl, IControlBackground
	{
		public enum ImageAlignment
		{
			TopLeft,
			TopCenter,
			TopRight,
			Center,
			BottomLeft,
			BottomCenter,
			BottomRight,
			Stretch
		}

		private IContainer components = null;

		private Image backBuffer = null;
		private Graphics backBufferGfx = null;

		private Image image = null;
		private ImageAlignment alignment = ImageAlignment.TopLeft;

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null ) components.Dispose();
			if( disposing && backBufferGfx != null ) backBufferGfx.Dispose();
			if( disposing && backBuffer != null ) backBuffer.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		public Image Image
		{
			get { return image; }
			set { image = value; Invalidate(); }
		}

		public ImageAlignment Alignment
		{
			get { return alignment; }
			set { alignment = value; Invalidate(); }
		}

		public BackgroundImage()
		{
			InitializeComponent();
		}

		protected override void OnResize( EventArgs e )
		{
			if( backBuffer != null ) backBuffer.Dispose();
			if( backBufferGfx != null ) backBufferGfx.Dispose();

			// Recreated at each resize so the buffer always matches the client size; at least
			// 1x1, since a bitmap cannot be empty and a minimized form sizes this to zero.
			backBuffer = new Bitmap( Math.Max( ClientSize.Width, 1 ), Math.Max( ClientSize.Height, 1 ) );
			backBufferGfx = Graphics.FromImage( backBuffer );

			base.OnResize( e );

			Invalidate();
		}

		protected override void OnPaint( PaintEventArgs pe )
		{
			DrawBackgroundImage( pe.Graphics );
		}

		private void DrawBackgroundImage( Graphics gr )
		{
			backBufferGfx.Clear( BackColor );
			if( image != null )
			{
				Rectangle rect;
				int x, y;

				// Offsets are measured from the control's full Width and Height. For example, with
				// Width 200 and an image 50 wide, TopCenter gives x = (200 - 50) / 2 = 75. An
				// image wider than the control gets a negative x, so it is cut evenly on both
				// sides. Stretch has no case of its own and falls to the default of 0, 0.
				switch( alignment )
				{
					case ImageAlignment.TopCenter: x = ( Width - image.Width ) / 2; y = 0; break;
					case ImageAlignment.TopLeft: x = 0; y = 0; break;
					case ImageAlignment.TopRight: x = Width - image.Width; y = 0; break;
					case ImageAlignment.Center: x = ( Width - image.Width ) / 2; y = ( Height - image.Height ) / 2; break;
					case ImageAlignment.BottomLeft: x = 0; y = Height - image.Height; break;
					case ImageAlignment.BottomCenter: x = ( Width - image.Width ) / 2; y = Height - image.Height; break;
					case ImageAlignment.BottomRight: x = Width - image.Width; y = Height - image.Height; break;
					default: x = 0; y = 0; break;
				}

				// Stretch scales the whole source image to the control's size; every other
				// alignment draws it at its own pixel size.
				if( alignment != ImageAlignment.Stretch ) rect = new Rectangle( x, y, image.Width, image.Height );
				else rect = new Rectangle( x, y, Width, Height );

				backBufferGfx.DrawImage( image, rect, new Rectangle( 0, 0, image.Width, image.Height ), GraphicsUnit.Pixel );
			}
			gr.DrawImage( backBuffer, 0, 0 );
		}

		/// <summary>
		/// Left empty so nothing erases the screen before the buffer is copied over it.
		/// </summary>
		protected override void OnPaintBackground( PaintEventArgs e )
		{
			
		}

		/// <summary>
		/// Returns the live buffer field itself. The next resize disposes it and replaces it with a
		/// new one.
		/// </summary>
		public Image BackImage
		{
			get { return backBuffer; }
		}
	}
}
