using System;

namespace OnlineScanner.Core
{
    /// <summary>
    /// Konfiguracja programu.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Tryby testowe z makietą skanowania i usuwania zagrożeń.
        /// </summary>
        public static readonly bool MockScan =
            Environment.GetEnvironmentVariable("CYMENEX_ONLINE_MOCK_SCAN") == "1";

        public static readonly bool MockRemediate =
            Environment.GetEnvironmentVariable("CYMENEX_ONLINE_MOCK_REMEDIATE") == "1";

        /// <summary>Wersja Launchera.</summary>
        public const string LauncherVersion = "1.0.0.44";
    }
}
