using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OnlineScanner.Core
{
    /// <summary>Dziennik programu: linia ze znacznikiem czasu w pliku w katalogu instalacji.
    /// Nigdy nie zgłasza wyjątku.</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static void Info(string message) { Write("INFO ", message); }
        public static void Warn(string message) { Write("UWAGA", message); }

        public static void Error(string message, Exception ex)
        {
            Write("BLAD ", ex == null ? message : message + ": " + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + level + " " + message + Environment.NewLine;
                lock (Sync)
                {
                    Directory.CreateDirectory(AppPaths.InstallDir);
                    File.AppendAllText(AppPaths.LogFile, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
