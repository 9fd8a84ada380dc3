/*
 * Runs Patcher through Site against the PatchServer fixture for each update job: a fresh install,
 * an update that replaces, keeps and deletes files, a repeat run, a check-only run, a resumed run
 * and adoption of files already on disk. Each test publishes a version as path and content pairs
 * and runs once or twice. It then checks the game files, zpatch.state.txt, version.dat, the temp
 * folder and the progress log. LastStatus reads the final progress entry, which holds the run's
 * outcome.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Qualator.Tests
{
    // The update jobs, each through Patcher.Run against the stand-in server.
    // An object removed from the server proves that its file was not fetched.
    [Collection("patch server")]
    public sealed class UpdateTests
    {
        readonly PatchServer _server;

        public UpdateTests(PatchServer server) { _server = server; }

        /// <summary>
        /// Assumes a non-empty log; an empty list would make the index -1 and throw.
        /// </summary>
        static string LastStatus(List<ProgressInfo> log)
        {
            return log[log.Count - 1].Status;
        }

        [Fact]
        public void FreshInstallWritesEveryFileAndTheState()
        {
            // Two files with the same bytes are one object, fetched on two threads.
            string same = new string('s', 4 << 20);
            Site s = _server.NewSite();
            // Publish takes a version, then path and content pairs. Here there are four files at
            // version 3, and a.bin and b.bin each hold 4 << 20 = 4,194,304 's' characters.
            s.Publish(3, "readme.txt", "hello", "data/levels.txt", "level 1", "a.bin", same, "b.bin", same);

            List<ProgressInfo> log = s.Run(false);

            Assert.Equal("hello", File.ReadAllText(s.GameFile("readme.txt")));
            Assert.Equal("level 1", File.ReadAllText(s.GameFile("data/levels.txt")));
            Assert.Equal(same, File.ReadAllText(s.GameFile("a.bin")));
            Assert.Equal(same, File.ReadAllText(s.GameFile("b.bin")));
            Assert.Contains("#version\t3", File.ReadAllText(s.GameFile("zpatch.state.txt")));
            // version.dat holds just the version number followed by CRLF.
            Assert.Equal("3\r\n", File.ReadAllText(s.GameFile("version.dat")));
            Assert.False(Directory.Exists(s.GameFile(".zpatch_tmp")));
            // With no earlier state, the run names its source "new install" in the version line.
            Assert.Contains(log, delegate (ProgressInfo p) { return p.Version == "new install  >  v3"; });
            Assert.Equal("Updated to version 3", LastStatus(log));
        }

        [Fact]
        public void UpdateReplacesChangedKeepsSameAndDeletesDropped()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one", "b.txt", "same", "c.txt", "gone");
            s.Run(false);
            s.Publish(2, "a.txt", "two", "b.txt", "same");
            // Deleting the object for "same" makes the run fail if it tries to fetch b.txt again,
            // so its success proves the unchanged file was kept.
            File.Delete(s.Object("same"));

            List<ProgressInfo> log = s.Run(false);

            Assert.Equal("two", File.ReadAllText(s.GameFile("a.txt")));
            Assert.Equal("same", File.ReadAllText(s.GameFile("b.txt")));
            Assert.False(File.Exists(s.GameFile("c.txt")));
            string state = File.ReadAllText(s.GameFile("zpatch.state.txt"));
            Assert.Contains("#version\t2", state);
            // The dropped c.txt must leave both the disk and the state file.
            Assert.DoesNotContain("c.txt", state);
            Assert.Contains(log, delegate (ProgressInfo p) { return p.Version == "v1  >  v2"; });
            Assert.Equal("Updated to version 2", LastStatus(log));
        }

        [Fact]
        public void SecondRunAtTheSameVersionFetchesNothing()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one");
            s.Run(false);
            // With the whole files folder gone, any object request would fail, so success shows
            // that nothing was fetched.
            Directory.Delete(Path.Combine(s.Root, "zpatch", "files"), true);

            Assert.Equal("Everything is up to date", LastStatus(s.Run(false)));
            Assert.Equal("one", File.ReadAllText(s.GameFile("a.txt")));
        }

        [Fact]
        public void CheckOnlyReportsTheDownloadAndWritesNothing()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "abc", "sub/b.txt", "de");

            // Run(true) only checks: it reports the download and leaves the game folder empty.
            List<ProgressInfo> log = s.Run(true);

            Assert.Equal("2 file(s) to download", LastStatus(log));
            // The total is 3 bytes for "abc" plus 2 for "de", shown as "5.0B".
            Assert.Equal("5.0B", log[log.Count - 1].Detail);
            Assert.Empty(Directory.GetFileSystemEntries(s.Game));
        }

        [Fact]
        public void ResumeContinuesThePartAndTrustsOnlyJournalledFilesOnDisk()
        {
            // big is 6000 characters: 3000 'x' followed by 3000 'y'.
            string big = new string('x', 3000) + new string('y', 3000);
            Site s = _server.NewSite();
            s.Publish(1, "big.bin", big, "done.txt", "done", "lost.txt", "lost", "good.txt", "good");

            // A run that stopped half way into big.bin, left a full-length
            // part with the wrong bytes, and journalled two files of which
            // only one is still on disk.
            string tmp = Directory.CreateDirectory(s.GameFile(".zpatch_tmp")).FullName;
            // The part holds only the first 3000 characters, so the resumed run must add the 3000
            // 'y' characters to finish big.bin.
            File.WriteAllText(Path.Combine(tmp, Site.Hash(big)), big.Substring(0, 3000));
            // The part for good is full length, 4 characters like "good", but has the wrong bytes.
            // The final check shows it is not accepted as it stands.
            File.WriteAllText(Path.Combine(tmp, Site.Hash("good")), "BAD!");
            File.WriteAllText(s.GameFile("done.txt"), "done");
            // Journal lines use the same tab-separated hash, size, 0 and path fields as state
            // lines, each ending in CRLF.
            File.WriteAllText(Path.Combine(tmp, "journal.part"),
                Site.Hash("done") + "\t4\t0\tdone.txt\r\n" + Site.Hash("lost") + "\t4\t0\tlost.txt\r\n");
            // With done's object removed, done.txt can only come from the journalled file on disk.
            // lost.txt is journalled but missing, so it must be fetched again.
            File.Delete(s.Object("done"));

            Assert.Equal("Updated to version 1", LastStatus(s.Run(false)));
            Assert.Equal(big, File.ReadAllText(s.GameFile("big.bin")));
            Assert.Equal("lost", File.ReadAllText(s.GameFile("lost.txt")));
            Assert.Equal("good", File.ReadAllText(s.GameFile("good.txt")));
        }

        [Fact]
        public void FilesAlreadyRightOnDiskAreAdopted()
        {
            Site s = _server.NewSite();
            s.Publish(1, "a.txt", "one", "sub/b.txt", "two");
            Directory.CreateDirectory(s.GameFile("sub"));
            File.WriteAllText(s.GameFile("a.txt"), "one");
            File.WriteAllText(s.GameFile("sub/b.txt"), "two");
            // With no objects on the server, the run can succeed only by adopting the matching
            // files already on disk.
            Directory.Delete(Path.Combine(s.Root, "zpatch", "files"), true);

            s.Run(false);

            string state = File.ReadAllText(s.GameFile("zpatch.state.txt"));
            Assert.Contains("#version\t1", state);
            // sub/b.txt is recorded with the hash of "two", its size of 3 bytes, 0 and its
            // forward-slash path.
            Assert.Contains(Site.Hash("two") + "\t3\t0\tsub/b.txt", state);
        }
    }
}
