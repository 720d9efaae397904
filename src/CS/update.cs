/*
 * Downloads and installs the files of one program variant from an update server, keeping a local
 * record of installed file hashes so unchanged files are skipped. UpdateService.Run drives the
 * flow: it reads a server index to find the variant's manifest and compares each listed file
 * against disk and the saved state. It then downloads and SHA-256-verifies every changed file into
 * a staging directory, and only then moves them into place, deletes files dropped from the
 * manifest and saves the new state. Http supplies cancellable, uncached downloads and Hash
 * computes lowercase hex digests while copying. SelfUpdater and Bootstrap handle the running
 * executable, which cannot overwrite itself and is swapped by a separate process after it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OnlineScanner.Branding;

namespace OnlineScanner.Core
{
    public sealed class UpdateService
    {
        /// <summary>
        /// Raises the serializer's default length limit to 64 MiB so that large index, manifest and
        /// state documents deserialize instead of throwing.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer {
            MaxJsonLength = 64 * 1024 * 1024
        };

        /// <summary>
        /// Returns counts and the package version. It throws UpdateException for server, manifest
        /// or verification problems and OperationCanceledException on cancellation. Reported
        /// progress climbs from 3 through 8, then 10 to 70 during downloads, 82 for install, 92
        /// when a self-update is staged, and 100 at the end.
        /// </summary>
        public UpdateResult Run(IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // Directories must exist before state is read or anything is staged.
            AppPaths.EnsureDirs();
            string baseUrl = BrandProfile.Current.UpdateBaseUrl.TrimEnd('/');

            Report(progress, UpdatePhase.CheckingManifest, "Laczenie z serwerem", 3);
            string channel = AppPaths.VariantName;
            string manifestName = ReadIndex(baseUrl, channel, ct);

            Report(progress, UpdatePhase.CheckingManifest, "Pobieranie listy plikow", 8);
            VariantManifest manifest = ReadManifest(baseUrl, manifestName, ct);

            // State maps each manifest path to its recorded lowercase hash. IsCurrent,
            // InstallStaged and CleanupOrphans change it, and it is saved once near the end.
            Dictionary<string, string> state = LoadState();
            // With an empty state, IsCurrent cannot use its size shortcut and accepts an existing
            // file only by hashing it. CleanupOrphans also has no old entries to delete.
            if (Directory.Exists(AppPaths.LegacyCurrentDir))
                state.Clear(); // legacy layout -> everything is considered absent, files are rewritten

            var pending = new List<ManifestFile>();
            int upToDate = 0;
            foreach (ManifestFile f in manifest.Files)
            {
                if (IsCurrent(f, state)) upToDate++;
                else pending.Add(f);
            }

            // BasesDate stays DateTime.MinValue when the version is not of the y.m.d form.
            var result = new UpdateResult {
                PackageVersion = manifest.Version,
                BasesDate = ParseVersionDate(manifest.Version),
                UpToDate = upToDate,
            };

            long totalBytes = 0;
            foreach (ManifestFile f in pending) totalBytes += f.Size;

            long doneBytes = 0;
            var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // manifest path -> staged file

            // Every pending file is downloaded and verified before any is installed. A failed or
            // cancelled download therefore leaves the installed files untouched.
            for (int i = 0; i < pending.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ManifestFile f = pending[i];
                // Downloads span 10 to 70 percent by bytes already fetched; for example, 100 of
                // 400 bytes gives 10 + 15 = 25. Math.Max keeps the division defined when every
                // pending size is zero.
                int percent = 10 + (int)(60.0 * doneBytes / Math.Max(1L, totalBytes));
                Report(progress, UpdatePhase.DownloadingPackage, FileLabel(f.Path), percent);
                string tmp = DownloadAndVerify(baseUrl, f, i, ct);
                // The key comparison ignores case, so two entries that differ only in case share
                // one staged slot.
                staged[f.Path] = tmp;
                doneBytes += f.Size;
                result.Downloaded++;
            }

            Report(progress, UpdatePhase.Installing, "Instalowanie plikow", 82);
            // No cancellation is checked from here on. The order is install, orphan cleanup, save
            // state, then legacy removal, so the saved state describes the files just written.
            InstallStaged(manifest, staged, state, result, progress);
            CleanupOrphans(manifest, state);
            SaveState(state);
            RemoveLegacyLayout();

            Report(progress, UpdatePhase.Done, "Gotowe", 100);
            return result;
        }

        // ---------- download ----------

        private static void Report(IProgress<UpdateProgress> p, UpdatePhase phase, string detail, int percent)
        {
            // Progress is optional; a null reporter drops updates silently.
            if (p != null) p.Report(new UpdateProgress { Phase = phase, Detail = detail, Percent = percent });
        }

        /// <summary>
        /// Expects index.json to be an object with a "variants" array of objects carrying "name"
        /// and "manifest". The first entry whose name matches the variant, ignoring case, wins, and
        /// non-object entries are skipped.
        /// </summary>
        private string ReadIndex(string baseUrl, string variant, CancellationToken ct)
        {
            byte[] data = Http.GetBytes(baseUrl + "/index.json", ct);
            // StripBom removes a UTF-8 byte order mark that would otherwise reach the JSON parser
            // as text.
            var root = _json.DeserializeObject(Encoding.UTF8.GetString(StripBom(data))) as Dictionary<string, object>;
            var vars = root != null && root.ContainsKey("variants") ? root["variants"] as object[] : null;
            if (vars == null) throw new UpdateException("Nieprawidlowy index.json na serwerze.");
            foreach (object o in vars)
            {
                var v = o as Dictionary<string, object>;
                if (v == null) continue;
                if (!string.Equals(Str(v, "name"), variant, StringComparison.OrdinalIgnoreCase)) continue;
                string m = Str(v, "manifest");
                if (string.IsNullOrEmpty(m)) throw new UpdateException("Brak nazwy manifestu dla wariantu " + variant + ".");
                return m;
            }
            throw new UpdateException("Serwer nie udostepnia wariantu " + variant + ".");
        }

        private VariantManifest ReadManifest(string baseUrl, string manifestName, CancellationToken ct)
        {
            // Backslashes become forward slashes, so a manifest name written with Windows
            // separators still forms a URL path.
            byte[] data = Http.GetBytes(baseUrl + "/" + manifestName.Replace('\\', '/'), ct);
            var root = _json.DeserializeObject(Encoding.UTF8.GetString(StripBom(data))) as Dictionary<string, object>;
            if (root == null) throw new UpdateException("Nieprawidlowy manifest wariantu.");

            // Str returns an empty string for missing keys, so absent fields never become null.
            var m = new VariantManifest { Variant = Str(root, "variant"), Version = Str(root, "version") };
            var arr = root.ContainsKey("files") ? root["files"] as object[] : null;
            if (arr == null) throw new UpdateException("Manifest wariantu nie zawiera listy plikow.");

            foreach (object o in arr)
            {
                var row = o as Dictionary<string, object>;
                if (row == null) continue;
                // A missing sha256 becomes "" and a missing or non-numeric size becomes 0. Hashes
                // are lowercased to match Hash's output. The path is normalized to forward slashes
                // before validation so the segment checks in ValidatePath see every separator.
                var f = new ManifestFile {
                    Path = Str(row, "path").Replace('\\', '/'),
                    Sha256 = Str(row, "sha256").ToLowerInvariant(),
                    Size = Num(row, "size"),
                    Blob = Str(row, "blob"),
                    Comp = Str(row, "comp"),
                };
                ValidatePath(f.Path);
                m.Files.Add(f);
            }
            // An empty file list would make CleanupOrphans treat every recorded file as orphaned,
            // so it is rejected here.
            if (m.Files.Count == 0) throw new UpdateException("Manifest wariantu jest pusty.");
            return m;
        }

        private static void ValidatePath(string path)
        {
            // Rejects, for example, "a//b" and "a/" (empty segment), "x/../y" (parent segment),
            // "/a" (rooted) and "c:x" (colon), as well as paths AppPaths marks as reserved.
            bool bad = string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0
                || path.StartsWith("/", StringComparison.Ordinal) || path == "."
                || Array.IndexOf(path.Split('/'), "..") >= 0
                || Array.IndexOf(path.Split('/'), "") >= 0
                || AppPaths.IsReserved(path);
            if (!bad)
            {
                // anti-traversal: the resolved target must stay inside the install dir
                string local = Path.GetFullPath(AppPaths.LocalPathFor(path));
                // The trailing separator stops a sibling directory, whose name merely starts with
                // the install directory's name, from passing the prefix test.
                string root = Path.GetFullPath(AppPaths.InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                bad = !local.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            if (bad) throw new UpdateException("Manifest zawiera niedozwolona sciezke: " + path);
        }

        /// <summary>
        /// Fast path: if the state records the manifest hash and the file length matches, the file
        /// counts as current without being read. The launcher always takes the full hash path. Any
        /// IO error during the length check or hashing counts as not current, so the file is
        /// downloaded again.
        /// </summary>
        private static bool IsCurrent(ManifestFile f, Dictionary<string, string> state)
        {
            string local = AppPaths.LocalPathFor(f.Path);
            if (!File.Exists(local)) return false;

            // Trust the install state + file size, falling back to a full hash otherwise.
            string recorded;
            if (!AppPaths.IsLauncher(f.Path) && state.TryGetValue(f.Path, out recorded)
                && string.Equals(recorded, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { if (new FileInfo(local).Length == f.Size) return true; } catch { }
            }
            try
            {
                string actual = Hash.OfFile(local);
                if (string.Equals(actual, f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Recording the hash lets the next run take the size shortcut for this file.
                    state[f.Path] = actual;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private string DownloadAndVerify(string baseUrl, ManifestFile f, int index, CancellationToken ct)
        {
            string url = baseUrl + "/" + f.Blob.Replace('\\', '/');
            // The index suffix keeps two manifest entries with the same hash from writing to the
            // same staging file. The TryDelete just below clears a leftover part from an
            // interrupted run.
            string tmp = Path.Combine(AppPaths.StagingDir, f.Sha256 + "." + index + ".part");
            TryDelete(tmp);

            bool gzip = string.Equals(f.Comp, "gzip", StringComparison.OrdinalIgnoreCase);
            string actual;
            using (Stream net = Http.OpenRead(url, ct))
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // With gzip compression, the hash and size are taken over the decompressed bytes.
                // These are what the manifest's sha256 and size must describe.
                Stream src = gzip ? new GZipStream(net, CompressionMode.Decompress) : net;
                actual = Hash.CopyHashing(src, fs, ct);
                // The GZipStream is disposed here because the using block only owns the network
                // stream.
                if (gzip) src.Dispose();
            }

            // On either mismatch the partial file is removed, and the exception aborts Run before
            // installation.
            if (!string.Equals(actual, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tmp);
                throw new UpdateException("Niezgodna suma kontrolna pliku " + FileLabel(f.Path)
                    + " - repozytorium moglo byc wlasnie podmieniane. Sprobuj ponownie.");
            }
            if (new FileInfo(tmp).Length != f.Size)
            {
                TryDelete(tmp);
                throw new UpdateException("Niezgodny rozmiar pliku " + FileLabel(f.Path) + ".");
            }
            return tmp;
        }

        // ---------- install ----------

        private void InstallStaged(VariantManifest manifest, Dictionary<string, string> staged,
            Dictionary<string, string> state, UpdateResult result, IProgress<UpdateProgress> progress)
        {
            // State is updated per file, right after its move. If a move throws, Run stops before
            // SaveState and the state file on disk keeps its previous content.
            foreach (var kv in staged)
            {
                string relPath = kv.Key;
                string tmp = kv.Value;

                if (AppPaths.IsLauncher(relPath))
                {
                    // A running binary can't be replaced; the caller applies the new exe
                    // after exit via --apply-self-update and relaunches.
                    string newExe = Path.Combine(AppPaths.StagingDir, "launcher.new.exe");
                    TryDelete(newExe);
                    File.Move(tmp, newExe);
                    result.SelfUpdateRequired = true;
                    result.SelfUpdateStaged = newExe;
                    Report(progress, UpdatePhase.SelfUpdate, "Przygotowano aktualizacje programu", 92);
                    continue;
                }

                string local = AppPaths.LocalPathFor(relPath);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                ReplaceFile(tmp, local);
                // Looks up the expected hash for the installed path in the manifest's file list.
                foreach (ManifestFile f in manifest.Files)
                    if (f.Path == relPath) { state[relPath] = f.Sha256; break; }
            }
        }

        // Replace with bounded retry handling transient locks (AV scan, Explorer).
        private static void ReplaceFile(string tmp, string dst)
        {
            // Up to 21 attempts are made, 200 ms apart, about 4 seconds in all. Once attempt
            // reaches 20 the exception filters stop matching and the IOException or
            // UnauthorizedAccessException propagates. Other exception types escape at once.
            for (int attempt = 0;; attempt++)
            {
                try
                {
                    // Deleting first lets File.Move succeed, because File.Move does not overwrite
                    // an existing destination.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException) when (attempt < 20)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Orphans are only paths recorded in state but absent from the new manifest; files never
        /// recorded are left alone. An orphan's entry leaves state even when its file is kept or
        /// its deletion fails.
        /// </summary>
        private void CleanupOrphans(VariantManifest manifest, Dictionary<string, string> state)
        {
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in manifest.Files) keep.Add(f.Path);

            var orphans = new List<string>();
            foreach (string k in state.Keys) if (!keep.Contains(k)) orphans.Add(k);

            string root = Path.GetFullPath(AppPaths.InstallDir).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string rel in orphans)
            {
                state.Remove(rel);
                // Launcher and reserved paths keep their files on disk but still lose their state
                // entries.
                if (AppPaths.IsLauncher(rel) || AppPaths.IsReserved(rel)) continue;
                try
                {
                    string local = Path.GetFullPath(AppPaths.LocalPathFor(rel));
                    // State comes from a local file, so each orphan path is checked again to
                    // resolve under the install directory before anything is deleted.
                    if (!local.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    TryDelete(local);

                    // Prune now-empty parent dirs, but never above the install dir.
                    string dir = Path.GetDirectoryName(local);
                    // Example: deleting orphan a/b/c.dat removes a/b if it is now empty, then a if
                    // that is empty. It stops at the install directory or at the first directory
                    // that still holds entries. MoveNext on the enumerator tests emptiness without
                    // listing the whole directory.
                    while (dir != null && dir.Length > root.Length
                        && dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).GetEnumerator().MoveNext())
                    {
                        Directory.Delete(dir);
                        dir = Path.GetDirectoryName(dir);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one orphan is logged and does not stop cleanup of the others.
                    Logger.Warn("Nie udalo sie usunac " + rel + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs last, after state is saved, and a failure is only logged. If the legacy directory
        /// survives, its presence clears state again at the start of the next run.
        /// </summary>
        private static void RemoveLegacyLayout()
        {
            try
            {
                if (Directory.Exists(AppPaths.LegacyCurrentDir))
                {
                    Directory.Delete(AppPaths.LegacyCurrentDir, true);
                    Logger.Info("Usunieto stary katalog " + AppPaths.LegacyCurrentDir);
                }
            }
            catch (Exception ex) { Logger.Warn("Nie udalo sie usunac starego katalogu current: " + ex.Message); }
        }

        // ---------- state ----------

        private Dictionary<string, string> LoadState()
        {
            // Keys ignore case, like Windows paths. A missing, malformed or unreadable file yields
            // an empty or partly filled map, and the caller then falls back to hashing.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(AppPaths.StateFile)) return d;
                var root = _json.DeserializeObject(File.ReadAllText(AppPaths.StateFile, Encoding.UTF8)) as Dictionary<string, object>;
                var arr = root != null && root.ContainsKey("files") ? root["files"] as object[] : null;
                if (arr == null) return d;
                foreach (object o in arr)
                {
                    var row = o as Dictionary<string, object>;
                    if (row == null) continue;
                    string path = Str(row, "path"), sha = Str(row, "sha256");
                    // Rows without a path or hash are dropped, and hashes are lowercased to
                    // compare with the manifest's.
                    if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(sha)) d[path] = sha.ToLowerInvariant();
                }
            }
            catch (Exception ex) { Logger.Warn("Nie udalo sie wczytac installed.json: " + ex.Message); }
            return d;
        }

        private void SaveState(Dictionary<string, string> state)
        {
            try
            {
                var sb = new StringBuilder();
                // JSON is built by hand with JsonStr escaping. Keys are sorted ignoring case, so
                // the file content stays stable between runs with the same state.
                sb.Append("{\n  \"variant\": ").Append(JsonStr(AppPaths.VariantName)).Append(",\n  \"files\": [\n");
                var keys = new List<string>(state.Keys);
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < keys.Count; i++)
                {
                    sb.Append("    { \"path\": ").Append(JsonStr(keys[i])).Append(", \"sha256\": ").Append(JsonStr(state[keys[i]])).Append(" }")
                      .Append(i + 1 < keys.Count ? ",\n" : "\n");
                }
                sb.Append("  ]\n}\n");
                // Writing a temporary file and then replacing or moving it means an interrupted
                // write leaves the previous state file intact. UTF8Encoding(false) omits the byte
                // order mark.
                string tmp = AppPaths.StateFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(AppPaths.StateFile)) File.Replace(tmp, AppPaths.StateFile, null);
                else File.Move(tmp, AppPaths.StateFile);
            }
            catch (Exception ex) { Logger.Warn("Nie udalo sie zapisac installed.json: " + ex.Message); }
        }

        // ---------- helpers ----------

        public static bool IsNewer(string candidate, string current)
        {
            // Compares as System.Version, numerically per component, so "1.2.10" is newer than
            // "1.2.9". An unparsable candidate is never newer, while an unparsable current lets
            // any valid candidate count as newer.
            Version a, b;
            if (!Version.TryParse(candidate, out a)) return false;
            if (!Version.TryParse(current, out b)) return true;
            return a > b;
        }

        /// <summary>
        /// The first three dot-separated parts are read as year, month and day, and any extra parts
        /// are ignored. Null, fewer than three parts, non-numeric parts, or an impossible date such
        /// as month 13 yield DateTime.MinValue.
        /// </summary>
        internal static DateTime ParseVersionDate(string version)
        {
            // Package versions are YYYY.M.D - keep the bases-date notion for the report.
            var parts = (version ?? "").Split('.');
            int y, mth, d;
            if (parts.Length >= 3 && int.TryParse(parts[0], out y) && int.TryParse(parts[1], out mth) && int.TryParse(parts[2], out d))
            {
                try { return new DateTime(y, mth, d); } catch { }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// "data/sub/x.bin" becomes "x.bin", a path without a slash stays whole, and the launcher
        /// is shown as "program".
        /// </summary>
        private static string FileLabel(string path)
        {
            if (AppPaths.IsLauncher(path)) return "program";
            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// Numbers and booleans from the serializer become invariant-culture text; missing keys or
        /// null values give "".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Accepts any value Convert.ToInt64 can handle, including numeric strings. A failed
        /// conversion yields 0, which then fails the size checks unless the file is empty.
        /// </summary>
        private static long Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// Strips only the UTF-8 byte order mark EF BB BF, returning a shortened copy. Otherwise
        /// the same array is returned unchanged.
        /// </summary>
        internal static byte[] StripBom(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                var r = new byte[b.Length - 3];
                Array.Copy(b, 3, r, 0, r.Length);
                return r;
            }
            return b;
        }

        private static string JsonStr(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Errors are swallowed, so callers get best-effort deletion.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Raised for bad server responses, invalid index or manifest content, and checksum or size
    /// mismatches.
    /// </summary>
    public sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
    }

    // ---------- HTTP ----------

    internal static class Http
    {
        /// <summary>
        /// Adds TLS 1.2 to the enabled protocols without dropping the others, and allows up to 8
        /// connections per host. The static constructor runs before the first request is built.
        /// </summary>
        static Http()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        private static HttpWebRequest Build(string url)
        {
            // Each request allows 30 s to receive the response and 60 s per read or write. It
            // bypasses caches, so the index and manifests are always fetched from the server.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = BrandProfile.Current.Vendor + " OnlineScanner/1.0.0.44";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.KeepAlive = true;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        /// <summary>
        /// Buffers the whole body in memory, as used for index and manifest JSON. Cancellation is
        /// checked after each 80 KiB chunk, and the registration in OpenRead also aborts a blocked
        /// read.
        /// </summary>
        public static byte[] GetBytes(string url, CancellationToken ct)
        {
            using (Stream s = OpenRead(url, ct))
            using (var ms = new MemoryStream())
            {
                var buf = new byte[81920];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }

        // The returned stream reads the full response body; disposing it aborts the
        // request (so a canceled download frees the TCP connection promptly).
        public static Stream OpenRead(string url, CancellationToken ct)
        {
            var req = Build(url);
            // On cancellation the request is aborted, which makes a pending GetResponse or Read
            // fail. On success the returned ResponseStream owns the registration; every failure
            // path disposes it here.
            var reg = ct.Register(() => { try { req.Abort(); } catch { } });
            try
            {
                var resp = (HttpWebResponse)req.GetResponse();
                // Only 200 is accepted, so other success codes such as 204 are reported as errors.
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    int status = (int)resp.StatusCode;
                    resp.Close();
                    reg.Dispose();
                    throw new UpdateException("Serwer zwrocil " + status + " dla " + url);
                }
                return new ResponseStream(resp, reg);
            }
            catch (WebException wex)
            {
                reg.Dispose();
                // An abort caused by cancellation surfaces as a WebException. It is translated
                // here so callers see OperationCanceledException.
                if (ct.IsCancellationRequested) throw new OperationCanceledException();
                var r = wex.Response as HttpWebResponse;
                if (r != null)
                {
                    int status = (int)r.StatusCode;
                    r.Close();
                    throw new UpdateException("Blad pobierania (" + status + "): " + url);
                }
                throw new UpdateException("Brak polaczenia z serwerem aktualizacji.");
            }
            catch
            {
                reg.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A forward-only wrapper that ties the response, its body stream and the cancellation
        /// registration to a single Dispose.
        /// </summary>
        private sealed class ResponseStream : Stream
        {
            private readonly HttpWebResponse _resp;
            private readonly Stream _inner;
            private readonly CancellationTokenRegistration _reg;

            public ResponseStream(HttpWebResponse resp, CancellationTokenRegistration reg)
            {
                _resp = resp;
                _inner = resp.GetResponseStream();
                _reg = reg;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return _resp.ContentLength; } }
            public override long Position { get { return 0; } set { throw new NotSupportedException(); } }
            public override int Read(byte[] b, int o, int c) { return _inner.Read(b, o, c); }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin r) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The registration is released first, so a late cancellation no longer calls
                    // Abort on a response that is being closed.
                    try { _reg.Dispose(); } catch { }
                    try { _inner.Dispose(); } catch { }
                    try { _resp.Close(); } catch { }
                }
                base.Dispose(disposing);
            }
        }
    }

    internal static class Hash
    {
        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters, the same form as CopyHashing and the
        /// lowercased manifest hashes.
        /// </summary>
        public static string OfFile(string path)
        {
            using (var fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Hashes and writes each chunk in a single pass, so the input is read once. The empty
        /// TransformFinalBlock finalizes the hash after the last chunk. Cancellation is checked
        /// after each read, so at most one 1 MiB chunk is read after a cancel.
        /// </summary>
        public static string CopyHashing(Stream input, Stream output, CancellationToken ct)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var buf = new byte[1024 * 1024];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    output.Write(buf, 0, n);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Two lowercase digits per byte, for example 0x0A becomes "0a".
        /// </summary>
        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    // ---------- OnlineScanner.exe self-update ----------

    public static class SelfUpdater
    {
        // Running OnlineScanner.exe can't be replaced by its own process: the new
        // binary is staged, then a copy of it applies the swap AFTER this process
        // exits and relaunches.
        public const string ArgApply = "--apply-self-update";
        public const string ArgAfter = "--after-update";

        /// <summary>
        /// Starts the staged executable with the apply flag, the quoted installed path and this
        /// process id; the calling process must then exit so the target can be overwritten. A
        /// missing staged file only logs a warning.
        /// </summary>
        public static void BeginSelfUpdate(string stagedExe)
        {
            if (string.IsNullOrEmpty(stagedExe) || !File.Exists(stagedExe))
            {
                Logger.Warn("Brak pobranego pliku programu - pomijam autoaktualizacje.");
                return;
            }
            var psi = new ProcessStartInfo(stagedExe) {
                Arguments = ArgApply + " \"" + AppPaths.InstalledExe + "\" " + Process.GetCurrentProcess().Id,
                UseShellExecute = false,
                WorkingDirectory = AppPaths.StagingDir,
            };
            Process.Start(psi);
        }

        /// <summary>exe mode --apply-self-update "TARGET" PID: wait for the old launcher
        /// to exit, copy ourselves over TARGET, relaunch with --after-update.</summary>
        public static void ApplyAndRelaunch(string targetExe, int waitPid)
        {
            try
            {
                // Waits at most 20 s. A process that has already exited makes GetProcessById
                // throw, which is ignored.
                try { Process.GetProcessById(waitPid).WaitForExit(20000); } catch { }

                bool done = false;
                // Makes up to 40 copy attempts 250 ms apart, about 10 seconds, while the old
                // executable may still be locked.
                for (int i = 0; i < 40; i++)
                {
                    try { File.Copy(AppPaths.SelfExe, targetExe, true); done = true; break; }
                    catch { Thread.Sleep(250); }
                }
                // Without a successful copy, nothing is relaunched.
                if (!done) { Logger.Error("Nie udalo sie podmienic pliku programu", null); return; }

                var psi = new ProcessStartInfo(targetExe, ArgAfter) {
                    UseShellExecute = false,
                    WorkingDirectory = AppPaths.InstallDir,
                };
                Process.Start(psi);
            }
            catch (Exception ex) { Logger.Error("Autoaktualizacja nie powiodla sie", ex); }
        }

        public static void CleanupAfterUpdate()
        {
            // The new launcher drops its staged copy once it is running.
            string staged = Path.Combine(AppPaths.StagingDir, "launcher.new.exe");
            // Makes up to 10 attempts 200 ms apart. The loop stops after the first attempt that
            // does not throw, including when the file is already gone.
            for (int i = 0; i < 10; i++)
            {
                try { if (File.Exists(staged)) File.Delete(staged); break; }
                catch { Thread.Sleep(200); }
            }
        }
    }

    public static class Bootstrap
    {
        /// <summary>First run from Downloads: install into %ProgramData%, launch the
        /// installed copy, return false so the caller exits.</summary>
        public static bool EnsureInstalled()
        {
            // Returns true when already running from the install directory. Otherwise it copies
            // itself there, starts that copy with "--installed" and returns false so the caller
            // exits. Errors are logged and rethrown.
            try
            {
                AppPaths.EnsureDirs();
                if (AppPaths.RunningFromInstallDir) return true;

                Logger.Info("Instalacja do " + AppPaths.InstallDir);
                File.Copy(AppPaths.SelfExe, AppPaths.InstalledExe, true);
                var psi = new ProcessStartInfo(AppPaths.InstalledExe, "--installed") {
                    UseShellExecute = false,
                    WorkingDirectory = AppPaths.InstallDir,
                };
                Process.Start(psi);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Instalacja do ProgramData nie powiodla sie", ex);
                throw;
            }
        }
    }
}
