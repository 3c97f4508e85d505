/*
 * Copies every manifest resource whose name starts with Lightrans.web. into a case-insensitive
 * in-memory table, then answers lookups by URL path from that table; Load must run before Get can
 * find anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Lightrans
{
    // The interface pages are shipped as manifest resources. They are read once at
    // startup and then served from an in-memory table.
    public static class WebAssets
    {
        static readonly Dictionary<string, byte[]> map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static void Load()
        {
            // Clearing first lets Load be called again to rebuild the table.
            map.Clear();
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (!name.StartsWith("Lightrans.web.", StringComparison.Ordinal))
                    continue;
                // Example: resource Lightrans.web.home.html is stored under /home.html.
                string rel = "/" + name.Substring("Lightrans.web.".Length);
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) continue;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        map[rel] = ms.ToArray();
                    }
                }
            }
        }

        public static byte[] Get(string path)
        {
            // Query strings are dropped, so /home.html?x=1 finds /home.html; "/" and an empty path
            // map to /index.html, and an unknown path yields null.
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            if (path == "/" || path.Length == 0) path = "/index.html";
            byte[] data;
            return map.TryGetValue(path, out data) ? data : null;
        }
    }
}
