/*
 * Decides per file whether the scan engine is told to skip its cloud check, by matching the path's
 * extension, ignoring case, against a fixed set of office document, text, image and camera raw
 * formats.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OnlineScanner.Core
{
    // Rozszerzenia plików, dla których pomijane jest sprawdzanie w chmurze.
    internal static class CloudPolicy
    {
        private static readonly HashSet<string> SkipExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".dot", ".dotx",
            ".xls", ".xlsx", ".xlt", ".xltx", ".xlsb",
            ".ppt", ".pptx", ".pps", ".ppsx", ".pot", ".potx",
            ".odt", ".ods", ".odp", ".odg",
            ".pdf", ".xps", ".oxps", ".epub", ".txt", ".csv",
            ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".tif", ".tiff",
            ".webp", ".heic", ".heif", ".ico", ".psd",
            ".raw", ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".rw2"
        };

        public static bool SkipCloud(string path)
        {
            try
            {
                string ext = Path.GetExtension(path);
                // GetExtension keeps the leading dot, so "Report.PDF" gives ".PDF" and matches; a
                // path with no extension, or one that makes the call throw, keeps the cloud check
                // on.
                return !string.IsNullOrEmpty(ext) && SkipExtensions.Contains(ext);
            }
            catch { return false; }
        }
    }
}
