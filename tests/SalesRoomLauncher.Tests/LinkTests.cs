/*
 * Tests the copy items and the tunnel restart against the server and tunnel client copied in from
 * stubs/. Results are read from the clipboard and from the server's /api/network JSON. A launcher
 * without cloudflared.exe gets no tunnel. Killing the server process shows the error boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SalesRoomLauncher.Tests
{
    // Jobs 7, 8, 9 and 10 of ../shared/jobs.md: the copy items and the tunnel restart, with the server
    // replacement (and the tunnel client stand-in) started by StartServer.
    public class LinkTests
    {
        /// <summary>
        /// Returns the string value of key in the network JSON. The pattern needs a quoted value,
        /// so {"tunnelUrl":null} gives "".
        /// </summary>
        static string Network(string key)
        {
            return Regex.Match(Launcher.Api("/api/network"), "\"" + key + "\":\"([^\"]+)\"").Groups[1].Value;
        }

        [Fact]
        public void CopyOnlineLink_CopiesTargetUrl()
        {
            using (var launcher = new Launcher(Launcher.Config("http://pos.test/shop")))
            {
                Assert.Null(launcher.Click("ก็อปปี้ลิงก์ออนไลน์"));
                Assert.Equal("http://pos.test/shop", launcher.Clipboard);
            }
        }

        [Fact]
        public void CopyTunnelLink_TakesTunnelFileElseTheServersTunnel()
        {
            using (var launcher = new Launcher(null, false, "sales-room-server.js", "cloudflared.exe"))
            {
                string file = Path.Combine(launcher.Dir, "tunnel-url.txt");
                Launcher.Until(() => File.Exists(file));
                File.WriteAllText(file, "https://from-file.trycloudflare.com\n");
                Assert.Null(launcher.Click("Cloudflare URL"));
                // The trailing newline written above is trimmed before copying.
                Assert.Equal("https://from-file.trycloudflare.com", launcher.Clipboard);
                // A value that is not an https tunnel address is skipped, and the server's
                // tunnelUrl is copied instead.
                File.WriteAllText(file, "http://not-a-tunnel");
                Assert.Null(launcher.Click("Cloudflare URL"));
                Assert.StartsWith("https://", launcher.Clipboard);
                Assert.Equal(Network("tunnelUrl"), launcher.Clipboard);
            }
        }

        [Fact]
        public void CopyLocalLink_CopiesTheServersLanAddressElseLocalhost()
        {
            using (var launcher = new Launcher(null, false, "sales-room-server.js"))
            {
                Assert.Null(launcher.Click("Wi-Fi / LAN URL"));
                Assert.Equal(Network("primaryLocalUrl"), launcher.Clipboard);
            }
            // No stub server runs here. The listener answers one request on port 3300 with JSON
            // that has no LAN address, so the item falls back to localhost.
            using (var launcher = new Launcher(null))
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(Launcher.Server + "/");
                server.Start();
                server.BeginGetContext(result =>
                {
                    HttpListenerResponse response = server.EndGetContext(result).Response;
                    byte[] body = Encoding.UTF8.GetBytes("{\"tunnelUrl\":null}");
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }, null);
                Assert.Null(launcher.Click("Wi-Fi / LAN URL"));
                Assert.Equal("http://localhost:3300", launcher.Clipboard);
            }
        }

        [Fact]
        public void CopyItems_AskToWaitWithoutTunnelAndReportAServerDown()
        {
            using (var launcher = new Launcher(null, false, "sales-room-server.js"))
            {
                // Without cloudflared.exe no tunnel exists yet, so the click shows a box asking
                // the user to wait.
                Assert.StartsWith("กำลังเชื่อมต่อ|", launcher.Click("Cloudflare URL"));
                var server = (Process)Launcher.Field("serverProcess");
                server.Kill();
                // Waiting for the exit makes sure the port no longer answers, so both clicks below
                // fail and show their error boxes.
                server.WaitForExit();
                Assert.StartsWith("|ไม่สามารถดึงลิงก์ออนไลน์ได้: ", launcher.Click("Cloudflare URL"));
                Assert.StartsWith("|ไม่สามารถดึงลิงก์วงในได้: ", launcher.Click("Wi-Fi / LAN URL"));
            }
        }

        [Fact]
        public void RestartTunnel_GivesANewTunnelAndOpensSharePopup()
        {
            using (var launcher = new Launcher(null, false, "sales-room-server.js", "cloudflared.exe"))
            {
                // The first tunnel address must exist before the restart can be shown to change
                // it.
                Launcher.Until(() => Network("tunnelUrl") != "");
                string before = Network("tunnelUrl");
                Assert.Null(launcher.Click("รีสตาร์ท"));
                // The restart also opens the share popup in the kiosk browser.
                Assert.Equal(Launcher.Kiosk("http://localhost:3300/?openShare=1", launcher.Dir), Launcher.CallsMade()[0]);
                Launcher.Until(() => Network("tunnelUrl") != "" && Network("tunnelUrl") != before);
                // After the restart the file holds exactly the new address, with no trailing
                // newline.
                Assert.Equal(Network("tunnelUrl"), File.ReadAllText(Path.Combine(launcher.Dir, "tunnel-url.txt")));
            }
        }
    }
}
