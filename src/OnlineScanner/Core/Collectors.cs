/*
 * Gathers paths of files that run, or start automatically, on Windows. The sources are running
 * processes and their modules, service and driver entries, registry autostart points, task
 * scheduler XML files, startup folders, chosen user folders, browser extension folders, and shell
 * extension and Office add-in locations. Each collector exposes a title, a source tag and Collect,
 * which returns a list built only through CollectUtil.Make, so every item names a file that
 * existed when it was checked. Errors from single processes, keys or files are swallowed per
 * entry, so one failure does not stop a collector. Duplicates are not removed within a collector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace OnlineScanner.Core
{
    // ---------------------------------------------------------------
    //  Zbieracze artefaktow dzialajacych w systemie
    // ---------------------------------------------------------------

    public sealed class ProcessCollector : IArtifactCollector
    {
        public string Title { get { return "Uruchomione procesy i biblioteki DLL"; } }
        public ArtifactSource Source { get { return ArtifactSource.Process; } }

        /// <summary>
        /// For each process, the main module is added as a Process item with the origin "name (pid
        /// N)". Every loaded module is then added as a LoadedModule item. Because Modules normally
        /// includes the main executable too, the same file can appear twice with different sources.
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            var procs = Process.GetProcesses();
            foreach (var p in procs)
            {
                ct.ThrowIfCancellationRequested();
                string name;
                // ProcessName throws once a process has exited, so that process is skipped
                // entirely.
                try { name = p.ProcessName; } catch { continue; }

                try
                {
                    // MainModule can throw for protected processes or when the bitness differs.
                    // Only the main entry is lost then, and the module list is still tried.
                    var item = CollectUtil.Make(p.MainModule != null ? p.MainModule.FileName : null,
                                                ArtifactSource.Process, name + " (pid " + p.Id + ")");
                    if (item != null) result.Add(item);
                }
                catch { }   // brak dostepu do procesow systemowych - to norma

                // Modules has its own try, so a denied module list does not drop the main entry.
                // The finally releases each process handle on every path.
                try
                {
                    foreach (ProcessModule m in p.Modules)
                    {
                        var item = CollectUtil.Make(m.FileName, ArtifactSource.LoadedModule, name);
                        if (item != null) result.Add(item);
                    }
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            return result;
        }
    }

    public sealed class ServiceCollector : IArtifactCollector
    {
        public string Title { get { return "Uslugi systemowe i sterowniki"; } }
        public ArtifactSource Source { get { return ArtifactSource.Service; } }

        /// <summary>
        /// Each subkey of Services is one service or driver. Its ImagePath is reduced to a file
        /// path and then resolved against the Windows folder.
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (root == null) return result;
                foreach (var name in root.GetSubKeyNames())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        using (var k = root.OpenSubKey(name))
                        {
                            if (k == null) continue;
                            var img = k.GetValue("ImagePath") as string;
                            if (string.IsNullOrEmpty(img)) continue;
                            string exe = CollectUtil.ExtractExePath(img);
                            // Strips the NT object prefix, so "\??\C:\x.sys" becomes "C:\x.sys".
                            if (exe != null && exe.StartsWith(@"\??\")) exe = exe.Substring(4);
                            // Removes the twelve-character "\SystemRoot\" prefix. For example,
                            // "\SystemRoot\System32\drivers\x.sys" becomes
                            // "System32\drivers\x.sys", which the next step roots.
                            if (exe != null && exe.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) exe = exe.Substring(12);
                            // Relative paths, which are common for drivers, are joined to the
                            // Windows folder. For example, "system32\drivers\x.sys" becomes
                            // C:\Windows\system32\drivers\x.sys on a default install.
                            if (exe != null && !Path.IsPathRooted(exe))
                                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), exe);
                            // A missing Type reads as 0. Values 1 (kernel driver) and 2 (file
                            // system driver) are tagged Driver, and everything else is tagged
                            // Service.
                            int type = Convert.ToInt32(k.GetValue("Type", 0));
                            var src = (type == 1 || type == 2) ? ArtifactSource.Driver : ArtifactSource.Service;
                            var item = CollectUtil.Make(exe, src, name);
                            if (item != null) result.Add(item);
                        }
                    }
                    catch { }
                }
            }
            return result;
        }
    }

    public sealed class AutorunCollector : IArtifactCollector
    {
        private static readonly string[] RunKeys =
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\RunServices",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
            @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run"
        };

        public string Title { get { return "Wpisy autostartu w rejestrze"; } }
        public ArtifactSource Source { get { return ArtifactSource.Autorun; } }

        /// <summary>
        /// Reads the Run-style keys under both HKLM and HKCU, then the Winlogon Shell and Userinit
        /// values, then AppInit_DLLs, and last the IFEO Debugger values.
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };
            foreach (var hive in hives)
            {
                foreach (var sub in RunKeys)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        using (var k = hive.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            foreach (var vn in k.GetValueNames())
                            {
                                // A value that is not a string becomes null and yields no item.
                                // The origin reads like "HKEY_CURRENT_USER\Software\...\Run ::
                                // ValueName".
                                var item = CollectUtil.Make(CollectUtil.ExtractExePath(k.GetValue(vn) as string),
                                                            ArtifactSource.Autorun,
                                                            hive.Name.Split('\\')[0] + "\\" + sub + " :: " + vn);
                                if (item != null) result.Add(item);
                            }
                        }
                    }
                    catch { }
                }
            }
            // These machine-wide values are read only once, not per hive.
            TryWinlogon(result, "Shell");
            TryWinlogon(result, "Userinit");
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows"))
                {
                    var val = k == null ? null : k.GetValue("AppInit_DLLs") as string;
                    if (!string.IsNullOrWhiteSpace(val))
                        foreach (var dll in val.Split(new[] { ',', ' ' }))
                        {
                            var item = CollectUtil.Make(dll, ArtifactSource.Autorun, "AppInit_DLLs");
                            if (item != null) result.Add(item);
                        }
                }
            }
            catch { }
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                {
                    // This is the last step, so returning here loses nothing already gathered.
                    if (k == null) return result;
                    foreach (var sub in k.GetSubKeyNames())
                        using (var s = k.OpenSubKey(sub))
                        {
                            // Most IFEO subkeys have no Debugger value. That gives null and no
                            // item. The origin names the image the debugger is attached to.
                            var item = CollectUtil.Make(CollectUtil.ExtractExePath(s == null ? null : s.GetValue("Debugger") as string),
                                                        ArtifactSource.Autorun, "IFEO :: " + sub);
                            if (item != null) result.Add(item);
                        }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Adds straight into the caller's list. Any registry error is swallowed, so the caller
        /// continues.
        /// </summary>
        private static void TryWinlogon(List<CollectedItem> list, string value)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    var v = k == null ? null : k.GetValue(value) as string;
                    if (string.IsNullOrWhiteSpace(v)) return;
                    foreach (var part in v.Split(','))
                    {
                        var item = CollectUtil.Make(CollectUtil.ExtractExePath(part), ArtifactSource.Autorun, "Winlogon :: " + value);
                        if (item != null) list.Add(item);
                    }
                }
            }
            catch { }
        }
    }

    public sealed class ScheduledTaskCollector : IArtifactCollector
    {
        public string Title { get { return "Zadania harmonogramu systemu"; } }
        public ArtifactSource Source { get { return ArtifactSource.ScheduledTask; } }

        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            // System32\Tasks holds one XML definition file per task, in nested folders. At most
            // 4000 files are listed before parsing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            foreach (var f in CollectUtil.SafeFiles(dir, SearchOption.AllDirectories, 4000))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Task files are usually UTF-16, so they are read as Unicode first. If no
                    // <Command> tag appears, for example in a UTF-8 file decoded as UTF-16, the
                    // file is read again with default encoding detection.
                    string xml = File.ReadAllText(f, System.Text.Encoding.Unicode);
                    if (xml.IndexOf("<Command>", StringComparison.OrdinalIgnoreCase) < 0)
                        xml = File.ReadAllText(f);
                    foreach (var cmd in ExtractTags(xml, "Command"))
                    {
                        // The origin is the task file name, which is the task name without its
                        // folder.
                        var item = CollectUtil.Make(CollectUtil.ExtractExePath(Environment.ExpandEnvironmentVariables(cmd)),
                                                    ArtifactSource.ScheduledTask, Path.GetFileName(f));
                        if (item != null) result.Add(item);
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// This is a plain text scan, not an XML parse. It takes the trimmed text between each
        /// &lt;Command&gt; and the next &lt;/Command&gt;, ignoring case. For example,
        /// "&lt;Command&gt; a.exe &lt;/Command&gt;" yields "a.exe".
        /// </summary>
        private static IEnumerable<string> ExtractTags(string xml, string tag)
        {
            var result = new List<string>();
            string open = "<" + tag + ">", close = "</" + tag + ">";
            int start = 0;
            while (true)
            {
                int i = xml.IndexOf(open, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) break;
                // The closing tag is searched from the opening tag's position, so a close that
                // comes earlier is never paired. An open tag with no close ends the scan.
                int j = xml.IndexOf(close, i, StringComparison.OrdinalIgnoreCase);
                if (j < 0) break;
                result.Add(xml.Substring(i + open.Length, j - i - open.Length).Trim());
                // Scanning resumes after the closing tag, which picks up tasks with several exec
                // actions.
                start = j + close.Length;
            }
            return result;
        }
    }

    public sealed class StartupFolderCollector : IArtifactCollector
    {
        public string Title { get { return "Foldery Autostart"; } }
        public ArtifactSource Source { get { return ArtifactSource.StartupFolder; } }

        /// <summary>
        /// Covers the per-user and all-users Startup folders, recursively, with up to 500 files
        /// each. Every file is added regardless of extension.
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            var dirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            };
            foreach (var d in dirs)
                foreach (var f in CollectUtil.SafeFiles(d, SearchOption.AllDirectories, 500))
                {
                    ct.ThrowIfCancellationRequested();
                    var item = CollectUtil.Make(f, ArtifactSource.StartupFolder, "Autostart");
                    if (item != null) result.Add(item);
                    // A .lnk file is added itself and also resolved, so its target file becomes a
                    // separate Shortcut item.
                    if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        var tgt = CollectUtil.Make(CollectUtil.ResolveShortcut(f), ArtifactSource.Shortcut, "Cel skrotu: " + Path.GetFileName(f));
                        if (tgt != null) result.Add(tgt);
                    }
                }
            return result;
        }
    }

    /// <summary>
    /// A configurable collector for one folder. Unlike the other collectors, it keeps only files
    /// with an extension from the list in CollectUtil.
    /// </summary>
    public sealed class UserFolderCollector : IArtifactCollector
    {
        private readonly string _dir;
        private readonly ArtifactSource _src;
        private readonly string _title;
        private readonly int _max;
        private readonly bool _recursive;

        public UserFolderCollector(string title, string dir, ArtifactSource src, bool recursive, int max)
        { _title = title; _dir = dir; _src = src; _recursive = recursive; _max = max; }

        public string Title { get { return _title; } }
        public ArtifactSource Source { get { return _src; } }

        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            // The cap counts files before the extension filter, so the result can hold far fewer
            // than _max items.
            foreach (var f in CollectUtil.SafeFiles(_dir, _recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly, _max))
            {
                ct.ThrowIfCancellationRequested();
                if (!CollectUtil.IsInteresting(f)) continue;
                var item = CollectUtil.Make(f, _src, _title);
                if (item != null) result.Add(item);
            }
            return result;
        }

        /// <summary>Folder Downloads uzytkownika, a gdy go brak - Pulpit.</summary>
        public static string Downloads
        {
            get
            {
                // The path is built literally as profile plus "Downloads". When that folder does
                // not exist, the Desktop is used instead.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!Directory.Exists(d)) d = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                return d;
            }
        }
    }

    public sealed class BrowserExtensionCollector : IArtifactCollector
    {
        public string Title { get { return "Rozszerzenia przegladarek"; } }
        public ArtifactSource Source { get { return ArtifactSource.BrowserExtension; } }

        /// <summary>
        /// Walks each browser data root that exists, with up to 2500 files per root. A file is kept
        /// when its extension fits the list and its path contains "Extensions".
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            string ldata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string rdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var roots = new[]
            {
                Path.Combine(ldata, @"Google\Chrome\User Data"),
                Path.Combine(ldata, @"Microsoft\Edge\User Data"),
                Path.Combine(ldata, @"BraveSoftware\Brave-Browser\User Data"),
                Path.Combine(rdata, @"Opera Software"),
                Path.Combine(rdata, @"Mozilla\Firefox\Profiles")
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                // The cap counts every file in the profile in walk order, so a large profile can
                // use it up before an Extensions folder is reached.
                foreach (var f in CollectUtil.SafeFiles(root, SearchOption.AllDirectories, 2500))
                {
                    ct.ThrowIfCancellationRequested();
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".js" && ext != ".json" && ext != ".xpi" && ext != ".crx" && ext != ".dll") continue;
                    // The test is case-insensitive, so Firefox's "extensions" folder matches as
                    // well. For example, ...\Default\Extensions\id\1.0\background.js passes.
                    if (f.IndexOf("Extensions", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The origin is the root's last segment: "User Data" for Chrome, Edge and
                    // Brave, "Opera Software", or "Profiles" for Firefox.
                    var item = CollectUtil.Make(f, ArtifactSource.BrowserExtension, Path.GetFileName(root));
                    if (item != null) result.Add(item);
                }
            }
            return result;
        }
    }

    public sealed class ShellAndOfficeCollector : IArtifactCollector
    {
        public string Title { get { return "Rozszerzenia powloki i dodatki Office"; } }
        public ArtifactSource Source { get { return ArtifactSource.ShellExtension; } }

        /// <summary>
        /// Resolves Browser Helper Object and approved shell extension CLSIDs to their in-process
        /// DLLs. It then adds every file in the Word, Excel and AddIns startup folders, up to 300
        /// each, tagged OfficeAddin.
        /// </summary>
        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var result = new List<CollectedItem>();
            AddClsidTargets(result, Registry.LocalMachine,
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", "BHO", ct);
            AddClsidTargets(result, Registry.LocalMachine,
                @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved", "Shell Extension", ct);

            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] officeDirs =
            {
                Path.Combine(appdata, @"Microsoft\Word\STARTUP"),
                Path.Combine(appdata, @"Microsoft\Excel\XLSTART"),
                Path.Combine(appdata, @"Microsoft\AddIns")
            };
            foreach (var d in officeDirs)
                foreach (var f in CollectUtil.SafeFiles(d, SearchOption.AllDirectories, 300))
                {
                    var item = CollectUtil.Make(f, ArtifactSource.OfficeAddin, "Office");
                    if (item != null) result.Add(item);
                }
            return result;
        }

        /// <summary>
        /// Looks up each CLSID under HKCR\CLSID\{id}\InprocServer32 and takes that key's default
        /// value as the DLL path. The origin reads "label :: {id}".
        /// </summary>
        private static void AddClsidTargets(List<CollectedItem> list, RegistryKey hive, string path, string label, CancellationToken ct)
        {
            try
            {
                using (var k = hive.OpenSubKey(path))
                {
                    if (k == null) return;
                    // Under Approved the CLSIDs are value names, while under Browser Helper
                    // Objects they are subkey names, so the path suffix decides which list to
                    // read.
                    var ids = path.EndsWith("Approved") ? (IEnumerable<string>)k.GetValueNames() : (IEnumerable<string>)k.GetSubKeyNames();
                    foreach (var clsid in ids)
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            using (var c = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                            {
                                string dll = c == null ? null : c.GetValue("") as string;
                                // A missing key or value becomes an empty string, which Make
                                // rejects. Variables such as %SystemRoot% in the registered path
                                // are expanded first.
                                var item = CollectUtil.Make(Environment.ExpandEnvironmentVariables(dll ?? ""), ArtifactSource.ShellExtension, label + " :: " + clsid);
                                if (item != null) list.Add(item);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
