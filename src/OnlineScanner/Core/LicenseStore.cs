/*
 * Loads license text embedded as a manifest resource named by the current brand profile,
 * normalises its line endings and computes its lowercase hex SHA-256. Acceptance is stored as JSON
 * in AppPaths.LicenseFile. It counts only while the stored hash matches the hash of the current
 * text, so any change to the text requires the license to be accepted again. Text and TextSha256
 * load lazily on first access, and one Load fills both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OnlineScanner.Core
{
    /// <summary>
    /// Tekst licencji skanera, osadzony w exe jako zasob,
    /// razem z jego skrotem SHA-256.
    /// </summary>
    public static class LicenseStore
    {
        /// <summary>
        /// Null means not yet loaded. After a failed load the text is empty, not null, so loading
        /// is not retried.
        /// </summary>
        private static string _text;
        private static string _sha;

        public static string Text
        {
            get { if (_text == null) Load(); return _text; }
        }

        public static string TextSha256
        {
            get { if (_sha == null) Load(); return _sha; }
        }

        private static void Load()
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Branding.BrandProfile.Current.LicenseResource))
                {
                    if (s == null) throw new InvalidOperationException("Brak zasobu " + Branding.BrandProfile.Current.LicenseResource);
                    // Decodes as UTF-8 by default, but a byte order mark in the resource is still
                    // detected and honoured.
                    using (var r = new StreamReader(s, new UTF8Encoding(false), true))
                    {
                        var t = r.ReadToEnd();
                        // CRLF is turned into LF, so the hash does not depend on how line endings
                        // were stored in the resource.
                        _text = t.Replace("\r\n", "\n");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Nie udalo sie wczytac tekstu licencji", ex);
                // On failure the hash below is still computed, over the empty text. IsAccepted
                // then returns false because the text is empty.
                _text = "";
            }
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(_text));
                var sb = new StringBuilder();
                // Each byte becomes two lowercase hex digits, giving 64 characters in all.
                foreach (var b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                _sha = sb.ToString();
            }
        }

        /// <summary>Czy ten dokladny tekst (skrot) byl juz zaakceptowany na tym profilu?</summary>
        public static bool IsAccepted()
        {
            try
            {
                if (string.IsNullOrEmpty(Text)) return false;
                if (!File.Exists(AppPaths.LicenseFile)) return false;
                var js = new JavaScriptSerializer();
                // Any read or parse error, or a root that is not a JSON object, ends as false, so
                // a broken file simply asks for acceptance again.
                var o = js.DeserializeObject(File.ReadAllText(AppPaths.LicenseFile, Encoding.UTF8))
                        as Dictionary<string, object>;
                object v;
                // The stored hash is compared ignoring case, so upper-case hex written by hand
                // still matches.
                return o != null && o.TryGetValue("license_sha256", out v)
                    && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), TextSha256,
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void MarkAccepted()
        {
            AppPaths.EnsureDirs();
            // The JSON is built by string concatenation. It records the product name, the current
            // hash and a local acceptance time.
            var json =
                "{\n" +
                "  \"product\": \"" + Branding.BrandProfile.Current.ProductName + "\",\n" +
                "  \"license_sha256\": \"" + TextSha256 + "\",\n" +
                "  \"accepted\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\",\n" +
                "  \"program_version\": \"1.0.0.44\"\n" +
                "}\n";
            // Overwrites any earlier record and writes UTF-8 without a BOM.
            File.WriteAllText(AppPaths.LicenseFile, json, new UTF8Encoding(false));
            // Logs only the first 12 hex characters of the hash.
            Logger.Info("Licencja zaakceptowana (" + TextSha256.Substring(0, 12) + ")");
        }
    }
}
