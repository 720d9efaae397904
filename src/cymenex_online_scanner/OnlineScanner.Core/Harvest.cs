/*
 * Gathers candidate files from a list of collectors into one deduplicated set for scanning.
 * Harvest runs each collector in order, drops null entries and files over 256 MiB, and keeps only
 * the first item seen for each path, comparing paths without regard to case. It reports progress
 * before each collector and once more when done, and it logs and moves past a collector that
 * throws, while cancellation propagates. Two collectors are defined here: one for PowerShell
 * profile scripts and the hosts file, one for a user-chosen folder tree.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.IO.Compression;
using System.Threading;

namespace OnlineScanner.Core
{
    public sealed class ScriptAndConfigCollector : IArtifactCollector
    {
        public string Title { get { return "Skrypty profilowe i konfiguracja sieci"; } }
        public ArtifactSource Source { get { return ArtifactSource.Script; } }

        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var list = new List<CollectedItem>();
            // Personal is the user's Documents folder, where both Windows PowerShell and
            // PowerShell keep the per-user profile script.
            string doc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            string[] profiles = {
                Path.Combine(doc, @"WindowsPowerShell\Microsoft.PowerShell_profile.ps1"),
                Path.Combine(doc, @"PowerShell\Microsoft.PowerShell_profile.ps1")
            };
            foreach (var pr in profiles)
            {
                var it = CollectUtil.Make(pr, ArtifactSource.Script, "Profil PowerShell");
                // Null results from Make are dropped, so only paths it accepts end up in the list.
                if (it != null) list.Add(it);
            }

            var hosts = CollectUtil.Make(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts"),
                ArtifactSource.HostsFile, "Plik hosts");
            if (hosts != null) list.Add(hosts);

            return list;
        }
    }

    public sealed class FolderCollector : IArtifactCollector
    {
        /// <summary>
        /// Upper bound on files taken from the chosen folder tree, handed to SafeFiles.
        /// </summary>
        public const int MaxFiles = 500000;

        private readonly string _dir;
        public FolderCollector(string dir) { _dir = dir; }

        public string Title { get { return "Wskazany folder: " + _dir; } }
        public ArtifactSource Source { get { return ArtifactSource.UserFolder; } }

        public IEnumerable<CollectedItem> Collect(CancellationToken ct)
        {
            var list = new List<CollectedItem>();
            foreach (string f in CollectUtil.SafeFiles(_dir, SearchOption.AllDirectories, MaxFiles))
            {
                // Cancellation is checked per file, so a large tree can be abandoned mid-walk.
                ct.ThrowIfCancellationRequested();
                var it = CollectUtil.Make(f, ArtifactSource.UserFolder, "Wskazany folder");
                if (it != null) list.Add(it);
            }
            return list;
        }
    }

    /// <summary>
    /// Progress snapshot; CollectorIndex is zero-based for the collector about to run and equals
    /// CollectorCount in the final report, where Finished is set.
    /// </summary>
    public sealed class HarvestProgress
    {
        public string CollectorTitle;
        public int CollectorIndex;
        public int CollectorCount;
        public int ItemsSoFar;
        public bool Finished;
    }

    public sealed class ArtifactHarvester
    {
        /// <summary>
        /// 256 × 1024 × 1024 = 268,435,456 bytes; larger items are left out of the scan.
        /// </summary>
        public const long MaxFileSize = 256L * 1024 * 1024;

        public static IList<IArtifactCollector> DefaultCollectors()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Order matters: when two collectors yield the same path, the earlier one's item, with
            // its source and origin, is the one kept.
            return new List<IArtifactCollector>
            {
                new ProcessCollector(),
                new ServiceCollector(),
                new AutorunCollector(),
                new ScheduledTaskCollector(),
                new StartupFolderCollector(),

                new UserFolderCollector("Pobrane pliki", UserFolderCollector.Downloads, ArtifactSource.Downloads, true, 3000),
                new UserFolderCollector("Pulpit", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ArtifactSource.Desktop, true, 1500),
                new UserFolderCollector("Katalog tymczasowy", Path.GetTempPath(), ArtifactSource.Temp, true, 3000),
                new UserFolderCollector("Dane aplikacji (roaming)", roaming, ArtifactSource.AppData, true, 3000),
                new UserFolderCollector("Dane aplikacji (local)", local, ArtifactSource.AppData, true, 3000),

                new BrowserExtensionCollector(),
                new ShellAndOfficeCollector(),
                new ScriptAndConfigCollector()
            };
        }

        public IList<CollectedItem> Harvest(IList<IArtifactCollector> collectors,
                                            IProgress<HarvestProgress> progress,
                                            CancellationToken ct)
        {
            var map = new Dictionary<string, CollectedItem>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < collectors.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var col = collectors[i];

                // ItemsSoFar counts unique paths gathered before this collector starts.
                if (progress != null)
                    progress.Report(new HarvestProgress
                    {
                        CollectorTitle = col.Title,
                        CollectorIndex = i,
                        CollectorCount = collectors.Count,
                        ItemsSoFar = map.Count
                    });

                try
                {
                    // Items are added as they are enumerated, so when a collector throws partway,
                    // those it already yielded stay in the map.
                    foreach (var item in col.Collect(ct))
                    {
                        if (item == null) continue;
                        if (item.Size > MaxFileSize) continue;
                        if (!map.ContainsKey(item.Path))
                            map.Add(item.Path, item);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Logger.Error("Kolektor " + col.Title + " zglosil blad", ex);
                }
            }

            if (progress != null)
                progress.Report(new HarvestProgress
                {
                    CollectorTitle = "Gotowe",
                    CollectorIndex = collectors.Count,
                    CollectorCount = collectors.Count,
                    ItemsSoFar = map.Count,
                    Finished = true
                });

            // The result follows the dictionary's enumeration order, which is not specified.
            return map.Values.ToList();
        }
    }
}
