/*
 * Holds the product's brand identity as one static profile, plus a static table of Polish
 * interface texts. BrandProfile.Current is built once by Build when the class is first used. Build
 * fills every field from fixed literals except UpdateBaseUrl, which an environment variable can
 * override. Other code reads Current's fields; Theme copies its three colours into its own static
 * fields at its own first use. The texts in S are compile-time constants, and several are
 * composite-format templates whose placeholders callers fill.
 */
using System.Drawing;
using OnlineScanner.Core;

namespace OnlineScanner.Branding
{
    /// <summary>Identyfikator rodziny marek Skanera Online.</summary>
    public enum BrandId
    {
        /// <summary>
        /// The values are explicit, so default(BrandId) and an unset Id field both equal Telsavel,
        /// not the brand that Build picks.
        /// </summary>
        Telsavel = 0,
        CymenexVir = 1
    }

    /// <summary>
    /// Tożsamość produktu skanera: nazwy, zasoby, kolorystyka i adresy usług.
    /// </summary>
    public sealed class BrandProfile
    {
        /// <summary>Aktywny profil marki.</summary>
        public static readonly BrandProfile Current = Build();

        /// <summary>
        /// Build sets this to CymenexVir. The fields are public and writable, so code holding
        /// Current can change them after construction, but values copied earlier (as Theme's
        /// colours are) keep the old data.
        /// </summary>
        public BrandId Id;

        // --- 1. Dostarczanie / pochodzenie ---
        public string Vendor;
        /// <summary>
        /// Build gives ProductName and ShortcutName the same text as two separate literals, so
        /// editing one leaves the other unchanged.
        /// </summary>
        public string ProductName;
        /// <summary>
        /// The three resource fields hold dotted names under the OnlineScanner.Resources prefix; by
        /// their extensions they name a PNG logo, an ICO icon and a text licence.
        /// </summary>
        public string LogoResource;
        public string IconResource;
        public string LicenseResource;

        /// <summary>Czy logo ma ciemne znaki.</summary>
        public bool LogoHasDarkText;

        // --- 2. Kolorystyka interfejsu ---
        public Color Accent;
        /// <summary>
        /// In Build, AccentDark has lower red and green channels than Accent (0x8C against 0xEE,
        /// 0x12 against 0x22) with blue 0 in both, making it a darker shade of the same colour.
        /// </summary>
        public Color AccentDark;
        public Color Secondary;

        // --- 3/5. Identyfikacja produktu i partnerów ---
        public string UpdateBaseUrl;
        /// <summary>
        /// SupportUrl and LegacyScannerUrl are fixed literals with no environment override, unlike
        /// UpdateBaseUrl.
        /// </summary>
        public string SupportUrl;
        public string LegacyScannerUrl;
        /// <summary>
        /// Both telemetry values are constants in Build, so they are the same on every run of this
        /// build.
        /// </summary>
        public string TelemetryProduct;
        public string TelemetrySerial;
        /// <summary>
        /// A verbatim string, so the backslash is literal; it is a relative path of two segments
        /// with no drive or root.
        /// </summary>
        public string InstallFolderName;
        /// <summary>
        /// A bare file name with no directory part.
        /// </summary>
        public string ExeName;
        public string ShortcutName;

        /// <summary>
        /// Called only from the Current initializer, so it runs once. CYMENEX_ONLINE_UPDATE_URL is
        /// read at that moment, and changing the variable later has no effect. The ?? fallback
        /// applies only when the variable is unset (null); a variable that is set but empty is used
        /// as is.
        /// </summary>
        private static BrandProfile Build()
        {
            // Any field left out of this object initializer keeps its default: null for strings,
            // false for bools and Color.Empty for colours.
            return new BrandProfile
            {
                Id = BrandId.CymenexVir,
                Vendor = "cymenex_vir",
                ProductName = "cymenex_vir Skaner Online",
                LogoResource = "OnlineScanner.Resources.cymenex_vir_logo.png",
                IconResource = "OnlineScanner.Resources.cymenex_vir.ico",
                LicenseResource = "OnlineScanner.Resources.license_cymenex_vir.txt",
                LogoHasDarkText = false,
                Accent = Color.FromArgb(0xEE, 0x22, 0x00),
                AccentDark = Color.FromArgb(0x8C, 0x12, 0x00),
                Secondary = Color.FromArgb(0xFF, 0x8A, 0x3D),
                UpdateBaseUrl = System.Environment.GetEnvironmentVariable("CYMENEX_ONLINE_UPDATE_URL") ?? "https://updates.example/SO",
                SupportUrl = "https://support.example/pomoc",
                LegacyScannerUrl = "https://downloads.example/skaner-online/",
                TelemetryProduct = "cymenex_vir online B",
                TelemetrySerial = "cymenex_vir_online_serial",
                InstallFolderName = @"cymenex_vir\online_scanner",
                ExeName = "lanrotix.exe",
                ShortcutName = "cymenex_vir Skaner Online"
            };
        }
    }

