using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MiteVia.Map;
using UILibrary;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace MiteVia.Tests
{
    /// <summary>
    /// Windows Forms under Mono want one UI thread at a time, and X input goes to whatever window
    /// is on top: these tests run alone.
    /// </summary>
    [CollectionDefinition("MiteVia UI", DisableParallelization = true)]
    public class MiteViaUiCollection
    {
    }

    /// <summary>Reflection and message pumping shared by the tests (used through using static).</summary>
    public static class MiteViaTestKit
    {
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>The field of that name, declared on the owner's type or a base type.</summary>
        public static T F<T>(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Members);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Calls the method of that name taking these arguments, then lets the messages run.</summary>
        public static void Call(object owner, string method, params object[] args)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(Members).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length
                    && x.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
                if (m != null)
                {
                    m.Invoke(owner, args);
                    Application.DoEvents();
                    return;
                }
            }
            throw new MissingMethodException(owner.GetType().Name, method);
        }

        public static void Tap(Control button)
        {
            Call(button, "OnClick", EventArgs.Empty);
        }

        /// <summary>A tap on that row of the list.</summary>
        public static void Tap(KTouchList list, int row)
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, 10, row * list.ItemHeight + list.ItemHeight / 2, 0);
            Call(list, "OnMouseDown", e);
            Call(list, "OnMouseUp", e);
        }

        public static void Mouse(Control control, string handler, MouseButtons button, int x, int y)
        {
            Call(control, handler, new MouseEventArgs(button, 1, x, y, 0));
        }

        /// <summary>Lets the messages run until done or the time is up.</summary>
        public static bool Pump(Func<bool> done, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
            return done();
        }
    }

    /// <summary>Answers the program's dialogs from timers while they run modally.</summary>
    public class Dialogs : IDisposable
    {
        /// <summary>The type names of the forms answered by type.</summary>
        public readonly List<string> Seen = new List<string>();
        private readonly List<Timer> timers = new List<Timer>();

        public Timer Timer(int interval)
        {
            Timer timer = new Timer { Interval = interval };
            timers.Add(timer);
            return timer;
        }

        /// <summary>
        /// Offers each shown form to act until act accepts one. After closeAfter seconds (if given)
        /// any modal dialog is closed instead, so a test whose dialog never comes fails, not hangs.
        /// </summary>
        public void Answer(Func<Form, bool> act, double closeAfter = 0)
        {
            Timer timer = Timer(50);
            DateTime end = DateTime.Now.AddSeconds(closeAfter);
            timer.Tick += delegate
            {
                // Stopped while act runs: it may run a dialog of its own.
                timer.Stop();
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    bool late = closeAfter > 0 && DateTime.Now > end && f.Modal;
                    if (f.Visible && (act(f) || late))
                    {
                        if (late)
                            f.Close();
                        return;
                    }
                }
                timer.Start();
            };
            timer.Start();
        }

        /// <summary>Runs the action once on the next shown form of that type name (MessageBoxForm
        /// for message boxes) and notes its name.</summary>
        public void Answer(string type, Action<Form> action)
        {
            Answer(f =>
            {
                if (f.GetType().Name != type)
                    return false;
                Seen.Add(type);
                action(f);
                return true;
            });
        }

        /// <summary>Clicks OK on the message box that tells the question (within 10 s).</summary>
        public void AnswerOk(string question)
        {
            Answer(f =>
            {
                // Mono's message box draws its text itself and keeps it in a field.
                Button ok = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK");
                if (ok == null || !f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Any(x => (x.GetValue(f) as string ?? "").Contains(question)))
                {
                    return false;
                }
                ok.PerformClick();
                return true;
            }, 10);
        }

        public void Dispose()
        {
            // Nothing may keep the forms (and their licence checks) alive past the test.
            timers.ForEach(t => t.Dispose());
        }
    }

    /// <summary>
    /// A program folder for MainForm (MainForm.ApplicationPath, restored afterwards) with Maps and
    /// Logs; the machine's trial minutes (LicenseProtector's registry count, which each run of
    /// MainForm adds to) come back afterwards. A tile-server stand-in started here runs in its own
    /// process on a free port.
    /// </summary>
    public class ProgramFolder : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mitevia-program-" + Guid.NewGuid().ToString("N"));
        public readonly string Maps, Logs;
        private readonly string applicationPath = MainForm.ApplicationPath;
        private readonly object trialMinutes = Registry.CurrentUser.GetValue("SysCount");
        private Process server;

        public ProgramFolder()
        {
            Maps = Path.Combine(Dir, "Maps");
            Logs = Path.Combine(Dir, "Logs");
            Directory.CreateDirectory(Maps);
            Directory.CreateDirectory(Logs);
            MainForm.ApplicationPath = Dir;
        }

        /// <summary>Starts the tile-server stand-in and returns its port.</summary>
        protected int StartTileServer()
        {
            int port = MapLayerFixture.FreePort();
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TileServer.exe") + "\" " + port + " 16 600") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            return port;
        }

        /// <summary>Downloads MapLayerFixture.Area at those zooms into a map file.</summary>
        protected static void Download(OsmTileFetcher fetcher, List<int> zooms, string file)
        {
            int tiles = zooms.Sum(z => MapLayerFixture.Tiles(z).Count);
            Assert.True(MapLayerFixture.Download(fetcher, zooms, file, tiles, new List<DownloadProgressEventArgs>()));
            MapLayerFixture.WaitForTiles(file, tiles);
        }

        /// <summary>A settings.config for the next start naming Maps and Logs, then what set changes.</summary>
        public void WriteSettings(Action<Settings> set = null)
        {
            Settings settings = Settings.LoadSettings(Path.Combine(Dir, "none"));
            settings.MapDirectory = Maps;
            settings.LogDirectory = Logs;
            if (set != null)
                set(settings);
            Assert.True(Settings.SaveSettings(Path.Combine(Dir, "settings.config"), settings));
        }

        /// <summary>The trial minutes LicenseProtector keeps in the registry.</summary>
        public static void TrialMinutes(int minutes)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Registry.CurrentUser.SetValue("SysCount", minutes, RegistryValueKind.DWord);
        }

        public virtual void Dispose()
        {
            MainForm.ApplicationPath = applicationPath;
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (trialMinutes == null)
                Registry.CurrentUser.DeleteValue("SysCount", false);
            else
                Registry.CurrentUser.SetValue("SysCount", trialMinutes, RegistryValueKind.DWord);
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>Real pointer input through the X server's XTest extension.</summary>
    public static class XInput
    {
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int isPress, UIntPtr delay);

        private static readonly IntPtr display = XOpenDisplay(null);

        public static void MoveTo(int x, int y)
        {
            XTestFakeMotionEvent(display, -1, x, y, UIntPtr.Zero);
            XFlush(display);
        }

        /// <summary>To that point of the control.</summary>
        public static void Move(Control control, int x, int y)
        {
            Point p = control.PointToScreen(new Point(x, y));
            MoveTo(p.X, p.Y);
        }

        public static void Button(int button, bool press)
        {
            XTestFakeButtonEvent(display, (uint)button, press ? 1 : 0, UIntPtr.Zero);
            XFlush(display);
        }
    }
}
