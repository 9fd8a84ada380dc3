/*
 * Checks that a patch run fails with a telling message when the server is unreachable, the version
 * is not a number, the manifest lacks its tag, the manifest names a path outside the game folder,
 * or an object does not match its hash. Each test then checks that the game folder keeps what it
 * had before the run. Tests build a Site from the shared PatchServer fixture and publish to it.
 * Most then overwrite files under the Site's zpatch folder before running.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Qualator.Tests
{
    // A failed run throws, and leaves the game folder as it was.
    [Collection("patch server")]
    public sealed class FailureTests
    {
        readonly PatchServer _server;

        public FailureTests(PatchServer server) { _server = server; }

        /// <summary>
        /// File.Create truncates any existing manifest-1.txt.gz, so the given text replaces the
        /// manifest whole. Disposing the writer before the GZipStream flushes the text into it, and
        /// only then is the gzip trailer written.
        /// </summary>
        static void WriteManifest(Site s, string text)
        {
            using (GZipStream gz = new GZipStream(
                       File.Create(Path.Combine(s.Root, "zpatch", "manifest-1.txt.gz")), CompressionMode.Compress))
            using (StreamWriter w = new StreamWriter(gz))
                w.Write(text);
        }

        [Fact]
        public void NoServerListening()
        {
            string game = _server.NewTempDir();
            // The URL points at a port from FreePort on which no server is listening, so the first
            // request fails.
            Patcher p = new Patcher(game, "http://127.0.0.1:"
                                    + PatchServer.FreePort().ToString(CultureInfo.InvariantCulture) + "/", 2);

            Assert.ThrowsAny<Exception>(delegate { p.Run(false); });
            // A failed run must leave the new game folder empty, with no temp folder or state file
            // in it.
            Assert.Empty(Directory.GetFileSystemEntries(game));
        }

        [Fact]
        public void VersionThatIsNotANumber()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one");
            // Overwriting version.txt after Publish leaves text that cannot be parsed as a
            // version, and the error message must quote it.
            File.WriteAllText(Path.Combine(s.Root, "zpatch", "version.txt"), "soon\n");

            Exception e = Assert.ThrowsAny<Exception>(delegate { s.Run(false); });
            Assert.Contains("soon", e.Message);
            Assert.Empty(Directory.GetFileSystemEntries(s.Game));
        }

        [Fact]
        public void ManifestWithoutItsTag()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one");
            // The hash, size 3 and path are valid, so the missing "#zpatch-manifest 1" header line
            // is the only fault.
            WriteManifest(s, Site.Hash("one") + "\t3\ta.txt\n");

            Exception e = Assert.ThrowsAny<Exception>(delegate { s.Run(false); });
            Assert.Contains("Bad manifest", e.Message);
            Assert.Empty(Directory.GetFileSystemEntries(s.Game));
        }

        [Fact]
        public void ManifestPathOutsideTheGameFolder()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one");
            // The file name is derived from the game folder's own name, so "../" aims it at a
            // unique file beside the game folder in its parent.
            string outside = Path.GetFileName(s.Game) + "-outside.txt";
            WriteManifest(s, "#zpatch-manifest 1\n" + Site.Hash("one") + "\t3\t../" + outside + "\n");

            Exception e = Assert.ThrowsAny<Exception>(delegate { s.Run(false); });
            Assert.Contains("outside the game folder", e.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(s.Game), outside)));
        }

        [Fact]
        public void ObjectThatDoesNotMatchItsHash()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one");
            s.Run(false);
            s.Publish(2, "a.txt", "two");
            // Overwriting the stored object for "two" with other bytes makes it no longer match
            // the hash the manifest gives.
            File.WriteAllText(s.Object("two"), "TWO");

            Exception e = Assert.ThrowsAny<Exception>(delegate { s.Run(false); });
            Assert.Contains("Download corrupted", e.Message);
            // After the failure the old file must be intact, the partial download discarded, and
            // the state must still record version 1.
            Assert.Equal("one", File.ReadAllText(s.GameFile("a.txt")));
            Assert.False(File.Exists(Path.Combine(s.GameFile(".zpatch_tmp"), Site.Hash("two"))));
            Assert.Contains("#version\t1", File.ReadAllText(s.GameFile("zpatch.state.txt")));
        }
    }
}
