using System;
using System.Windows.Forms;

namespace Lightrans
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // DPI awareness must be set before any window handle exists, and it also fills
            // Ui.Scale, which MainForm's constructor reads.
            Ui.EnableHighDpi();
            try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); } catch { }
            // Ship the embedded WebView2 runtime inside the executable and seed its
            // environment before any WebView2 type can be resolved. This keeps the release
            // a single self-contained file with no DLLs placed next to the executable.
            string error = Runtime.Prepare();
            // Prepare returns null on success and the exception message on failure, so the form is
            // never created when the runtime could not be extracted.
            if (error != null)
            {
                MessageBox.Show("Lightrans 启动失败：无法释放内置运行库。\r\n\r\n" + error + "\r\n\r\n请确认当前用户对 %LOCALAPPDATA% 有写入权限后重试。", "Lightrans", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(CreateForm());
        }

        // Separate method so the WebView2 assembly is only required after Prepare() has
        // registered the embedded runtime for resolution.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Form CreateForm()
        {
            return new MainForm();
        }
    }
}
