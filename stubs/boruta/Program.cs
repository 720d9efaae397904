// Zastępstwo silnika skanującego "Boruta" (prawdziwego silnika tu nie ma).
// Wywołanie: boruta.exe "<katalog baz>". Wczytuje <katalog>/bases/*.sig (linie "Nazwa<TAB>bajty hex":
// wzorzec szukany w całym pliku) oraz <katalog>/bases/cloud.txt (linie "Nazwa<TAB>sha256": zamiast
// zapytania o reputację w chmurze, używane tylko gdy zapytanie ma 1). Na każdą linię "<ścieżka><TAB><1|0>"
// ze standardowego wejścia odpowiada jedną linią: nazwą pierwszego pasującego zagrożenia, pustą linią
// gdy nic nie pasuje, "!...!" gdy pliku nie da się przeczytać.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Boruta
{
    internal static class Program
    {
        private static readonly List<KeyValuePair<string, byte[]>> Patterns = new List<KeyValuePair<string, byte[]>>();
        private static readonly Dictionary<string, string> Cloud = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static int Main(string[] args)
        {
            string bases = Path.Combine(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory, "bases");
            if (Directory.Exists(bases))
            {
                foreach (string sig in Directory.GetFiles(bases, "*.sig"))
                    foreach (string[] p in Rows(sig))
                        Patterns.Add(new KeyValuePair<string, byte[]>(p[0], Hex(p[1])));
                string cloud = Path.Combine(bases, "cloud.txt");
                if (File.Exists(cloud))
                    foreach (string[] p in Rows(cloud))
                        Cloud[p[1].Trim()] = p[0];
            }

            string request;
            while ((request = Console.ReadLine()) != null)
                Console.WriteLine(Check(request));
            return 0;
        }

        private static IEnumerable<string[]> Rows(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] p = line.Split('\t');
                if (p.Length == 2 && p[0].Length > 0 && p[1].Trim().Length > 0) yield return p;
            }
        }

        private static string Check(string request)
        {
            int tab = request.LastIndexOf('\t');
            string path = tab < 0 ? request : request.Substring(0, tab);
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception ex) { return "!" + ex.GetType().Name + ": " + path + "!"; }

            foreach (var p in Patterns)
                if (Contains(data, p.Value)) return p.Key;

            string name;
            if (tab >= 0 && request.Substring(tab + 1) == "1" && Cloud.TryGetValue(Sha256(data), out name)) return name;
            return "";
        }

        private static bool Contains(byte[] data, byte[] pattern)
        {
            if (pattern.Length == 0) return false;
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return true;
            }
            return false;
        }

        private static byte[] Hex(string text)
        {
            string hex = text.Replace(" ", "").Trim();
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(data)) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
