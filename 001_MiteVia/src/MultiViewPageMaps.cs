/*
 * Shows a touch list of offline maps and lets the user either display one on the map view or
 * delete its file. The list control exists only while the page is active: Activate creates it (or
 * brings it to the front), Init refills it, and Deactivate removes and disposes it, so
 * kTouchListMaps is null whenever the page is inactive. The context menu is built once in the
 * constructor and attached to each new list. Its Popup handler disables Delete for the map the
 * NmapTileFetcher is currently showing. Map and Settings must be set before Activate, because Init
 * and the menu handlers read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using UILibrary;

using MiteVia.Controls;
using MiteVia.Map;

namespace MiteVia
{
	public class MultiViewPageMaps : IMultiViewPage
	{
		#region Class members
		/// <summary>
		/// Null until Activate creates it and again after Deactivate; PageControl returns this
		/// field.
		/// </summary>
		private KTouchList kTouchListMaps;
		private MultiView parentMultiView;
		private MapView map;
		private Settings settings;
		/// <summary>
		/// Built once and reassigned to every list that Activate creates, so its handlers are wired
		/// only once.
		/// </summary>
		private ContextMenu contextMenuNmap;
		private MenuItem menuItemDelete;
		private MenuItem menuItemShowMap;
		#endregion
		#region properties
		public MapView Map
		{
			get { return this.map; }
			set { this.map = value; }
		}

		public Settings Settings
		{
			get { return this.settings; }
			set { this.settings = value; }
		}

		#endregion

		#region constructor
		public MultiViewPageMaps()
		{
			this.contextMenuNmap = new ContextMenu();
			this.menuItemDelete = new MenuItem();
			this.menuItemDelete.Text = Properties.Translation.Delete;
			this.menuItemShowMap = new MenuItem();
			this.menuItemShowMap.Text = Properties.Translation.ShowMap;
			this.contextMenuNmap.MenuItems.Add(this.menuItemShowMap);
			this.contextMenuNmap.MenuItems.Add(this.menuItemDelete);
			this.menuItemShowMap.Click += new EventHandler(this.menuItemShowMap_Click);
			this.menuItemDelete.Click += new EventHandler(this.menuItemDelete_Click);
			this.contextMenuNmap.Popup += new EventHandler(this.contextMenuNmap_Popup);
		}
		#endregion
		#region Eventhandler
		/// <summary>
		/// Converts the selected map's lowest zoom level to a pixel rectangle, then converts that
		/// rectangle's center to lat/lng at the same zoom. It then points the map view's
		/// NmapTileFetcher at that map and centers and zooms there.
		/// </summary>
		private void menuItemShowMap_Click(object sender, EventArgs e)
		{
			NmapItem nmItem = this.kTouchListMaps.SelectedItem as NmapItem;
			if(nmItem != null && nmItem.NmapInfo.TileArea.Count > 0)
			{
				// The smallest key is the most zoomed-out level; for example, keys {12, 14, 16}
				// give 12, so the whole area fits on screen.
				int z = nmItem.NmapInfo.TileArea.Keys.Min();
				Rectangle tileArea = nmItem.NmapInfo.TileArea[z];
				Point topLeft = Singleton<MapCore>.Instance.FromTileXYToPixel(tileArea.Location);
				int left = topLeft.X;
				int top = Singleton<MapCore>.Instance.FromTileXYToPixel(tileArea.Location).Y;
				// Right and Bottom are the first tiles past the map, so their top-left corners are
				// the far edge.
				int right = Singleton<MapCore>.Instance.FromTileXYToPixel(new Point(tileArea.Right, tileArea.Top)).X;
				int bottom = Singleton<MapCore>.Instance.FromTileXYToPixel(new Point(tileArea.Right, tileArea.Bottom)).Y;

                var rect = Rectangle.FromLTRB(left, top, right, bottom);
			    // Example: left 256, top 512, right 1024, bottom 1024 gives width 768 and height
			    // 512, so the center is (384+256, 256+512) = (640, 768).
			    var mapCenter = new Point(rect.Width/2 + rect.Left, rect.Height/2 + rect.Top);

				PointLatLng mapCenterGpsCoord = Singleton<MapCore>.Instance.FromPixelToLatLng(mapCenter, z);

				// An existing NmapTileFetcher is kept, so its loaded map list stays in use; any
				// other fetcher is replaced with one on settings.MapDirectory.
				if(!(map.TileFetcher is NmapTileFetcher))
					map.TileFetcher = new NmapTileFetcher(settings.MapDirectory,5);
				(map.TileFetcher as NmapTileFetcher).ChangeMapType(mapCenterGpsCoord, z, nmItem.NmapInfo.Type[z]);
				map.SetCenterPosition(mapCenterGpsCoord);
				map.SetZoom(z,false,true);
				// Selects the first page of the map view's parent MultiView once the view is
				// positioned.
				map.ParentMultiView.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Delete is disabled only when the selected item equals the fetcher's ActualMap, so the
		/// map in use cannot be deleted from this menu.
		/// </summary>
		private void contextMenuNmap_Popup(object sender, EventArgs e)
		{
			NmapItem nmItem = this.kTouchListMaps.SelectedItem as NmapItem;
			if(nmItem != null && map.TileFetcher is NmapTileFetcher)
			{
				if((map.TileFetcher as NmapTileFetcher).ActualMap == nmItem.NmapInfo)
					this.menuItemDelete.Enabled = false;
				else
					this.menuItemDelete.Enabled = true;
			}
			else
				this.menuItemDelete.Enabled = true;
		}

		/// <summary>
		/// Cancels the menu when the touch falls on no item, for example a tap in the empty area
		/// below the last entry.
		/// </summary>
		private void kTouchListMaps_BeforeContextPopup(object sender, ContextPopupEventArgs e)
		{
			int index = this.kTouchListMaps.FindIndex(e.Y);
			if(index < 0 || index >= this.kTouchListMaps.Count)
				e.Cancel = true;
		}
		/// <summary>
		/// Deletes the file only after the user confirms. It then removes the item from the list
		/// and from the active fetcher's Maps. Any exception is swallowed, and because File.Delete
		/// runs first, a failed delete leaves the list and fetcher unchanged.
		/// </summary>
		private void menuItemDelete_Click(object sender, EventArgs e)
		{
			NmapItem nmItem = kTouchListMaps.SelectedItem as NmapItem;
			if(nmItem != null)
			{
				try
				{
					if(MessageBox.Show(nmItem.MapName + Properties.Translation.DeleteAreYouSure, "",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1) == DialogResult.OK)
					{
						File.Delete(nmItem.NmapInfo.Path);
						this.kTouchListMaps.RemoveItem(nmItem);
						if(map.TileFetcher is NmapTileFetcher)
							(map.TileFetcher as NmapTileFetcher).Maps.Remove(nmItem.NmapInfo);
					}
				}
				catch
				{
				}
			}
		}
		#endregion

		#region IMultiViewPage Members

		public MultiView ParentMultiView
		{
			get
			{
				return this.parentMultiView;
			}
			set
			{
				this.parentMultiView = value;
			}
		}

		public string Caption
		{
			get { return Properties.Translation.OfflineMaps; }
		}

		public Control PageControl
		{
			get { return this.kTouchListMaps; }
		}

		/// <summary>
		/// The first call builds, sizes and wires the list, then adds it to the parent; later calls
		/// only bring it to the front. In both cases Init reloads the items, and the list slides in
		/// from the nav bar's direction unless that direction is Center.
		/// </summary>
		public void Activate()
		{
			if(this.PageControl == null)
			{
				this.kTouchListMaps = new KTouchList();
				this.kTouchListMaps.BeginUpdate();
				this.kTouchListMaps.BackColor = System.Drawing.Color.LightSteelBlue;
				this.kTouchListMaps.ForeColor = System.Drawing.Color.DimGray;
				this.kTouchListMaps.ItemHeight = 70;
				this.kTouchListMaps.NoItemText = Properties.Translation.NoOfflineMaps;
				// Resize returns early when PageControl is null, so it must run after
				// kTouchListMaps is assigned.
				this.Resize(this.parentMultiView.PageBounds);
				this.kTouchListMaps.BeforeContextPopup += new ContextPopupEventHandler(this.kTouchListMaps_BeforeContextPopup);
				this.kTouchListMaps.ContextMenu = this.contextMenuNmap;
				this.parentMultiView.Controls.Add(this.PageControl);
			}
			else
				this.PageControl.BringToFront();
			
			this.Init();

			if((this.parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection != HorizontalAlignment.Center)
				this.kTouchListMaps.StartSlideIn((this.parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection);
		}

		/// <summary>
		/// Takes the items from the map's NmapTileFetcher when there is one, so the list matches
		/// its Maps. Otherwise a temporary fetcher over settings.MapDirectory supplies them. Does
		/// nothing while the page is inactive.
		/// </summary>
		public void Init()
		{
			if(this.kTouchListMaps != null)
			{
				this.kTouchListMaps.BeginUpdate();
				this.kTouchListMaps.Clear();
				if (map.TileFetcher is NmapTileFetcher)
				{
					foreach(NmapInfo nm in (map.TileFetcher as NmapTileFetcher).Maps)
					{
						kTouchListMaps.AddItem(new NmapItem(nm));
					}
				}
				else
				{
					NmapTileFetcher tileFetcher = new NmapTileFetcher(settings.MapDirectory, 0);
					foreach(NmapInfo nm in tileFetcher.Maps)
					{
						kTouchListMaps.AddItem(new NmapItem(nm));
					}
				}
				this.kTouchListMaps.EndUpdate();
			}
		}

		/// <summary>
		/// Nulling the field makes the next Activate build a fresh list; the context menu outlives
		/// the list.
		/// </summary>
		public void Deactivate()
		{
			if(this.PageControl != null)
			{
				this.parentMultiView.Controls.Remove(this.PageControl);
				this.PageControl.Dispose();
				this.kTouchListMaps = null;
			}
		}

		public void Resize(System.Drawing.Rectangle bounds)
		{
			if(this.PageControl == null)
				return;
			this.PageControl.Bounds = bounds;
		}
		#endregion
	}
}
