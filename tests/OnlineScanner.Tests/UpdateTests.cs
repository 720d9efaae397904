/*
 * Tests the repository generator and the update client. Generator tests build a source tree with
 * 64, 32 and common folders and inspect the written repository. Client tests build a repository
 * with RepoServer.Build and serve it locally. Then they run UpdateService into the real install
 * directory under "osc-test". WithCleanInstall saves and restores the state file around each
 * client test and deletes that folder. The cases are a fresh install then nothing to do, a
 * tampered blob, a path escaping the install folder, a staged launcher, and the served bases
 * version read as a date.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void GeneratorWritesRepositoryAndSecondRunChangesNothing()
        {
            using (var dir = new TempDir())
            {
                dir.Write("src/renmerio/64/engine.bin", "silnik");
                dir.Write("src/renmerio/32/engine.bin", "silnik32");
                // The common file is shared by both architectures, and its manifest entry is
                // expected to say gzip.
                dir.Write("src/renmerio/common/bases/main.sig", new string('x', 4000));
                string src = Path.Combine(dir.Path, "src"), repo = Path.Combine(dir.Path, "repo");

                var log = new RepoLog();
                Assert.True(new RepoBuilder(log).Run(src, repo));
                Assert.Contains(log.Lines, l => l == "  + index.json");
                string manifest = File.ReadAllText(Path.Combine(repo, "renmerio-x64.json"));
                Assert.Contains("\"path\": \"bases/main.sig\"", manifest);
                Assert.Contains("\"comp\": \"gzip\"", manifest);
                // Three blobs: two different engine.bin contents plus main.sig, which is stored
                // once even though both manifests list it.
                Assert.Equal(3, Directory.GetFiles(Path.Combine(repo, "blobs")).Length);
                Assert.Contains("renmerio-x64", File.ReadAllText(Path.Combine(repo, "index.json")));
                // Returns the single manifest line for main.sig, so the two architectures' entries
                // can be compared text for text.
                string CommonLine(string name) => File.ReadAllLines(Path.Combine(repo, name)).Single(l => l.Contains("bases/main.sig"));
                Assert.Equal(CommonLine("renmerio-x64.json"), CommonLine("renmerio-x86.json"));

                var again = new RepoLog();
                // A second run over the same source must leave the repository unchanged and say so
                // in the log.
                Assert.True(new RepoBuilder(again).Run(src, repo));
                Assert.Contains("Brak zmian - repozytorium pozostaje bez zmian.", again.Lines);
            }
        }

        [Fact]
        public void GeneratorRefusesUnknownBrand()
        {
            using (var dir = new TempDir())
            {
                // The brand folder name here is not one the generator knows, so it must fail
                // before writing index.json.
                dir.Write("src/inna/64/a.bin", "a");
                var log = new RepoLog();
                Assert.False(new RepoBuilder(log).Run(Path.Combine(dir.Path, "src"), Path.Combine(dir.Path, "repo")));
                Assert.Contains(log.Lines, l => l.StartsWith("BLAD: Nieznana marka"));
                Assert.False(File.Exists(Path.Combine(dir.Path, "repo", "index.json")));
            }
        }

        [Fact]
        public void RepoCommandWithUnknownSwitchPrintsUsage()
        {
            // An unknown switch still makes this a repo command, and Run then returns exit code 2.
            Assert.True(RepoCli.IsRepoCommand(new[] { "/rep", "a", "/out", "b", "/zle", "c" }));
            Assert.Equal(2, RepoCli.Run(new[] { "/rep", "a", "/out", "b", "/zle", "c" }));
        }

        /// <summary>
        /// Keeps the state file's bytes, runs the test, then removes the osc-test folder and either
        /// writes the bytes back or deletes the file if none existed.
        /// </summary>
        private static void WithCleanInstall(Action body)
        {
            byte[] saved = File.Exists(AppPaths.StateFile) ? File.ReadAllBytes(AppPaths.StateFile) : null;
            try { body(); }
            finally
            {
                try { Directory.Delete(AppPaths.LocalPathFor("osc-test"), true); } catch { }
                if (saved != null) File.WriteAllBytes(AppPaths.StateFile, saved);
                else File.Delete(AppPaths.StateFile);
            }
        }

        [Fact]
        public void UpdateInstallsAndRecordsFilesThenIsUpToDate()
        {
            using (var dir = new TempDir())
            WithCleanInstall(() =>
            {
                // kopia.txt has the same content as a.txt. All three files are still counted as
                // downloaded and written, and the state file records each path.
                string repo = RepoServer.Build(dir, "osc-test/a.txt", "pierwszy", "osc-test/sub/b.txt", new string('b', 3000),
                    "osc-test/kopia.txt", "pierwszy");
                using (new RepoServer(repo))
                {
                    UpdateResult first = new UpdateService().Run(null, CancellationToken.None);

                    Assert.Equal(3, first.Downloaded);
                    // The repository is built during the test, so the bases date is expected to be
                    // today's date.
                    Assert.Equal(DateTime.Today, first.BasesDate);
                    Assert.Equal("pierwszy", File.ReadAllText(AppPaths.LocalPathFor("osc-test/a.txt")));
                    Assert.Equal("pierwszy", File.ReadAllText(AppPaths.LocalPathFor("osc-test/kopia.txt")));
                    Assert.Equal(new string('b', 3000), File.ReadAllText(AppPaths.LocalPathFor("osc-test/sub/b.txt")));
                    Assert.Contains("\"path\": \"osc-test/sub/b.txt\"", File.ReadAllText(AppPaths.StateFile));

                    // With the state file written by the first run, nothing is downloaded and all
                    // three files count as up to date.
                    UpdateResult second = new UpdateService().Run(null, CancellationToken.None);
                    Assert.Equal(0, second.Downloaded);
                    Assert.Equal(3, second.UpToDate);
                    Assert.False(second.SelfUpdateRequired);
                }
            });
        }

        [Fact]
        public void UpdateRefusesBlobWhoseChecksumDiffers()
        {
            using (var dir = new TempDir())
            WithCleanInstall(() =>
            {
                string repo = RepoServer.Build(dir, "osc-test/a.txt", "oryginal");
                string blob = Directory.GetFiles(Path.Combine(repo, "blobs")).Single();
                // The only blob is overwritten after the manifest was written, so its checksum no
                // longer matches. The update must throw with the file name and leave nothing
                // installed.
                File.WriteAllText(blob, "podmiana");
                using (new RepoServer(repo))
                {
                    var ex = Assert.Throws<UpdateException>(() => new UpdateService().Run(null, CancellationToken.None));
                    Assert.StartsWith("Niezgodna suma kontrolna pliku a.txt", ex.Message);
                    Assert.False(File.Exists(AppPaths.LocalPathFor("osc-test/a.txt")));
                }
            });
        }

        [Fact]
        public void UpdateRefusesManifestPathOutsideInstallDir()
        {
            using (var dir = new TempDir())
            WithCleanInstall(() =>
            {
                string repo = RepoServer.Build(dir, "osc-test/a.txt", "a");
                string manifest = Path.Combine(repo, "renmerio-x64.json");
                // The manifest path is rewritten to climb two levels above its folder; the client
                // must refuse it with this exact message.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"osc-test/a.txt\"", "\"osc-test/../../a.txt\""));
                using (new RepoServer(repo))
                {
                    var ex = Assert.Throws<UpdateException>(() => new UpdateService().Run(null, CancellationToken.None));
                    Assert.Equal("Manifest zawiera niedozwolona sciezke: osc-test/../../a.txt", ex.Message);
                }
            });
        }

        [Fact]
        public void UpdateStagesNewLauncherAndLeavesInstalledExe()
        {
            // The new launcher is expected in StagingDir under this name, while the installed
            // program stays byte for byte as before or stays absent.
            string staged = Path.Combine(AppPaths.StagingDir, "launcher.new.exe");
            byte[] installed = File.Exists(AppPaths.InstalledExe) ? File.ReadAllBytes(AppPaths.InstalledExe) : null;
            // The GUID makes the content unique, so a staged file left by an earlier run cannot
            // pass the check.
            string content = "nowy program " + Guid.NewGuid().ToString("N");
            using (var dir = new TempDir())
            WithCleanInstall(() =>
            {
                try
                {
                    using (new RepoServer(RepoServer.Build(dir, "lanrotix.exe", content)))
                    {
                        UpdateResult result = new UpdateService().Run(null, CancellationToken.None);

                        Assert.True(result.SelfUpdateRequired);
                        Assert.Equal(staged, result.SelfUpdateStaged);
                        Assert.Equal(content, File.ReadAllText(staged));
                        if (installed == null) Assert.False(File.Exists(AppPaths.InstalledExe));
                        else Assert.Equal(installed, File.ReadAllBytes(AppPaths.InstalledExe));
                    }
                }
                finally { File.Delete(staged); }
            });
        }

        [Fact]
        public void BasesVersionIsTheServedVersionAsADate()
        {
            using (var dir = new TempDir())
            using (new RepoServer(RepoServer.Build(dir, "osc-test/a.txt", "a")))
            using (var done = new ManualResetEventSlim())
            {
                // The handler is attached before StartFetch, so completion cannot be missed; the
                // test waits up to 20 seconds.
                BasesVersion.Completed += (s, e) => done.Set();
                BasesVersion.StartFetch();
                Assert.True(done.Wait(20000));
                Assert.Equal(DateTime.Today, BasesVersion.Version);
            }
        }
    }
}
