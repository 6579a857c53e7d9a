using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace UILibrary
{
    /// <summary>
    /// DPI is read once, when the type is first used; index 88 is LOGPIXELSX.
    /// </summary>
    public static class DeviceProperties
    {
        public static int DPI = Win32Helper.GetDeviceCaps(IntPtr.Zero, /*LOGPIXELSX*/ 88);

        /// <summary>
        /// Sizes are designed for 192 DPI. ScaleFactor is 1.0 at 192 DPI and 0.5 at 96 DPI.
        /// </summary>
        public static int AutoScaleBase = 192;

        public static float ScaleFactor
        {
            // Both values are cast to float so the division keeps its fraction.
            get { return (float)DPI / (float)AutoScaleBase; }
        }
    }

    #region Win32 services
    /// <summary>
    /// Access to native APIs that are used in GradientButton
    /// </summary>
    public sealed class Win32Helper
    {
        /// <summary>
        /// Mode constant for GradientFill methed - the fill direction is left to right
        /// </summary>
        public const int GRADIENT_FILL_RECT_H = 0x0;
        /// <summary>
        /// Mode constant for GradientFill methed - the fill direction is top to bottom
        /// </summary>
        public const int GRADIENT_FILL_RECT_V = 0x1;

        public const int SHRG_RETURNCMD = 0x00000001;

        public const int GN_CONTEXTMENU = 1000;


        /// <summary>
        /// Fills the rectangle
        /// </summary>
        /// <param name="hdc">Graphics context</param>
        /// <param name="pVertex">List of vertex to fill the gradient</param>
        /// <param name="dwNumVertex">Number of vertex to process from the pVertex selection</param>
        /// <param name="pMesh">List of shapes to draw</param>
        /// <param name="dwNumMesh">Number fo shapes to draw</param>
        /// <param name="dwMode">Direction of the gradient</param>
        /// <returns>True on Success</returns>
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool GradientFill(
            IntPtr hdc,
            TRIVERTEX[] pVertex,
            uint dwNumVertex,
            GRADIENT_RECT[] pMesh,
            uint dwNumMesh,
            uint dwMode
            );

        [DllImport("aygshell.dll")]
        public static extern int SHRecognizeGesture(ref SHRGINFO info);

        [DllImport("coredll.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Field order matters for the native call: a C# struct is laid out sequentially by
        /// default, and the order must stay x, y, red, green, blue, alpha.
        /// </summary>
        public struct TRIVERTEX
        {

            /// <summary>
            /// The byte channels of Color are widened to ushort for the main constructor.
            /// </summary>
            public TRIVERTEX(int x, int y, Color color)
                :this(x, y, color.R, color.G, color.B, color.A)
            { 
            }
            /// <summary>
            /// Create a new TRIVERTEX
            /// </summary>
            /// <param name="x">X Coord</param>
            /// <param name="y">Y Coord</param>
            /// <param name="red">Red component</param>
            /// <param name="green">Green component</param>
            /// <param name="blue">Blue component</param>
            /// <param name="alpha">Alpha component</param>
            public TRIVERTEX(int x, int y,
                ushort red, ushort green, ushort blue, ushort alpha)
            {
                this.x = x;
                this.y = y;
                // Native vertex colors use 16 bits per channel. Shifting by 8 moves an 8-bit value
                // into the high byte, so 255 becomes 0xFF00.
                this.Red = (ushort)(red << 8);
                this.Green = (ushort)(green << 8);
                this.Blue = (ushort)(blue << 8);
                this.Alpha = (ushort)(alpha << 8);
            }

            public int x;
            public int y;
            public ushort Red;
            public ushort Green;
            public ushort Blue;
            public ushort Alpha;
        }

        /// <summary>
        /// Both values are indices into the vertex array passed along with the mesh.
        /// </summary>
        public struct GRADIENT_RECT
        {
            /// <summary>
            /// Create a GRADIENT_RECT object using the specified values
            /// </summary>
            /// <param name="ul">Upper left corner</param>
            /// <param name="lr">Lower right corner</param>
            public GRADIENT_RECT(uint ul, uint lr)
            {
                this.UpperLeft = ul;
                this.LowerRight = lr;
            }
            // Upper left
            public uint UpperLeft;
            // Lower right
            public uint LowerRight;
        }

        /// <summary>
        /// By Win32 convention, cbSize must be set to the size of this struct before the call.
        /// </summary>
        public struct SHRGINFO 
        {
			public Int32 cbSize;
			public IntPtr hwndClient;
			public Point ptDown;
			public Int32 dwFlags;
		}
    }
    #endregion
}
