/*
 * Defines the contract for gathering items to scan. Each collector exposes a display title and the
 * ArtifactSource it belongs to. Its Collect method yields CollectedItem values and takes a
 * cancellation token from the caller.
 */
using System.Collections.Generic;
using System.Threading;

namespace OnlineScanner.Core
{
    /// <summary>Źródło pochodzenia elementu do skanowania.</summary>
    public enum ArtifactSource
    {
        /// <summary>
        /// No explicit values are given, so Process is 0 and default(ArtifactSource) is Process.
        /// </summary>
        Process,
        LoadedModule,
        Service,
        Driver,
        Autorun,
        ScheduledTask,
        StartupFolder,
        Downloads,
        Desktop,
        Temp,
        AppData,
        BrowserExtension,
        ShellExtension,
        OfficeAddin,
        Script,
        WmiSubscription,
        Shortcut,
        MarkOfTheWeb,
        HostsFile,
        UserFolder
    }

    /// <summary>
    /// Zbieracz obiektów do przeskanowania (pamięć, pliki, autostart...).
    /// </summary>
    public interface IArtifactCollector
    {
        string Title { get; }
        ArtifactSource Source { get; }
        /// <summary>
        /// The result is an IEnumerable, so an implementation may produce items while the caller
        /// iterates, and the token lets the caller stop collection early.
        /// </summary>
        IEnumerable<CollectedItem> Collect(CancellationToken ct);
    }
}
