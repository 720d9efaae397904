/*
 * Shared test helpers. TempDir gives each test its own folder under the system temp path, deleted
 * on dispose, and finds free loopback ports. RepoServer builds an update repository with
 * RepoBuilder and serves its files from a local HttpListener on a background thread. While it is
 * alive, it points BrandProfile.Current.UpdateBaseUrl at itself and restores the previous URL on
 * dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OnlineScanner.Branding;
using OnlineScanner.Core;
using Xunit;

// Testy dzielą katalog instalacji i profil marki - wykonują się po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlineScanner.Tests
{
    /// <summary>Katalog tymczasowy usuwany po teście.</summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
        /// name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "osc-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        /// <summary>
        /// rel may contain subfolders such as "sub/b.txt"; their parents are created first. The
        /// full path is returned for use in assertions.
        /// </summary>
        public string Write(string rel, string content)
        {
            string full = System.IO.Path.Combine(Path, rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            // Errors are swallowed so a file still held open does not fail the test that used the
            // folder.
            try { Directory.Delete(Path, true); } catch { }
        }

        /// <summary>
        /// Port 0 lets the system choose a free port. The listener is stopped at once so an
        /// HttpListener can bind it, though another process could take the port in between.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>Serwer aktualizacji na tej maszynie: statyczne pliki z katalogu repozytorium.</summary>
    internal sealed class RepoServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        /// <summary>
        /// The field initializer runs before the constructor body, so the original URL is captured
        /// before the constructor replaces it.
        /// </summary>
        private readonly string _savedUrl = BrandProfile.Current.UpdateBaseUrl;

        public RepoServer(string root)
        {
            _root = root;
            string url = "http://127.0.0.1:" + TempDir.FreePort() + "/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            new Thread(Serve) { IsBackground = true }.Start();
            BrandProfile.Current.UpdateBaseUrl = url;
        }

        /// <summary>Repozytorium zbudowane generatorem z drzewa renmerio/64.</summary>
        public static string Build(TempDir dir, params string[] relAndContent)
        {
            // Arguments alternate relative path and content, so an odd count runs past the end of
            // the array. The files go into the 64 folder of the source tree, and the generator
            // must report success.
            for (int i = 0; i < relAndContent.Length; i += 2)
                dir.Write("src/renmerio/64/" + relAndContent[i], relAndContent[i + 1]);
            string repo = System.IO.Path.Combine(dir.Path, "repo");
            Assert.True(new RepoBuilder(new RepoLog()).Run(System.IO.Path.Combine(dir.Path, "src"), repo));
            return repo;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this loop and the
                // thread.
                try { ctx = _listener.GetContext(); } catch { return; }
                // The URL path is mapped onto the repository folder; anything not found there gets
                // a 404.
                string file = System.IO.Path.Combine(_root, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            BrandProfile.Current.UpdateBaseUrl = _savedUrl;
            _listener.Close();
        }
    }
}
