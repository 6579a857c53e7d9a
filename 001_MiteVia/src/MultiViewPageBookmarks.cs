/*
 * Shows saved bookmarks as a page of a multi-view, backed by a SQLite file named Bookmarks.nbm in
 * the application folder. Bookmarks are read from the file once into poiItems. Afterwards,
 * AddBookmark and DeleteBookmark write each change to the file, update that list and call Init,
 * which rebuilds the visible list from it. The list control exists only between Activate and
 * Deactivate, while the cached items live as long as the page. Tapping an item toggles it on the
 * map, and a context menu offers go to map, edit and delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiteVia.Controls;
using MiteVia.Map;
using MiteVia.Properties;
using UILibrary;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;

namespace MiteVia
{
    public class MultiViewPageBookmarks : IMultiViewPage
    {
        #region Variables
        MultiView parentMultiView;
        MapView map;
        /// <summary>
        /// Null while the page is inactive: Activate creates it, and Deactivate disposes it and
        /// sets it back to null. Members called outside its own events check it for null first.
        /// </summary>
        KTouchList kTouchListBookmarks;
        /// <summary>
        /// Cache of bookmarks, sorted by name when loaded. It stays null until Init or AddBookmark
        /// first loads it, and nothing sets it back to null, so the file is read at most once.
        /// </summary>
        List<PoiItem> poiItems;
        ContextMenu contextMenuBookmarks;
        /// <summary>
        /// Full path of the SQLite file. Each database method opens its own connection to it and
        /// closes that connection within the same call.
        /// </summary>
        string bookmarksFile;
        #endregion

        //**************************************************************************************
        #region Constructors
        public MultiViewPageBookmarks()
        {
            bookmarksFile = Path.Combine(MainForm.ApplicationPath, @"Bookmarks.nbm");

            // Create bookmarks context menu
            contextMenuBookmarks = new ContextMenu();

            MenuItem menuItemDelete = new MenuItem();
            menuItemDelete.Text = Translation.Delete;
            MenuItem menuItemGoToMap = new MenuItem();
            menuItemGoToMap.Text = Translation.GoToMap;
            MenuItem menuItemEdit = new MenuItem();
            menuItemEdit.Text = Translation.Edit;

            // Menu entries appear in the order they are added here: go to map, edit, delete.
            contextMenuBookmarks.MenuItems.Add(menuItemGoToMap);
            contextMenuBookmarks.MenuItems.Add(menuItemEdit);
            contextMenuBookmarks.MenuItems.Add(menuItemDelete);

            menuItemDelete.Click += new EventHandler(menuItemDelete_Click);
            menuItemGoToMap.Click += new EventHandler(menuItemCenterMap_Click);
            menuItemEdit.Click += new EventHandler(menuItemEdit_Click);
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Adds the selected bookmark to the map as an overlay if it has no parent map yet, centres
        /// the map on the bookmark and switches the multi-view to page 0.
        /// </summary>
        private void menuItemCenterMap_Click(object sender, EventArgs e)
        {
            // Get PoiItem
            PoiItem poiItem = kTouchListBookmarks.SelectedItem as PoiItem;
            if (poiItem != null)
            {
                // Add to map if not already added
                if (poiItem.ParentMap == null)
                {
                    map.AddMapOverlay(poiItem);
                }

                // Set map center position
                map.SetCenterPosition(poiItem.Location);

                // Switch to map page
                map.ParentMultiView.SelectedIndex = 0;
            }
        }

        private void menuItemEdit_Click(object sender, EventArgs e)
        {
            // Get poiItem
            PoiItem poiItem = kTouchListBookmarks.SelectedItem as PoiItem;
            if (poiItem != null)
            {
                // Show edit form
                EditPoiForm edit = new EditPoiForm(poiItem, false);

                // Only an OK result is saved. The form receives the item itself, so the values
                // written to the file are whatever the item holds once the dialog closes.
                if (edit.ShowDialog() == DialogResult.OK)
                {
                    // Update database
                    EditBookmark(poiItem);

                    // Show changes on map if item was already added
                    if (poiItem.ParentMap != null)
                    {
                        // Removing and re-adding the overlay refreshes it on the map with the
                        // item's current values.
                        map.RemoveMapOverlay(poiItem);
                        map.AddMapOverlay(poiItem);
                    }
                }
            }
        }

        /// <summary>
        /// The menu and tap handlers all call into this map, so it must be set before they run.
        /// </summary>
        public MapView Map
        {
            set { map = value; }
            get { return map; }
        }

        private void menuItemDelete_Click(object sender, EventArgs e)
        {
            // Get poiItem
            PoiItem poiItem = kTouchListBookmarks.SelectedItem as PoiItem;
            if (poiItem != null)
            {
                // The prompt is the bookmark's name followed directly by the translated question,
                // and OK is the default button.
                if (MessageBox.Show(poiItem.Name + Translation.DeleteAreYouSure,
                                    "",
                                    MessageBoxButtons.OKCancel,
                                    MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    // Delete bookmark
                    DeleteBookmark(poiItem);
                }
            }
        }

        /// <summary>
        /// FindIndex maps the press position's Y to a row. A press that maps to no row gives an
        /// index outside 0 to Count - 1, and the menu is cancelled.
        /// </summary>
        private void kTouchListBookmarks_BeforeContextPopup(object sender, ContextPopupEventArgs e)
        {
            // Only show menu if somewhere useful was held down
            int index = kTouchListBookmarks.FindIndex(e.Y);
            if (index < 0 || index >= kTouchListBookmarks.Count)
            {
                // Cancel
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The list passes the tapped item as the sender. Each tap toggles it: the item is added to
        /// the map when it has no parent map and removed otherwise. Only the selected row is then
        /// invalidated to show its new state.
        /// </summary>
        private void kTouchListBookmarks_ItemClicked(object sender, EventArgs e)
        {
            PoiItem item = sender as PoiItem;

            if (item != null)
            {
                if (item.ParentMap == null)
                {
                    map.AddMapOverlay(item);
                }
                else
                {
                    map.RemoveMapOverlay(item);
                }

                // Update KTouchList
                kTouchListBookmarks.Invalidate(kTouchListBookmarks.SelectedIndex);
            }
        }
        #endregion

        //**************************************************************************************
        #region IMultiViewPage Members

        public MultiView ParentMultiView
        {
            get { return parentMultiView; }
            set { parentMultiView = value; }
        }

        public string Caption
        {
            get { return Translation.Bookmarks; }
        }

        public Control PageControl
        {
            get
            {
                return kTouchListBookmarks;
            }
        }

        /// <summary>
        /// On first activation, builds and styles the list control, sizes it to the multi-view's
        /// page bounds, wires the tap and context-menu events and adds it to the multi-view. Later
        /// activations only bring it to the front. Init then refills it from the cached bookmarks
        /// every time.
        /// </summary>
        public void Activate()
        {
            // Setup kTouchListBookmarks if not done yet
            if (PageControl == null)
            {
                kTouchListBookmarks = new KTouchList();
                kTouchListBookmarks.BeginUpdate();
                kTouchListBookmarks.BackColor = Color.LightSteelBlue;
                kTouchListBookmarks.ForeColor = Color.DimGray;
                kTouchListBookmarks.ItemHeight = 70;
                kTouchListBookmarks.NoItemText = Translation.NoBookmarks;

                // Resize
                Resize(parentMultiView.PageBounds);

                kTouchListBookmarks.ItemClicked += new EventHandler(kTouchListBookmarks_ItemClicked);

                // ContextMenu
                kTouchListBookmarks.BeforeContextPopup +=
                    new ContextPopupEventHandler(kTouchListBookmarks_BeforeContextPopup);
                kTouchListBookmarks.ContextMenu = contextMenuBookmarks;

                parentMultiView.Controls.Add(PageControl);
            }
            else
                PageControl.BringToFront();

            // Reset
            Init();

            // Start slide animation if not centered
            if ((parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection != HorizontalAlignment.Center)
                kTouchListBookmarks.StartSlideIn((parentMultiView.NavBar.NavBarControl as MultiViewNavBarSlide).SlideDirection);
        }

        /// <summary>
        /// Creates the database once: opening with FailIfMissing=False creates the file, and the
        /// DBStrings.CreateBookmarksDB script then runs in a transaction. If the script throws, the
        /// error is swallowed and the transaction is disposed without a commit.
        /// </summary>
        void CreateBookmarksFile()
        {
            //  Only create if file does not exist
            if (File.Exists(bookmarksFile))
                return;

            using (SQLiteConnection fConn = new SQLiteConnection())
            {
                // Set the connection properties
                fConn.ConnectionString =
                    string.Format("Data Source=\"{0}\";FailIfMissing=False;", bookmarksFile);

                fConn.Open();

                if (fConn.State == ConnectionState.Open)
                {
                    using (SQLiteTransaction trans = fConn.BeginTransaction())
                    {
                        try
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(fConn))
                            {
                                cmd.CommandText = DBStrings.CreateBookmarksDB;
                                cmd.ExecuteNonQuery();
                            }

                            trans.Commit();
                        }
                        catch
                        {
                        }
                    }

                    fConn.Close();
                }
            }
        }
        
        /// <summary>
        /// Updates the row whose id matches the item's Id with the item's current name, comment,
        /// coordinates and altitude. A failing command rolls the transaction back, the outer catch
        /// swallows connection errors, and nothing is reported to the caller. Init then rebuilds
        /// the list, but because the cache isn't reloaded, rows keep their existing order even
        /// after a name change.
        /// </summary>
        public void EditBookmark(PoiItem poiItem)
        {
            try
            {
                using (SQLiteConnection fConn = new SQLiteConnection())
                {
                    // Set the connection properties
                    fConn.ConnectionString =
                        string.Format("Data Source=\"{0}\";FailIfMissing=False;", bookmarksFile);

                    fConn.Open();

                    if (fConn.State == ConnectionState.Open)
                    {
                        using (SQLiteTransaction trans = fConn.BeginTransaction())
                        {
                            try
                            {
                                using (SQLiteCommand cmd = new SQLiteCommand(fConn))
                                {
                                    cmd.CommandText =
                                        @"UPDATE Bookmarks
                                            SET Name = @p1,
                                            Comment = @p2,
                                            Lat = @p3,
                                            Lng = @p4,
                                            Alt = @p5
                                            WHERE id = @p6";

                                    cmd.Parameters.AddWithValue("@p1", poiItem.Name);
                                    cmd.Parameters.AddWithValue("@p2", poiItem.Comment);
                                    cmd.Parameters.AddWithValue("@p3", poiItem.Location.Lat);
                                    cmd.Parameters.AddWithValue("@p4", poiItem.Location.Lng);
                                    cmd.Parameters.AddWithValue("@p5", poiItem.Altitude);
                                    cmd.Parameters.AddWithValue("@p6", poiItem.Id);
                                    cmd.ExecuteNonQuery();
                                }

                                trans.Commit();
                            }
                            catch
                            {
                                trans.Rollback();
                            }
                        }

                        fConn.Close();
                    }
                }

                // Reset
                Init();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the row with the item's Id, then removes the overlay from the map, removes the
        /// item from the cache and rebuilds the list. These later steps run once the connection
        /// block ends, whether the delete committed or rolled back. An exception anywhere is
        /// swallowed by the outer catch.
        /// </summary>
        public void DeleteBookmark(PoiItem poiItem)
        {
            try
            {
                using (SQLiteConnection fConn = new SQLiteConnection())
                {
                    // Set the connection properties
                    fConn.ConnectionString =
                        string.Format("Data Source=\"{0}\";FailIfMissing=False;", bookmarksFile);

                    fConn.Open();

                    if (fConn.State == ConnectionState.Open)
                    {
                        using (SQLiteTransaction trans = fConn.BeginTransaction())
                        {
                            try
                            {
                                using (SQLiteCommand cmd = new SQLiteCommand(fConn))
                                {
                                    cmd.CommandText = "DELETE FROM Bookmarks WHERE id = @p1";
                                    cmd.Parameters.AddWithValue("@p1", poiItem.Id);
                                    cmd.ExecuteNonQuery();
                                }

                                trans.Commit();
                            }
                            catch
                            {
                                trans.Rollback();
                            }
                        }

                        fConn.Close();
                    }
                }

                // Remove from map
                map.RemoveMapOverlay(poiItem);

                // Remove from local list
                poiItems.Remove(poiItem);

                // Reset
                Init();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cache is loaded before the insert because loading afterwards would read the new row
        /// from the file, and the Add below would then list it twice. CreateBookmarksFile runs
        /// next, so the first bookmark also creates the file and its schema.
        /// </summary>
        public void AddBookmark(PoiItem poiItem)
        {
            if (poiItems == null)
                poiItems = GetPoiItems();

            CreateBookmarksFile();
            
            try
            {
                using (SQLiteConnection fConn = new SQLiteConnection())
                {
                    // Set the connection properties
                    fConn.ConnectionString =
                        string.Format("Data Source=\"{0}\";FailIfMissing=False;", bookmarksFile);

                    fConn.Open();

                    if (fConn.State == ConnectionState.Open)
                    {
                        using (SQLiteTransaction trans = fConn.BeginTransaction())
                        {
                            try
                            {
                                using (SQLiteCommand cmd = new SQLiteCommand(fConn))
                                {
                                    // The INSERT and SELECT last_insert_rowid() run as one command
                                    // on the same connection, so ExecuteScalar yields the rowid
                                    // SQLite gave the new row. That value becomes the item's Id,
                                    // which EditBookmark and DeleteBookmark later match against.
                                    cmd.CommandText = @"INSERT INTO Bookmarks(Name, Comment, Lat, Lng, Alt) 
                                                                            VALUES(@p1, @p2, @p3, @p4, @p5);
                                                                            SELECT last_insert_rowid()";
                                    cmd.Parameters.AddWithValue("@p1", poiItem.Name);
                                    cmd.Parameters.AddWithValue("@p2", poiItem.Comment);
                                    cmd.Parameters.AddWithValue("@p3", poiItem.Location.Lat);
                                    cmd.Parameters.AddWithValue("@p4", poiItem.Location.Lng);
                                    cmd.Parameters.AddWithValue("@p5", poiItem.Altitude);

                                    // Get new poiItem id
                                    poiItem.Id = Convert.ToInt32(cmd.ExecuteScalar());
                                }

                                trans.Commit();
                            }
                            catch
                            {
                                trans.Rollback();
                            }
                        }

                        fConn.Close();
                    }
                }

                // Add to local list
                poiItems.Add(poiItem);

                // The new item was appended after the existing entries, so until the cache is
                // reloaded it appears at the end of the list rather than in name order.
                Init();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads all bookmarks sorted by name, using column ordinals that follow the SELECT order:
        /// 0 Name, 1 Comment, 2 Lat, 3 Lng, 4 Alt, 5 id. A missing file gives an empty list. An
        /// error part-way through is swallowed, and the rows read before it are still returned.
        /// </summary>
        List<PoiItem> GetPoiItems()
        {
            List<PoiItem> pois = new List<PoiItem>();
            if (File.Exists(bookmarksFile))
            {
                try
                {
                    using (SQLiteConnection fConn = new SQLiteConnection())
                    {
                        // Set the connection properties
                        fConn.ConnectionString = string.Format("Data Source=\"{0}\";", bookmarksFile);

                        fConn.Open();

                        if (fConn.State == ConnectionState.Open)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(fConn))
                            {
                                cmd.CommandText = "SELECT Name, Comment, Lat, Lng, Alt, id FROM Bookmarks ORDER BY Name";
                                using (SQLiteDataReader sqlReader = cmd.ExecuteReader())
                                {
                                    while (sqlReader.Read())
                                    {
                                        string name = sqlReader.GetString(0);
                                        string comment = sqlReader.GetString(1);
                                        double lat = sqlReader.GetDouble(2);
                                        double lng = sqlReader.GetDouble(3);
                                        float alt = sqlReader.GetFloat(4);
                                        int id = sqlReader.GetInt32(5);

                                        PoiItem item = new PoiItem(lat, lng, alt, name, comment);
                                        item.Id = id;

                                        pois.Add(item);
                                    }
                                }
                            }

                            fConn.Close();
                        }
                    }
                }
                catch
                {
                }
            }

            return pois;
        }

        /// <summary>
        /// Does nothing while the page control doesn't exist. Otherwise it clears the list, loads
        /// the cache if it hasn't been loaded yet, and adds each cached item with its selection
        /// cleared, all between BeginUpdate and EndUpdate.
        /// </summary>
        public void Init()
        {
            if (kTouchListBookmarks != null)
            {
                kTouchListBookmarks.BeginUpdate();

                kTouchListBookmarks.Clear();

                if (poiItems == null)
                    poiItems = GetPoiItems();

                foreach (PoiItem item in poiItems)
                {
                    kTouchListBookmarks.AddItem(item);

                    // Deselect
                    item.Selected = false;
                }

                kTouchListBookmarks.EndUpdate();
            }
        }

        /// <summary>
        /// Only the control is removed and disposed; the cached bookmarks remain, so the next
        /// Activate rebuilds the control from the cache without reading the file.
        /// </summary>
        public void Deactivate()
        {
            // Free page control
            if (PageControl != null)
            {
                parentMultiView.Controls.Remove(PageControl);
                PageControl.Dispose();

                kTouchListBookmarks = null;
            }
        }

        /// <summary>
        /// Activate calls this after creating the control; with no control, there is nothing to
        /// position and the call returns.
        /// </summary>
        public void Resize(Rectangle bounds)
        {
            if (PageControl == null)
                return;

            // Reposition
            PageControl.Bounds = bounds;
        }

        #endregion
    }
}
