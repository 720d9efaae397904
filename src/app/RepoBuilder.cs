/*
 * Builds or refreshes an update repository in an output directory from a source tree laid out as
 * brand\32|64|common\relative path. Run holds a machine-wide named mutex while RunLocked goes
 * through fixed steps: check the paths, discover one variant per brand and architecture (merging
 * the brand's common files into each), hash every distinct source file once, and store each
 * distinct content once as a content-addressed gzip or raw blob. It then checks that no source
 * changed, writes the per-variant manifests and index.json, deletes files that nothing references,
 * and reports. The fields _out, _added, _modified and _deleted are filled during a run and read by
 * Report. A manifest keeps its previous version when its bytes would not change, so a rerun over
 * unchanged sources writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace OnlineScanner.Core
{
    /// <summary>
    /// Buduje repozytorium aktualizacji ze zrodel w postaci katalogow rozpakowanych:
    /// &lt;rep&gt;\&lt;marka&gt;\&lt;32|64|common&gt;\&lt;sciezka wzgledna&gt;.
    /// </summary>
    public sealed class RepoBuilder
    {
        // Plik jest pakowany gdy gzip-em da mniej niz 97% rozmiaru.
        private const double MinGain = 0.97;

        /// <summary>
        /// Brand directory names are lower-cased before the lookup, so matching is effectively
        /// case-insensitive.
        /// </summary>
        internal static readonly string[] Brands = { "telsavel", "renmerio" };
        /// <summary>
        /// Group 1 is the lowercase 64-character SHA-256 hex that Hex produces, and group 2 is the
        /// storage form; names with uppercase hex never match.
        /// </summary>
        private static readonly Regex BlobName = new Regex(@"^([0-9a-f]{64})\.(gz|raw)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Root-level names that Cleanup deletes when they are not in its wanted list: manifests of
        /// variants no longer built, and every matching .sig file, because no .sig name is ever
        /// wanted.
        /// </summary>
        private static readonly Regex VariantFile = new Regex(@"^((telsavel|renmerio)-(x86|x64)\.(json|sig)|index\.sig)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// No BOM, so manifest bytes, their hashes and the byte comparisons in WriteManifest and
        /// WriteIfDifferent never include a BOM prefix.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// One file on disk; after deduplication in RunLocked, variants that include the same full
        /// path share one instance, so its hash, size and time are filled in once.
        /// </summary>
        sealed class SourceFile
        {
            public string Full;     // pelna sciezka
            /// <summary>
            /// Used as the manifest path and as the key for detecting a clash between common and an
            /// architecture directory.
            /// </summary>
            public string Rel;      // sciezka wzgledem katalogu wariantu, slash-separator
            public string Sha;
            public long  Size;
            /// <summary>
            /// Together with Size, a snapshot taken at hashing time and compared again before
            /// anything is published.
            /// </summary>
            public DateTime Mtime;
        }

        /// <summary>
        /// One brand/architecture pair; Files is sorted by ComparePaths, and Version, ManifestSha
        /// and ManifestSize are set by WriteManifest before BuildIndex and Report read them.
        /// </summary>
        sealed class Variant
        {
            public string Brand;
            public string Arch;
            /// <summary>
            /// Used as the manifest file name (Name + ".json") and as the key into the versions
            /// read from the previous index.
            /// </summary>
            public string Name { get { return Brand + "-" + Arch; } }
            public string Version;
            public readonly List<SourceFile> Files = new List<SourceFile>();
            public string ManifestSha;
            public long   ManifestSize;
        }

        /// <summary>
        /// Stored form of one content; the content hash is the dictionary key, not a field.
        /// </summary>
        sealed class Blob
        {
            public string Ext;      // ".gz" albo ".raw"
            /// <summary>
            /// For a raw blob this equals the source size.
            /// </summary>
            public long   Packed;   // rozmiar samego blobu

            public string Comp { get { return Ext == ".gz" ? "gzip" : "none"; } }
            /// <summary>
            /// Repository-relative path, e.g. "blobs/&lt;sha&gt;.gz", written into manifests and
            /// into the change lists.
            /// </summary>
            public string Rel(string sha) { return "blobs/" + sha + Ext; }
        }

        enum Change
        {
            Unchanged = 0,
            Added = 1,
            Modified = 2,
        }

        private readonly RepoLog _log;
        /// <summary>
        /// Full output path without a trailing separator, set at the start of RunLocked; RelOut,
        /// Cleanup and the report path depend on that form.
        /// </summary>
        private string _out;

        /// <summary>
        /// Repository-relative, '/'-separated paths that this run added, replaced or removed;
        /// Report counts and prints them.
        /// </summary>
        private readonly List<string> _added = new List<string>();
        private readonly List<string> _modified = new List<string>();
        private readonly List<string> _deleted = new List<string>();

        public RepoBuilder(RepoLog log) { _log = log; }

        /// <summary>
        /// Returns false when another instance holds the lock or any check fails; I/O exceptions,
        /// including the one from VerifySame, propagate to the caller.
        /// </summary>
        public bool Run(string srcArg, string outArg)
        {
            // Generator nie moze pracowac dwa razy naraz.
            using (Mutex once = new Mutex(false, "Global\\OnlineScanner_RepoBuilder"))
            {
                bool owner;
                // WaitOne(0) tests the lock without waiting. An AbandonedMutexException means the
                // previous holder ended without releasing it; the wait still grants ownership, so
                // this run proceeds as owner.
                try { owner = once.WaitOne(0); }
                catch (AbandonedMutexException) { owner = true; }

                if (!owner)
                {
                    _log.Error("Inny generator repozytorium wlasnie pracuje.");
                    return false;
                }
                // The release sits in finally so an exception thrown in the middle of a build
                // still frees the lock for the next run.
                try { return RunLocked(srcArg, outArg); }
                finally { once.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The order of steps matters: blobs are written before any manifest refers to them, and
        /// Cleanup runs last, so unreferenced blobs are removed only after the new manifests are in
        /// place.
        /// </summary>
        private bool RunLocked(string srcArg, string outArg)
        {
            // Trimming the separator gives one form for the prefix tests in CheckPaths and for
            // RelOut; a drive root such as "D:\" becomes "D:".
            string src = Path.GetFullPath(srcArg).TrimEnd(Path.DirectorySeparatorChar);
            _out = Path.GetFullPath(outArg).TrimEnd(Path.DirectorySeparatorChar);

            _log.Line("Zrodla:        " + src);
            _log.Line("Repozytorium:  " + _out);

            if (!CheckPaths(src)) return false;

            _log.Line("");
            List<Variant> variants = Discover(src);
            if (variants == null) return false;

            // Kazdy plik z src jest haszowany DOKLADNIE RAZ, nawet gdy nalezy do kilku wariantow.
            Dictionary<string, SourceFile> sources = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
            // ListTree creates new objects for the common directory in each architecture, so the
            // same path appears as separate objects; replacing later duplicates with the first
            // instance makes the single hash below visible to every variant.
            foreach (Variant v in variants)
                for (int i = 0; i < v.Files.Count; i++)
                {
                    SourceFile known;
                    if (sources.TryGetValue(v.Files[i].Full, out known)) v.Files[i] = known;
                    else sources.Add(v.Files[i].Full, v.Files[i]);
                }

            _log.Line("Liczenie sum SHA-256: " + sources.Count + " plikow...");
            // Size and time are recorded together with the hash as a snapshot for the recheck
            // before publishing.
            foreach (SourceFile s in sources.Values)
            {
                FileInfo fi = new FileInfo(s.Full);
                s.Size = fi.Length;
                s.Mtime = fi.LastWriteTimeUtc;
                s.Sha = HashFile(s.Full);
            }

            string blobsDir = Path.Combine(_out, "blobs");
            Directory.CreateDirectory(blobsDir);

            // Also deletes .tmp leftovers from interrupted runs.
            Dictionary<string, Blob> blobs = ScanBlobs(blobsDir);

            // Ta sama tresc w dwoch wariantach = jeden plik na dysku.
            Dictionary<string, SourceFile> unique = new Dictionary<string, SourceFile>(StringComparer.Ordinal);
            foreach (SourceFile s in sources.Values)
                if (!unique.ContainsKey(s.Sha)) unique.Add(s.Sha, s);

            int newBlobs = 0;
            long newBytes = 0;
            // Ordered by hash so that blob creation and the _added list come out in the same order
            // on every run. An existing blob is kept by its name alone; its content is not read
            // again.
            foreach (KeyValuePair<string, SourceFile> kv in unique.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (blobs.ContainsKey(kv.Key)) continue;
                Blob b = WriteBlob(blobsDir, kv.Key, kv.Value);
                blobs[kv.Key] = b;
                _added.Add(b.Rel(kv.Key));
                newBlobs++;
                newBytes += b.Packed;
            }

            // Blob jest adresowany tresca, a manifest w niej polega. Gdyby plik zmienil sie
            // miedzy skanowaniem a publikacja, manifest opisalby plik, ktory w ogole nie wszedl.
            foreach (SourceFile f in sources.Values)
            {
                FileInfo fi = new FileInfo(f.Full);
                if (!fi.Exists || fi.Length != f.Size || fi.LastWriteTimeUtc != f.Mtime)
                {
                    _log.Error("Plik zmienil sie w trakcie generacji: " + f.Full + ". Repozytorium nie zostalo opublikowane - uruchom ponownie.");
                    return false;
                }
            }

            // Maps variant name to the version recorded in the previous index.json; the map is
            // empty when there is none.
            Dictionary<string, string> oldVersions = ReadOldVersions();

            foreach (Variant v in variants)
                WriteManifest(v, blobs, oldVersions);

            // Built only after every manifest is written, since it carries each manifest's
            // version, hash and size.
            WriteIfDifferent(Path.Combine(_out, "index.json"), BuildIndex(variants));

            Cleanup(blobsDir, blobs, unique, variants);

            Report(variants, sources.Count, unique.Count, newBlobs, newBytes);
            return true;
        }

        // ---------------------------------------------------------------- rozpoznanie

        private bool CheckPaths(string src)
        {
            if (!Directory.Exists(src))
            {
                _log.Error("Katalog zrodel nie istnieje.");
                return false;
            }
            // Appending the separator to both sides keeps "C:\rep2" from counting as inside
            // "C:\rep"; either directory containing the other is rejected, e.g. src C:\data with
            // out C:\data\out.
            if ((_out + Path.DirectorySeparatorChar).StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || (src + Path.DirectorySeparatorChar).StartsWith(_out + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                _log.Error("Katalogi /rep i /out nie moga byc zagniezdzone jeden w drugim.");
                return false;
            }
            // Example: out "D:\" is trimmed to "D:", which equals the trimmed root, so it is
            // refused.
            if (Path.GetPathRoot(_out).TrimEnd(Path.DirectorySeparatorChar).Equals(_out, StringComparison.OrdinalIgnoreCase))
            {
                _log.Error("Katalog /out nie moze byc katalogiem glownym dysku.");
                return false;
            }

            // Cleanup deletes files in the output, so a non-empty directory without index.json is
            // refused; an empty or missing one is accepted and created below.
            if (Directory.Exists(_out) && Directory.EnumerateFileSystemEntries(_out).Any()
                && !File.Exists(Path.Combine(_out, "index.json")))
            {
                _log.Error("Katalog /out nie jest pusty i nie zawiera index.json - to nie wyglada na repozytorium.");
                return false;
            }

            Directory.CreateDirectory(_out);
            return true;
        }

        /// <summary>
        /// Logs every layout problem it finds and only then returns null if there was any, so one
        /// run shows all of them; on success the variants are sorted by name.
        /// </summary>
        private List<Variant> Discover(string src)
        {
            List<Variant> variants = new List<Variant>();
            bool ok = true;

            foreach (string f in Directory.GetFiles(src))
            {
                _log.Error("Plik w katalogu glownym zrodel (powinien byc w <marka>\\<32|64>): " + f);
                ok = false;
            }

            foreach (string brandDir in Directory.GetDirectories(src).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                // Lower-casing makes brand matching case-insensitive and fixes the case used in
                // variant names.
                string brand = Path.GetFileName(brandDir).ToLowerInvariant();
                if (Array.IndexOf(Brands, brand) < 0)
                {
                    _log.Error("Nieznana marka: " + brandDir + " (dozwolone: telsavel, renmerio)");
                    ok = false;
                    continue;
                }

                foreach (string f in Directory.GetFiles(brandDir))
                {
                    _log.Error("Plik bezposrednio w katalogu marki (powinien byc w 32, 64 albo common): " + f);
                    ok = false;
                }

                string commonDir = null;
                List<KeyValuePair<string, string>> archDirs = new List<KeyValuePair<string, string>>();
                foreach (string d in Directory.GetDirectories(brandDir))
                {
                    string name = Path.GetFileName(d).ToLowerInvariant();
                    // The directory names 32 and 64 become the x86 and x64 names used in variant
                    // and manifest names.
                    if (name == "32") archDirs.Add(new KeyValuePair<string, string>("x86", d));
                    else if (name == "64") archDirs.Add(new KeyValuePair<string, string>("x64", d));
                    else if (name == "common") commonDir = d;
                    else
                    {
                        _log.Error("Nieznany katalog: " + d + " (dozwolone: 32, 64, common)");
                        ok = false;
                    }
                }

                if (archDirs.Count == 0)
                {
                    _log.Error("Marka " + brand + " nie ma katalogu 32 ani 64.");
                    ok = false;
                    continue;
                }

                // Each architecture gets its own set of relative paths: its own files are added
                // first, then the common files, so a path present in both is reported as a clash.
                foreach (KeyValuePair<string, string> arch in archDirs)
                {
                    Variant v = new Variant { Brand = brand, Arch = arch.Key };
                    // Case-insensitive keys, so "Bin/A.dll" and "bin/a.dll" count as the same
                    // path.
                    Dictionary<string, SourceFile> seen = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
                    AddTree(v, arch.Value, seen);
                    if (commonDir != null)
                        foreach (SourceFile f in ListTree(commonDir))
                        {
                            if (seen.ContainsKey(f.Rel))
                            {
                                _log.Error("Plik " + f.Rel + " jest jednoczesnie w common i w " + arch.Value);
                                ok = false;
                                continue;
                            }
                            seen.Add(f.Rel, f);
                            v.Files.Add(f);
                        }
                    // An empty variant is still added, but ok is false, so the method returns
                    // null.
                    if (v.Files.Count == 0)
                    {
                        _log.Error("Wariant " + v.Name + " nie zawiera zadnych plikow.");
                        ok = false;
                    }
                    v.Files.Sort((a, b) => ComparePaths(a.Rel, b.Rel));
                    variants.Add(v);
                }
            }

            // "No variant found" is logged only when no other error already explains the empty
            // result.
            if (variants.Count == 0 && ok)
            {
                _log.Error("Nie znaleziono zadnego wariantu.");
                ok = false;
            }
            if (!ok) return null;

            variants.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (Variant v in variants)
                _log.Line("Wariant " + v.Name.PadRight(12) + " plikow: " + v.Files.Count);
            _log.Line("");
            return variants;
        }

        /// <summary>
        /// Registers every file of the tree in seen so the common files added afterwards can be
        /// checked against them.
        /// </summary>
        private void AddTree(Variant v, string root, Dictionary<string, SourceFile> seen)
        {
            foreach (SourceFile f in ListTree(root))
            {
                seen.Add(f.Rel, f);
                v.Files.Add(f);
            }
        }

        /// <summary>
        /// Lists files recursively and skips, with a warning, any file whose own attributes include
        /// Hidden or System.
        /// </summary>
        private List<SourceFile> ListTree(string root)
        {
            List<SourceFile> files = new List<SourceFile>();
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                FileAttributes attrs = File.GetAttributes(full);
                if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    _log.Warn("pominiety plik ukryty lub systemowy: " + full);
                    continue;
                }
                // Example: root "C:\src\b\32" and full "C:\src\b\32\bin\a.dll" give "bin/a.dll".
                string rel = full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                files.Add(new SourceFile { Full = full, Rel = rel });
            }
            return files;
        }

        /// <summary>
        /// Case-insensitive first, then ordinal as a tie-break, which gives a fixed order even for
        /// names that differ only in case: "A.txt" sorts before "a.txt" because 'A' is 0x41 and 'a'
        /// is 0x61.
        /// </summary>
        private static int ComparePaths(string a, string b)
        {
            // To ta sama kolejnosc co w manifescie.
            int r = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            return r != 0 ? r : string.CompareOrdinal(a, b);
        }

        // ---------------------------------------------------------------- bloby i manifesty

        private Dictionary<string, Blob> ScanBlobs(string dir)
        {
            // Ordinal keys suffice because blob names carry lowercase hex only.
            Dictionary<string, Blob> found = new Dictionary<string, Blob>(StringComparer.Ordinal);
            foreach (string f in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(f);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(f);
                    continue;
                }
                Match m = BlobName.Match(name);
                // Names that do not match are left alone here; Cleanup warns about them.
                if (!m.Success) continue;
                string sha = m.Groups[1].Value;
                string ext = "." + m.Groups[2].Value;

                // Przy obu odmianach tej samej tresci wygrywa pierwsza znaleziona; druga usunie Cleanup.
                if (found.ContainsKey(sha)) continue;

                found[sha] = new Blob { Ext = ext, Packed = new FileInfo(f).Length };
            }
            return found;
        }

        /// <summary>
        /// Copies through a temporary file while hashing the bytes actually read, so the blob is
        /// known to hold exactly the content whose hash names it; a gzip attempt comes first and a
        /// raw copy is the fallback.
        /// </summary>
        private Blob WriteBlob(string dir, string sha, SourceFile src)
        {
            string tmp = Path.Combine(dir, sha + ".gz.tmp");

            string got;
            long packed;
            using (FileStream fin = File.OpenRead(src.Full))
            using (FileStream fout = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (GZipStream gz = new GZipStream(fout, CompressionLevel.Optimal, true))
                got = CopyHashing(fin, gz);
            VerifySame(src, sha, got, tmp);

            // Measured after all streams are closed, so the size includes the full gzip output.
            packed = new FileInfo(tmp).Length;

            // Empty files are always stored raw because of the Size > 0 test; otherwise the 97%
            // rule applies.
            if (src.Size > 0 && packed < src.Size * MinGain)
            {
                string final = Path.Combine(dir, sha + ".gz");
                File.Move(tmp, final);
                return new Blob { Ext = ".gz", Packed = packed };
            }

            // The source is read again for the raw copy, so it is hashed and checked again.
            TryDelete(tmp);
            string rawTmp = Path.Combine(dir, sha + ".raw.tmp");
            using (FileStream fin = File.OpenRead(src.Full))
            using (FileStream fout = new FileStream(rawTmp, FileMode.Create, FileAccess.Write, FileShare.None))
                got = CopyHashing(fin, fout);
            VerifySame(src, sha, got, rawTmp);

            File.Move(rawTmp, Path.Combine(dir, sha + ".raw"));
            return new Blob { Ext = ".raw", Packed = src.Size };
        }

        /// <summary>
        /// Deletes the temporary file before throwing; the IOException ends the run, and Run's
        /// finally still releases the lock.
        /// </summary>
        private static void VerifySame(SourceFile src, string expected, string got, string tmp)
        {
            if (got == expected) return;
            TryDelete(tmp);
            throw new IOException("Plik zmienil sie w trakcie generacji: " + src.Full);
        }

        /// <summary>
        /// Writes and hashes the same bytes in 1 MiB chunks; the final zero-length block completes
        /// the hash.
        /// </summary>
        private static string CopyHashing(Stream input, Stream output)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    output.Write(buf, 0, n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        private static string HashFile(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        private static string HashBytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(data));
        }

        /// <summary>
        /// Lowercase, two characters per byte, so a 32-byte SHA-256 yields the 64 characters
        /// BlobName expects.
        /// </summary>
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ---------------------------------------------------------------- manifesty

        private Dictionary<string, string> ReadOldVersions()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            string path = Path.Combine(_out, "index.json");
            if (!File.Exists(path)) return map;
            try
            {
                Dictionary<string, object> obj = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Utf8))
                    as Dictionary<string, object>;
                object raw;
                object[] variants = (obj != null && obj.TryGetValue("variants", out raw)) ? raw as object[] : null;
                if (variants != null)
                    foreach (object o in variants)
                    {
                        Dictionary<string, object> v = o as Dictionary<string, object>;
                        // Entries lacking a name or version are skipped; values are stored as
                        // their invariant string form.
                        if (v != null && v.ContainsKey("name") && v.ContainsKey("version"))
                            map[Convert.ToString(v["name"], CultureInfo.InvariantCulture)] =
                                Convert.ToString(v["version"], CultureInfo.InvariantCulture);
                    }
            }
            catch (Exception ex)
            {
                _log.Warn("nie udalo sie odczytac poprzedniego index.json (" + ex.Message + ") - wersje zostana nadane od nowa.");
            }
            return map;
        }

        /// <summary>
        /// First rebuilds the manifest with the old version and compares it byte for byte with the
        /// file on disk; only if they differ is a new version assigned, so unchanged content keeps
        /// both its version and its file.
        /// </summary>
        private void WriteManifest(Variant v, Dictionary<string, Blob> blobs, Dictionary<string, string> oldVersions)
        {
            string path = Path.Combine(_out, v.Name + ".json");

            string old;
            oldVersions.TryGetValue(v.Name, out old);

            // Jesli tresc wariantu (z wersja) jest bajt-w-bajt taka jak dzis - manifest sie nie rusza.
            // Wersja wyliczona z kalendarza przy kazdym uruchomieniu dalaby przyrost przy "Brak zmian".
            byte[] content = null;
            if (old != null && File.Exists(path))
            {
                // Files, hashes and blob forms all shape the bytes, so a change of a blob's form
                // also counts as a change.
                byte[] built = BuildManifest(v, blobs, old);
                if (built.SequenceEqual(File.ReadAllBytes(path)))
                {
                    content = built;
                    v.Version = old;
                }
            }
            if (content == null)
            {
                v.Version = NextVersion(old);
                content = BuildManifest(v, blobs, v.Version);
            }

            // When the old version was reused, the bytes are identical and nothing is written.
            WriteIfDifferent(path, content);
            // The hash and size are taken from the bytes just built, which equal the file
            // contents; BuildIndex publishes them.
            v.ManifestSha = HashBytes(content);
            v.ManifestSize = content.Length;
        }

        /// <summary>
        /// The version is the local date as yyyy.MM.dd plus a sequence number. Example: old
        /// "&lt;today&gt;.3" gives "&lt;today&gt;.4"; an old version from another day, or none,
        /// gives "&lt;today&gt;.1".
        /// </summary>
        private static string NextVersion(string old)
        {
            string today = DateTime.Now.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
            int seq = 1;
            int done;
            // NumberStyles.None rejects signs and spaces, so an unparsable suffix restarts the
            // sequence at 1.
            if (old != null && old.StartsWith(today + ".", StringComparison.Ordinal)
                && int.TryParse(old.Substring(today.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out done))
                seq = done + 1;
            return today + "." + seq.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Written by hand with a fixed key order and \n line endings, so identical input always
        /// gives identical bytes; WriteManifest's comparison and the hash in the index both rely on
        /// that.
        /// </summary>
        private static byte[] BuildManifest(Variant v, Dictionary<string, Blob> blobs, string version)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"format\": 1,\n");
            sb.Append("  \"variant\": ").Append(Q(v.Name)).Append(",\n");
            sb.Append("  \"brand\": ").Append(Q(v.Brand)).Append(",\n");
            sb.Append("  \"arch\": ").Append(Q(v.Arch)).Append(",\n");
            sb.Append("  \"version\": ").Append(Q(version)).Append(",\n");
            sb.Append("  \"files\": [\n");
            for (int i = 0; i < v.Files.Count; i++)
            {
                SourceFile f = v.Files[i];
                // Every hash has an entry because RunLocked stores a blob for each unique hash
                // before any manifest is built.
                Blob b = blobs[f.Sha];
                sb.Append("    { \"path\": ").Append(Q(f.Rel))
                  .Append(", \"sha256\": ").Append(Q(f.Sha))
                  .Append(", \"size\": ").Append(f.Size.ToString(CultureInfo.InvariantCulture))
                  .Append(", \"blob\": ").Append(Q(b.Rel(f.Sha)))
                  .Append(", \"comp\": ").Append(Q(b.Comp))
                  .Append(", \"packed\": ").Append(b.Packed.ToString(CultureInfo.InvariantCulture))
                  .Append(" }");
                // A comma after every entry except the last.
                sb.Append(i + 1 < v.Files.Count ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            return Utf8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Must run after WriteManifest has set Version, ManifestSha and ManifestSize on every
        /// variant.
        /// </summary>
        private static byte[] BuildIndex(List<Variant> variants)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"format\": 1,\n");
            sb.Append("  \"variants\": [\n");
            for (int i = 0; i < variants.Count; i++)
            {
                Variant v = variants[i];
                sb.Append("    { \"name\": ").Append(Q(v.Name))
                  .Append(", \"brand\": ").Append(Q(v.Brand))
                  .Append(", \"arch\": ").Append(Q(v.Arch))
                  .Append(", \"version\": ").Append(Q(v.Version))
                  .Append(", \"manifest\": ").Append(Q(v.Name + ".json"))
                  .Append(", \"sha256\": ").Append(Q(v.ManifestSha))
                  .Append(", \"size\": ").Append(v.ManifestSize.ToString(CultureInfo.InvariantCulture))
                  .Append(" }");
                sb.Append(i + 1 < variants.Count ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            return Utf8.GetBytes(sb.ToString());
        }

        private static string Q(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>Zapisuje tylko gdy zawartosc sie zmienila. Nigdy niczego nie nadpisuje "na oko" - tmp + swap.</summary>
        private Change WriteIfDifferent(string path, byte[] data)
        {
            bool exists = File.Exists(path);
            if (exists && File.ReadAllBytes(path).SequenceEqual(data)) return Change.Unchanged;
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (exists) File.Replace(tmp, path, null);
            else File.Move(tmp, path);

            if (exists) _modified.Add(RelOut(path));
            else _added.Add(RelOut(path));
            return exists ? Change.Modified : Change.Added;
        }

        /// <summary>
        /// needed is keyed by content hash. A blob is kept only when its hash is still needed and
        /// its extension matches the form recorded in blobs, so the second form of the same content
        /// that ScanBlobs skipped is deleted here.
        /// </summary>
        private void Cleanup(string blobsDir, Dictionary<string, Blob> blobs,
            Dictionary<string, SourceFile> needed, List<Variant> variants)
        {
            // Usuwamy to, co nie jest w zadnym manifescie.
            foreach (string f in Directory.GetFiles(blobsDir))
            {
                string name = Path.GetFileName(f);
                Match m = BlobName.Match(name);
                Blob keep;
                if (!m.Success)
                {
                    _log.Warn("nieznany plik w blobs pozostawiony bez zmian: " + name);
                    continue;
                }
                string sha = m.Groups[1].Value;
                bool used = needed.ContainsKey(sha) && blobs.TryGetValue(sha, out keep)
                    && string.Equals(keep.Ext, "." + m.Groups[2].Value, StringComparison.Ordinal);
                if (!used)
                {
                    TryDelete(f);
                    _deleted.Add("blobs/" + name);
                }
            }

            // The only root files kept are index.json and the manifests of variants built in this
            // run.
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "index.json" };
            foreach (Variant v in variants) wanted.Add(v.Name + ".json");

            foreach (string f in Directory.GetFiles(_out))
            {
                string name = Path.GetFileName(f);
                // Manifesty sa jawna lista.
                if (wanted.Contains(name)) continue;

                // Deleted .tmp files are not listed as changes; other names the builder does not
                // own are left in place with a warning.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || VariantFile.IsMatch(name))
                {
                    TryDelete(f);
                    if (!name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) _deleted.Add(name);
                }
                else
                {
                    _log.Warn("nieznany plik w repozytorium pozostawiony bez zmian: " + name);
                }
            }

            foreach (string d in Directory.GetDirectories(_out))
            {
                if (!string.Equals(Path.GetFileName(d), "blobs", StringComparison.OrdinalIgnoreCase))
                    _log.Warn("nieznany katalog w repozytorium pozostawiony bez zmian: " + Path.GetFileName(d));
            }
        }

        /// <summary>
        /// Failures are ignored, so the file may remain; stale temporary and unreferenced files are
        /// retried on the next run.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }

        // ---------------------------------------------------------------- raport

        private string RelOut(string full)
        {
            // Example: _out "C:\repo" and "C:\repo\blobs\x.gz" give "blobs/x.gz".
            return full.Substring(_out.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// A variant is shown as changed when its manifest file appears in the added or modified
        /// list of this run.
        /// </summary>
        private void Report(List<Variant> variants, int files, int unique, int newBlobs, long newBytes)
        {
            _log.Line("Wersje wariantow:");
            foreach (Variant v in variants)
            {
                bool changed = _added.Contains(v.Name + ".json") || _modified.Contains(v.Name + ".json");
                _log.Line("  " + v.Name.PadRight(12) + " " + v.Version + (changed ? "   (zmieniony)" : ""));
            }

            _log.Line("");
            _log.Line("Plikow zrodlowych: " + files + ", unikalnych tresci: " + unique
                + ", nowych blobow: " + newBlobs + " (" + FormatSize(newBytes) + ")");

            if (_added.Count + _modified.Count + _deleted.Count == 0)
            {
                _log.Line("Brak zmian - repozytorium pozostaje bez zmian.");
            }
            else
            {
                _log.Line("Zmiany w repozytorium: dodane " + _added.Count + ", zmienione " + _modified.Count
                    + ", usuniete " + _deleted.Count);
                _log.Line("");
                foreach (string p in _added.OrderBy(x => x, StringComparer.Ordinal)) _log.Line("  + " + p);
                foreach (string p in _modified.OrderBy(x => x, StringComparer.Ordinal)) _log.Line("  * " + p);
                foreach (string p in _deleted.OrderBy(x => x, StringComparer.Ordinal)) _log.Line("  - " + p);
            }

            if (_log.Warnings > 0) _log.Line("Ostrzezen: " + _log.Warnings);

            // OUT jest katalogiem publikowanym - w srodku zaden raport.
            try
            {
                // Written beside the output directory rather than in it, e.g. _out "C:\repo" gives
                // "C:\repo_raport.txt"; lines logged after the file is written do not appear in
                // it.
                string report = Path.Combine(Path.GetDirectoryName(_out), Path.GetFileName(_out) + "_raport.txt");
                List<string> all = new List<string>();
                all.Add("Generacja: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                all.AddRange(_log.Lines);
                File.WriteAllLines(report, all, Utf8);
                _log.Line("");
                _log.Line("Raport: " + report);
            }
            catch (Exception ex)
            {
                _log.Warn("nie udalo sie zapisac raportu: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: 1536 bytes give "1.5 KB", and anything from 1 MiB up is shown in MB.
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return (b / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
