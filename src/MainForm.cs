/*
 * Hosts the Lightrans interface in a WebView2 window backed by a local HTTP server. On load it
 * reuses a server already answering the info endpoint or starts its own NativeServer, then creates
 * a WebView2 environment and opens the home page. A failure at either step covers the window with
 * an overlay card from ShowMessage, whose two buttons run caller-supplied actions such as retrying
 * or opening a link.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lightrans
{
    internal class MainForm : Form
    {
        const int Port = NativeServer.DefaultPort;
        const string HomeUrl = "http://127.0.0.1:8688/home.html";
        const string InfoUrl = "http://127.0.0.1:8688/api/info";
        const string WebView2Url = "https://developer.microsoft.com/microsoft-edge/webview2/";

        WebView2 view;
        /// <summary>
        /// Set only when this form started its own server; it stays null when a running server was
        /// reused, so OnClosing then stops nothing.
        /// </summary>
        NativeServer server;
        Panel overlay;

        public MainForm()
        {
            Text = "Lightrans";
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            AutoScaleMode = AutoScaleMode.None;
            // Ui.Scale is set by Ui.EnableHighDpi before the form is built, and AutoScaleMode.None
            // keeps WinForms from rescaling these pixel sizes.
            float sf = Ui.Scale;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Window height in 96-DPI units is the working area minus 100, clamped to 640..1120.
            // At scale 1.25 with a 1040-pixel working area: 1040 / 1.25 = 832, minus 100 = 732,
            // giving 915 pixels high and 686 wide (3:4).
            int logicalHeight = Math.Min(1120, Math.Max(640, (int)Math.Round(wa.Height / sf) - 100));
            int height = (int)Math.Round(logicalHeight * sf);
            int width = (int)Math.Round(height * 3.0 / 4.0);
            Width = width;
            Height = height;
            MinimumSize = new Size(
                (int)Math.Round(480 * (double)sf),
                (int)Math.Round(640f * sf));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(242, 242, 243);

            view = new WebView2();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);

            Load += OnLoad;
            FormClosing += OnClosing;
        }

        bool InfoOk()
        {
            // Is a compatible Lightrans server already answering on the port?
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(InfoUrl);
                // A 900 ms timeout keeps startup from stalling when nothing listens, and a null
                // Proxy sends the loopback request directly instead of through a system proxy.
                req.Timeout = 900;
                req.Proxy = null;
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                {
                    string t = sr.ReadToEnd();
                    // Both a 200 status and the quoted "lightrans" token are required, so another
                    // program on the port is not taken for the server; a failing status usually
                    // throws in GetResponse and ends in the catch.
                    return r.StatusCode == HttpStatusCode.OK && t.IndexOf("\"lightrans\"", StringComparison.Ordinal) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        bool StartServer()
        {
            if (InfoOk())
            {
                return true;
            }
            try
            {
                // The blocklist file lives in the per-user local data folder; WebAssets.Get
                // supplies the embedded pages to the server.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lightrans", "blocklist.json");
                server = new NativeServer(Port, LanServerVersion.Value, path, WebAssets.Get);
                server.Start();
                return true;
            }
            catch (Exception ex)
            {
                server = null;
                ShowMessage(
                    "内置服务启动失败",
                    "端口 " + Port + " 可能被其他程序占用，或者当前网络环境不允许监听。\r\n\r\n" + ex.Message,
                    "重新尝试",
                    () => { if (StartServer()) { Controls.Remove(overlay); OnLoad(this, EventArgs.Empty); } },
                    "退出",
                    () => { Close(); });
                return false;
            }
        }

        async void OnLoad(object sender, EventArgs e)
        {
            if (overlay != null) { Controls.Remove(overlay); overlay = null; }
            if (!StartServer())
            {
                return;
            }
            // WebView2 keeps its user data in its own per-user folder, separate from the Lightrans
            // folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LightransWebView");
            try
            {
                // A null browser folder makes WebView2 use the installed runtime; any failure here
                // or in EnsureCoreWebView2Async is reported as a missing runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, folder, null);
                await view.EnsureCoreWebView2Async(env);
                try
                {
                    view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    view.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                }
                catch { }
                view.CoreWebView2.NewWindowRequested += delegate(object s2, CoreWebView2NewWindowRequestedEventArgs ev)
                {
                    // Marking the request handled suppresses the popup window, and the link opens
                    // in this same view instead.
                    ev.Handled = true;
                    try { view.CoreWebView2.Navigate(ev.Uri); } catch { }
                };
                view.CoreWebView2.DocumentTitleChanged += delegate(object s2, object ev2)
                {
                    try
                    {
                        string t = view.CoreWebView2.DocumentTitle;
                        // Example: title "Files" shows "Files · Lightrans"; null, empty or
                        // "Lightrans" shows just "Lightrans".
                        Text = (t == null || t.Length == 0 || t == "Lightrans") ? "Lightrans" : (t + " · Lightrans");
                    }
                    catch { }
                };
                view.Source = new Uri(HomeUrl);
            }
            catch (Exception ex)
            {
                ShowMessage(
                    "需要安装 Microsoft Edge WebView2 Runtime",
                    "Lightrans 的界面依赖 Windows 自带的 WebView2 运行库。\r\n当前系统没有检测到它，点击下面的链接安装后重新打开即可。\r\n\r\n" + ex.Message,
                    "下载 WebView2",
                    () => OpenUrl(WebView2Url),
                    "用浏览器打开",
                    () => OpenUrl(HomeUrl));
            }
        }

        /// <summary>
        /// Only one overlay exists at a time: an earlier one is removed and the field replaced; the
        /// card uses fixed logical sizes passed through Ui.Px.
        /// </summary>
        void ShowMessage(string title, string text, string primaryText, Action primary, string secondaryText, Action secondary)
        {
            if (overlay != null) Controls.Remove(overlay);
            overlay = new Panel();
            overlay.Dock = DockStyle.Fill;
            overlay.BackColor = Color.FromArgb(242, 242, 243);
            overlay.AutoScroll = true;
            Panel card = new Panel();
            card.BackColor = Color.White;
            card.BorderStyle = BorderStyle.FixedSingle;
            card.Padding = new Padding(Ui.Px(24));
            card.Width = Ui.Px(430);
            card.Height = Ui.Px(300);
            Label head = new Label();
            head.Text = title;
            head.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            head.ForeColor = Color.FromArgb(28, 28, 30);
            head.AutoSize = false;
            head.Left = Ui.Px(24); head.Top = Ui.Px(22);
            head.Width = Ui.Px(380); head.Height = Ui.Px(34);
            Label body = new Label();
            body.Text = text;
            body.Font = new Font("Segoe UI", 9f);
            body.ForeColor = Color.FromArgb(90, 90, 94);
            body.Left = Ui.Px(24); body.Top = Ui.Px(62);
            body.Width = Ui.Px(380); body.Height = Ui.Px(140);
            Button b1 = MakeButton(primaryText, true);
            b1.Left = Ui.Px(24); b1.Top = Ui.Px(220); b1.Width = Ui.Px(150);
            b1.Click += delegate { primary(); };
            Button b2 = MakeButton(secondaryText, false);
            b2.Left = Ui.Px(186); b2.Top = Ui.Px(220); b2.Width = Ui.Px(150);
            b2.Click += delegate { secondary(); };
            card.Controls.Add(head);
            card.Controls.Add(body);
            card.Controls.Add(b1);
            card.Controls.Add(b2);
            overlay.Controls.Add(card);
            overlay.Resize += delegate { CenterCard(card); };
            Controls.Add(overlay);
            // Keeps the overlay above the docked WebView.
            overlay.BringToFront();
            CenterCard(card);
        }

        /// <summary>
        /// Centres the card in the client area but never closer than 10 logical pixels to the
        /// top-left; for a 600-wide client and a 430-wide card at scale 1, Left = (600 - 430) / 2 =
        /// 85. In a smaller window the overlay's AutoScroll lets the card be scrolled.
        /// </summary>
        static void CenterCard(Panel card)
        {
            Form form = card.FindForm();
            if (form == null) return;
            card.Left = Math.Max(Ui.Px(10), (form.ClientSize.Width - card.Width) / 2);
            card.Top = Math.Max(Ui.Px(10), (form.ClientSize.Height - card.Height) / 2);
        }

        static Button MakeButton(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Height = Ui.Px(38);
            if (primary)
            {
                b.BackColor = Color.FromArgb(36, 36, 39);
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Color.FromArgb(36, 36, 39);
            }
            else
            {
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(28, 28, 30);
                b.FlatAppearance.BorderColor = Color.FromArgb(227, 227, 229);
            }
            return b;
        }

        static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser; failures are swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Errors while stopping are ignored so closing always proceeds.
            try { if (server != null) server.Stop(); } catch { }
        }
    }
}
