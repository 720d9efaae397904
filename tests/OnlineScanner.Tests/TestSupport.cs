using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Testy dzielą katalog instalacji i profil marki - wykonują się po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlineScanner.Tests
{
    /// <summary>Katalog tymczasowy usuwany po teście.</summary>
    internal sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "osc-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string Write(string rel, string content)
        {
            string full = System.IO.Path.Combine(Path, rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
