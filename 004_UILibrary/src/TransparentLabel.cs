/*
 * Draws its Text in ForeColor inside its own bounds, using a StringFormat that TextAlign sets.
 * When the base reports no background, it first fills a bitmap with the parent's back colour. That
 * bitmap is created at the first paint and kept for later paints.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UILibrary
{
	public class TransparentLabel : TransparentControlBase
	{
		private ContentAlignment alignment = ContentAlignment.TopLeft;
		private StringFormat format;
		private Bitmap off_screen;

		public TransparentLabel()
		{
			format = new StringFormat();
		}

		public ContentAlignment TextAlign
		{
			get
			{
				return alignment;
			}
			set
			{
				alignment = value;
				// Only the three top alignments change the format. Any other value is stored but
				// leaves the previous alignment settings in place.
				switch( alignment )
				{
					case ContentAlignment.TopCenter:
						format.Alignment = StringAlignment.Center;
						format.LineAlignment = StringAlignment.Near;
						break;
					case ContentAlignment.TopLeft:
						format.Alignment = StringAlignment.Near;
						format.LineAlignment = StringAlignment.Near;
						break;
					case ContentAlignment.TopRight:
						format.Alignment = StringAlignment.Far;
						format.LineAlignment = StringAlignment.Near;
						break;
				}
			}
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			if( !HasBackground )
			{
				if( off_screen == null )
				{
					// Sized from the client area at the first paint and not recreated afterwards.
					off_screen = new Bitmap( ClientSize.Width, ClientSize.Height );
				}

				using( Graphics gfx = Graphics.FromImage( off_screen ) )
				{
					using( SolidBrush backBrush = new SolidBrush( Parent.BackColor ) )
					{
						gfx.Clear( BackColor );
						gfx.FillRectangle( backBrush, ClientRectangle );
					}
				}
			}

			// Text is drawn over either background, laid out within the control's bounds.
			using( SolidBrush brush = new SolidBrush( ForeColor ) )
			{
				e.Graphics.DrawString( Text, Font, brush, new Rectangle( 0, 0, Width, Height ), format );
			}
		}
	}
}
