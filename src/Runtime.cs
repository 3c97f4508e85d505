using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lightrans
{
    // Extracts the embedded WebView2 runtime into a per-user versioned data directory the
    // first time the program runs, then registers a loader so the WebView2 assemblies are
    // found inside that directory. Nothing is installed system-wide.
    internal static class Runtime
    {
        public static string Dir;
        static bool prepared;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string path);

        public static string Prepare()
        {
            // A repeated call returns without extracting again or adding a second AssemblyResolve
            // handler.
            if (prepared) return null;
            try
            {
                // The folder name carries the version string, so a different version extracts into
                // a fresh folder.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lightrans", "runtime", LanServerVersion.Value);
                Directory.CreateDirectory(root);
                Extract("Lightrans.rt.Core.dll.gz", Path.Combine(root, "Microsoft.Web.WebView2.Core.dll"));
                Extract("Lightrans.rt.WinForms.dll.gz", Path.Combine(root, "Microsoft.Web.WebView2.WinForms.dll"));
                Extract("Lightrans.rt.Loader.dll.gz", Path.Combine(root, "WebView2Loader.dll"));
                // Dir must be set before Resolve is hooked, because Resolve builds its paths from
                // it.
                Dir = root;
                // Lets the native WebView2Loader.dll be found in the extraction folder; a failure
                // here is ignored.
                try { SetDllDirectory(root); } catch { }
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                WebAssets.Load();
                prepared = true;
                return null;
            }
            catch (Exception ex)
            {
                // On any failure prepared stays false, so a later call tries the whole extraction
                // again.
                return ex.Message;
            }
        }

        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                if (name != null && name.StartsWith("Microsoft.Web.WebView2", StringComparison.Ordinal))
                {
                    string path = Path.Combine(Dir, name + ".dll");
                    if (File.Exists(path))
                        return Assembly.LoadFrom(path);
                }
            }
            catch { }
            // Returning null lets normal probing continue for every other assembly.
            return null;
        }

        static void Extract(string resource, string target)
        {
            // An existing non-empty file is reused as is; a zero-length file counts as incomplete
            // and is rewritten.
            if (File.Exists(target) && new FileInfo(target).Length > 0)
                return;
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(resource))
            {
                if (s == null)
                    throw new Exception("缺少内置资源：" + resource);
                // Decompressing into a .tmp file and then moving it keeps a partly written file
                // from ever carrying the final name that the length check would accept. The name is
                // unique, so a second instance starting at the same time writes its own file.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    gz.CopyTo(fs);
                // File.Move throws if the target exists, so a leftover empty file is deleted
                // first; a complete copy that another instance moved in meanwhile is kept.
                try { File.Delete(target); } catch { }
                try { File.Move(temp, target); }
                catch
                {
                    try { File.Delete(temp); } catch { }
                    if (!File.Exists(target) || new FileInfo(target).Length == 0) throw;
                }
            }
        }
    }
}
