/*
 * Runs a Windows tray launcher for a Node-based sales-room server and opens its web pages in a
 * browser. Main claims a system-wide mutex. A second launch only opens the online kiosk window and
 * exits. The first launch starts the server process, builds the tray menu, then opens the kiosk
 * after a short delay. It then stays in a form-less message loop until the Exit item ends it. The
 * static fields are shared by every handler, and appDir must be set first because every file path
 * is built from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Drawing;

namespace SalesRoomLauncher
{
    static class Program
    {
        /// <summary>
        /// Held for the life of the first instance so later launches see createdNew as false;
        /// Cleanup releases it and sets it to null.
        /// </summary>
        private static Mutex appMutex = null;
        /// <summary>
        /// Stays null when the server script is missing or the start fails, and Cleanup checks for
        /// that.
        /// </summary>
        private static Process serverProcess = null;
        private static NotifyIcon trayIcon = null;
        private static ContextMenuStrip trayMenu = null;
        private static string appDir = "";
        /// <summary>
        /// Used for every localhost URL and the local menu label; no shown code changes it.
        /// </summary>
        private static int port = 3300;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Set before any other step because the server, config, icon, tunnel and profile paths
            // are all combined from it.
            appDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1. ตรวจสอบ Single Instance (ป้องกันการเปิดซ้ำพอร์ต 3300)
            bool createdNew;
            // The Global\ prefix makes the name visible across user sessions, so only one launcher
            // per machine gets createdNew true.
            appMutex = new Mutex(true, @"Global\MiraiSalesRoomHubMutex_v3", out createdNew);
            if (!createdNew)
            {
                // ถ้าเปิดอยู่แล้ว ให้เปิดเบราว์เซอร์โหมด Kiosk เสมอ
                OpenOnlineKiosk();
                return;
            }

            // 2. เริ่ม Background Server ทันที (Hidden)
            StartServer();

            // 3. สร้าง System Tray Icon พร้อมเมนูเต็มระบบ
            SetupTray();

            // 4. รอเซิร์ฟเวอร์โหลดสักครู่ แล้วเปิดเบราว์เซอร์แบบ Kiosk อัตโนมัติ
            Thread bootThread = new Thread(() =>
            {
                // Gives the Node server about 1.2 s to begin listening before the browser loads
                // the page.
                Thread.Sleep(1200); 
                OpenOnlineKiosk();
            });
            // As a background thread it does not keep the process alive if the message loop ends
            // first.
            bootThread.IsBackground = true;
            bootThread.Start();

            // 5. ระบบรอทำงานอยู่กับ Taskbar ไม่ปิดตัว (ห้ามเด้งจอดำ)
            Application.Run();

            // Also reached after ExitApplication calls Application.Exit, so Cleanup runs twice;
            // the second pass finds appMutex null and skips the mutex.
            Cleanup();
        }

        // ─── อ่านค่าเป้าหมายระบบภายนอก ───
        private static string GetTargetUrl()
        {
            // Reads targetUrl by plain string search rather than a JSON parser. Any read or parse
            // failure, missing file, missing key or empty value returns the built-in URL.
            try
            {
                string configPath = Path.Combine(appDir, "launcher-config.json");
                if (File.Exists(configPath))
                {
                    string jsonText = File.ReadAllText(configPath);
                    int keyIdx = jsonText.IndexOf("\"targetUrl\"");
                    if (keyIdx >= 0)
                    {
                        int colonIdx = jsonText.IndexOf(":", keyIdx);
                        if (colonIdx > keyIdx)
                        {
                            int quote1 = jsonText.IndexOf("\"", colonIdx + 1);
                            if (quote1 > colonIdx)
                            {
                                int quote2 = jsonText.IndexOf("\"", quote1 + 1);
                                if (quote2 > quote1)
                                {
                                    string val = jsonText.Substring(quote1 + 1, quote2 - quote1 - 1).Trim();
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        return val;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return "https://pos-online.example";
        }

        private static string GetDomainName(string url)
        {
            try
            {
                Uri u = new Uri(url);
                return u.Host;
            }
            catch { return "pos-online.example"; }
        }

        /// <summary>
        /// Starts the server script hidden, with the app folder as working directory. Every failure
        /// is swallowed, so the tray still appears without a server.
        /// </summary>
        private static void StartServer()
        {
            try
            {
                string nodePath = Path.Combine(appDir, "node.exe");
                string serverJs = Path.Combine(appDir, "sales-room-server.js");

                // Prefers a node.exe shipped next to the launcher, otherwise relies on a bare
                // "node" being found by the system.
                if (!File.Exists(nodePath))
                {
                    nodePath = "node";
                }

                // Without the script nothing is started and serverProcess stays null.
                if (!File.Exists(serverJs))
                {
                    return;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodePath;
                psi.Arguments = "\"" + serverJs + "\"";
                psi.WorkingDirectory = appDir;
                psi.CreateNoWindow = true;
                // UseShellExecute must be false for EnvironmentVariables to be applied to the
                // child process.
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Marks the child as started by this launcher.
                psi.EnvironmentVariables["SALESROOM_LAUNCHER"] = "1";

                serverProcess = Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Builds the tray menu in display order. Labels use the domain read once here, so editing
        /// the config later changes what the items open but not their text until restart.
        /// </summary>
        private static void SetupTray()
        {
            trayMenu = new ContextMenuStrip();
            string targetUrl = GetTargetUrl();
            string domainName = GetDomainName(targetUrl);

            // 1. เปิดระบบออนไลน์ & พิมพ์สลิปด่วน (Kiosk Printing)
            ToolStripMenuItem openOnlineKiosk = new ToolStripMenuItem("🖨️ เปิดระบบออนไลน์ (" + domainName + ") [พิมพ์ด่วน Kiosk]", null, (s, e) => OpenOnlineKiosk());
            openOnlineKiosk.Font = new Font(openOnlineKiosk.Font, FontStyle.Bold);
            trayMenu.Items.Add(openOnlineKiosk);

            // 1.5 เปิดในเบราว์เซอร์ปกติ (Normal Browser)
            ToolStripMenuItem openNormal = new ToolStripMenuItem("🌐 เปิดในเบราว์เซอร์ปกติ", null, (s, e) => OpenNormalBrowser(GetTargetUrl()));
            trayMenu.Items.Add(openNormal);

            // 2. เปิดระบบในเครื่อง (Local)
            ToolStripMenuItem openLocalKiosk = new ToolStripMenuItem("💻 เปิดระบบในเครื่อง (Local พอร์ต " + port + ") [พิมพ์ด่วน Kiosk]", null, (s, e) => OpenLocalKiosk());
            trayMenu.Items.Add(openLocalKiosk);

            trayMenu.Items.Add(new ToolStripSeparator());

            // 3. ป็อปอัพลิงก์ & คิวอาร์โค้ด (Share Popup)
            ToolStripMenuItem showShare = new ToolStripMenuItem("📱 ป็อปอัพลิงก์มือถือ & วงใน", null, (s, e) => OpenSharePopup());
            trayMenu.Items.Add(showShare);

            ToolStripMenuItem copyOnline = new ToolStripMenuItem("📋 ก็อปปี้ลิงก์ออนไลน์ (" + domainName + ")", null, (s, e) => CopyOnlineLink());
            trayMenu.Items.Add(copyOnline);

            ToolStripMenuItem copyTunnel = new ToolStripMenuItem("📋 ก็อปปี้ลิงก์มือถือ (Cloudflare URL)", null, (s, e) => CopyTunnelLink());
            trayMenu.Items.Add(copyTunnel);

            ToolStripMenuItem copyLocal = new ToolStripMenuItem("📋 ก็อปปี้ลิงก์วงใน (Wi-Fi / LAN URL)", null, (s, e) => CopyLocalLink());
            trayMenu.Items.Add(copyLocal);

            trayMenu.Items.Add(new ToolStripSeparator());

            // 4. รีสตาร์ท Cloudflare
            string cfPath = Path.Combine(appDir, "cloudflared.exe");
            if (File.Exists(cfPath))
            {
                ToolStripMenuItem startMobile = new ToolStripMenuItem("⚡ รีสตาร์ทออนไลน์มือถือ (Cloudflare)", null, (s, e) => StartMobileTunnel());
                trayMenu.Items.Add(startMobile);
            }

            // 5. สร้างไอคอนบนหน้าจอ Desktop
            ToolStripMenuItem shortcut = new ToolStripMenuItem("📌 สร้างไอคอนบน Desktop (Shortcut)", null, (s, e) => CreateDesktopShortcut(true));
            trayMenu.Items.Add(shortcut);

            // 6. ตั้งค่า config
            ToolStripMenuItem configItem = new ToolStripMenuItem("⚙️ ตั้งค่าลิงก์เป้าหมาย (launcher-config.json)", null, (s, e) => OpenConfigFile());
            trayMenu.Items.Add(configItem);

            ToolStripMenuItem openFolder = new ToolStripMenuItem("📂 เปิดโฟลเดอร์โปรแกรม (Open Folder)", null, (s, e) => OpenFolder());
            trayMenu.Items.Add(openFolder);

            trayMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem exitMenu = new ToolStripMenuItem("❌ ปิดระบบ (Exit)", null, (s, e) => ExitApplication());
            trayMenu.Items.Add(exitMenu);

            // ติดตั้ง Tray
            trayIcon = new NotifyIcon();
            trayIcon.Text = "ระบบจัดการห้องขาย (Sales Room POS)";
            
            // กำหนดไอคอน (.ico)
            string iconPath = Path.Combine(appDir, "app.ico");
            // Tries app.ico first; if it is missing or fails to load, the executable's own
            // associated icon is used so the tray entry is not left without an image.
            if (File.Exists(iconPath))
            {
                try { trayIcon.Icon = new Icon(iconPath); } catch { }
            }
            if (trayIcon.Icon == null)
            {
                try { trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }

            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            // Double-clicking the icon does the same as the first menu item.
            trayIcon.DoubleClick += (s, e) => OpenOnlineKiosk();

            trayIcon.ShowBalloonTip(3000, "🏢 ระบบจัดการห้องขาย", "เปิดระบบออนไลน์สำเร็จ พร้อมพิมพ์สลิปด่วน Kiosk Printing (EPSON TM-T88V)", ToolTipIcon.Info);
        }

        /// <summary>
        /// Checks fixed install locations in order: Edge (x86, then 64-bit), Chrome (64-bit, x86,
        /// per-user), then Brave. Returns the first that exists, or null if none exists or a lookup
        /// throws.
        /// </summary>
        private static string FindChromiumBrowser()
        {
            try
            {
                string pFx86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
                string pFx64 = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                string[] paths = new string[]
                {
                    Path.Combine(pFx86, @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(pFx64, @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(pFx64, @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(pFx86, @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(localApp, @"Google\Chrome\Application\chrome.exe"),
                    Path.Combine(pFx64, @"BraveSoftware\Brave-Browser\Application\brave.exe")
                };

                foreach (string p in paths)
                {
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        private static void OpenOnlineKiosk()
        {
            OpenKioskBrowser(GetTargetUrl());
        }

        private static void OpenLocalKiosk()
        {
            OpenKioskBrowser("http://localhost:" + port);
        }

        /// <summary>
        /// --app opens a window without browser toolbars, and --kiosk-printing prints without the
        /// print dialog. The dedicated profile folder under appDir keeps these windows apart from
        /// the user's normal browser profile.
        /// </summary>
        private static void OpenKioskBrowser(string url)
        {
            try
            {
                string chromePath = FindChromiumBrowser();
                if (!string.IsNullOrEmpty(chromePath))
                {
                    string profileDir = Path.Combine(appDir, "pos-browser-profile");
                    string args = string.Format("--app=\"{0}\" --kiosk-printing --user-data-dir=\"{1}\" --no-first-run --no-default-browser-check", url, profileDir);
                    ProcessStartInfo psi = new ProcessStartInfo(chromePath, args);
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                    // Returning here skips the fallback; only a missing browser or a start
                    // exception reaches OpenNormalBrowser.
                    return;
                }
            }
            catch { }
            
            // Fallback ถ้าไม่เจอ Chrome/Edge ก็เปิดเบราว์เซอร์เริ่มต้นแบบปกติ
            OpenNormalBrowser(url);
        }

        /// <summary>
        /// With UseShellExecute true, the URL is handed to the system's default handler; failures
        /// are shown to the user rather than swallowed.
        /// </summary>
        private static void OpenNormalBrowser(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถเปิดเบราว์เซอร์ได้: " + ex.Message);
            }
        }

        private static void OpenBrowser(string extraUrl = "", bool normalBrowser = false)
        {
            string url;
            if (string.IsNullOrEmpty(extraUrl))
            {
                url = GetTargetUrl();
            }
            else
            {
                url = "http://localhost:" + port + extraUrl;
            }

            if (normalBrowser)
            {
                OpenNormalBrowser(url);
            }
            else
            {
                OpenKioskBrowser(url);
            }
        }

        /// <summary>
        /// Always targets the local server, since it passes a non-empty path to OpenBrowser.
        /// </summary>
        private static void OpenSharePopup()
        {
            OpenBrowser("/?openShare=1");
        }

        /// <summary>
        /// Clipboard access needs the STA thread, which is why this runs from a menu handler on the
        /// UI thread.
        /// </summary>
        private static void CopyOnlineLink()
        {
            try
            {
                string url = GetTargetUrl();
                Clipboard.SetText(url);
                trayIcon.ShowBalloonTip(2500, "📋 ก็อปปี้ลิงก์ออนไลน์สำเร็จ!", url, ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถก็อปปี้ได้: " + ex.Message);
            }
        }

        private static void CopyTunnelLink()
        {
            try
            {
                // 1. ลองอ่านไฟล์ tunnel-url.txt ก่อน
                string tunnelPath = Path.Combine(appDir, "tunnel-url.txt");
                string finalUrl = null;
                if (File.Exists(tunnelPath))
                {
                    string text = File.ReadAllText(tunnelPath).Trim();
                    if (text.StartsWith("https://"))
                    {
                        finalUrl = text;
                    }
                }

                if (string.IsNullOrEmpty(finalUrl))
                {
                    // 2. เรียก API /api/network
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers["Cache-Control"] = "no-cache";
                        string netJson = wc.DownloadString("http://localhost:" + port + "/api/network");
                        // The offset 12 is the length of "tunnelUrl": including both quotes and
                        // the colon, so the search for the opening quote starts right after the
                        // key.
                        int idx = netJson.IndexOf("\"tunnelUrl\":");
                        if (idx >= 0)
                        {
                            int q1 = netJson.IndexOf("\"", idx + 12);
                            // Checking the next five characters for null stops a JSON null from
                            // making the search jump ahead to a later field's quoted string, e.g.
                            // "tunnelUrl":null,"x":"y" would otherwise yield y.
                            if (q1 >= 0 && !netJson.Substring(idx + 12, 5).Contains("null"))
                            {
                                int q2 = netJson.IndexOf("\"", q1 + 1);
                                if (q2 > q1)
                                {
                                    finalUrl = netJson.Substring(q1 + 1, q2 - q1 - 1);
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(finalUrl))
                {
                    Clipboard.SetText(finalUrl);
                    trayIcon.ShowBalloonTip(2500, "📋 ก็อปปี้ลิงก์มือถือสำเร็จ!", finalUrl, ToolTipIcon.Info);
                }
                else
                {
                    MessageBox.Show("ระบบกำลังสร้างลิงก์ Cloudflare Tunnel กรุณารอสักครู่ (3-5 วินาที) แล้วลองใหม่อีกครั้ง", "กำลังเชื่อมต่อ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถดึงลิงก์ออนไลน์ได้: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the LAN address reported by the server. If the field is absent, it falls back to
        /// localhost, but an unreachable server throws and shows an error instead of copying.
        /// </summary>
        private static void CopyLocalLink()
        {
            try
            {
                string localUrl = null;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers["Cache-Control"] = "no-cache";
                    string netJson = wc.DownloadString("http://localhost:" + port + "/api/network");
                    int idx = netJson.IndexOf("\"primaryLocalUrl\":");
                    if (idx >= 0)
                    {
                        // The offset 18 is the length of "primaryLocalUrl": with its quotes and
                        // colon.
                        int q1 = netJson.IndexOf("\"", idx + 18);
                        if (q1 >= 0)
                        {
                            int q2 = netJson.IndexOf("\"", q1 + 1);
                            if (q2 > q1)
                            {
                                localUrl = netJson.Substring(q1 + 1, q2 - q1 - 1);
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(localUrl))
                {
                    localUrl = "http://localhost:" + port;
                }

                Clipboard.SetText(localUrl);
                trayIcon.ShowBalloonTip(2500, "📋 ก็อปปี้ลิงก์วงใน (Wi-Fi) สำเร็จ!", localUrl, ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถดึงลิงก์วงในได้: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the running server to force a tunnel start with an empty POST body, then opens the
        /// share page. Any exception, such as the server not answering, falls back to the batch
        /// file if it exists.
        /// </summary>
        private static void StartMobileTunnel()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.UploadString("http://localhost:" + port + "/api/tunnel/start?force=1", "POST", "");
                }
                OpenSharePopup();
            }
            catch
            {
                string bat = Path.Combine(appDir, "start-mobile-online.bat");
                if (File.Exists(bat))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(bat);
                    psi.WorkingDirectory = appDir;
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
            }
        }

        /// <summary>
        /// Writes a default config when none exists, then opens it in Notepad. GetTargetUrl reads
        /// only the targetUrl key from this file.
        /// </summary>
        private static void OpenConfigFile()
        {
            try
            {
                string path = Path.Combine(appDir, "launcher-config.json");
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, "{\n  \"targetUrl\": \"https://pos-online.example\",\n  \"localPort\": 3300,\n  \"kioskPrinting\": true\n}\n");
                }
                Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถเปิดไฟล์ตั้งค่าได้: " + ex.Message);
            }
        }

        private static void OpenFolder()
        {
            try
            {
                Process.Start("explorer.exe", "\"" + appDir + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Creates a .lnk on the user's desktop through the WScript.Shell COM object, using late
        /// binding via dynamic. showPrompt decides whether both success and failure are reported;
        /// with false it is silent either way.
        /// </summary>
        public static void CreateDesktopShortcut(bool showPrompt)
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopPath, "ระบบจัดการห้องขาย.lnk");
                string exePath = Application.ExecutablePath;
                string iconPath = Path.Combine(appDir, "app.ico");

                Type wshShellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic wshShell = Activator.CreateInstance(wshShellType);
                dynamic shortcut = wshShell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = appDir;
                shortcut.Description = "ระบบจัดการห้องขาย (Sales Room Management - Kiosk Printing)";

                if (File.Exists(iconPath))
                {
                    // The ",0" suffix selects the first icon in the file.
                    shortcut.IconLocation = iconPath + ",0";
                }
                else
                {
                    shortcut.IconLocation = exePath + ",0";
                }

                shortcut.Save();

                if (showPrompt)
                {
                    MessageBox.Show("สร้างทางลัดบน Desktop เรียบร้อยแล้ว!\n(ดับเบิลคลิกเพื่อเปิดระบบพร้อมโหมดพิมพ์สลิปด่วน)", "สำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (showPrompt)
                {
                    MessageBox.Show("ไม่สามารถสร้างทางลัดได้: " + ex.Message, "ข้อผิดพลาด", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Hides the tray icon before disposing it so it is removed from the notification area.
        /// Cleanup then stops the server, and Application.Exit makes Application.Run in Main
        /// return.
        /// </summary>
        private static void ExitApplication()
        {
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            Cleanup();
            Application.Exit();
        }

        /// <summary>
        /// Stops the server process and waits up to one second for it to exit; errors such as an
        /// already-exited process are ignored. The mutex is released and nulled so a repeated call
        /// does nothing to it.
        /// </summary>
        private static void Cleanup()
        {
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                    serverProcess.WaitForExit(1000);
                }
            }
            catch { }

            if (appMutex != null)
            {
                try { appMutex.ReleaseMutex(); } catch { }
                appMutex.Dispose();
                appMutex = null;
            }
        }
    }
}
