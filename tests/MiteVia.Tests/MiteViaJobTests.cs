using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MiteVia.Controls;
using MiteVia.GPS;
using MiteVia.Map;
using UILibrary;
using Xunit;

namespace MiteVia.Tests
{
    /// <summary>
    /// A program folder for MainForm (MainForm.ApplicationPath): settings.config with Maps and Logs
    /// beside it, Maps holding an .nmap of MapLayerFixture.Area at zoom 10 to 12 downloaded from
    /// the tile-server stand-in (its own process), and the GPS stand-in playing a walk north
    /// through the map.
    /// </summary>
    public class MiteViaRun : IDisposable
    {
        public static readonly PointLatLng Center = MapLayerFixture.Inside;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mitevia-jobs-" + Guid.NewGuid().ToString("N"));
        public readonly string Maps, Logs, Sources, Walk;
        private readonly Process server;
        private readonly object trialMinutes = Registry.CurrentUser.GetValue("SysCount");

        public MiteViaRun()
        {
            Maps = Path.Combine(Dir, "Maps");
            Logs = Path.Combine(Dir, "Logs");
            Directory.CreateDirectory(Maps);
            Directory.CreateDirectory(Logs);
            int port = MapLayerFixture.FreePort();
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TileServer.exe") + "\" " + port + " 16 600") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            Sources = MapLayerFixture.WriteSources(Dir, port);

            OsmTileFetcher fetcher = new OsmTileFetcher(Sources, 5, 3);
            fetcher.Type = fetcher.MapSources[1];
            List<int> zooms = new List<int> { 10, 11, 12 };
            int tiles = zooms.Sum(z => MapLayerFixture.Tiles(z).Count);
            Walk = Path.Combine(Maps, "Walk.nmap");
            Assert.True(MapLayerFixture.Download(fetcher, zooms, Walk, tiles, new List<DownloadProgressEventArgs>()));
            MapLayerFixture.WaitForTiles(Walk, tiles);

            string track = Path.Combine(Dir, "walk.txt");
            File.WriteAllLines(track, Enumerable.Range(0, 60).Select(i => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F6} 11.550000 {1} 5.0 0.0 7", 48.09 + i * 0.0002, 400 + i)).ToArray());
            Track = track;
            // The program folder holds the help page like the one the build ships.
            Directory.CreateDirectory(Path.Combine(Dir, "Help"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "MiteViaHelp.htm"), Path.Combine(Dir, "Help", "MiteViaHelp.htm"));
            MainForm.ApplicationPath = Dir;
        }

        public readonly string Track;

        /// <summary>A fresh settings.config: zoom 11 inside the map.</summary>
        public void Reset()
        {
            Settings settings = Settings.LoadSettings(Path.Combine(Dir, "none"));
            settings.MapDirectory = Maps;
            settings.LogDirectory = Logs;
            settings.LastMapZoom = 11;
            settings.LastMapCenterPosition = Center;
            Settings.SaveSettings(Path.Combine(Dir, "settings.config"), settings);
            File.Delete(Path.Combine(Dir, "Bookmarks.nbm"));
            foreach (string file in Directory.GetFiles(Logs))
                File.Delete(file);
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", Track);
            TrialMinutes(0);
        }

        /// <summary>The trial minutes LicenseProtector keeps in the registry.</summary>
        public static void TrialMinutes(int minutes)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Registry.CurrentUser.SetValue("SysCount", minutes, RegistryValueKind.DWord);
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (trialMinutes == null)
                Registry.CurrentUser.DeleteValue("SysCount", false);
            else
                Registry.CurrentUser.SetValue("SysCount", trialMinutes, RegistryValueKind.DWord);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The jobs of MiteVia through MainForm as the program joins it. Modal dialogs and message
    /// boxes are answered from a timer while they run.
    /// </summary>
    [Collection("MiteVia UI")]
    public class MiteViaJobTests : IClassFixture<MiteViaRun>, IDisposable
    {
        private readonly MiteViaRun run;
        private readonly List<string> dialogs = new List<string>();
        private readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();
        private MainForm form;

