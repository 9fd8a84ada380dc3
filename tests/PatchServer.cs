/*
 * Runs a local HTTP server from bash scripts in a stubs folder and shares it across tests through
 * an xUnit collection fixture. Each Site takes a fresh scratch folder as its game folder and
 * reuses that folder's name as its subfolder under the web root and in its URL, so sites never
 * collide. Publish writes a release tree to scratch, runs publish.sh into the site's root, then
 * deletes the tree. Run drives a Patcher against the site and collects its reports. Dispose stops
 * the server and removes the whole scratch tree, including the web root and game folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Qualator.Tests
{
    // The stand-in patch server of stubs/ (nginx) on a free loopback port, one
    // for all tests; each test publishes into a site of its own under it.
    public sealed class PatchServer : IDisposable
    {
        /// <summary>
        /// Static, so the search runs once per test process and throws before any server starts if
        /// no stubs folder is found.
        /// </summary>
        internal static readonly string Stubs = FindStubs();

        // Everything a test writes goes under here: the web root, the game
        // folders and the releases.
        readonly string _scratch = Path.Combine(Path.GetTempPath(), "zpatch-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Also a scratch subfolder, so Dispose deletes it with everything else.
        /// </summary>
        internal readonly string WebRoot;
        internal readonly int Port = FreePort();
        readonly Process _nginx;

        public PatchServer()
        {
            WebRoot = NewTempDir();
            _nginx = Start("serve.sh", WebRoot, Port.ToString(CultureInfo.InvariantCulture));
            _nginx.BeginErrorReadLine();         // drained, so its log never blocks it
            // Polls up to 100 times at 50 ms, about five seconds; the first connection that
            // succeeds returns from the constructor.
            for (int i = 0; i < 100; ++i)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new Exception("stand-in server did not start on port " + Port.ToString(CultureInfo.InvariantCulture));
        }

        public void Dispose()
        {
            // The wait lets the process release its files under scratch before they are deleted.
            _nginx.Kill();
            _nginx.WaitForExit();
            Directory.Delete(_scratch, true);
        }

        internal Site NewSite()
        {
            return new Site(this);
        }

        internal static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped so the
            // script can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal string NewTempDir()
        {
            string d = Path.Combine(_scratch, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        internal Process Start(string script, params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("bash",
                "\"" + Path.Combine(Stubs, script) + "\" \"" + string.Join("\" \"", args) + "\"");
            si.UseShellExecute = false;
            // Only stderr is redirected; the constructor drains it asynchronously and Publish
            // reads it to the end.
            si.RedirectStandardError = true;
            si.EnvironmentVariables["TMPDIR"] = _scratch;    // serve.sh's nginx.conf goes there too
            return Process.Start(si);
        }

        static string FindStubs()
        {
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (File.Exists(Path.Combine(d, "stubs", "publish.sh"))) return Path.Combine(d, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found");
        }
    }

    [CollectionDefinition("patch server")]
    public sealed class PatchServerCollection : ICollectionFixture<PatchServer> { }

    // One test's corner of the server, and the game folder that it patches.
    internal sealed class Site
    {
        internal readonly string Root;      // under the web root
        internal readonly string Url;
        internal readonly string Game;
        readonly PatchServer _server;

        internal Site(PatchServer server)
        {
            _server = server;
            Game = server.NewTempDir();
            // The folder name is a GUID, so the site's path and URL are unique per test.
            string name = Path.GetFileName(Game);
            Root = Path.Combine(server.WebRoot, name);
            Url  = "http://127.0.0.1:" + server.Port.ToString(CultureInfo.InvariantCulture) + "/" + name + "/";
        }

        /// Publishes @p files, given as path, content, path, content...
        internal void Publish(int version, params string[] files)
        {
            string release = _server.NewTempDir();
            // files must hold an even count, because index i + 1 is read for each path.
            for (int i = 0; i < files.Length; i += 2)
            {
                string p = Path.Combine(release, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, files[i + 1]);
            }
            Process pub = _server.Start("publish.sh", release, version.ToString(CultureInfo.InvariantCulture), Root);
            // Reading stderr to the end before waiting keeps the script from blocking on a full
            // pipe; the text becomes the failure message.
            string err = pub.StandardError.ReadToEnd();
            pub.WaitForExit();
            Assert.True(pub.ExitCode == 0, err);
            Directory.Delete(release, true);
        }

        internal static string Hash(string content)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content)))
                                   .Replace("-", "").ToLowerInvariant();
        }

        /// Where the server keeps the object for @p content.
        internal string Object(string content)
        {
            string h = Hash(content);
            // Objects are sharded by their first two hex digits, so hash 3fa9… lives at
            // Root/zpatch/files/3f/3fa9….
            return Path.Combine(Root, "zpatch", "files", h.Substring(0, 2), h);
        }

        internal string GameFile(string rel)
        {
            return Path.Combine(Game, rel);
        }

        /// Runs the patcher as the program does, and returns every report.
        internal List<ProgressInfo> Run(bool checkOnly)
        {
            Patcher patcher = new Patcher(Game, Url, 4);
            List<ProgressInfo> log = new List<ProgressInfo>();
            // Reports can come from download threads, so every add to the list is locked.
            patcher.Progress += delegate (ProgressInfo p) { lock (log) log.Add(p); };
            patcher.Run(checkOnly);
            return log;
        }
    }
}
