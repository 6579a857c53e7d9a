using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace UILibrary
{
    /// <summary>
    /// Hosts a list of pages and an optional nav bar. Pages are sized to PageBounds, the area the
    /// bar leaves free, and the control paints nothing of its own.
    /// </summary>
    public class MultiView : Control 
    {
        #region --- Private fields ---

        IMultiViewNavBar navBar;
        int naviBarHeight;
        NaviBarPositon naviBarPos;
        int selectedIndex = -1;
        Rectangle pageBounds;
        List<IMultiViewPage> pages;
        private IContainer components;

        #endregion

        #region --- Public properties ---

        /// <summary>
        /// Gets currently active page or null if there is no page active
        /// </summary>
        public IMultiViewPage CurrentPage
        {
            get 
            {
                // SelectedIndex accepts any int, so -1 and out-of-range values both read as no
                // current page.
                if (this.selectedIndex >= 0 && this.selectedIndex < this.pages.Count)
                {
                    return this.pages[this.selectedIndex];
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets the NavBar control
        /// </summary>
        public IMultiViewNavBar NavBar
        {
            get { return this.navBar; }
            set 
            {
                if (this.navBar != value)
                {
                    // A bar set before is taken off the view, so only the new one is shown.
                    if (this.navBar != null)
                    {
                        this.Controls.Remove(this.navBar.NavBarControl);
                    }
                    this.navBar = value;
                    // The value must be non-null, because its members are used at once. The bar is
                    // sized by ResetLayout before its control is added to Controls.
                    this.navBar.ParentMultiView = this;
                    this.ResetLayout();

                    this.Controls.Add(this.navBar.NavBarControl);
                }
            }
        }

        /// <summary>
        /// Gets or sets the height of NaviBar bar. Value is automatically DPI adjusted
        /// </summary>
        public int NaviBarHeight
        {
            get { return this.naviBarHeight; }
            set 
            {
                // The value is given at the 192 DPI base and stored scaled. At 96 DPI the factor
                // is 0.5, so setting 40 stores 20. The getter returns the scaled value, so writing
                // back what was read scales it again.
                if (this.naviBarHeight != (int)(value * DeviceProperties.ScaleFactor))
                {
                    this.naviBarHeight = (int)(value * DeviceProperties.ScaleFactor);
                    this.ResetLayout();
                }
            }
        }

        /// <summary>
        /// Gets or sets the position of NaviBar on MultiView control
        /// </summary>
        public NaviBarPositon NaviBarPos
        {
            get { return this.naviBarPos; }
            set 
            {
                if (this.naviBarPos != value)
                {
                    this.naviBarPos = value;
                    this.ResetLayout();
                }
            }
        }

        /// <summary>
        /// Gets current control bounds size. Value is automatically subtracted with DPI adjusted size of NaviBar height
        /// </summary>
        public Rectangle PageBounds
        {
            get { return this.pageBounds; }
            private set 
            {
                // Pages are resized only when the bounds really change, so repeated layouts with
                // the same size cost nothing.
                if(pageBounds != value)
                {
                    pageBounds = value;
                    foreach (IMultiViewPage page in this.pages)
                    {
                        page.Resize(this.pageBounds);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of pages added to mulitview
        /// </summary>
        public int PageCount
        {
            get { return this.pages.Count; }
        }

        /// <summary>
        /// Gets a list of all pages added to the view
        /// </summary>
        public List<IMultiViewPage> Pages
        {
            get { return pages; }
        }

        /// <summary>
        /// Gets or sets the currently active pages (tab) index. Setting the value reports "SelectetIndexChanged" event
        /// </summary>
        public int SelectedIndex
        {
            get { return this.selectedIndex; }
            set 
            {
                // The old page is deactivated before the new one is activated, and only then is
                // the event raised. The event fires even when the new index has no page.
                if (this.selectedIndex != value)
                {
                    int oldSelectedIndex = this.selectedIndex;
                    this.selectedIndex = value;
                    if (oldSelectedIndex >= 0 && oldSelectedIndex < this.pages.Count)
                    {
                        this.pages[oldSelectedIndex].Deactivate();
                    }

                    if (this.CurrentPage != null)
                    {
                        this.CurrentPage.Activate();
                    }

                    this.OnSelectedIndexChanged(EventArgs.Empty);
                }
            }
        }

        #endregion

        #region --- Construcotr ---

        public MultiView()
        {
            this.InitializeComponent();
            pages = new List<IMultiViewPage>();
        }

        #endregion

        #region --- Public methods ---

        /// <summary>
        /// Adds a page to the MulitView
        /// </summary>
        /// <param name="page">An IMultiViewPage</param>
        public void AddPage(IMultiViewPage page)    
        {
            page.ParentMultiView = this;
            this.pages.Add(page);

            // A new page needs the current bounds now, because the PageBounds setter only pushes
            // to pages when the bounds change.
            page.Resize(this.pageBounds);
        }

        #endregion

        #region --- Event handling ---

        /// <summary>
        /// Nothing is drawn here; the pages and the nav bar cover the area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }

        /// <summary>
        /// The background is left unpainted so it is not drawn under the children.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.ResetLayout();
        }

        #endregion

        #region --- Private methods --

        /// <summary>
        /// Reset control layout
        /// </summary>
        private void ResetLayout()
        {
            // Top puts the pages below the bar. Bottom puts the bar under the pages. Any other
            // position gives pages the full area and hides the bar.
            if (this.NaviBarPos == NaviBarPositon.Top)
            {
                this.PageBounds = new Rectangle(0, this.naviBarHeight, this.Width, this.Height - this.naviBarHeight);

                if (this.navBar != null)
                {
                    this.navBar.NavBarControl.Bounds = new Rectangle(0, 0, this.Width, this.naviBarHeight);
                    this.navBar.NavBarControl.Visible = true;
                }
            }
            else if (this.naviBarPos == NaviBarPositon.Bottom)
            {
                this.PageBounds = new Rectangle(0, 0, this.Width, this.Height - this.naviBarHeight);

                if (this.navBar != null)
                {
                    // This uses pageBounds assigned just above. For Height 320 and bar height 40,
                    // pages span 0–280 and the bar starts at y 280.
                    this.navBar.NavBarControl.Bounds = new Rectangle(0, this.pageBounds.Height, this.Width, this.naviBarHeight);
                    this.navBar.NavBarControl.Visible = true;
                }
            }
            else
            {
                this.PageBounds = new Rectangle(0, 0, this.Width, this.Height);

                if (this.navBar != null)
                {
                    this.navBar.NavBarControl.Visible = false;
                }
            }

        }

        #endregion

        #region --- Interface ---

        /// <summary>
        /// Event announces a "SelectedIndex" change
        /// </summary>
        public event EventHandler SelectedIndexChanged;

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            // There are no handlers when no one has subscribed.
            if (this.SelectedIndexChanged != null)
            {
                this.SelectedIndexChanged(this, e);
            }
        }

        #endregion

        #region Component Designer generated code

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
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
