using System;
using System.Runtime.InteropServices;

namespace Lightrans
{
    // Windows Forms measures controls in device pixels. On a 125%/150% display every
    // fixed pixel number therefore shrinks relative to the rest of the window unless it
    // is multiplied by the monitor's scale factor. Ui.Px() is used for both sizes and
    // positions so the shell keeps its proportions instead of collapsing.
    internal static class Ui
    {
        /// <summary>
        /// Stays 1.0 until EnableHighDpi runs, so it must be read after that call.
        /// </summary>
        public static float Scale = 1.0f;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        static extern uint GetDpiForSystem();

        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr dc, int index);

        public static void EnableHighDpi()
        {
            try
            {
                // Per-monitor v2, per-monitor (v1), then system-DPI as successive fallbacks.
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                {
                    // Each step catches entry points missing on older Windows and falls back to
                    // the next.
                    try { SetProcessDpiAwareness(2); }
                    catch { SetProcessDPIAware(); }
                }
            }
            catch
            {
                try { SetProcessDPIAware(); } catch { }
            }

            int dpi = 96;
            try { dpi = (int)GetDpiForSystem(); } catch { dpi = 0; }
            if (dpi <= 0)
            {
                // Legacy fallback for runtimes without GetDpiForSystem.
                try
                {
                    IntPtr dc = GetDC(IntPtr.Zero);
                    // The screen DC is released right after the single query.
                    dpi = GetDeviceCaps(dc, 88); // LOGPIXELSX
                    ReleaseDC(IntPtr.Zero, dc);
                }
                catch { dpi = 96; }
            }
            // Values below 72 are treated as invalid and give scale 1.0; 144 DPI gives 1.5.
            if (dpi < 72) dpi = 96;
            Scale = dpi / 96f;
        }

        // A logical (96 DPI) measurement converted to the current device's pixels.
        public static int Px(double logical)
        {
            // Example: Px(24) is 36 at scale 1.5 and 30 at scale 1.25.
            return (int)Math.Round(logical * Scale);
        }
    }
}
