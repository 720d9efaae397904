using System;
using System.IO;
using OnlineScanner.Branding;

namespace OnlineScanner.Core
{
    /// <summary>Ścieżki programu: katalog instalacji w %ProgramData%, pliki stanu,
    /// kwarantanna oraz nazwa wariantu w repozytorium aktualizacji.</summary>
    public static class AppPaths
    {
        private const string StateName = "installed.json";
        private const string GuidName = "online_guid.txt";
        private const string LogName = "online_scanner.log";
        private const string StagingName = "staging";
        private const string QuarantineName = "quarantine";
        private const string LegacyName = "current";

        // Nazwy w katalogu instalacji, których manifest nie może zapisać.
        private static readonly string[] Reserved =
            { StateName, StateName + ".tmp", GuidName, LogName, StagingName, QuarantineName, LegacyName };

        private static string Folder(string name)
        {
            return name.Replace('\\', Path.DirectorySeparatorChar);
        }

        public static string InstallDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Folder(BrandProfile.Current.InstallFolderName));
            }
        }

        public static string InstalledExe { get { return Path.Combine(InstallDir, BrandProfile.Current.ExeName); } }

        /// <summary>Plik uruchomionego programu (pod Mono procesem jest sam mono).</summary>
        public static string SelfExe { get { return typeof(AppPaths).Assembly.Location; } }

        public static bool RunningFromInstallDir
        {
            get
            {
                return string.Equals(Path.GetFullPath(Path.GetDirectoryName(SelfExe)),
                    Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string StagingDir { get { return Path.Combine(InstallDir, StagingName); } }
        public static string QuarantineDir { get { return Path.Combine(InstallDir, QuarantineName); } }
        public static string StateFile { get { return Path.Combine(InstallDir, StateName); } }
        public static string LegacyCurrentDir { get { return Path.Combine(InstallDir, LegacyName); } }
        public static string GuidFile { get { return Path.Combine(InstallDir, GuidName); } }
        public static string LogFile { get { return Path.Combine(InstallDir, LogName); } }

        /// <summary>Akceptacja licencji jest zapisywana na profilu użytkownika.</summary>
        public static string LicenseFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Folder(BrandProfile.Current.InstallFolderName), "license.json");
            }
        }

        /// <summary>Wariant repozytorium, tak jak nazywa go RepoBuilder: marka-architektura.</summary>
        public static string VariantName
        {
            get
            {
                return RepoBuilder.Brands[(int)BrandProfile.Current.Id] + "-"
                    + (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            }
        }

        public static void EnsureDirs()
        {
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(StagingDir);
            Directory.CreateDirectory(QuarantineDir);
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
        }

        /// <summary>Ścieżka lokalna pliku z manifestu (separator "/").</summary>
        public static string LocalPathFor(string rel)
        {
            return Path.Combine(InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public static bool IsReserved(string rel)
        {
            string first = rel.Split('/')[0];
            return Array.Exists(Reserved, r => string.Equals(r, first, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsLauncher(string rel)
        {
            return string.Equals(rel, BrandProfile.Current.ExeName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
