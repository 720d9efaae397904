/*
 * Handles the command-line mode that builds a repository. IsRepoCommand detects a rep switch
 * anywhere among the arguments. Run attaches to the parent console, parses the /rep and /out
 * switches, each with one value, and passes them to RepoBuilder. Run returns 2 for bad usage, 1
 * when the builder fails or throws, and 0 on success. RepoLog keeps every printed line in memory
 * while echoing it to the console.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OnlineScanner.Core
{
    public static class RepoCli
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);
        private const int AttachParentProcess = -1;

        public static bool IsRepoCommand(string[] args)
        {
            foreach (string a in args)
                if (SwitchName(a) == "rep") return true;
            return false;
        }

        /// <summary>Zwraca kod wyjscia: 0 = OK, niezerowy = blad.</summary>
        public static int Run(string[] args)
        {
            // The result is ignored; without a parent console, output is lost, and RepoLog
            // swallows any write errors.
            AttachConsole(AttachParentProcess);

            var log = new RepoLog();
            log.Line("");

            Dictionary<string, string> sw;
            string err;
            if (!Parse(args, out sw, out err))
            {
                log.Error(err);
                Usage(log);
                return 2;
            }
            try
            {
                // Parse accepts any subset of the known switches, including none, so the presence
                // of both is checked here.
                if (!sw.ContainsKey("rep") || !sw.ContainsKey("out"))
                {
                    log.Error("Wymagane sa oba parametry: /rep oraz /out.");
                    Usage(log);
                    return 2;
                }
                var builder = new RepoBuilder(log);
                bool ok = builder.Run(sw["rep"], sw["out"]);
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                log.Error(ex.GetType().Name + ": " + ex.Message);
                Logger.Error("Generator repozytorium", ex);
                return 1;
            }
        }

        private static string SwitchName(string a)
        {
            // A lone '/' or '-' is not a switch. All leading slashes and dashes are stripped, so
            // "--REP" and "/-rep" both give "rep".
            if (string.IsNullOrEmpty(a) || a.Length < 2) return null;
            char c = a[0];
            if (c != '/' && c != '-') return null;
            return a.TrimStart('/', '-').ToLowerInvariant();
        }

        private static bool Parse(string[] args, out Dictionary<string, string> sw, out string error)
        {
            sw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            error = null;

            string[] known = { "rep", "out" };
            for (int i = 0; i < args.Length; i++)
            {
                string name = SwitchName(args[i]);
                if (name == null)
                {
                    error = "Nieoczekiwany parametr: " + args[i];
                    return false;
                }
                if (Array.IndexOf(known, name) < 0)
                {
                    error = "Nieznany przelacznik: " + args[i];
                    return false;
                }
                // The value must be the next argument and must not itself look like a switch. For
                // example, "/out /tmp" fails because "/tmp" parses as a switch.
                if (i + 1 >= args.Length || SwitchName(args[i + 1]) != null)
                {
                    error = "Brak wartosci dla przelacznika /" + name;
                    return false;
                }
                if (sw.ContainsKey(name))
                {
                    error = "Przelacznik /" + name + " podany wiecej niz raz";
                    return false;
                }
                // Consumes the value by advancing i. Surrounding whitespace is trimmed first, then
                // any quote characters at either end.
                sw[name] = args[++i].Trim().Trim('"');
            }
            return true;
        }

        private static void Usage(RepoLog log)
        {
            log.Line("");
            log.Line("Uzycie:");
            log.Line("  <exe> /rep \"katalog_zrodel\" /out \"katalog_repozytorium\"");
            log.Line("");
            log.Line("W pliku .bat uruchamiaj przez: start \"\" /wait <exe> ...  (inaczej nie bedzie kodu wyjscia)");
        }
    }

    /// <summary>Raport jest wypisywany na stdout (konsola przez AttachConsole).</summary>
    public sealed class RepoLog
    {
        /// <summary>
        /// Incremented only by Warn; Error leaves it unchanged.
        /// </summary>
        public int Warnings;

        public IList<string> Lines { get { return _lines; } }

        public void Line(string s)
        {
            _lines.Add(s);
            // Console failures are ignored, so the in-memory copy stays complete even without a
            // usable console.
            try { Console.WriteLine(s); } catch { }
        }

        public void Warn(string s)
        {
            Warnings++;
            Line("UWAGA: " + s);
        }

        public void Error(string s)
        {
            Line("BLAD: " + s);
        }

        private readonly List<string> _lines = new List<string>();
    }
}
