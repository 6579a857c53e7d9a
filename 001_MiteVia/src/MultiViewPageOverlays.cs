/*
 * A page that hosts its own MultiView with three sub-pages for GPX files, maps and bookmarks,
 * behind a sliding navigation bar. The inner view is built on the first Activate; later calls only
 * show it again and reload the GPX and map pages.
 */
using UILibrary;
using System.Drawing;
using System.Windows.Forms;
using MiteVia.Controls;

namespace MiteVia
{
    public class MultiViewPageOverlays : IMultiViewPage
    {
        private MultiViewPageGpx gpxPage;
        private MultiViewPageMaps mapPage;
        private MultiViewPageBookmarks bookmarksPage;
        private MultiView multiView;
        private MultiView parentMultiView;

        public MultiViewPageOverlays()
            : base()
        {
            this.gpxPage = new MultiViewPageGpx();
            this.mapPage = new MultiViewPageMaps();
            this.bookmarksPage = new MultiViewPageBookmarks();
        }

        public MultiViewPageGpx GpxPage {
            get { return this.gpxPage; }
        }

        public MultiViewPageMaps MapPage {
            get { return this.mapPage; }
        }

        public MultiViewPageBookmarks BookmarksPage {
            get { return this.bookmarksPage; }
        }

        public string Caption {
            get { return "OverlayView"; }
        }

        public Control PageControl {
            get { return multiView; }
        }

        public MultiView ParentMultiView {
            get { return parentMultiView; }
            set { parentMultiView = value; }
        }

        public void Activate() {
            if (PageControl == null) {
                multiView = new MultiView();
                multiView.NaviBarHeight = 70;
                multiView.NavBar = new MultiViewNavBarSlide();
                // ParentMultiView must be set before the first Activate, because its page bounds
                // size the inner view here.
                Resize(parentMultiView.PageBounds);
                parentMultiView.Controls.Add(PageControl);
                multiView.AddPage(this.gpxPage);
                multiView.AddPage(this.mapPage);
                multiView.AddPage(this.bookmarksPage);
                // The view opens on the GPX page.
                multiView.SelectedIndex = 0;
            }
            else {
                PageControl.Visible = true;
                // Files saved or downloaded on the other pages since the last visit.
                this.gpxPage.Init();
                this.mapPage.Init();
            }
        }
        
        public void Deactivate() {
            // PageControl is null until the first Activate, so Deactivate must not be called
            // before it.
            PageControl.Visible = false;
        }

        public void Resize(Rectangle bounds) {
            // Before the first Activate there is no control yet; the bounds are applied in
            // Activate instead.
            if (PageControl == null) {
                return;
            }
            PageControl.Bounds = bounds;
        }
    }
}
