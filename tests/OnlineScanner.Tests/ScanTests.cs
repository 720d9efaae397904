/*
 * Tests harvesting and scanning without the engine. ListCollector feeds fixed items to
 * ArtifactHarvester, and passing null makes it throw, like a collector denied access. PickyBackend
 * decides by path suffix. The tests check the folder harvest, one item per path regardless of
 * case, the inclusive size limit, surviving a failing collector or file, the order of findings, a
 * scan cancelled before start, and how CollectUtil.ExtractExePath picks the program from a command
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Returns the items exactly as given, including null entries. Built with a single null
        /// argument, the params array itself is null, so Collect throws.
        /// </summary>
        private sealed class ListCollector : IArtifactCollector
        {
            private readonly CollectedItem[] _items;
            public ListCollector(params CollectedItem[] items) { _items = items; }
            public string Title { get { return "lista"; } }
            public ArtifactSource Source { get { return ArtifactSource.UserFolder; } }
            public IEnumerable<CollectedItem> Collect(CancellationToken ct)
            {
                if (_items == null) throw new UnauthorizedAccessException("brak dostepu");
                return _items;
            }
        }

        /// <summary>
        /// Decides only by path ending: "bad" throws, "hit" gives an Infected finding named "Z."
        /// plus the path, anything else gives null.
        /// </summary>
        private sealed class PickyBackend : IScanBackend
        {
            public int SuggestedConcurrency { get { return 0; } }
            public void Initialize(string basesDir) { }
            public void Shutdown() { }
            public ScanFinding Scan(CollectedItem item, CancellationToken ct)
            {
                if (item.Path.EndsWith("bad")) throw new InvalidOperationException("blad silnika");
                if (!item.Path.EndsWith("hit")) return null;
                return new ScanFinding { Path = item.Path, ThreatName = "Z." + item.Path, Verdict = Verdict.Infected };
            }
        }

        [Fact]
        public void FolderScanHarvestsTheFolderAndScansEveryFile()
        {
            // sub/b.txt being found shows that FolderCollector descends into subfolders; every
            // item is tagged UserFolder.
            using (var dir = new TempDir())
            {
                dir.Write("a.exe", "x");
                dir.Write("sub/b.txt", "yy");
                IList<CollectedItem> items = new ArtifactHarvester().Harvest(
                    new List<IArtifactCollector> { new FolderCollector(dir.Path) }, null, CancellationToken.None);

                Assert.Equal(new[] { "a.exe", "b.txt" }, items.Select(i => System.IO.Path.GetFileName(i.Path)).OrderBy(n => n));
                Assert.All(items, i => Assert.Equal(ArtifactSource.UserFolder, i.Source));

                ScanSummary summary = new ScanSession(new MockScanBackend()).Run(items, null, CancellationToken.None);
                Assert.Equal(2, summary.Scanned);
                Assert.Equal(0, summary.Skipped);
                Assert.False(summary.Interrupted);
            }
        }

        [Fact]
        public void HarvestKeepsOneItemPerPathSkipsLargeFilesAndSurvivesAFailingCollector()
        {
            // These two paths differ only in letter case. Harvest must keep just one, and the
            // ReferenceEquals check requires it to be the first one seen.
            var first = new CollectedItem { Path = "/x/A.exe", Size = 1 };
            var twin = new CollectedItem { Path = "/x/a.EXE", Size = 2 };
            // One byte over MaxFileSize is dropped, while exactly MaxFileSize is kept, so the
            // limit is inclusive.
            var large = new CollectedItem { Path = "/x/big.iso", Size = ArtifactHarvester.MaxFileSize + 1 };
            var edge = new CollectedItem { Path = "/x/edge.iso", Size = ArtifactHarvester.MaxFileSize };

            // The null item in the first collector and the throwing second collector must not stop
            // the harvest; the third collector's items still arrive.
            IList<CollectedItem> items = new ArtifactHarvester().Harvest(new List<IArtifactCollector>
            {
                new ListCollector(first, null, large), new ListCollector(null), new ListCollector(twin, edge)
            }, null, CancellationToken.None);

            // The two kept items are first and edge; twin, large and the null entry are gone.
            Assert.Equal(2, items.Count);
            Assert.Contains(items, i => ReferenceEquals(i, first));
            Assert.Contains(edge, items);
        }

        [Fact]
        public void ScanGoesOnPastAFailingFileAndSortsFindings()
        {
            // Items are given out of order, and "/f/bad" throws inside the backend.
            var items = new[] { "/f/2-hit", "/f/bad", "/f/clean", "/f/1-hit" }
                .Select(p => new CollectedItem { Path = p }).ToList();

            ScanSummary summary = new ScanSession(new PickyBackend()).Run(items, null, CancellationToken.None);

            // The failing item still counts as scanned. The findings come back with 1-hit ahead of
            // 2-hit, though they were given in the reverse order.
            Assert.Equal(4, summary.Scanned);
            Assert.Equal(new[] { "Z./f/1-hit", "Z./f/2-hit" }, summary.Findings.Select(f => f.ThreatName));
        }

        [Fact]
        public void CanceledScanIsReportedAsInterrupted()
        {
            var items = new List<CollectedItem> { new CollectedItem { Path = "/f/a" }, new CollectedItem { Path = "/f/b" } };
            // The token is cancelled before Run, so no item is scanned, both count as skipped, and
            // the summary is marked interrupted.
            var cts = new CancellationTokenSource();
            cts.Cancel();

            ScanSummary summary = new ScanSession(new PickyBackend()).Run(items, null, cts.Token);

            Assert.True(summary.Interrupted);
            Assert.Equal(0, summary.Scanned);
            Assert.Equal(2, summary.Skipped);
        }

        /// <summary>
        /// A quoted program is taken up to its closing quote, spaces included. Both unquoted cases
        /// stop at the first space, a bare name without an extension is returned as is, and
        /// whitespace alone gives null.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\Program Files\\App\\app.exe\" /service", "C:\\Program Files\\App\\app.exe")]
        [InlineData("C:\\Windows\\svc.EXE -k netsvcs", "C:\\Windows\\svc.EXE")]
        [InlineData("rundll32 shell32.dll,Control_RunDLL", "rundll32")]
        [InlineData("   ", null)]
        public void ExtractExePathTakesTheProgramFromACommandLine(string commandLine, string expected)
        {
            Assert.Equal(expected, CollectUtil.ExtractExePath(commandLine));
        }
    }
}
