/*
 * Drives MainForm on STA threads. The first start extracts the runtime files, and each window
 * either runs its own server on port 8688 or uses one already listening there. Tests find the
 * window's cards by their text: one asks for the WebView2 runtime and offers to open a browser,
 * and one reports a failed server with retry and exit buttons. OnUiThread runs each window on its
 * own thread and rethrows its failure, while Pump keeps messages flowing as a test waits for a
 * card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lightrans.Tests
{
    /// <summary>The window on port 8688, under Xvfb; these run one after another.</summary>
    public class WindowTests
    {
        /// <summary>
        /// The runtime folder under local app data, named by the version the tests use.
        /// </summary>
        static readonly string RuntimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lightrans", "runtime", "2.6.3");

        static void PrepareAgain()
        {
            // Stores "ok" when Prepare returns null and the message otherwise, so the calling
            // domain can read the result with GetData.
            AppDomain.CurrentDomain.SetData("prepared", Runtime.Prepare() ?? "ok");
        }

        [Fact]
        public void Start_ExtractsTheRuntimeOnceAndOpensTheWindow()
        {
            Ui.EnableHighDpi();
            Host.Prepare();
            // The second call checks that Prepare succeeds again within the same process.
            Host.Prepare();
            string loader = Path.Combine(RuntimeDir, "WebView2Loader.dll");
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                Assert.True(new FileInfo(Path.Combine(RuntimeDir, name)).Length > 0, name);
            Assert.NotNull(WebAssets.Get("/home.html"));
            // A later start, in a domain of its own, finds the files and leaves them as they are.
            DateTime written = File.GetLastWriteTimeUtc(loader);
            // A new AppDomain with the same setup runs Prepare as a later start would.
            AppDomain later = AppDomain.CreateDomain("later start", null, AppDomain.CurrentDomain.SetupInformation);
            later.DoCallBack(PrepareAgain);
            Assert.Equal("ok", later.GetData("prepared"));
            AppDomain.Unload(later);
            // An unchanged write time shows the loader was not written again.
            Assert.Equal(written, File.GetLastWriteTimeUtc(loader));
            OnUiThread(delegate
            {
                using (Form form = new MainForm())
                {
                    // Height is the work area minus 100, held between 640 and 1120, and the width
                    // is three quarters of it: a 1080-high work area gives 980 by 735.
                    int height = Math.Min(1120, Math.Max(640, Screen.PrimaryScreen.WorkingArea.Height - 100));
                    Assert.Equal(new Size((int)Math.Round(height * 3.0 / 4.0), height), form.Size);
                }
            });
        }

        [Fact]
        public void Window_RunsItsOwnServerUntilClosed()
        {
            OnUiThread(delegate
            {
                Form form = Open();
                // With no WebView2 runtime available, the window shows this card.
                Assert.Contains("需要安装 Microsoft Edge WebView2 Runtime", Texts(form));
                Assert.Contains("下载 WebView2", Texts(form));
                Assert.Contains("用浏览器打开", Texts(form));
                // While the window is open, its own server answers on 8688.
                Assert.Equal("lightrans", Host.Call(8688, "GET", "/api/info", null).Json["app"]);
                form.Close();
            });
            // Closing the window stopped its server, so the port refuses connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8688));
        }

        [Fact]
        public void Window_ReusesARunningServerAndLeavesItRunning()
        {
            Host.Prepare();
            // This server is given null for the block file.
            NativeServer server = new NativeServer(8688, "2.6.3", null, WebAssets.Get);
            server.Start();
            try
            {
                // Reaching the WebView2 card means the window took no port of its own.
                OnUiThread(delegate { Open().Close(); });
                // The outside server still answers after the window closed.
                Assert.Equal(200, Host.Call(8688, "GET", "/api/info", null).Code);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Window_ShowsTheServerCardWhileThePortIsHeld()
        {
            // A plain listener holding 8688 makes the window's server fail to start.
            TcpListener other = new TcpListener(IPAddress.Any, 8688);
            other.Start();
            OnUiThread(delegate
            {
                Form form = new MainForm();
                form.Show();
                Pump(() => Texts(form).Contains("内置服务启动失败"));
                Assert.Contains("退出", Texts(form));
                Button retry = Find(form, "重新尝试");
                // Retrying while the port is still held brings back the same card.
                retry.PerformClick();
                Assert.Contains("内置服务启动失败", Texts(form));
                // Once the port is free, the next retry starts the server and the window moves on
                // to the WebView2 card.
                other.Stop();
                Find(form, "重新尝试").PerformClick();
                Pump(() => Texts(form).Contains("用浏览器打开"));
                Assert.DoesNotContain("内置服务启动失败", Texts(form));
                Assert.Equal(200, Host.Call(8688, "GET", "/api/info", null).Code);
                form.Close();
            });
        }

        /// <summary>Shows a new window and waits for its WebView2 card.</summary>
        static Form Open()
        {
            Host.Prepare();
            Form form = new MainForm();
            form.Show();
            Pump(() => Texts(form).Contains("用浏览器打开"));
            return form;
        }

        static void OnUiThread(ThreadStart body)
        {
            Exception failure = null;
            // Exceptions are caught on the thread because one escaping there would not fail the
            // test; after Join it is rethrown with the original inside.
            Thread t = new Thread(delegate() { try { body(); } catch (Exception ex) { failure = ex; } });
            // The window is created and shown on this STA thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (failure != null) throw new Exception("On the window's thread: " + failure.Message, failure);
        }

        static void Pump(Func<bool> done)
        {
            // A card that has not appeared within 20 s fails the test.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                // DoEvents lets the form handle its pending messages, so a card it shows later can
                // appear.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static List<string> Texts(Control c)
        {
            List<string> all = new List<string> { c.Text };
            // Recurses into every child, so text nested at any depth inside a card is found.
            foreach (Control child in c.Controls) all.AddRange(Texts(child));
            return all;
        }

        static Button Find(Control c, string text)
        {
            foreach (Control child in c.Controls)
            {
                Button b = child as Button;
                // Depth-first, the first button with the exact text wins; null when none matches.
                if (b != null && b.Text == text) return b;
                b = Find(child, text);
                if (b != null) return b;
            }
            return null;
        }
    }
}
