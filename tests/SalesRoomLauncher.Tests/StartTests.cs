/*
 * Runs the launcher through its real Main, in the test output folder, and checks startup, a second
 * start and Exit. Program's static fields are read through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SalesRoomLauncher.Tests
{
    // Jobs 1, 2 and 14 of ../shared/jobs.md: start, second start, exit.
    public class StartTests
    {
        [Fact]
        public void Start_RunsServerShowsTrayAndOpensOnlineKiosk()
        {
            using (var launcher = new Launcher(Launcher.Config("http://localhost:3300/pos"), true, "sales-room-server.js"))
            {
                Assert.Equal(Launcher.Kiosk("http://localhost:3300/pos", launcher.Dir), Launcher.CallsMade()[0]);
                var server = (Process)Launcher.Field("serverProcess");
                // /proc environ separates entries with NUL bytes. The "\0" therefore makes the
                // match require a value of exactly 1.
                Assert.Contains("SALESROOM_LAUNCHER=1\0", File.ReadAllText("/proc/" + server.Id + "/environ"));
                Assert.True(launcher.Get(() => ((NotifyIcon)Launcher.Field("trayIcon")).Visible));
                Assert.Equal(14, launcher.Menu.Length);
                launcher.Exit();
                // Exit sets the appMutex field back to null.
                Assert.Null(Launcher.Field("appMutex"));
            }
        }

        [Fact]
        public void SecondStart_OnlyOpensOnlineKiosk()
        {
            using (var launcher = new Launcher(Launcher.Config("http://localhost:3300/pos"), true, "sales-room-server.js"))
            {
                // Waits for the first kiosk call, so the second start's call lands at index 1.
                Launcher.CallsMade();
                var firstMutex = (Mutex)Launcher.Field("appMutex");
                var server = Launcher.Field("serverProcess");
                // The second Main runs on its own STA thread. It must return within five seconds
                // because the first instance still holds the mutex.
                var second = new Thread(() => Launcher.Call("Main"));
                second.SetApartmentState(ApartmentState.STA);
                second.Start();
                Assert.True(second.Join(5000));
                Assert.Equal(Launcher.Kiosk("http://localhost:3300/pos", launcher.Dir), Launcher.CallsMade(2)[1]);
                // The second start reuses the running server instead of starting another.
                Assert.Same(server, Launcher.Field("serverProcess"));
                launcher.Exit();
                firstMutex.Dispose();
            }
        }

        [Fact]
        public void Exit_EndsServerAndRemovesTrayIcon()
        {
            using (var launcher = new Launcher(null, false, "sales-room-server.js", "cloudflared.exe"))
            {
                var server = (Process)Launcher.Field("serverProcess");
                var icon = (NotifyIcon)Launcher.Field("trayIcon");
                launcher.Exit();
                Assert.True(server.HasExited);
                Assert.False(icon.Visible);
                // Null means nothing answers on port 3300 any more.
                Assert.Null(Launcher.Api("/api/network"));
            }
        }
    }
}
