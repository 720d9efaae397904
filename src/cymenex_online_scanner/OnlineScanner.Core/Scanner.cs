/*
 * Scans a harvested list of files in parallel through a pluggable backend and gathers the hits
 * into a summary. ScanSession.Run initialises the backend, picks the worker count, feeds every
 * item to the backend, counts scanned items and findings with interlocked updates, and shuts the
 * backend down once the workers finish or the scan is cancelled. EngineScanBackend talks to an
 * external engine process over redirected standard input and output, one line per file;
 * MockScanBackend invents a small share of random findings. Findings are sorted by threat name
 * before being returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineScanner.Core
{
    // -------------------------------------------------------------------------
    // Wyniki
    // -------------------------------------------------------------------------

    public sealed class ScanFinding
    {
        public string Path;
        public string ThreatName;
        public Verdict Verdict;
        public ArtifactSource Source;
        public string Origin;
        public long Size;

        // Domyślnie objęte kwarantanną — użytkownik zmniejsza zakres ręcznie.
        public ThreatAction Action = ThreatAction.Quarantine;
        public bool Selected = true;
    }

    public sealed class ScanProgress
    {
        public int Scanned;
        public int Total;
        public int Found;
        public string CurrentFile;
        public double FilesPerSecond;
    }

    public sealed class ScanSummary
    {
        public int Scanned;
        public int Skipped;
        public bool Interrupted;
        public TimeSpan Duration;
        public List<ScanFinding> Findings = new List<ScanFinding>();
    }

    // -------------------------------------------------------------------------
    // Silniki skanujące
    // -------------------------------------------------------------------------

    // Silnik "Boruta" (boruta.exe w katalogu baz): jedno zapytanie "<ścieżka>\t<1|0>"
    // na linię, jedna linia odpowiedzi (pusta = czysty, "!...!" = komunikat, inaczej nazwa zagrożenia).
    public sealed class EngineScanBackend : IScanBackend
    {
        /// <summary>
        /// One engine process serves all callers; the lock keeps each request and its reply line
        /// paired.
        /// </summary>
        private readonly object _sync = new object();
        private Process _engine;

        /// <summary>
        /// Reported as 1 so the session runs a single worker, matching the one request at a time
        /// that _sync allows.
        /// </summary>
        public int SuggestedConcurrency { get { return 1; } }

        public void Initialize(string basesDir)
        {
            string exe = System.IO.Path.Combine(basesDir, "boruta.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Brak silnika skanujacego", exe);
            // The bases directory is passed quoted as the only argument; standard input and output
            // are redirected for the line protocol.
            _engine = Process.Start(new ProcessStartInfo(exe, "\"" + basesDir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        public ScanFinding Scan(CollectedItem item, CancellationToken ct)
        {
            string reply;
            lock (_sync)
            {
                // 0 = bez sprawdzania w chmurze.
                _engine.StandardInput.WriteLine(item.Path + "\t" + (CloudPolicy.SkipCloud(item.Path) ? "0" : "1"));
                _engine.StandardInput.Flush();
                // ReadLine returns null if the engine closed its output, and Protocol.IsClean
                // treats that as clean.
                reply = _engine.StandardOutput.ReadLine();
            }
            if (Protocol.IsClean(reply)) return null;
            if (Protocol.IsError(reply))
            {
                Logger.Warn("Silnik: " + item.Path + " " + reply);
                return null;
            }
            // Any other reply text is taken as the threat name, always with an Infected verdict.
            return new ScanFinding
            {
                Path = item.Path, ThreatName = reply, Verdict = Verdict.Infected,
                Source = item.Source, Origin = item.Origin, Size = item.Size
            };
        }

        public void Shutdown()
        {
            if (_engine == null) return;
            // Closing standard input ends the request stream; WaitForExit then waits with no time
            // limit.
            _engine.StandardInput.Close();
            _engine.WaitForExit();
            _engine.Dispose();
            _engine = null;
        }
    }

    // Symulacja do testów logiki i UI bez załadowanych silników.
    public sealed class MockScanBackend : IScanBackend
    {
        private readonly Random _rnd = new Random(20260915);

        private static readonly string[] Names = new string[]
        {
            "Trojan.Generic.KDZ.9174", "Adware.Win32.Elex.gen", "Trojan.Downloader.JS.Nemucod",
            "Backdoor.Win32.Agent.ncdb", "Heur.Suspicious.Packed.Themida", "PUA.Win32.InstallCore",
            "Trojan.Ransom.Filecoder.C", "Exploit.Doc.CVE-2017-11882"
        };

        public int SuggestedConcurrency { get { return 0; } }
        public void Initialize(string basesDir) { }

        public ScanFinding Scan(CollectedItem item, CancellationToken ct)
        {
            // Niewielkie opóźnienie, żeby pasek postępu miał co pokazywać.
            int wait; int hit;
            // Random is not thread-safe, so every draw happens under a lock on the shared
            // instance.
            lock (_rnd) { wait = _rnd.Next(1, 7); }
            Thread.Sleep(wait);
            lock (_rnd) { hit = _rnd.Next(0, 1000); }
            // Only draws 0 to 5 out of 0 to 999 produce a finding, about 6 in 1000 items.
            if (hit >= 6) return null;

            string name; Verdict v;
            // A draw of 0 from 0 to 3 makes the finding Suspicious, so roughly one hit in four.
            lock (_rnd) { name = Names[_rnd.Next(Names.Length)]; v = _rnd.Next(0, 4) == 0 ? Verdict.Suspicious : Verdict.Infected; }

            return new ScanFinding
            {
                Path = item.Path, ThreatName = name, Verdict = v,
                Source = item.Source, Origin = item.Origin, Size = item.Size
            };
        }

        public void Shutdown() { }
    }

    // -------------------------------------------------------------------------
    // Skan wielowątkowy
    // -------------------------------------------------------------------------

    public sealed class ScanSession
    {
        private readonly IScanBackend _backend;

        /// <summary>
        /// Counters live on the instance and are updated with Interlocked from workers; Run does
        /// not reset them.
        /// </summary>
        private int _scanned;
        private int _found;

        public ScanSession(IScanBackend backend)
        {
            _backend = backend;
        }

        public ScanSummary Run(IList<CollectedItem> items,
                               IProgress<ScanProgress> progress, CancellationToken ct)
        {
            var summary = new ScanSummary();
            var sw = Stopwatch.StartNew();

            // Runs before any worker; if it throws, the exception leaves Run without reaching
            // Shutdown.
            _backend.Initialize(AppPaths.InstallDir);

            int suggested = _backend.SuggestedConcurrency;
            // A positive suggestion wins; otherwise the processor count clamped to 2..8, e.g. 4
            // cores give 4, 1 core gives 2, 16 cores give 8.
            int workers = suggested > 0
                ? suggested
                : Math.Max(2, Math.Min(Environment.ProcessorCount, 8));

            var opt = new ParallelOptions
            {
                MaxDegreeOfParallelism = workers,
                CancellationToken = ct
            };

            // Findings is a plain List, so adds from several workers need this lock.
            var lockObj = new object();

            try
            {
                Parallel.ForEach(items, opt, (item) =>
                {
                    ct.ThrowIfCancellationRequested();

                    ScanFinding f = null;
                    try { f = _backend.Scan(item, ct); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e)
                    {
                        // Pojedynczy plik nie powinien przerwać całego skanu.
                        Logger.Error("Blad skanowania " + item.Path, e);
                    }

                    int done = Interlocked.Increment(ref _scanned);
                    if (f != null)
                    {
                        Interlocked.Increment(ref _found);
                        lock (lockObj) { summary.Findings.Add(f); }
                    }

                    if (progress != null)
                    {
                        // Raport co 32 pliki oraz przy każdym trafieniu.
                        if (done % 32 == 0 || f != null || done == items.Count)
                        {
                            progress.Report(new ScanProgress
                            {
                                Scanned = done,
                                Total = items.Count,
                                Found = Volatile.Read(ref _found),
                                CurrentFile = item.Path,
                                FilesPerSecond = done / Math.Max(0.001, sw.Elapsed.TotalSeconds)
                            });
                        }
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Użytkownik przerwał — zwracamy to, co już zebrano.
            }

            // Reached after normal completion and after cancellation, so the engine process is
            // stopped in both cases.
            _backend.Shutdown();
            sw.Stop();

            summary.Scanned = _scanned;
            // Items never started because of cancellation count as skipped, e.g. 1000 items with
            // 700 scanned gives 300.
            summary.Skipped = Math.Max(0, items.Count - _scanned);
            summary.Interrupted = ct.IsCancellationRequested;
            summary.Duration = sw.Elapsed;

            summary.Findings.Sort((a, b) => string.CompareOrdinal(a.ThreatName, b.ThreatName));
            return summary;
        }
    }
}
