/*
 * Supplies a per-installation identifier that is read from a file on first use, or created and
 * saved there when the file is missing or blank. The value is then held in memory for the rest of
 * the process. Get uses double-checked locking so that only one thread reads or writes the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OnlineScanner.Core;

namespace OnlineScanner.Core
{
    /// <summary>
    /// Unikalny identyfikator instalacji: losowe dane -> SHA1 -> hex, zapis do
    /// pliku, a przy bledzie generacji "DUMMY_ONLINE_GUID".
    /// </summary>
    public static class OnlineGuid
    {
        private const string Dummy = "DUMMY_ONLINE_GUID";

        private static readonly object Sync = new object();
        private static string _cached;

        public static string Get()
        {
            // Fast path without the lock. The field is only assigned inside the lock, and the
            // second check there stops two threads that both missed here from generating twice.
            if (_cached != null) return _cached;
            lock (Sync)
            {
                if (_cached != null) return _cached;
                try
                {
                    string path = AppPaths.GuidFile;
                    if (File.Exists(path))
                    {
                        // A file that holds only whitespace counts as absent and is overwritten
                        // with a new value.
                        string existing = File.ReadAllText(path).Trim();
                        if (existing.Length > 0)
                        {
                            _cached = existing;
                            return _cached;
                        }
                    }

                    string generated = Generate();
                    AppPaths.EnsureDirs();
                    // The directory is created before writing, and the text is stored as UTF-8
                    // without a byte-order mark.
                    File.WriteAllText(path, generated, new UTF8Encoding(false));
                    _cached = generated;
                    return _cached;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Online GUID: " + ex.Message);
                    // The fallback is returned but not cached, so the next call tries the file
                    // again.
                    return Dummy;
                }
            }
        }

        private static string Generate()
        {
            // 64 bajty losowe.
            byte[] random = new byte[64];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(random);

            using (var sha1 = SHA1.Create())
            {
                // SHA-1 of 64 random bytes gives 20 bytes, written as 40 lowercase hex characters.
                byte[] hash = sha1.ComputeHash(random);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