    /// <summary>
    /// Wszystkie teksty interfejsu.
    /// </summary>
    public static class S
    {
        // --- Pasek tytułowy ---
        public const string TitleText = "Skaner Online";
        public const string Minimize = "Minimalizuj";
        /// <summary>
        /// Close and OsClose hold the same text as separate constants, so each screen's label can
        /// be changed on its own.
        /// </summary>
        public const string Close = "Zamknij";

        // --- Ekran systemu nieobsługiwanego ---
        public const string OsTitle = "Nieobsługiwany system operacyjny";
        /// <summary>
        /// This string is split across two source lines only; the value has no line break in it.
        /// </summary>
        public const string OsMessage =
            "Najnowsza wersja skanera online wymaga do pracy systemu Windows 10 lub Windows Server 2016 albo nowszego.";
        /// <summary>
        /// {0} is a composite-format placeholder, so this text must go through string.Format with
        /// one argument before it is shown.
        /// </summary>
        public const string OsDetected = "Wykryty system: {0}";
        public const string OsClose = "Zamknij";
        public const string OsLegacyInfo =
            "Dla starszych systemów nadal dostępna jest poprzednia wersja skanera online:";
        public const string OsLegacyButton = "Pobierz poprzednią wersję";

        // --- Ekran licencji ---
        public const string LicTitle = "Umowa licencyjna";
        /// <summary>
        /// LicLead takes one format argument. LicSaveFailed and LicInstallFailed take two: the
        /// directory as {0}, then {1} after the blank line made by the doubled \r\n.
        /// </summary>
        public const string LicLead = "Przed rozpoczęciem przeczytaj i zaakceptuj warunki korzystania z programu {0}.";
        public const string LicCheck = "Przeczytałem i akceptuję warunki umowy licencyjnej";
        public const string LicAccept = "Akceptuję";
        public const string LicDecline = "Nie akceptuję";
        public const string LicStatus = "Umowa licencyjna — brak zgody zamyka program";
        public const string LicSaveFailed =
            "Nie udało się zapisać akceptacji licencji w katalogu {0}.\r\n\r\n{1}";
        public const string LicInstallFailed =
            "Nie udało się zainstalować programu w katalogu {0}. Uruchom program jako administrator.\r\n\r\n{1}";

        // --- Ekran aktualizacji/instalacji ---
        public const string UpdTitle = "Przygotowanie skanera";
        public const string UpdConnecting = "Łączenie z serwerem aktualizacji…";
        public const string UpdManifest = "Sprawdzanie dostępnych aktualizacji…";
        /// <summary>
        /// UpdDownloading is the only template among the update texts; the others contain no
        /// placeholders.
        /// </summary>
        public const string UpdDownloading = "Pobieranie składników: {0}";
        public const string UpdVerifying = "Weryfikacja pobranych plików…";
        public const string UpdInstalling = "Instalowanie składników…";
        public const string UpdSelf = "Aktualizacja programu…";
        public const string UpdDone = "Skaner jest gotowy do pracy";
        public const string UpdFailed = "Nie udało się pobrać aktualizacji. Spróbuj ponownie.";
        public const string Retry = "Spróbuj ponownie";

