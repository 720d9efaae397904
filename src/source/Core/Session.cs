using System;
using System.Collections.Generic;

namespace OnlineScanner.Core
{
    /// <summary>Stan bieżącego uruchomienia, przekazywany między ekranami.</summary>
    public static class Session
    {
        public static IList<CollectedItem> Items;
        public static ScanSummary Summary;
        public static DateTime? LastScan;
        public static int LastScanned;
        public static string PackageVersion;
        public static DateTime BasesDate = DateTime.MinValue;
    }
}
