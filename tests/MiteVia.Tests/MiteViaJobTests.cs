/*
 * Tests drive MainForm end to end from a class fixture that builds one program folder: a map file
 * downloaded at zoom 10 to 12, a 60-point GPS track file and a copy of the help page. Before each
 * test, the test-class constructor calls Reset, which rewrites settings.config at zoom 11, clears
 * bookmarks and logs, and points the GPS track variable at the track file. Modal dialogs are
 * handled by callbacks that Dialogs matches by form type name, and each form it sees is recorded
 * in one shared list that tests assert on. Start adds a watchdog that closes stuck dialogs, and
 * Dispose closes the form, cancelling a SaveGpxForm if one appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using MiteVia.Controls;
using MiteVia.Map;
using UILibrary;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;

namespace MiteVia.Tests
{
    /// <summary>
    /// A program folder whose Maps hold an .nmap of MapLayerFixture.Area at zoom 10 to 12
    /// downloaded from the tile-server stand-in, and the GPS stand-in playing a walk north
    /// through the map.
    /// </summary>
    public class MiteViaRun : ProgramFolder
    {
        /// <summary>
        /// Reset saves this as the last map centre, and Job01 and Job13 check the reopened map
        /// against saved centres.
        /// </summary>
        public static readonly PointLatLng Center = MapLayerFixture.Inside;

        public readonly string Sources, Walk, Track;

        public MiteViaRun()
        {
            // The sources file must exist before the fetcher reads it; index 1 then picks the
            // second listed source for the download.
            Sources = MapLayerFixture.WriteSources(Dir, StartTileServer());
            OsmTileFetcher fetcher = new OsmTileFetcher(Sources, 5, 3);
            fetcher.Type = fetcher.MapSources[1];
            Walk = Path.Combine(Maps, "Walk.nmap");
            Download(fetcher, new List<int> { 10, 11, 12 }, Walk);

            Track = Path.Combine(Dir, "walk.txt");
            // Latitude rises by 0.0002 per line while the longitude stays fixed, so the track
            // heads north: i = 0 gives "48.090000 11.550000 400 5.0 0.0 7" and i = 59 gives
            // "48.101800 11.550000 459 5.0 0.0 7". InvariantCulture keeps the decimal point a dot
            // in any locale.
            File.WriteAllLines(Track, Enumerable.Range(0, 60).Select(i => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F6} 11.550000 {1} 5.0 0.0 7", 48.09 + i * 0.0002, 400 + i)).ToArray());
            // The program folder holds the help page like the one the build ships.
            Directory.CreateDirectory(Path.Combine(Dir, "Help"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", "MiteViaHelp.htm"), Path.Combine(Dir, "Help", "MiteViaHelp.htm"));
        }

        /// <summary>A fresh settings.config: zoom 11 inside the map.</summary>
        public void Reset()
        {
            // Each test's constructor calls this, so every test starts at zoom 11 on Center
            // whatever the previous test saved.
            WriteSettings(s =>
            {
                s.LastMapZoom = 11;
                s.LastMapCenterPosition = Center;
            });
            // File.Delete does not throw when the file is absent, so a test that made no bookmarks
            // needs no check here.
            File.Delete(Path.Combine(Dir, "Bookmarks.nbm"));
            foreach (string file in Directory.GetFiles(Logs))
                File.Delete(file);
            // The variable is process-wide, so every MainForm started afterwards in this process
            // reads the same track.
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", Track);
            TrialMinutes(0);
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
        private readonly Dialogs answers = new Dialogs();
        /// <summary>
        /// This aliases answers.Seen, so the watchdog's "unanswered" entries and the answered form
        /// names land in one list, and Clear empties both.
        /// </summary>
        private readonly List<string> dialogs;
        private MainForm form;

        public MiteViaJobTests(MiteViaRun run)
        {
            this.run = run;
            run.Reset();
            dialogs = answers.Seen;
        }

        public void Dispose()
        {
            // Job13 may already have disposed the form through Exit. The answer is registered
            // before Close so that a SaveGpxForm raised while closing gets its cancel item pressed
            // instead of blocking.
            if (form != null && !form.IsDisposed)
            {
                answers.Answer("SaveGpxForm", f => Press(f, "menuItemCancel"));
                form.Close();
                form.Dispose();
            }
            answers.Dispose();
            form = null;
        }

        /// <summary>Clicks a menu item field, or a message box button by its text.</summary>
        private static void Press(Form f, string name)
        {
            // Message boxes are matched by type name; when no button has the given text, the first
            // button is clicked.
            if (f.GetType().Name == "MessageBoxForm")
            {
                List<Button> buttons = Descendants(f).OfType<Button>().ToList();
                (buttons.FirstOrDefault(b => b.Text == name) ?? buttons[0]).PerformClick();
            }
            else
                F<MenuItem>(f, name).PerformClick();
        }

        /// <summary>
        /// Depth-first and pre-order: each child is yielded before its own descendants.
        /// </summary>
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
            answers.Answer("DonateForm", f => f.Close());
            // A dialog nobody answers is closed after 15 to 30 s, so a failing test does not hang.
            List<Form> seen = new List<Form>();
            // A modal form is closed only once it has been open at two consecutive ticks. A form
            // that opens just after a tick survives that tick and the next, which gives the 15 to
            // 30 s window.
            System.Windows.Forms.Timer watchdog = answers.Timer(15000);
            watchdog.Tick += (s, e) =>
            {
                List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                foreach (Form stuck in open.Where(seen.Contains))
                {
                    dialogs.Add("unanswered " + stuck.GetType().Name);
                    stuck.Close();
                }
                // Replacing the list rather than adding to it means a dialog closed by its answer
                // in the meantime is never counted again.
                seen = open;
            };
            watchdog.Start();
            form = new MainForm();
            form.Show();
            // Start returns only once all three pages exist and the map has a window handle, so
            // the later lookups find live controls.
            Assert.True(Pump(() => Main.PageCount == 3 && Map.IsHandleCreated));
            return form;
        }

        /// <summary>
        /// These are looked up by field name on every access, so after Start replaces the form they
        /// follow the new one.
        /// </summary>
        private MultiView Main { get { return F<MultiView>(form, "multiViewMain"); } }
        private MapView Map { get { return F<MapView>(form, "mapView"); } }
        private MapControl MapControl { get { return F<MapControl>(Map, "mapControl"); } }
        private Settings Settings { get { return F<Settings>(form, "settings"); } }

        [Fact]
        public void Job01_StartChecksTheTrialAndShowsThePagesWithTheSavedView()
        {
            // With this value the start shows DonateForm, which Start's own answer closes, so only
            // its name is left in the list.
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
            // The condition never holds, so this just keeps the message loop running for the time
            // given, which gives a late dialog the chance to appear.
            Pump(() => false, 0.5);
            Assert.Empty(dialogs);

            // Closing the main window counts the trial time (at least 10 minutes a run).
            form.Close();
            // Because TrialMinutes(0) came before this start, the stored count is exactly the
            // 10-minute minimum.
            Assert.Equal(10, Registry.CurrentUser.GetValue("SysCount"));
        }

        [Fact]
        public void Job12_OptionsAreSavedAndAppliedAtOnce()
        {
            Start();
            string logs2 = Path.Combine(run.Dir, "Logs2");
            Directory.CreateDirectory(logs2);
            // PerformClick below blocks while the modal dialog runs, so the answer has to be
            // registered first.
            answers.Answer("OptionsForm", f =>
            {
                F<ComboBox>(f, "comboBoxUnits").SelectedIndex = 1;
                F<CheckBox>(f, "checkBoxPreventStandby").Checked = false;
                F<Button>(f, "buttonLogDirectory").Text = logs2;
                Press(f, "menuItemOk");
            });
            F<MenuItem>(form, "menuItemOptions").PerformClick();
            Assert.Equal(Units.US, MapControl.DisplayUnits);
            Assert.False(F<System.Windows.Forms.Timer>(form, "timerPreventStandby").Enabled);
            // The label on the other page shows that the unit change reached TrackView and not
            // only the map.
            Assert.Equal("0 mi", F<Control>(F<TrackView>(form, "trackView"), "labelDistance").Text);
            // Reading settings.config from disk shows that the options were written out, not only
            // held in memory.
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
            // A window wider than it is tall forces the map page, hides the bar and disables the
            // View item; the later portrait size brings both back.
            form.WindowState = FormWindowState.Normal;
            form.Size = new Size(400, 200);
            Assert.True(Pump(() => Main.SelectedIndex == 0));
            Assert.Equal(NaviBarPositon.None, Main.NaviBarPos);
            Assert.False(view.Enabled);
            form.Size = new Size(240, 320);
            Assert.True(Pump(() => Main.NaviBarPos == NaviBarPositon.Top && view.Enabled));

            // The zoom goes from 11 to 12. After Exit, the second Start reads that zoom and the
            // new centre back from the saved settings.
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
            answers.Answer("AboutForm", f => { licence = F<Label>(f, "labelLicense").Text; f.Close(); });
            F<MenuItem>(form, "menuItemAbout").PerformClick();
            Assert.Equal("Trial version", licence);

            // Help hands the program folder's page to the desktop's opener: one first on PATH notes it.
            string bin = Path.Combine(run.Dir, "bin"), opened = Path.Combine(run.Dir, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            // The script writes its argument to a .part file and then renames it, so the Pump
            // below never sees a half-written file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + ".part\" && mv \"" + opened + ".part\" \"" + opened + "\"\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"") { UseShellExecute = false }).WaitForExit();
            // Putting bin first on PATH makes the help opener find this script before any system
            // xdg-open.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                F<MenuItem>(form, "menuItemHelp").PerformClick();
                Assert.True(Pump(() => File.Exists(opened)));
            }
            finally
            {
                // PATH is restored even when the Pump assert fails, so later tests in the process
                // are unaffected.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Trim drops the newline that echo adds after the path.
            Assert.Equal(Path.Combine(run.Dir, "Help", "MiteViaHelp.htm"), File.ReadAllText(opened).Trim());
        }
    }
}