        public MiteViaJobTests(MiteViaRun run)
        {
            this.run = run;
            run.Reset();
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                Answer("SaveGpxForm", f => Press(f, "menuItemCancel"));
                form.Close();
                form.Dispose();
            }
            // Nothing may keep the forms (and their licence checks) alive past the test.
            timers.ForEach(t => t.Dispose());
            form = null;
        }

        private static T F<T>(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        private static void Call(object owner, string method, params object[] args)
        {
            owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        private static void Tap(Control button)
        {
            Call(button, "OnClick", EventArgs.Empty);
        }

        private static bool Pump(Func<bool> done, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>Runs the action on the next form of that type name to open (MessageBoxForm for
        /// message boxes) and notes its name.</summary>
        private void Answer(string type, Action<Form> action)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                Form open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type && f.Visible);
                if (open != null)
                {
                    timer.Stop();
                    dialogs.Add(type);
                    action(open);
                }
            };
            timer.Start();
        }

        /// <summary>Clicks a menu item field, or a message box button by its text.</summary>
        private static void Press(Form f, string name)
        {
            if (f.GetType().Name == "MessageBoxForm")
            {
                List<Button> buttons = Descendants(f).OfType<Button>().ToList();
                (buttons.FirstOrDefault(b => b.Text == name) ?? buttons[0]).PerformClick();
            }
            else
                F<MenuItem>(f, name).PerformClick();
        }

        private static IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in Descendants(child))
                    yield return d;
            }
        }

        private MainForm Start()
        {
            Answer("DonateForm", f => f.Close());
            // A dialog nobody answers is closed after 15 to 30 s, so a failing test does not hang.
            List<Form> seen = new List<Form>();
            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 15000 };
            timers.Add(watchdog);
            watchdog.Tick += (s, e) =>
            {
                List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                foreach (Form stuck in open.Where(seen.Contains))
                {
                    dialogs.Add("unanswered " + stuck.GetType().Name);
                    stuck.Close();
                }
                seen = open;
            };
            watchdog.Start();
            form = new MainForm();
            form.Show();
            Assert.True(Pump(() => Main.PageCount == 3 && Map.IsHandleCreated));
            return form;
        }

        private MultiView Main { get { return F<MultiView>(form, "multiViewMain"); } }
        private MapView Map { get { return F<MapView>(form, "mapView"); } }
        private MapControl MapControl { get { return F<MapControl>(Map, "mapControl"); } }
        private MultiViewPageOverlays Overlays { get { return F<MultiViewPageOverlays>(form, "overlayView"); } }
        private Settings Settings { get { return F<Settings>(form, "settings"); } }

        /// <summary>Shows the overlays page with its nested page (0 GPX, 1 maps, 2 bookmarks).</summary>
        private MultiView ShowOverlays(int page)
        {
            Main.SelectedIndex = 2;
            MultiView nested = (MultiView)Overlays.PageControl;
            nested.SelectedIndex = page;
            Application.DoEvents();
            return nested;
        }

        [Fact]
        public void Job01_StartChecksTheTrialAndShowsThePagesWithTheSavedView()
        {
            MiteViaRun.TrialMinutes(300);
            Start();
            Assert.Equal(new[] { "DonateForm" }, dialogs);
            Assert.Equal(new[] { typeof(MapView), typeof(TrackView), typeof(MultiViewPageOverlays) }, Main.Pages.Select(p => p.GetType()));
            Assert.IsType<MultiViewNavBarMain>(Main.NavBar);
            Assert.Equal(NaviBarPositon.Top, Main.NaviBarPos);
            Assert.True(F<TitleBar>(form, "titleBar").Visible);
            Assert.Equal(0, Main.SelectedIndex);
            Assert.Equal(11, Map.Zoom);
            Assert.Equal(MiteViaRun.Center.Lat, Map.CenterPosition.Lat, 3);
            form.Close();

            MiteViaRun.TrialMinutes(0);
            dialogs.Clear();
            Start();
            Pump(() => false, 0.5);
            Assert.Empty(dialogs);

            // Closing the main window counts the trial time (at least 10 minutes a run).
            form.Close();
            Assert.Equal(10, Registry.CurrentUser.GetValue("SysCount"));
        }

        [Fact]
        public void Job12_OptionsAreSavedAndAppliedAtOnce()
        {
            Start();
            string logs2 = Path.Combine(run.Dir, "Logs2");
            Directory.CreateDirectory(logs2);
            Answer("OptionsForm", f =>
            {
                F<ComboBox>(f, "comboBoxUnits").SelectedIndex = 1;
                F<CheckBox>(f, "checkBoxPreventStandby").Checked = false;
                F<Button>(f, "buttonLogDirectory").Text = logs2;
                Press(f, "menuItemOk");
            });
            F<MenuItem>(form, "menuItemOptions").PerformClick();
            Assert.Equal(Units.US, MapControl.DisplayUnits);
            Assert.False(F<System.Windows.Forms.Timer>(form, "timerPreventStandby").Enabled);
            Assert.Equal("0 mi", F<Control>(F<TrackView>(form, "trackView"), "labelDistance").Text);
            Settings saved = Settings.LoadSettings(Path.Combine(run.Dir, "settings.config"));
            Assert.Equal(Units.US, saved.DisplayUnits);
            Assert.Equal(logs2, saved.LogDirectory);
            Assert.False(saved.PreventStandby);
        }

        [Fact]
        public void Job13_FullscreenLandscapeAndExitKeepTheView()
        {
            Start();
            MenuItem view = F<MenuItem>(form, "menuItemView");
            view.PerformClick();
            Assert.Equal(NaviBarPositon.None, Main.NaviBarPos);
            Assert.Equal("View", view.Text);
            view.PerformClick();
            Assert.Equal(NaviBarPositon.Top, Main.NaviBarPos);
            Assert.Equal("Fullscreen", view.Text);

            Main.SelectedIndex = 1;
            form.WindowState = FormWindowState.Normal;
            form.Size = new Size(400, 200);
            Assert.True(Pump(() => Main.SelectedIndex == 0));
            Assert.Equal(NaviBarPositon.None, Main.NaviBarPos);
            Assert.False(view.Enabled);
            form.Size = new Size(240, 320);
            Assert.True(Pump(() => Main.NaviBarPos == NaviBarPositon.Top && view.Enabled));

            Tap(F<GradientButton>(Map, "buttonZoomIn"));
            Map.SetCenterPosition(new PointLatLng(48.05, 11.5));
            F<MenuItem>(form, "menuItemExit").PerformClick();
            Assert.True(Pump(() => form.IsDisposed || !form.Visible));
            Start();
            Assert.Equal(12, Map.Zoom);
            Assert.Equal(48.05, Map.CenterPosition.Lat, 4);
        }

        [Fact]
        public void Job14_AboutTellsTheTrialAndHelpOpensThePage()
        {
            Start();
            string licence = null;
            Answer("AboutForm", f => { licence = F<Label>(f, "labelLicense").Text; f.Close(); });
            F<MenuItem>(form, "menuItemAbout").PerformClick();
            Assert.Equal("Trial version", licence);

            // Help hands the program folder's page to the desktop's opener: one first on PATH notes it.
            string bin = Path.Combine(run.Dir, "bin"), opened = Path.Combine(run.Dir, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + ".part\" && mv \"" + opened + ".part\" \"" + opened + "\"\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"") { UseShellExecute = false }).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                F<MenuItem>(form, "menuItemHelp").PerformClick();
                Assert.True(Pump(() => File.Exists(opened)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Equal(Path.Combine(run.Dir, "Help", "MiteViaHelp.htm"), File.ReadAllText(opened).Trim());
        }
    }
}
