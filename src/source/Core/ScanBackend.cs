/*
 * Declares the scanning-engine contract and enums for verdicts, threat handling and update
 * progress. IScanBackend has separate Initialize, Scan and Shutdown methods and reports a
 * suggested degree of parallelism. The interface itself does not enforce any call order.
 */
using System.Threading;

namespace OnlineScanner.Core
{
    /// <summary>Silnik sprawdzający pojedyncze obiekty.</summary>
    public interface IScanBackend
    {
        void Initialize(string basesDir);
        ScanFinding Scan(CollectedItem item, CancellationToken ct);
        void Shutdown();
        int SuggestedConcurrency { get; }
    }

    /// <summary>Działanie wykonywane na wykrytym zagrożeniu.</summary>
    public enum ThreatAction
    {
        None,
        Delete,
        Quarantine,
        Ignore
    }

    /// <summary>Etap aktualizacji skanera.</summary>
    public enum UpdatePhase
    {
        CheckingManifest,
        DownloadingPackage,
        Verifying,
        Installing,
        SelfUpdate,
        Done
    }

    /// <summary>Wynik sprawdzenia obiektu.</summary>
    public enum Verdict
    {
        /// <summary>
        /// Clean is the first member and so equals 0, which means a Verdict left at its default
        /// reads as Clean rather than Error.
        /// </summary>
        Clean,
        Suspicious,
        Infected,
        Error
    }
}
