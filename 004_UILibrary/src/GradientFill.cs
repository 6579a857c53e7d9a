using System;
using System.Drawing;

namespace UILibrary
{
	/// <summary>
	/// Offers the ability to fill any Graphics surface with a gradient
	/// background.
	/// </summary>
	public sealed class GradientFill
	{
		/// <summary>
		/// Passed unchanged as the GradientFill mode: 0 horizontal, 1 vertical.
		/// </summary>
		public enum FillDirection
		{
			LeftToRight = 0,
			TopToBottom = 1
		}

		/// <summary>
		/// Fills a specified rectangle on a 
		/// specified Graphics surface.
		/// </summary>
		/// <param name="gr">Graphics surface to fill</param>
		/// <param name="rc">Rectangle to fill</param>
		/// <param name="startColor">Starting color</param>
		/// <param name="endColor">Ending color</param>
		/// <param name="fillDir">Fill direction</param>
		public static bool Fill(Graphics gr, Rectangle rc, Color startColor, Color endColor, 
			FillDirection fillDir)
		{
			//initialize the structures:
			Win32Helper.TRIVERTEX[] tva = new Win32Helper.TRIVERTEX[2];
			// The two vertices are opposite corners; GRADIENT_RECT(0,1) joins them into one
			// rectangle.
			tva[0] = new Win32Helper.TRIVERTEX(rc.X, rc.Y, startColor);
			tva[1] = new Win32Helper.TRIVERTEX(rc.Right, rc.Bottom, endColor);
			
			Win32Helper.GRADIENT_RECT[] grv = new Win32Helper.GRADIENT_RECT[]{new Win32Helper.GRADIENT_RECT(0,1)};
			
			// The HDC must be released before gr is used for other drawing.
			IntPtr hdc = gr.GetHdc();
			//Call the unmanaged method:
			bool bRet = Win32Helper.GradientFill(hdc, tva, (uint)tva.Length, 
				grv, (uint)grv.Length, (uint)fillDir);
			gr.ReleaseHdc(hdc);
			return bRet;
		}
	}
}
