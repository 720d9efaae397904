using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OnlineScanner.Branding;

namespace OnlineScanner.Core
{
    /// <summary>Wersja baz na serwerze aktualizacji (index.json), pobierana raz, w tle.</summary>
    public static class BasesVersion
    {
        private static int _started;

        public static DateTime? Version { get; private set; }
        public static bool Finished { get; private set; }
        public static event EventHandler Completed;

        public static void StartFetch()
        {
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            var t = new Thread(Fetch) { IsBackground = true, Name = "BasesVersion" };
            t.Start();
        }

        private static void Fetch()
        {
            try
            {
                byte[] data = Http.GetBytes(BrandProfile.Current.UpdateBaseUrl.TrimEnd('/') + "/index.json", CancellationToken.None);
                var root = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(UpdateService.StripBom(data))) as Dictionary<string, object>;
                object raw;
                var vars = root != null && root.TryGetValue("variants", out raw) ? raw as object[] : null;
                foreach (object o in vars ?? new object[0])
                {
                    var v = o as Dictionary<string, object>;
                    if (v == null || !v.TryGetValue("name", out raw)
                        || !string.Equals(raw as string, AppPaths.VariantName, StringComparison.OrdinalIgnoreCase)) continue;
                    DateTime d = UpdateService.ParseVersionDate(v.TryGetValue("version", out raw) ? raw as string : null);
                    if (d != DateTime.MinValue) Version = d;
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Wersja baz: " + ex.Message);
            }
            Finished = true;
            var h = Completed;
            if (h != null) h(null, EventArgs.Empty);
        }
    }
}
