/*
 * Sends a one-time launch report on a background thread. Ping starts the worker at most once per
 * process. The worker builds a small JSON object describing the product, the OS name and bitness,
 * the installation identifier and the local time, Base64-encodes it into the query string and
 * POSTs an empty body. The target URL can be overridden by an environment variable, which is read
 * once when the class is initialised. Every failure is logged as a warning and swallowed, and the
 * response content is ignored.
 */
using System;
using System.Globalization;
using System.Management;
using System.Net;
using OnlineScanner.Branding;

namespace OnlineScanner.Core
{
    public static class Telemetry
    {
        private static readonly string PingUrl = Environment.GetEnvironmentVariable("CYMENEX_ONLINE_PING_URL") ?? "http://ping-service.example:443/ping";
        private const int TimeoutMs = 8000;

        private static readonly object Sync = new object();
        private static bool _started;

        public static void Ping()
        {
            lock (Sync)
            {
                // The flag is set before the thread starts, so a failed send is never retried
                // within the same process.
                if (_started) return;
                _started = true;
            }

            var t = new System.Threading.Thread(Worker);
            // Background thread, so a slow server cannot keep the process alive at exit; the two
            // timeouts limit the connection and each read or write to 8 seconds.
            t.IsBackground = true;
            t.Name = "Telemetry";
            t.Start();
        }

        private static void Worker()
        {
            try
            {
                var json = BuildJson();
                // The payload travels in the query string rather than the body, hence
                // ContentLength 0. EscapeDataString is needed because Base64 text may contain '+',
                // '/' and '='.
                var req = (HttpWebRequest)WebRequest.Create(PingUrl + "?d=" + Uri.EscapeDataString(Base64(json)));
                req.Method = "POST";
                req.ContentLength = 0;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.UserAgent = BrandProfile.Current.Vendor + " OnlineScanner/1.0.0.44";
                // Disabling Expect: 100-continue avoids an extra round trip before the request is
                // sent.
                req.ServicePoint.Expect100Continue = false;
                req.KeepAlive = false;
                using (req.GetResponse())
                {
                    // odpowiedz nas nie interesuje
                }
                Logger.Info("Zgloszenie uruchomienia wyslane.");
            }
            catch (Exception ex)
            {
                // Cicha porazka: brak serwera nie moze wplywac na skaner.
                Logger.Warn("Zgloszenie uruchomienia: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ JSON

        private static string BuildJson()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"prod\": ").Append(J(BrandProfile.Current.TelemetryProduct)).Append(",\n");
            sb.Append("  \"serial\": ").Append(J(BrandProfile.Current.TelemetrySerial)).Append(",\n");
            sb.Append("  \"dl\": 1,\n");
            sb.Append("  \"system\": ").Append(J(SystemName())).Append(",\n");
            sb.Append("  \"bits\": ").Append(Environment.Is64BitOperatingSystem ? "64" : "32").Append(",\n");
            // On first run this call may create the identifier file, or it may yield the fallback
            // string if that fails.
            sb.Append("  \"guid\": ").Append(J(OnlineGuid.Get())).Append(",\n");
            // Fourteen digits, year first down to seconds, in local time with no zone.
            sb.Append("  \"date\": ").Append(J(DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
            // The arm64 key is added only when detected; otherwise the object ends with the date.
            if (IsArm64()) sb.Append(",\n  \"arm64\": 1");
            sb.Append("\n}");
            return sb.ToString();
        }

        /// <summary>
        /// Tries the WMI operating-system Caption first, then the registry ProductName, and returns
        /// an empty string when both are missing or fail. Example: a Caption of "Microsoft Windows
        /// 10 Pro" becomes "Windows 10 Pro".
        /// </summary>
        private static string SystemName()
        {
            string raw = null;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        raw = Convert.ToString(mo["Caption"], CultureInfo.InvariantCulture);
                        break;
                    }
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (key != null) raw = key.GetValue("ProductName") as string;
                    }
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(raw)) return "";
            raw = raw.Replace("Microsoft ", "").Trim();
            // Removes any " (32)" or " (64)" suffix from the name.
            raw = raw.Replace(" (32)", "").Replace(" (64)", "");
            return raw;
        }

        // True na Windows on ARM.
        private static bool IsArm64()
        {
            try
            {
                // PROCESSOR_ARCHITEW6432 holds the native architecture when a 32-bit process runs
                // on a 64-bit OS, so either variable can reveal ARM64.
                string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
                string pw = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "";
                if (pa.IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pw.IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            try
            {
                // Fallback when the environment does not show ARM64: searches the first CPU's name
                // and identifier, lower-cased, for ARM-related words.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (key != null)
                    {
                        string id = ((key.GetValue("ProcessorNameString") as string) ?? "") + " " +
                                    ((key.GetValue("Identifier") as string) ?? "");
                        id = id.ToLowerInvariant();
                        if (id.IndexOf("armv8", StringComparison.Ordinal) >= 0) return true;
                        if (id.IndexOf("snapdragon", StringComparison.Ordinal) >= 0) return true;
                        if (id.IndexOf("qualcomm", StringComparison.Ordinal) >= 0) return true;
                        if (id.IndexOf("arm64", StringComparison.Ordinal) >= 0) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static string Base64(string s)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }

        private static string J(string s)
        {
            if (s == null) s = "";
            var sb = new System.Text.StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
