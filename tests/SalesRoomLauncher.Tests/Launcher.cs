using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share port 3300 and Program's static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SalesRoomLauncher.Tests
{
    // Runs the launcher's own Program with a message loop, through Main (its folder is then the test's output
    // folder) or, as Main joins them, StartServer and SetupTray in a new folder. The browser, Notepad and
    // Explorer are the test's own doubles: each writes its name and arguments to Calls.
    sealed class Launcher : IDisposable
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        static readonly Type Program = Type.GetType("SalesRoomLauncher.Program, SalesRoomLauncher", true);
        static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/");
        static readonly string Doubles = Path.Combine(Path.GetTempPath(), "launcher-doubles/");
        static readonly string Calls = Doubles + "calls.txt";
        public const string Server = "http://localhost:3300";

        // One STA thread runs every launcher's loop in turn: Mono's Application.Exit ends the loop of the
        // thread that first used Windows Forms.
        static readonly BlockingCollection<Action> Loops = new BlockingCollection<Action>();
        static Control control;

        public readonly string Dir;
        readonly bool main;
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        static Launcher()
        {
            foreach (string path in new[] { "ProgramFiles/Google/Chrome/Application/chrome.exe", "bin/notepad.exe", "bin/explorer.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Doubles + path));
                File.WriteAllText(Doubles + path, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> " + Calls + "\n");
                Process.Start("chmod", "+x " + Doubles + path).WaitForExit();
            }
            Environment.SetEnvironmentVariable("ProgramFiles", Doubles + "ProgramFiles");
            Environment.SetEnvironmentVariable("PATH", Doubles + "bin:" + Environment.GetEnvironmentVariable("PATH"));
        }

        static void StartLoops()
        {
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                foreach (Action loop in Loops.GetConsumingEnumerable()) loop();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
        }

        // config: launcher-config.json's text, or null for none; files: what to copy in from stubs/.
        public Launcher(string config, bool main = false, params string[] files)
        {
            this.main = main;
            Dir = main ? AppDomain.CurrentDomain.BaseDirectory : Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
            File.Delete(Calls);
            File.Delete(Path.Combine(Dir, "launcher-config.json"));
            if (config != null) File.WriteAllText(Path.Combine(Dir, "launcher-config.json"), config);
            foreach (string file in files) Process.Start("cp", "-p " + Stubs + file + " " + Dir).WaitForExit();
            if (control == null) StartLoops();
            Loops.Add(() =>
            {
                try { if (main) Call("Main"); else Application.Run(); }
                finally { ended.Set(); }
            });
            if (!main) control.Invoke((Action)(() => { Program.GetField("appDir", Hidden).SetValue(null, Dir); Call("StartServer"); Call("SetupTray"); }));
            if (files.Contains("sales-room-server.js")) Until(() => Api("/api/network") != null);
        }

        public static string Config(string targetUrl) { return "{\n  \"targetUrl\": \"" + targetUrl + "\"\n}\n"; }

        public static object Field(string name) { return Program.GetField(name, Hidden).GetValue(null); }

        public static object Call(string method) { return Program.GetMethod(method, Hidden).Invoke(null, null); }

        public T Get<T>(Func<T> func) { return (T)control.Invoke(func); }

        public ToolStripItem[] Menu { get { return Get(() => ((ContextMenuStrip)Field("trayMenu")).Items.Cast<ToolStripItem>().ToArray()); } }

        public string Clipboard { get { return Get(() => System.Windows.Forms.Clipboard.GetText()); } }

        // Clicks the tray menu item whose text holds part, as a user does; returns "caption|text" of the
        // message box it shows (and closes it), or null when it shows none.
        public string Click(string part)
        {
            ToolStripItem item = Menu.Single(i => i.Text.Contains(part));
            var clicked = new ManualResetEventSlim();
            control.BeginInvoke((Action)(() => { item.PerformClick(); clicked.Set(); }));
            string box = Get(() =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (form == null) return null;
                form.Close();
                return form.Text + "|" + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            });
            clicked.Wait();
            return box;
        }

        // Ends the launcher through its tray's Exit item.
        public void Exit()
        {
            ToolStripItem exit = Menu.Single(i => i.Text.Contains("Exit"));
            control.BeginInvoke((Action)exit.PerformClick);
            Assert.True(ended.Wait(10000));
        }

        public void Dispose()
        {
            if (!ended.IsSet) Exit();
            if (!main) Directory.Delete(Dir, true);
        }

        // The lines the doubles wrote, once there are count of them.
        public static string[] CallsMade(int count = 1)
        {
            string[] lines = null;
            Until(() => (lines = File.Exists(Calls) ? File.ReadAllLines(Calls) : new string[0]).Length >= count);
            return lines;
        }

        public static string Kiosk(string url, string dir)
        {
            return "chrome.exe --app=" + url + " --kiosk-printing --user-data-dir=" + Path.Combine(dir, "pos-browser-profile") + " --no-first-run --no-default-browser-check";
        }

        public static string Api(string path)
        {
            try { using (var client = new WebClient()) return client.DownloadString(Server + path); }
            catch (WebException) { return null; }
        }

        public static void Until(Func<bool> done)
        {
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
                if (clock.Elapsed.TotalSeconds > 15) throw new TimeoutException();
        }
    }
}
