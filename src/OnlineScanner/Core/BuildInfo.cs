/*
 * Holds the record for one collected file and the shared helpers that every collector uses. Make
 * turns a raw path into a CollectedItem only when the file exists. ExtractExePath cuts an
 * executable path out of a command line. SafeFiles lists files under a folder with a cap.
 * ResolveShortcut reads a .lnk target through the WScript.Shell COM object. Items compare and hash
 * by path ignoring case, so hash-based collections treat paths that differ only in case as one
 * entry.
 */
using System;
using System.IO;

namespace OnlineScanner.Core
{
    public sealed class CollectedItem
    {
        public string Path;
        public ArtifactSource Source;
        public string Origin;   // np. nazwa uslugi, klucz rejestru, nazwa zadania
        public long Size;

        /// <summary>
        /// The hash uses the lower-invariant path so that it agrees with the case-insensitive
        /// Equals below. A null Path throws here, but items built by Make always have Path set.
        /// </summary>
        public override int GetHashCode() { return Path.ToLowerInvariant().GetHashCode(); }
        public override bool Equals(object obj)
        {
            var o = obj as CollectedItem;
            return o != null && string.Equals(Path, o.Path, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class CollectUtil
    {
        // rozszerzenia, ktore maja sens do skanowania malware
        private static readonly string[] Interesting =
        {
            ".exe",".dll",".sys",".ocx",".scr",".cpl",".drv",".com",".msi",
            ".ps1",".psm1",".bat",".cmd",".vbs",".vbe",".js",".jse",".wsf",".hta",
            ".jar",".lnk",".url",".reg",".docm",".xlsm",".pptm",".rtf",".pdf",
            ".zip",".rar",".7z",".iso",".img",".cab",".msix",".appx",".py"
        };

        public static bool IsInteresting(string path)
        {
            // The extension is lowered and must equal a list entry exactly. For example,
            // "C:\a\Setup.EXE" gives ".exe" and matches. A file with no extension gives an empty
            // extension, which matches nothing. A path that makes GetExtension throw counts as not
            // interesting.
            try { return Array.Exists(Interesting, e => e == Path.GetExtension(path).ToLowerInvariant()); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for blank input, for text under four characters after trimming, for a
        /// missing file and for any exception. Callers therefore only check for null.
        /// </summary>
        public static CollectedItem Make(string path, ArtifactSource src, string origin)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // wywalamy biale znaki i cudzyslowy: "C:\x.exe"
            path = path.Trim().Trim('"');
            // Short strings are rejected before the disk is touched.
            if (path.Length < 4) return null;
            try
            {
                // File.Exists is false for directories as well, so folders never become items.
                if (!File.Exists(path)) return null;
                var fi = new FileInfo(path);
                // FullName gives an absolute path, so a relative input is resolved against the
                // current directory and stored normalised.
                return new CollectedItem { Path = fi.FullName, Source = src, Origin = origin, Size = fi.Length };
            }
            catch { return null; }
        }

        /// <summary>Wyciaga sciezke pliku wykonywalnego z linii polecen (usluga, uruchomienie, zadanie).</summary>
        public static string ExtractExePath(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return null;
            var cmd = commandLine.Trim();
            // Variables are expanded before parsing, so "%SystemRoot%\x.exe -a" becomes an
            // absolute path that the rules below can cut.
            cmd = Environment.ExpandEnvironmentVariables(cmd);
            // For a quoted start, the result is the text between the first two quotes. For
            // example, "\"C:\Program Files\a.exe\" -k" gives C:\Program Files\a.exe. A missing
            // closing quote or empty quotes give null.
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                return end > 1 ? cmd.Substring(1, end - 1) : null;
            }
            // An unquoted path is cut just after the first ".exe", so spaces inside the path
            // survive. For example, C:\Program Files\a.exe -x gives C:\Program Files\a.exe. A
            // ".exe" at position 0 is not used.
            int ex = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (ex > 0) return cmd.Substring(0, ex + 4);
            // Without ".exe", the first space-separated token is returned, or the whole string
            // when there is no space. For example, "system32\drivers\x.sys" comes back unchanged.
            int sp = cmd.IndexOf(' ');
            return sp > 0 ? cmd.Substring(0, sp) : cmd;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. Folders that cannot be read are
        /// skipped silently. The walk stops once maxFiles paths are gathered, and a cap of zero or
        /// less yields an empty list. The full list is built before it is returned, not streamed.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> SafeFiles(string dir, SearchOption opt, int maxFiles)
        {
            var result = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0 && result.Count < maxFiles)
            {
                var d = stack.Pop();
                string[] files;
                try { files = Directory.GetFiles(d); } catch { continue; }
                foreach (var f in files)
                {
                    if (result.Count >= maxFiles) break;
                    result.Add(f);
                }
                // With TopDirectoryOnly no subfolders are pushed, so only the starting folder is
                // listed.
                if (opt == SearchOption.AllDirectories)
                {
                    try { foreach (var sub in Directory.GetDirectories(d)) stack.Push(sub); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses late-bound COM, so no interop assembly is needed. CreateShortcut on an existing
        /// .lnk loads it, and TargetPath is then read. Any failure gives null, and an empty target
        /// is later rejected by Make.
        /// </summary>
        public static string ResolveShortcut(string lnkPath)
        {
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                var shell = Activator.CreateInstance(t);
                var sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                return sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch { return null; }
        }
    }
}
