/*
 * Drives the launcher's tray menu through the Launcher helper and checks what each item hands to
 * the browser, Notepad and Explorer doubles, or which message box it raises. Each test starts a
 * launcher with optional config text, clicks an item by part of its text, then reads the calls
 * file. The calls file is emptied when each launcher starts, so CallsMade(n)[n-1] is the nth
 * launch within one test.
 */
using System.IO;
using Xunit;

namespace SalesRoomLauncher.Tests
{
    // Jobs 3, 4, 5, 6, 11, 12 and 13 of ../shared/jobs.md: what the menu hands to the browser and the Windows programs.
    public class BrowserTests
    {
        [Fact]
        public void OnlineKiosk_OpensTargetUrlElseTheDefault()
        {
            using (var launcher = new Launcher(Launcher.Config("http://pos.test/shop")))
            {
                string config = Path.Combine(launcher.Dir, "launcher-config.json");
                // Null means the kiosk opened without any message box.
                Assert.Null(launcher.Click("เปิดระบบออนไลน์"));
                Assert.Equal(Launcher.Kiosk("http://pos.test/shop", launcher.Dir), Launcher.CallsMade()[0]);
                // A blank targetUrl counts as unset, so the next click falls back to the default
                // online address.
                File.WriteAllText(config, Launcher.Config(" "));
                launcher.Click("เปิดระบบออนไลน์");
                // Lines pile up in the calls file, so this second launch is waited for and read at
                // index 1.
                Assert.Equal(Launcher.Kiosk("https://pos-online.example", launcher.Dir), Launcher.CallsMade(2)[1]);
                // With no config file at all, the same default is used.
                File.Delete(config);
                launcher.Click("เปิดระบบออนไลน์");
                Assert.Equal(Launcher.Kiosk("https://pos-online.example", launcher.Dir), Launcher.CallsMade(3)[2]);
            }
        }

        [Fact]
        public void NormalBrowser_ShowsItsErrorBoxOnMono()
        {
            using (var launcher = new Launcher(Launcher.Config("http://pos.test/shop")))
                Assert.StartsWith("|ไม่สามารถเปิดเบราว์เซอร์ได้: ", launcher.Click("เบราว์เซอร์ปกติ"));
        }

        [Fact]
        public void LocalKiosk_OpensTheLocalServer()
        {
            // Null writes no config file; the local kiosk address does not depend on it.
            using (var launcher = new Launcher(null))
            {
                Assert.Null(launcher.Click("เปิดระบบในเครื่อง"));
                Assert.Equal(Launcher.Kiosk("http://localhost:3300", launcher.Dir), Launcher.CallsMade()[0]);
            }
        }

        [Fact]
        public void SharePopup_OpensTheServersSharePage()
        {
            using (var launcher = new Launcher(null))
            {
                Assert.Null(launcher.Click("ป็อปอัพ"));
                Assert.Equal(Launcher.Kiosk("http://localhost:3300/?openShare=1", launcher.Dir), Launcher.CallsMade()[0]);
            }
        }

        [Fact]
        public void Shortcut_ShowsItsWarningBoxWithoutCom()
        {
            using (var launcher = new Launcher(null))
                Assert.StartsWith("ข้อผิดพลาด|ไม่สามารถสร้างทางลัดได้: ", launcher.Click("Shortcut"));
        }

        [Fact]
        public void ConfigFile_WritesTheDefaultWhenMissingAndOpensNotepad()
        {
            using (var launcher = new Launcher(null))
            {
                string config = Path.Combine(launcher.Dir, "launcher-config.json");
                // With no config file present, the click writes the default one before Notepad
                // opens it.
                Assert.Null(launcher.Click("launcher-config.json"));
                Assert.Equal("notepad.exe " + config, Launcher.CallsMade()[0]);
                // GetTargetUrl reads the file just written, so it returns the default address.
                Assert.Equal("https://pos-online.example", Launcher.Call("GetTargetUrl"));
                File.WriteAllText(config, Launcher.Config("http://pos.test/shop"));
                launcher.Click("launcher-config.json");
                // Waits for the second Notepad call so the click has finished before the file is
                // read back.
                Launcher.CallsMade(2);
                Assert.Equal("http://pos.test/shop", Launcher.Call("GetTargetUrl"));
            }
        }

        [Fact]
        public void OpenFolder_OpensExplorerOnTheProgramFolder()
        {
            using (var launcher = new Launcher(null))
            {
                Assert.Null(launcher.Click("Open Folder"));
                Assert.Equal("explorer.exe " + launcher.Dir, Launcher.CallsMade()[0]);
            }
        }
    }
}