        // --- Ekran główny ---
        public const string OrbLine1 = "SKANUJ";
        /// <summary>
        /// The orb label is split into two constants, one per line of text.
        /// </summary>
        public const string OrbLine2 = "MÓJ KOMPUTER";
        public const string HomeHeadline = "Sprawdź, czy Twój komputer jest bezpieczny";
        public const string HomeLead = "Skaner sprawdzi procesy, pliki pobrane, zadania systemowe, autostart i dodatki przeglądarek — bez instalowania pełnego pakietu.";
        public const string TileBases = "Bazy sygnatur";
        /// <summary>
        /// BasesChecking is the short tile text; TipBasesChecking and TipBasesFailed are the longer
        /// tooltip texts for the same check.
        /// </summary>
        public const string BasesChecking = "sprawdzanie…";
        public const string TipBasesTitle = "Wersja baz sygnatur";
        public const string TipBasesChecking = "Trwa sprawdzanie wersji baz na serwerach aktualizacji…";
        public const string TipBasesFailed = "Nie udało się pobrać informacji o wersji baz z serwerów aktualizacji.";
        public const string TileEngine = "Wersja skanera";
        public const string TileLastScan = "Ostatnie skanowanie";
        public const string NeverScanned = "jeszcze nie skanowano";
        public const string PickFolder = "Wybierz folder do przeskanowania";
        public const string HomeFooter = "Skaner online nie zastępuje ochrony czasu rzeczywistego.";

        // --- Ekran przygotowania ---
        public const string PrepTitle = "Przygotowanie do skanowania";
        public const string PrepLead = "To potrwa tylko chwilę…";

        // --- Ekran postępu ---
        public const string ScanTitle = "Skanowanie w toku";
        public const string ScanScanned = "Przeskanowano";
        public const string ScanThreats = "Zagrożenia";
        public const string ScanSpeed = "Prędkość";
        public const string ScanSpeedUnit = "plików/s";
        public const string ScanElapsed = "Czas";
        public const string ScanCancel = "Przerwij skanowanie";
        public const string ScanStopping = "Trwa zatrzymywanie skanowania…";
        /// <summary>
        /// ScanStopping and ScanStoppingButton are separate texts for the same stopping state: a
        /// full sentence and a short button label.
        /// </summary>
        public const string ScanStoppingButton = "Zatrzymywanie…";
        public const string ScanCurrent = "Sprawdzany plik";
        public const string ScanFailed = "Nie udało się przeprowadzić skanowania. Spróbuj ponownie.";

        // --- Ekran wyników ---
        public const string ResultCleanTitle = "Nie znaleziono zagrożeń";
        /// <summary>
        /// ResultCleanLead takes two arguments: {0} is the number of objects checked and {1} is the
        /// elapsed time, inserted as already-formatted text.
        /// </summary>
        public const string ResultCleanLead = "Sprawdzono {0} obiektów w czasie {1}. Wszystko wygląda w porządku.";
        public const string ResultDirtyTitle = "Wykryto zagrożenia: {0}";
        public const string ResultDirtyLead = "Zaznacz elementy, które mają zostać usunięte, a następnie kliknij „Usuń zaznaczone”.";
        public const string ScanInterrupted = "Skanowanie przerwane";
        /// <summary>
        /// ResultInterruptedLead and ResultInterruptedClean each take two arguments, the number
        /// checked and then the total.
        /// </summary>
        public const string ResultInterruptedLead = "Skanowanie przerwane — sprawdzono {0} z {1} obiektów. Zaznacz zagrożenia do usunięcia.";
        public const string ResultInterruptedClean = "Skanowanie było przerwane — sprawdzono {0} z {1} obiektów.";
        public const string SelectAll = "Zaznacz wszystkie";
        public const string SelectNone = "Odznacz wszystkie";
        public const string RemoveSelected = "Usuń zaznaczone";
        /// <summary>
        /// The name is Continue, but the label reads "Zakończ" (finish).
        /// </summary>
        public const string Continue = "Zakończ";
        public const string BackToStart = "Powrót do ekranu głównego";

        // --- Ekran czyszczenia ---
        public const string Cleaning = "Usuwanie zagrożeń…";
        /// <summary>
        /// CleanedOk takes one argument, the number removed; CleanedRestart has no placeholders.
        /// </summary>
        public const string CleanedOk = "Usunięto zagrożenia: {0}";
        public const string CleanedRestart = "Część plików zostanie usunięta po ponownym uruchomieniu komputera.";
    }
}
