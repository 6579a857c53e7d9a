/*
 * Shows a touch list whose rows are check boxes. Each CheckItem in the inherited Items list is
 * drawn as a checked or unchecked image followed by its Headline. A tap flips the item's
 * CheckState, and then the base class raises ItemClick and updates the selection. The two box
 * images are scaled once in the constructor by DeviceProperties.ScaleFactor. They are drawn with a
 * color key taken from the top-left pixel of the checked image.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace UILibrary
{
	public class CheckList : TouchList
	{
		#region Private Members
			private Image checkedImg;
			private Color transparentColor;
			private Image uncheckedImg;
			private IContainer components;
		#endregion

		#region Construction
		public CheckList()
		{
			InitializeComponent();

			#region Load Graphics
			//Load Graphics
			
				uncheckedImg=new Bitmap((int)(UILibrary.Properties.Graphics.CheckboxUnchecked.Width*DeviceProperties.ScaleFactor), 
					(int)(UILibrary.Properties.Graphics.CheckboxUnchecked.Height*DeviceProperties.ScaleFactor), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				// The bitmap just created is the resource size times ScaleFactor, truncated to
				// int, so a 32x32 source at factor 1.5 becomes 48x48; the resource is stretched
				// into it here.
				Graphics uncheckedGfx=System.Drawing.Graphics.FromImage(uncheckedImg);
				uncheckedGfx.DrawImage(UILibrary.Properties.Graphics.CheckboxUnchecked, 
					new Rectangle(0,0,uncheckedImg.Width,uncheckedImg.Height), 
					new Rectangle(0,0,UILibrary.Properties.Graphics.CheckboxUnchecked.Width,UILibrary.Properties.Graphics.CheckboxUnchecked.Height), 
					GraphicsUnit.Pixel);
				uncheckedGfx.Dispose();
				checkedImg=new Bitmap((int)(UILibrary.Properties.Graphics.CheckboxChecked.Width*DeviceProperties.ScaleFactor), 
					(int)(UILibrary.Properties.Graphics.CheckboxChecked.Height*DeviceProperties.ScaleFactor), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				Graphics checkedGfx=System.Drawing.Graphics.FromImage(checkedImg);
				checkedGfx.DrawImage(UILibrary.Properties.Graphics.CheckboxChecked, new Rectangle(0,0,checkedImg.Width,checkedImg.Height), 
					new Rectangle(0,0,UILibrary.Properties.Graphics.CheckboxChecked.Width,UILibrary.Properties.Graphics.CheckboxChecked.Height), GraphicsUnit.Pixel);
				checkedGfx.Dispose();

			#endregion

			// Both images are keyed on this single color, read from the checked image only;
			// DrawItem makes every pixel of exactly this color transparent.
			transparentColor=BackgroundImageColor(checkedImg);

			// The TouchList constructor made these brushes from the colors set at that time;
			// InitializeComponent above has since set white text on black, so the brushes are
			// refreshed to match.
			this.textBrush.Color=this.ForeColor;
			this.backBrush.Color=this.BackColor;

		}
		#endregion

		//Correctly toggle the item
		protected override void OnItemClick (object item)
		{
			// Entries that are not CheckItem have no state; they are clicked as they are.
			if (item is CheckItem)
				(item as CheckItem).CheckState=!(item as CheckItem).CheckState;
			// The base call comes after the toggle, so ItemClick handlers already see the new
			// CheckState; the base passes the item as the sender.
			base.OnItemClick (item);
		}

		protected override void DrawItem(Graphics g, Rectangle itemArea, int index)
		{
			// A row holding anything other than a CheckItem is left blank, apart from the
			// separator line that TouchList draws under it.
			CheckItem item=this.Items[index] as CheckItem;
			if (item==null)
				return;

			ImageAttributes imgAttr= new ImageAttributes();
			imgAttr.SetColorKey(transparentColor, transparentColor);

			// Offsets scale with the device: at ScaleFactor 2 the box sits 20 pixels in and 10
			// down from the row corner, and the headline starts 140 pixels in and 20 down.
			Rectangle imgRect=new Rectangle(itemArea.Left+(int)(10*DeviceProperties.ScaleFactor),itemArea.Top+(int)(5*DeviceProperties.ScaleFactor),checkedImg.Width,checkedImg.Height);
			if (item.CheckState)
				g.DrawImage(checkedImg, imgRect, 0, 0, checkedImg.Width, checkedImg.Height, GraphicsUnit.Pixel, imgAttr);
			else 
				g.DrawImage(uncheckedImg, imgRect, 0,0,uncheckedImg.Width, uncheckedImg.Height, GraphicsUnit.Pixel, imgAttr);
			imgAttr.Dispose();
			g.DrawString(item.Headline, this.Font, this.textBrush, itemArea.X+(int)(70*DeviceProperties.ScaleFactor), itemArea.Y+(int)(10*DeviceProperties.ScaleFactor));

		}

		/// <summary>
		/// Copies the image into a temporary Bitmap so GetPixel can be used, returns its pixel at
		/// (0,0), and disposes the copy through the using block.
		/// </summary>
		private Color BackgroundImageColor(Image image)
		{
			using (Bitmap bmp=new Bitmap(image))
				return bmp.GetPixel(0,0);
		}
		
		#region Dispose
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				// The two scaled images were created by this control, so they are released here
				// before the base class frees its buffer, pen and brushes.
				checkedImg.Dispose();
				uncheckedImg.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Designer generated code
		private void InitializeComponent()
		{
			// 
			// CheckList
			//
			
			this.SuspendLayout();
			this.BackColor = System.Drawing.Color.Black;
			this.ForeColor = System.Drawing.Color.White;
			this.ResumeLayout(false);
		}
		#endregion
	}
	#region CheckItem
	/// <summary>
	/// Holds the data for one row: CheckState is false until it is set or toggled by a tap, and
	/// CheckList draws Headline beside the box.
	/// </summary>
	public class CheckItem 
	{
		private bool checkState;
		private string headline;
		private string text;

		public bool CheckState
		{
			get
			{
				return checkState;
			}
			set
			{
				checkState=value;
			}
		}
		public string Headline
		{
			get
			{
				return headline;
			}
			set
			{
				headline=value;
			}
		}
		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				text=value;
			}
		}
	
		//add a constructor for prefilling values
		public CheckItem(string headline, string text)
		{
			this.headline=headline;
			this.text=text;
		}
	}
	#endregion
}
