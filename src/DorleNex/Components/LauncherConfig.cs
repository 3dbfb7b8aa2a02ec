/*
 * Chooses the server root URL at startup: ResolveBase reads a BASE= line from a config file beside
 * the executable. It accepts the line only as an absolute http or https URL to the local machine,
 * and otherwise returns the live root. IsOverridden tells whether Interface.Base differs from
 * LiveBase.
 */
using System;
using System.IO;
using System.Net;

namespace DorleNex.Components
{
    public static class LauncherConfig
    {
        public const string FileName = "launcher_x64.cfg";

        public static string ResolveBase(string liveBase)
        {
            // Turns on TLS 1.2 for later web requests in this process; if that throws, the error
            // is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                if (!File.Exists(path)) return liveBase;

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Only the first BASE= line counts, because each path below returns from the
                    // method.
                    if (!line.StartsWith("BASE=", StringComparison.OrdinalIgnoreCase)) continue;
                    string url = line.Substring(5).Trim();
                    Uri uri;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return liveBase;
                    if (!uri.IsLoopback) return liveBase; // csak helyi (localhost) felülírás engedett
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return liveBase;
                    return url.EndsWith("/") ? url : url + "/";
                }
            }
            catch { }
            return liveBase;
        }

        public static bool IsOverridden
        {
            get { return !string.Equals(Interface.Base, Interface.LiveBase, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
