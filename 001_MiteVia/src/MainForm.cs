/*
 * Builds and runs the main window. The constructor loads the settings file beside the executable
 * and creates one GPS object, then hands it and the settings to the map view, track view, title
 * bar and overlay pages. On Load it checks the license, may show a donation dialog, and only then
 * adds the three pages to the multi-view. On screens of equal height and width the page bar is
 * replaced by View submenu items, whose check mark follows the selected page. Later setting
 * changes reach the tile fetcher, the overlay pages and the standby timer through PropertyChanged.
 * Closing stops track logging, and Closed closes the GPS, saves the map position and runs pending
 * finalizers.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using MiteVia.GPS;
using System.Runtime.InteropServices;
using MiteVia.Map;
using MiteVia.Properties;
using UILibrary;
using System.IO;
using MiteVia.Controls;

namespace MiteVia
{
    /// <summary>
    /// Main application window.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The main class used for access to the gps device.
        /// </summary>
        private Gps gpsDevice;
        /// <summary>
        /// Represents the view showing the nmea data.
        /// </summary>
        private TrackView trackView = new TrackView();
        /// <summary>
        /// Represents the view showing the map.
        /// </summary>
        private MapView mapView = new MapView();
        /// <summary>
        /// Represents the view showing overlays like gpx routes, bookmark list and map settings.
        /// </summary>
        private MultiViewPageOverlays overlaysPage = new MultiViewPageOverlays();
        /// <summary>
        /// The main settings class.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// The path to the configuration file.
        /// </summary>
        private string configFile;

        /// <summary>
        /// The main class used for licensing.
        /// </summary>
        private LicenseProtector licenseProtector;
        /// <summary>
        /// Holds the application path, initialized on program startup.
        /// </summary>
        public static string ApplicationPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu;
        private MenuItem menuItemView;
        private MenuItem menuItemMenu;
        private MenuItem menuItemGPS;
        private TitleBar titleBar;
        private MenuItem menuItemOptions;
        private MenuItem menuItemExit;
        private MenuItem menuItemAbout;
        private Timer timerPreventStandby;
        private MenuItem menuItem1;
        private MenuItem menuItem2;
        private MenuItem menuItemHelp;
        /// <summary>
        /// Holds the pages in the order map, track, overlays, so indices 0, 1 and 2 used by the
        /// menu handlers and MainForm_Resize refer to those pages.
        /// </summary>
        private MultiView multiViewMain;

        #region Dll Imports
        /// <summary>
        /// Native Windows CE call that resets the system idle timer. timerPreventStandby_Tick calls
        /// it so the device does not go to standby.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
        private static extern void SystemIdleTimerReset();
        #endregion

        /// <summary>
        /// True only when height equals width exactly. It is decided once, when the form is
        /// created, and is not updated after a rotation.
        /// </summary>
        bool isSquareScreen = Screen.PrimaryScreen.Bounds.Height == Screen.PrimaryScreen.Bounds.Width;
        /// <summary>
        /// Remembers whether the user chose to show the page bar in portrait, so MainForm_Resize
        /// restores it after a landscape turn only in that case.
        /// </summary>
        bool navBarVisibleFlag = true;

        /// <summary>
        /// Inits a new main window.
        /// </summary>
        public MainForm()
        {
            // Must run first: titleBar, timerPreventStandby and the menus used below are created
            // there.
            InitializeComponent();

            // Recieve the full path of the app
            configFile = ApplicationPath + @"\settings.config";
            
            // Load settings
            settings = Settings.LoadSettings(configFile);

            // Later changes, for example from the options dialog, reach settings_PropertyChanged,
            // which updates the fetcher, overlay pages and timer.
            settings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(settings_PropertyChanged);

            // The timer interval of 25000 ms is set in InitializeComponent.
            timerPreventStandby.Enabled = settings.PreventStandby;

            // One GPS object is shared by the map view, title bar and track view. It is not opened
            // here; the GPS menu item opens and closes it.
            gpsDevice = new IntermediateGps();
            
            mapView.GpsDevice = gpsDevice;

            titleBar.GpsDevice = gpsDevice;
            trackView.GpsDevice = gpsDevice;
            
            mapView.Settings = settings;
            // The map view starts with an nmap tile fetcher on the configured map directory and a
            // 5 MB tile cache.
            mapView.TileFetcher = new NmapTileFetcher(settings.MapDirectory, 5);
            // Restores the center and zoom that MainForm_Closed saved at the end of the last
            // session.
            mapView.CenterPosition = settings.LastMapCenterPosition;
            mapView.SetZoom(settings.LastMapZoom, true, true);
            
            trackView.Map = mapView;
            trackView.Settings = settings;

            overlaysPage.GpxPage.Map = mapView;
            overlaysPage.GpxPage.Settings = settings;

            overlaysPage.MapPage.Map = mapView;
            overlaysPage.MapPage.Settings = settings;

            overlaysPage.BookmarksPage.Map = mapView;

            titleBar.Settings = settings;
        }

        /// <summary>
        /// Called from MainForm_Load after the license check, not from the constructor. The order
        /// of AddPage calls fixes the page indices that the View items and MainForm_Resize rely on.
        /// </summary>
        private void InitMultiViewMain()
        {
            multiViewMain.AddPage(mapView);
            multiViewMain.AddPage(trackView);
            multiViewMain.AddPage(overlaysPage);

            multiViewMain.SuspendLayout();

            //if the screen is nearly square naviBar has to be disabled
            if (isSquareScreen)
            {
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Maximized;
                // Square screens get no page bar and run full screen. Page switching moves to
                // three items appended to the View menu in page order, so item index equals page
                // index.
                multiViewMain.NaviBarPos = NaviBarPositon.None;

                //add a menu item for each site
                MenuItem menuItemMapPage = new MenuItem();
                menuItemMapPage.Text = Translation.Map;
                menuItemMapPage.Click += new System.EventHandler(this.menuItemSquareScreenView_Click);
                MenuItem menuItemTrackPage = new MenuItem();
                menuItemTrackPage.Text = Translation.Track;
                menuItemTrackPage.Click += new System.EventHandler(this.menuItemSquareScreenView_Click);
                MenuItem menuItemOverlaysPage = new MenuItem();
                menuItemOverlaysPage.Text = Translation.Overlays;
                menuItemOverlaysPage.Click += new System.EventHandler(this.menuItemSquareScreenView_Click);

                menuItemView.MenuItems.Add(menuItemMapPage);
                menuItemView.MenuItems.Add(menuItemTrackPage);
                menuItemView.MenuItems.Add(menuItemOverlaysPage);

                menuItemView.Text = Translation.View;
                // Keeps the View items' check marks in step with the page. It is hooked up only on
                // square screens.
                multiViewMain.SelectedIndexChanged += new EventHandler(multiViewMain_SelectedIndexChanged);
            }
            else
            {
                // Non-square screens get a page bar 72 pixels high.
                multiViewMain.NaviBarHeight = 72;
                multiViewMain.NavBar = new MultiViewNavBarMain();
            }

            // Starts on the map page.
            multiViewMain.SelectedIndex = 0;
            multiViewMain.ResumeLayout();
        }

        /// <summary>
        /// Clears every View item's check mark, then checks the item at the selected page index. An
        /// index of -1 means no page is selected, so all stay unchecked.
        /// </summary>
        void multiViewMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            //remove the checkmark from all menu items first
            foreach (MenuItem item in menuItemView.MenuItems)
            {
                item.Checked = false;
            }
            // then check the selected site
            if (multiViewMain.SelectedIndex != -1)
            {
                menuItemView.MenuItems[multiViewMain.SelectedIndex].Checked = true;
            }
        }

        /// <summary>
        /// Finds the page to show from the clicked item's position in the View submenu. A sender
        /// that is none of the first three items changes nothing.
        /// </summary>
        void menuItemSquareScreenView_Click(object sender, EventArgs e)
        {
            if (sender == menuItemView.MenuItems[0])
            {
                multiViewMain.SelectedIndex = 0;
            }
            else if (sender == menuItemView.MenuItems[1])
            {
                multiViewMain.SelectedIndex = 1;
            }
            else if (sender == menuItemView.MenuItems[2])
            {
                multiViewMain.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Runs after MainForm_Closing. The GPS is closed before the zoom and center are saved to
        /// the same file the constructor loads on the next start.
        /// </summary>
        private void MainForm_Closed(object sender, System.EventArgs e)
        {
            if (gpsDevice.Opened)
                gpsDevice.Close();

            settings.LastMapZoom = mapView.Zoom;
            settings.LastMapCenterPosition = mapView.CenterPosition;

            Settings.SaveSettings(configFile, settings);

            // The licence counts the trial time in its finalizer. Under Mono a finalizer run at
            // shutdown can no longer write the registry, so it is run now.
            licenseProtector = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Non-square screens only. Toggles between full screen (no border, maximized, no page bar)
        /// and a normal window with the bar at the top. The item's text then names the other mode.
        /// navBarVisibleFlag records the choice for MainForm_Resize.
        /// </summary>
        private void menuItemView_Click(object sender, EventArgs e)
        {
            //the View menu item is hidden in squareScreenView
            if (!isSquareScreen)
            {
                if (multiViewMain.NaviBarPos != NaviBarPositon.None)
                {
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.WindowState = FormWindowState.Maximized;
                    multiViewMain.NaviBarPos = NaviBarPositon.None;
                    menuItemView.Text = Translation.View;
                    navBarVisibleFlag = false;
                }
                else
                {
                    this.FormBorderStyle = FormBorderStyle.FixedSingle;
                    this.WindowState = FormWindowState.Normal;
                    multiViewMain.NaviBarPos = NaviBarPositon.Top;
                    menuItemView.Text = Translation.Fullscreen;
                    navBarVisibleFlag = true;
                }
            }
        }

        /// <summary>
        /// Opens the GPS when closed and shows GpsError if Open returns false. Otherwise it closes
        /// it. menuItemMenu_Popup updates the check mark when the menu next opens.
        /// </summary>
        private void menuItemGPS_Click(object sender, System.EventArgs e)
        {
            if (gpsDevice.Opened == false)
            {
                if (!gpsDevice.Open())
                {
                    MessageBox.Show(Translation.GpsError);
                }
            }
            else
            {
                gpsDevice.Close();
            }
        }

        /// <summary>
        /// The settings object itself is passed to the dialog. The file is written only when the
        /// dialog returns OK, and the dialog is disposed either way.
        /// </summary>
        private void menuItemOptions_Click(object sender, System.EventArgs e)
        {
            OptionsForm optionsForm = new OptionsForm(settings);
            if (optionsForm.ShowDialog() == DialogResult.OK)
            {
                Settings.SaveSettings(configFile, settings);
                this.Invalidate();
            }
            optionsForm.Dispose();
        }

        /// <summary>
        /// Compares property names as literal strings, so only MapDirectory, LogDirectory and
        /// PreventStandby trigger updates. All other properties are ignored.
        /// </summary>
        void settings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MapDirectory")
            {
                // The two fetcher types take the directory through different properties, so each
                // is checked separately.
                if (mapView.TileFetcher is DirectoryTileFetcher)
                {
                    (mapView.TileFetcher as DirectoryTileFetcher).TileDirectory = settings.MapDirectory;
                }
                if (mapView.TileFetcher is NmapTileFetcher)
                {
                    (mapView.TileFetcher as NmapTileFetcher).MapDirectory = settings.MapDirectory;
                    // After the directory changes, the current zoom is set again with the same
                    // arguments used at startup.
                    mapView.SetZoom(mapView.Zoom, true, true);  
                }
                // The map overlay page is reinitialized for either fetcher type.
                overlaysPage.MapPage.Init();
            }
            if (e.PropertyName == "LogDirectory")
            {
                overlaysPage.GpxPage.Init();
            }
            if (e.PropertyName == "PreventStandby")
            {
                this.timerPreventStandby.Enabled = settings.PreventStandby;
            }
        }

        /// <summary>
        /// Stops active track logging before the window closes. This runs before MainForm_Closed
        /// saves the settings.
        /// </summary>
        private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (trackView.TrackLoggingActive)
            {
                trackView.StopLogging();
            }
        }

        /// <summary>
        /// Updates the GPS item each time the menu opens. It is disabled when there is no device,
        /// and checked while the device is open.
        /// </summary>
        private void menuItemMenu_Popup(object sender, System.EventArgs e)
        {
            if (gpsDevice != null)
            {
                this.menuItemGPS.Enabled = true;
                if (gpsDevice.Opened)
                {
                    this.menuItemGPS.Checked = true;
                }
                else
                {
                    this.menuItemGPS.Checked = false;
                }
            }
            else
            {
                this.menuItemGPS.Enabled = false;
            }
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void menuItemAbout_Click(object sender, EventArgs e)
        {
            // licenseProtector is created in MainForm_Load, so About shows the state checked at
            // startup.
            AboutForm aboutForm = new AboutForm(licenseProtector);
            aboutForm.ShowDialog();
            aboutForm.Dispose();
        }

        /// <summary>
        /// Event raised when the view is rotated (landscape or portrait).
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Only non-square screens adapt. The page count check skips resize events raised
            // before InitMultiViewMain adds the pages.
            if (!isSquareScreen)
            {
                if (multiViewMain.Pages.Count > 0)
                {
                    // Landscape, e.g. 320 by 240, forces the map page, hides the bar and disables
                    // View. Portrait, e.g. 240 by 320, enables View again.
                    if (this.Width > this.Height)
                    {
                        multiViewMain.SelectedIndex = 0;
                        multiViewMain.NaviBarPos = NaviBarPositon.None;
                        menuItemView.Enabled = false;
                        menuItemView.Text = Translation.View;
                    }
                    else
                    {
                        // The bar comes back only if the user had it visible. Otherwise the form
                        // stays in full screen mode.
                        if (navBarVisibleFlag)
                        {
                            multiViewMain.NaviBarPos = NaviBarPositon.Top;
                            menuItemView.Text = Translation.Fullscreen;
                        }
                        menuItemView.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fires every 25 seconds while PreventStandby is set. Exceptions from the native call are
        /// caught, so a failing call does not stop the application.
        /// </summary>
        private void timerPreventStandby_Tick(object sender, EventArgs e)
        {
            try
            {
                SystemIdleTimerReset();
            }
            catch
            {
                // Note: If anything happens here, the app would break down.
            }
        }

        private void menuItemHelp_Click(object sender, EventArgs e)
        {
            // Builds ApplicationPath\Help\MiteViaHelp.htm with Path.Combine.
            string helpPage = Path.Combine(ApplicationPath, Path.Combine("Help", "MiteViaHelp.htm"));
            try
            {
                // Opens the page through the shell's file association. If that throws
                // Win32Exception, the catch passes the path quoted to xdg-open, so spaces in the
                // path survive.
                System.Diagnostics.Process.Start(helpPage, "");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Mono 6.8 on Linux gives up before trying its xdg-open handler: start it here.
                System.Diagnostics.Process.Start("xdg-open", "\"" + helpPage + "\"");
            }
        }

        /// <summary>
        /// The license file is read from the application directory. When the copy is neither
        /// licensed nor within trial time, the donation dialog is shown modally, and the pages are
        /// built only after it is closed.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            licenseProtector = new LicenseProtector(ApplicationPath + @"\MiteVia.lic");
            // Launch Donation form if no license found and trial time is over
            if (!(licenseProtector.Licensed || licenseProtector.TrialTime))
            {
                new DonateForm().ShowDialog();
            }
            InitMultiViewMain();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on an explicit Dispose, not from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup. Menu texts and the layout come from the form's resources. The View
        /// and Menu items are the two top-level menus. The Load, Closing, Closed and Resize
        /// handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemView = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemGPS = new System.Windows.Forms.MenuItem();
            this.menuItemOptions = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItemHelp = new System.Windows.Forms.MenuItem();
            this.menuItemAbout = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.titleBar = new TitleBar();
            this.timerPreventStandby = new System.Windows.Forms.Timer();
            this.multiViewMain = new UILibrary.MultiView();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemView);
            this.mainMenu.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemView
            // 
            resources.ApplyResources(this.menuItemView, "menuItemView");
            this.menuItemView.Click += new System.EventHandler(this.menuItemView_Click);
            // 
            // menuItemMenu
            // 
            resources.ApplyResources(this.menuItemMenu, "menuItemMenu");
            this.menuItemMenu.MenuItems.Add(this.menuItemGPS);
            this.menuItemMenu.MenuItems.Add(this.menuItemOptions);
            this.menuItemMenu.MenuItems.Add(this.menuItem2);
            this.menuItemMenu.MenuItems.Add(this.menuItemHelp);
            this.menuItemMenu.MenuItems.Add(this.menuItemAbout);
            this.menuItemMenu.MenuItems.Add(this.menuItem1);
            this.menuItemMenu.MenuItems.Add(this.menuItemExit);
            this.menuItemMenu.Popup += new System.EventHandler(this.menuItemMenu_Popup);
            // 
            // menuItemGPS
            // 
            resources.ApplyResources(this.menuItemGPS, "menuItemGPS");
            this.menuItemGPS.Click += new System.EventHandler(this.menuItemGPS_Click);
            // 
            // menuItemOptions
            // 
            resources.ApplyResources(this.menuItemOptions, "menuItemOptions");
            this.menuItemOptions.Click += new System.EventHandler(this.menuItemOptions_Click);
            // 
            // menuItem2
            // 
            resources.ApplyResources(this.menuItem2, "menuItem2");
            // 
            // menuItemHelp
            // 
            resources.ApplyResources(this.menuItemHelp, "menuItemHelp");
            this.menuItemHelp.Click += new System.EventHandler(this.menuItemHelp_Click);
            // 
            // menuItemAbout
            // 
            resources.ApplyResources(this.menuItemAbout, "menuItemAbout");
            this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
            // 
            // menuItem1
            // 
            resources.ApplyResources(this.menuItem1, "menuItem1");
            // 
            // menuItemExit
            // 
            resources.ApplyResources(this.menuItemExit, "menuItemExit");
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // titleBar
            // 
            resources.ApplyResources(this.titleBar, "titleBar");
            this.titleBar.BackColor = System.Drawing.Color.LightSteelBlue;
            this.titleBar.Name = "titleBar";
            // 
            // timerPreventStandby
            // 
            this.timerPreventStandby.Interval = 25000;
            this.timerPreventStandby.Tick += new System.EventHandler(this.timerPreventStandby_Tick);
            // 
            // multiViewMain
            // 
            resources.ApplyResources(this.multiViewMain, "multiViewMain");
            this.multiViewMain.BackColor = System.Drawing.Color.LightSteelBlue;
            this.multiViewMain.Name = "multiViewMain";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.multiViewMain);
            this.Controls.Add(this.titleBar);
            this.Menu = this.mainMenu;
            this.Name = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Closed += new System.EventHandler(this.MainForm_Closed);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ResumeLayout(false);
        }
    }
}
