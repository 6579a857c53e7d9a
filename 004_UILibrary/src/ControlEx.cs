using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UILibrary
{
	public class ContextPopupEventArgs : System.EventArgs
	{
		private int m_x;
		private int m_y;
		public bool Cancel;

		public ContextPopupEventArgs(int x, int y)
		{
			m_x=x;
			m_y=y;
			Cancel=false;
		}
		public int X
		{
			get {return m_x;}
		}
		public int Y
		{
			get {return m_y;}
		}

	}
	/// <summary>
	/// Provides Pocket PC-specific features for controls.
	/// </summary>
	public class ControlEx : System.Windows.Forms.Control
	{
		public event ContextPopupEventHandler ContextPopup;
		public event ContextPopupEventHandler ContextClose;
		public event ContextPopupEventHandler BeforeContextPopup;

		/// <summary>
		/// Attached context menu.
		/// </summary>
		protected ContextMenu customContextMenu;
		/// <summary>
		/// Hides Control.ContextMenu; a menu set here is used only by CheckContext and ShowContext.
		/// </summary>
		public ContextMenu ContextMenu
		{
			get 		{	return customContextMenu;		}
			set 		{ customContextMenu=value; 		}
		}

		/// <summary>
		/// For the internal use only.
		/// When user clicks with a SIP, he gets unwanted click through.
		/// So we need to handle the first click differently.
		/// </summary>
		protected bool justDidContext=false;

		/// <summary>
		/// Method for controls which do handle SHRecognizeGesture() messages as
		/// normal mouse down notification. This method provides a default implementation
		/// for performing the Gesture processing.
		/// </summary>
		protected bool CheckContext(System.Windows.Forms.MouseEventArgs e, System.Windows.Forms.Control control, IntPtr hwnd)
		{
			// Cleared on every press and set by ShowContext, so it marks that a menu opened since
			// the last press.
			justDidContext=false;

			// With no menu attached, no event is raised and the press is treated as a plain tap.
			if (customContextMenu!=null)
			{

				ContextPopupEventArgs eContext = new ContextPopupEventArgs(e.X, e.Y);
				OnBeforeContextPopup(eContext);
				// A BeforeContextPopup handler can set Cancel to skip gesture recognition.
				if (eContext.Cancel)
					return false;

				// True only when the shell reports a tap-and-hold; the caller then calls
				// ShowContext.
				return RecognizeGesture(hwnd, e.X, e.Y);
			}
			return false;
		}

		protected void ShowContext(System.Windows.Forms.Control control, ContextPopupEventArgs eContext)
		{
			if (customContextMenu!=null)
			{
				justDidContext=true;
				OnContextPopup(eContext);
				// Show returns only after the menu is dismissed, so ContextClose follows the menu
				// closing.
				customContextMenu.Show(control, new Point(eContext.X, eContext.Y));
				OnContextClose(eContext);
			}
		}

		// This hook is triggered for every gesture the user makes whether they are
		// using Pocket PC Phone Edition or Pocket PC which can be convenient.
		// To determine what type of mouse processing you want to do
		// (to distinguish between the tap and the tap-and-hold) send
		// a WM_RBUTTONDOWN message with the SHRecognizeGesture to determine
		// how to handle the message.
		protected virtual bool RecognizeGesture(IntPtr hwnd, int x, int y)
		{
			// Encapsulate the parameters to the API into a structure.
			Win32Helper.SHRGINFO shrgi = new Win32Helper.SHRGINFO();
			// Set the size of the structure
			shrgi.cbSize = Marshal.SizeOf(shrgi);
			// Pass the PointToMessage coordinates in Gi.ptDown.
			shrgi.ptDown = new Point(x, y);
			// By default, a default gesture will only return the straight RBUTTONUP
			// information and will not return the context menu message if the IDGESTURE
			// message if it is processed.  This hook is triggered for every gesture to the 
			// control / window which has an associated contextmenu set where the gesture
			// is equivalent to a right mouse down on a phone device.
			// SHRG_RETURNCMD processing determines if a gesture ID should be returned
			// or the actual Windows message code will the WM_RBUTTONUP message value.
			shrgi.dwFlags = Win32Helper.SHRG_RETURNCMD;
			// Set the appropriate HWND
			shrgi.hwndClient = hwnd;

			// Hook the right mouse down message.
			int ret = Win32Helper.SHRecognizeGesture(ref shrgi);
			// Any other result is treated as an ordinary tap.
			if (ret==Win32Helper.GN_CONTEXTMENU)
			{
				return true;
			}
			return false;
		}

		protected virtual void OnBeforeContextPopup(ContextPopupEventArgs e)
		{
			if (BeforeContextPopup!=null)
				BeforeContextPopup(this, e);
		}

		protected virtual void OnContextClose(ContextPopupEventArgs e)
		{
			if (ContextClose!=null)
				ContextClose(this, e);
		}
		protected virtual void OnContextPopup(ContextPopupEventArgs e)
		{
			if (ContextPopup!=null)
				ContextPopup(this,e);
		}
	}
}
