/*
 * Runs a folder scan end to end through the engine process. The test moves any engine and bases
 * folder already in the local app directory aside. It copies in the engine built next to the tests
 * and writes a one-line signature file and a two-line hash list. Then it harvests a temp folder
 * and scans it with EngineScanBackend. The five files cover a signature match, a hash match, a
 * hash match on a file the inline comment excludes from the hash check, a clean file, and a file
 * deleted between harvest and scan. The finally block puts the moved files back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes of the text. This matches the bytes
        /// TempDir.Write puts on disk, so the engine's hash of program.exe equals the value in the
        /// hash list.
        /// </summary>
        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void FolderScanWithTheEngineReportsOnlyRealThreats()
        {
            string engine = AppPaths.LocalPathFor("boruta.exe"), bases = AppPaths.LocalPathFor("bases");
            // The existing files are moved rather than deleted, so the finally block can restore
            // exactly what was installed before the test.
            string savedEngine = engine + ".osc-bak", savedBases = bases + ".osc-bak";
            AppPaths.EnsureDirs();
            if (File.Exists(engine)) File.Move(engine, savedEngine);
            if (Directory.Exists(bases)) Directory.Move(bases, savedBases);
            try
            {
                // The engine under test is the copy in the test output folder, placed where
                // AppPaths expects the installed one.
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "boruta.exe"), engine);
                Directory.CreateDirectory(bases);
                // The signature is the hex of the ASCII bytes of the marker text, so any file that
                // contains that text anywhere matches.
                File.WriteAllText(Path.Combine(bases, "test.sig"), "Test.Wzorzec\t" + string.Concat(Encoding.ASCII.GetBytes("WZORZEC-TESTOWY").Select(b => b.ToString("x2"))) + "\n");
                File.WriteAllText(Path.Combine(bases, "cloud.txt"),
                    "Chmura.Program\t" + Sha256("znany program") + "\nChmura.Dokument\t" + Sha256("znany dokument") + "\n");

                using (var dir = new TempDir())
                {
                    string hit = dir.Write("zly.bin", "poczatek WZORZEC-TESTOWY koniec");
                    string cloudHit = dir.Write("program.exe", "znany program");
                    dir.Write("dokument.pdf", "znany dokument");   // .pdf: bez sprawdzania w chmurze
                    dir.Write("czysty.txt", "nic tu nie ma");
                    string gone = dir.Write("zniknie.bin", "WZORZEC-TESTOWY");
                    IList<CollectedItem> items = new ArtifactHarvester().Harvest(
                        new List<IArtifactCollector> { new FolderCollector(dir.Path) }, null, CancellationToken.None);
                    // The item stays in the harvested list, but reading it fails during the scan.
                    File.Delete(gone);   // nieczytelny w chwili skanowania

                    ScanSummary summary = new ScanSession(new EngineScanBackend()).Run(items, null, CancellationToken.None);

                    // All five items count as scanned, including the unreadable one, even though
                    // it yields no finding.
                    Assert.Equal(5, summary.Scanned);
                    // Only two findings are expected: the pattern hit and the hash hit on
                    // program.exe. The .pdf file's hash is listed but gives nothing, and the
                    // deleted file gives nothing either.
                    Assert.Equal(new[] { "Chmura.Program " + cloudHit, "Test.Wzorzec " + hit },
                        summary.Findings.Select(f => f.ThreatName + " " + f.Path));
                    Assert.All(summary.Findings, f => Assert.Equal(Verdict.Infected, f.Verdict));
                }
            }
            finally
            {
                File.Delete(engine);
                if (Directory.Exists(bases)) Directory.Delete(bases, true);
                if (File.Exists(savedEngine)) File.Move(savedEngine, engine);
                if (Directory.Exists(savedBases)) Directory.Move(savedBases, bases);
            }
        }
    }
}
