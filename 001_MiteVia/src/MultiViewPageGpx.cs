/*
 * Provides a page of the multi-page view that lists the .gpx files in the configured log directory
 * and opens a tapped file in a GpxFileView beside the map. Activate creates the list control, Init
 * refills it from disk on every activation, and Deactivate disposes and drops it, so PageControl
 * is null while the page is inactive. A context menu built once in the constructor deletes the
 * selected file after the user confirms.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Drawing;
using MiteVia;
using System.Collections.Generic;
using MiteVia.Properties;
using UILibrary;
using MiteVia.Map;
using MiteVia.Controls;

namespace MiteVia
{
	public class MultiViewPageGpx : IMultiViewPage
	{
		
		/// <summary>
		/// Created on the first item click and reused for later clicks.
		/// </summary>
		private GpxFileView gpxFileView;

		private KTouchList kTouchListGpx;
		private MapView map;
		private MultiView parentMultiView;
		private Settings settings;
        /// <summary>
        /// Built once and attached to each new list instance, because the list is recreated on
        /// every activation.
        /// </summary>
        private ContextMenu contextMenuGpx;

		public MultiViewPageGpx()
		{
            contextMenuGpx = new ContextMenu();
            MenuItem menuItemDelete = new MenuItem();
            menuItemDelete.Text = Translation.Delete;
            contextMenuGpx.MenuItems.Add(menuItemDelete);
            menuItemDelete.Click += new EventHandler(menuItemDelete_Click);
        }

		public MapView Map
		{
			get { return map; }
			set { map = value; }
		}

		public Settings Settings
		{
			get { return settings; }
			set { settings = value; }
		}

        private void kTouchListGpx_BeforeContextPopup(object sender, ContextPopupEventArgs e)
        {
            // Cancels the menu when the press is not over an item, for example below the last
            // entry, so Delete only appears over a file.
            int index = kTouchListGpx.FindIndex(e.Y);
            if (index < 0 || index >= kTouchListGpx.Count)
            {
                e.Cancel = true;
            }
        }

        private void kTouchListGpx_ItemClicked(object sender, EventArgs e)
        {
            // The clicked item arrives as the sender; senders that are not a GpxItem are ignored.
            GpxItem item = sender as GpxItem;
            if (item != null)
            {
                if (gpxFileView == null)
                {
                    gpxFileView = new GpxFileView(settings, map);
                    parentMultiView.Controls.Add(gpxFileView);
                    gpxFileView.Dock = DockStyle.Fill;
                }

                // Activate returns false for a file the viewer cannot show, and the user is told
                // so.
                if (!gpxFileView.Activate(item))
                {
                    MessageBox.Show(Translation.GpxNotSupported);
                }
            }
        }

        void menuItemDelete_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selected GpxItem or when the user cancels the prompt.
            GpxItem item = kTouchListGpx.SelectedItem as GpxItem;
            if (item != null && MessageBox.Show(item.Filename + Translation.DeleteAreYouSure, "", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
            {
                // The file is deleted before the item is removed, so a file that cannot be deleted
                // stays in the list.
                try
                {
                    File.Delete(item.Fullpath);
                    kTouchListGpx.RemoveItem(item);
                }
                catch
                {
                }
            }
        }

        #region IMultiViewPage Members

        public MultiView ParentMultiView
        {
            get
            {
                return parentMultiView;
            }
            set
            {
                parentMultiView = value;
            }
        }

        public string Caption
        {
            get { return Translation.GPXFiles; }
        }

        public Control PageControl
        {
            get
            {
                return kTouchListGpx;
            }
        }

        public void Activate()
        {
            // A null PageControl means the list does not exist yet, so it is built, sized to the
            // parent's page bounds and added; otherwise it is only brought to the front.
            if (PageControl == null)
            {
                kTouchListGpx = new KTouchList();
                kTouchListGpx.BeginUpdate();
                kTouchListGpx.BackColor = Color.LightSteelBlue;
                kTouchListGpx.ForeColor = Color.DimGray;
                kTouchListGpx.ItemHeight = 70;

                kTouchListGpx.NoItemText = Translation.NoGpxFiles;

                Resize(parentMultiView.PageBounds);

                kTouchListGpx.ItemClicked += new EventHandler(kTouchListGpx_ItemClicked);
                kTouchListGpx.BeforeContextPopup += new ContextPopupEventHandler(kTouchListGpx_BeforeContextPopup);
                kTouchListGpx.ContextMenu = contextMenuGpx;

                parentMultiView.Controls.Add(PageControl);
            }
            else
            {
                PageControl.BringToFront();
            }

            // Runs on every activation, so files added or deleted on disk since the last visit
            // show up.
            Init();

            // Slides the list in from the navigation bar's current direction; Center starts no
            // slide.
            if ((parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection != HorizontalAlignment.Center)
            {
                kTouchListGpx.StartSlideIn((parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection);
            }
        }

        public void Init()
        {
            // Does nothing before the list exists. A missing log directory leaves the list empty,
            // and files are added in the order Directory.GetFiles returns them.
            if (kTouchListGpx != null)
			{
                kTouchListGpx.BeginUpdate();
                kTouchListGpx.Clear();
                if (Directory.Exists(settings.LogDirectory))
				{
					string []files = Directory.GetFiles(settings.LogDirectory, "*.gpx");

					foreach (string file in files)
					{
						kTouchListGpx.AddItem(new GpxItem(file));
					}
				}

                kTouchListGpx.EndUpdate();
            }
		}

        public void Deactivate()
        {
            // The list is disposed and the field cleared, so the next Activate builds a fresh one.
            if (PageControl != null)
            {
                parentMultiView.Controls.Remove(PageControl);
                PageControl.Dispose();
                kTouchListGpx = null;
            }
        }

        public void Resize(Rectangle bounds)
        {
            // Bounds are ignored while the list does not exist; Activate applies the parent's page
            // bounds when it creates the list.
            if (PageControl != null)
            {
                PageControl.Bounds = bounds;
            }
        }

        #endregion
    }
}
