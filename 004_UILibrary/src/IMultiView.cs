/*
 * Contracts that link a MultiView to its pages and its navigation bar. Each page has a caption and
 * a control, is told when it is activated and deactivated, gets its bounds on resize, and stores
 * its parent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UILibrary
{
	public interface IMultiViewPage
	{
		string Caption { get; }
		Control PageControl { get; }
		MultiView ParentMultiView { get; set; }
		void Activate();
		void Deactivate();
		void Resize( Rectangle bounds );
	}

	public interface IMultiViewNavBar
	{
		MultiView ParentMultiView { get; set; }
		Control NavBarControl { get; }
	}
	public enum NaviBarPositon
	{
		Top, Bottom, None
	}
}
