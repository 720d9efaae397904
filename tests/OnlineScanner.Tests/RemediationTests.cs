/*
 * Applies Remediator to five findings in a temp folder. Quarantine and Delete remove their files.
 * Ignore and unselected findings leave their files and count neither as success nor failure. The
 * finding with a 250-character file name and default settings fails, and its file is kept.
 */
using System.IO;
using System.Linq;
using System.Threading;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class RemediationTests
    {
        [Fact]
        public void SelectedThreatsAreQuarantinedOrDeletedAndTheRestStays()
        {
            using (var dir = new TempDir())
            {
                string q = dir.Write("q.bin", "kwarantanna"), d = dir.Write("d.bin", "usun");
                string ignored = dir.Write("i.bin", "zostaw"), unselected = dir.Write("n.bin", "zostaw");
                // 246 characters plus ".bin" make a 250-character name; the test expects this to
                // be the single failure.
                string longName = dir.Write(new string('d', 246) + ".bin", "nazwa za dluga na kwarantanne");
                var findings = new[]
                {
                    new ScanFinding { Path = q, Action = ThreatAction.Quarantine },
                    new ScanFinding { Path = d, Action = ThreatAction.Delete },
                    new ScanFinding { Path = ignored, Action = ThreatAction.Ignore },
                    new ScanFinding { Path = unselected, Selected = false },
                    new ScanFinding { Path = longName }
                };

                Remediator.Outcome outcome = Remediator.Apply(findings, CancellationToken.None);

                // Two successes are q and d; the ignored and unselected findings are not counted
                // at all.
                Assert.Equal(2, outcome.Succeeded);
                Assert.Equal(1, outcome.Failed);
                Assert.Same(findings[4], outcome.FailedFindings.Single());
                Assert.True(File.Exists(longName));
                Assert.False(File.Exists(q));
                Assert.False(File.Exists(d));
                Assert.True(File.Exists(ignored));
                Assert.True(File.Exists(unselected));
                // The quarantine folder is shared with other runs, so the last matching name is
                // taken. The file must keep its original content, and it is then removed so it
                // does not pile up.
                string moved = Directory.GetFiles(AppPaths.QuarantineDir, "*_q.bin.qtn").OrderBy(f => f).Last();
                Assert.Equal("kwarantanna", File.ReadAllText(moved));
                File.Delete(moved);
            }
        }
    }
}
