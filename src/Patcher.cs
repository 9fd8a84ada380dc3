/*
 * Brings a game folder up to the version a server publishes, working from a local state index, a
 * crash journal, a server version number and a gzipped manifest of hash, size and path per file.
 * Run drives every other private method in a fixed order: read state and journal, fetch the
 * version, fetch the manifest, sort out which files already match, download the rest, delete
 * dropped files, then save state. Downloads run on a small thread pool. Each file is staged in a
 * temp folder under its SHA-256 name, verified, then moved over its target. All workers share one
 * lock object guarding the byte count, the index, the first error and the journal batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace Qualator
{
    // All heavy work (network + disk + hashing) lives here, off the UI thread.
    // Progress is reported through this one event; the UI marshals it onto its
    // own thread.
    internal sealed class Patcher
    {
        // Progress-state file written after a finished run, so a later run
        // skips files that were already written and verified.
        const string StateName = "zpatch.state.txt";
        /// <summary>
        /// ReadState accepts the file only when its first line, trimmed, equals this tag exactly;
        /// otherwise it returns an empty index and version 0.
        /// </summary>
        const string StateTag  = "#zpatch-state 1";
        /// <summary>
        /// FetchManifest throws when the manifest's first line, trimmed, is not this tag, so an
        /// error page is never read as an empty file list.
        /// </summary>
        const string ManifestTag = "#zpatch-manifest 1";

        // Hidden working folder inside the game folder. Downloaded files stage
        // here before being moved over the top, so an interrupt never leaves a
        // half-written file in place.
        const string TempDir = ".zpatch_tmp";

        /// <summary>
        /// Minimum gap, in Environment.TickCount milliseconds, between two throttled progress
        /// callbacks.
        /// </summary>
        const int ProgressThrottleMs = 70;
        /// <summary>
        /// Caps the worker count in the constructor and is also the per-host connection limit set
        /// in MakeRequest, so every worker can hold its own connection.
        /// </summary>
        const int MaxConnectionLimit = 8;

        /// <summary>
        /// Every manifest, state and journal path is resolved under this folder through FullPath.
        /// </summary>
        readonly string _root;
        /// <summary>
        /// URLs are built by appending "/zpatch/..." to this value.
        /// </summary>
        readonly string _base;       // http://host/
        /// <summary>
        /// Always between 1 and MaxConnectionLimit after construction.
        /// </summary>
        readonly int    _threads;

        // Write-ahead log for the resume index. Completed files are appended
        // here, so after a crash the index is rebuilt from whatever the disk
        // can prove, instead of restarting the whole download.
        string _journalPath;

        /// <summary>
        /// Tick count of the last throttled report; it is only changed through
        /// Interlocked.CompareExchange, so concurrent workers agree on which one reports.
        /// </summary>
        int _lastReport;

        /// <summary>
        /// Handlers run synchronously on whichever thread calls Report, including download workers,
        /// so a slow handler slows that worker.
        /// </summary>
        public event Action<ProgressInfo> Progress;

        public Patcher(string root, string baseUrl, int threads)
        {
            _root    = root;
            _base    = baseUrl.TrimEnd('/');
            // Clamp example: 0 becomes 1, 20 becomes 8, 4 stays 4.
            _threads = threads < 1 ? 1 : (threads > MaxConnectionLimit ? MaxConnectionLimit : threads);
        }

        /// Caps progress callbacks at roughly one every 70 ms, so several
        /// download threads cannot flood the UI thread with updates.
        void ReportThrottled(int overall, int current, string status, string detail)
        {
            // The subtraction below stays correct when TickCount wraps, because int arithmetic is
            // unchecked by default and the gap between the two values is small.
            int now  = Environment.TickCount;
            int last = _lastReport;
            // Example: last = 1000 and now = 1050 gives 50 < 70, so the update is dropped; now =
            // 1075 gives 75, so it goes on to the exchange.
            if (now - last < ProgressThrottleMs) return;           // hot path: no lock, no delegate hop
            // Only the thread whose exchange replaces last with now gets to report. The others see
            // a changed value and drop their update, so at most one report goes out per window.
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last) return;  // another thread won
            Report(overall, current, status, detail);
        }

        /// Writes a batch of just-finished files to the journal.
        void FlushJournal(List<string> pending, Dictionary<string, FileEntry> index)
        {
            // Before Run sets _journalPath, no download phase has started, so nothing is written,
            // and the list is left as it is.
            if (pending == null || pending.Count == 0 || _journalPath == null) return;
            try
            {
                // Append mode adds each batch to the journal from earlier flushes and earlier runs
                // until the temp folder is deleted. BOM-less UTF-8 keeps the first field of the
                // first line clean.
                using (StreamWriter w = new StreamWriter(_journalPath, true, new UTF8Encoding(false)))
                    for (int i = 0; i < pending.Count; i++)
                    {
                        FileEntry e;
                        // Each line uses the state file's four-field layout (hash, size, flag 0,
                        // path), so MergeJournal can parse it back; a path missing from the index
                        // is skipped.
                        if (index.TryGetValue(pending[i], out e))
                            w.Write(e.Hash + "\t" + e.Size.ToString(CultureInfo.InvariantCulture)
                                  + "\t0\t" + pending[i] + "\r\n");
                    }
            }
            catch (Exception) { /* best effort — a missed line only costs a re-check */ }
            // The list is cleared even after a swallowed write error, so the caller always starts
            // its next batch empty.
            pending.Clear();
        }

        /// Folds the journal into @p index. Every entry is checked against the
        /// file on disk before it is trusted, so a stale journal can only cost
        /// re-checks, never a patch that skipped files that are not really there.
        void MergeJournal(Dictionary<string, FileEntry> index)
        {
            // Built here rather than read from _journalPath, because this runs at the start of
            // Run, before that field is set.
            string jp = Path.Combine(Path.Combine(_root, TempDir), "journal.part");
            if (!File.Exists(jp)) return;
            try
            {
                using (StreamReader r = new StreamReader(jp, Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // <hash> \t <size> \t <flags=0> \t <path>
                        string[] p = line.Split('\t');
                        long size;
                        // Needs exactly four tab-separated fields and a numeric size. Example:
                        // "h1\t12\t0\tdata/x.pak" yields hash h1, size 12, path data/x.pak.
                        if (p.Length != 4 || !long.TryParse(p[1],
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                            continue;                   // torn last line — skip it
                        string rel  = p[3];
                        // FullPath throws for a path outside the game folder; the catch below then
                        // ends the merge, keeping the entries already folded in.
                        string disk = FullPath(rel);
                        // Only the length is compared, not the hash, which keeps the merge cheap.
                        // A later line for the same path overwrites an earlier one.
                        if (File.Exists(disk) && new FileInfo(disk).Length == size)
                            index[rel] = new FileEntry(p[0], size);
                    }
                }
            }
            catch (Exception) { /* unreadable journal is harmless: just re-check */ }
        }

        /// <summary>
        /// Unthrottled, for phase changes and final states that must never be dropped.
        /// </summary>
        void Report(int overall, int current, string status, string detail)
        {
            // Copying the delegate to a local means a handler removed between the null test and
            // the call cannot cause a call on null.
            Action<ProgressInfo> h = Progress;
            if (h != null) h(new ProgressInfo(overall, current, status, detail));
        }

        /// Label-only update: -1 leaves both bars where they are.
        void ReportVersion(string line)
        {
            Action<ProgressInfo> h = Progress;
            // Only Version is meant to change here; the null status and detail pair with the -1
            // bar values.
            if (h != null) h(new ProgressInfo(-1, -1, null, null) { Version = line });
        }

        /// One full update run. Returns normally on success; throws on failure.
        public void Run(bool checkOnly)
        {
            // ---- 1. what do we have on disk? --------------------------------
            Report(0, 0, "Checking your game files", "");
            // Stays 0 when there is no state file, it is foreign or unreadable, or it lacks a
            // "#version" line; the label then reads "new install".
            int local;
            Dictionary<string, FileEntry> index = ReadState(out local);
            // The journal may know about files the state file never got the
            // chance to record before the last close or crash.
            MergeJournal(index);

            // ---- 2. server version ------------------------------------------
            int server = FetchVersion();
            // First launch: say what is being installed, not a bogus old > new.
            ReportVersion(local > 0
                ? string.Format(CultureInfo.InvariantCulture, "v{0}  >  v{1}", local, server)
                : string.Format(CultureInfo.InvariantCulture, "new install  >  v{0}", server));
            // The decision rests on version numbers alone. With server ≤ local, neither the
            // manifest nor any file on disk is examined.
            if (server <= local)
            {
                // Nothing to download, on a check-only run too.
                Report(100, 100, "Everything is up to date", "");
                return;
            }

            // From here on, a failure in FetchManifest or any later step throws out of Run before
            // SaveState, leaving the previous state file in place.
            Report(0, 0, "Reading the update list", "version " + server.ToString(CultureInfo.InvariantCulture));
            // Keys are paths compared ordinally; if the manifest repeats a path, its last line
            // wins.
            Dictionary<string, FileEntry> manifest = FetchManifest(server);

            // Deterministic work order, so an interrupted run resumes in the
            // same place next time.
            List<string> sorted = new List<string>(manifest.Keys);
            // An ordinal sort does not depend on the culture, so the order is the same on every
            // machine.
            sorted.Sort(StringComparer.Ordinal);

            // ---- 3. which files are out of date? ----------------------------
            // The state index is the fast path: a file whose recorded hash and
            // size both match the manifest needs no hashing at all. Without an
            // index, every existing file is hashed once.
            List<string> todo = new List<string>();
            // Sum of the sizes still to fetch; it is the denominator of the download percentage.
            long needBytes = 0;
            int checkedCount = 0;
            // total is at least 1 whenever the loop body runs, so the divisions by it below are
            // never by zero.
            int total = manifest.Count;
            foreach (string rel in sorted)
            {
                FileEntry want = manifest[rel];
                string path = FullPath(rel);

                FileEntry have;
                // The index may hold entries from the state file, from the journal, or adopted
                // earlier in this loop.
                bool indexed = index.TryGetValue(rel, out have);

                // 1) Recorded as already applied: trust it without hashing the
                //    file. This is the common case and what keeps every check
                //    cheap.
                if (indexed && have.Hash == want.Hash && File.Exists(path)
                            && new FileInfo(path).Length == want.Size)
                {
                    ++checkedCount;
                    // Reports on the first, every hundredth and the last file. 1 + 24 * checked /
                    // total maps the phase onto 1–25%; for example, 100 of 400 gives 1 + 2400 /
                    // 400 = 7.
                    if (checkedCount == 1 || checkedCount % 100 == 0 || checkedCount == total)
                        Report(1 + (24 * checkedCount / total), 0,
                            string.Format(CultureInfo.InvariantCulture,
                                          "Checking files {0} / {1}",
                                          checkedCount.ToString("N0", CultureInfo.InvariantCulture),
                                          total.ToString("N0", CultureInfo.InvariantCulture)),
                            rel);
                    continue;
                }

                // 2) Already right on disk (no index, or the state file was
                //    lost): adopt it without downloading.
                if (File.Exists(path) && new FileInfo(path).Length == want.Size
                    && HashFile(path) == want.Hash)
                {
                    // An adopted file joins the index, so it is saved with the state and takes the
                    // fast path on the next run.
                    index[rel] = new FileEntry(want.Hash, want.Size);
                }
                else
                {
                    // Missing files, wrong sizes and wrong hashes all land here.
                    todo.Add(rel);
                    needBytes += want.Size;
                }

                ++checkedCount;
                if (checkedCount == 1 || checkedCount % 100 == 0 || checkedCount == total)
                    Report(1 + (24 * checkedCount / total), 0,
                        string.Format(CultureInfo.InvariantCulture,
                                      "Checking files {0} / {1}",
                                      checkedCount.ToString("N0", CultureInfo.InvariantCulture),
                                      total.ToString("N0", CultureInfo.InvariantCulture)),
                        rel);
            }

            // Obsolete files: anything we track that the new manifest dropped.
            List<string> stale = new List<string>();
            // Any tracked path, from the state file or the journal, that the new manifest lacks is
            // scheduled for deletion.
            foreach (string rel in index.Keys)
                if (!manifest.ContainsKey(rel)) stale.Add(rel);

            // Check-only runs return before any disk write, so files adopted above are not saved
            // to state.
            if (checkOnly)
            {
                // Human formats the total, for example 1536 bytes as "1.5KB".
                Report(100, 100,
                    string.Format(CultureInfo.InvariantCulture, "{0} file(s) to download", todo.Count),
                    Human(needBytes));
                return;
            }

            // Even with nothing to fetch or delete, state is saved so that adopted files and the
            // new version number persist.
            if (todo.Count == 0 && stale.Count == 0)
            {
                SaveState(server, index);
                WriteVersionDat(server);
                Report(100, 100, "Everything is up to date", "");
                return;
            }

            string tempDir = Path.Combine(_root, TempDir);
            // CreateDirectory leaves an existing folder alone, so partial files from an earlier
            // interrupted run stay available for resuming.
            Directory.CreateDirectory(tempDir);
            // Setting this enables FlushJournal; before this point every flush is a no-op.
            _journalPath = Path.Combine(tempDir, "journal.part");

            // ---- 4. download, a few threads, chunk-level progress -----------
            int threads = _threads;
            if (threads > todo.Count) threads = todo.Count;   // never more workers than work
            if (threads < 1)          threads = 1;

            object gate     = new object();      // guards doneBytes / index / fatal / staging
            // Hashes already claimed as a staging name during this run.
            HashSet<string> staging = new HashSet<string>(StringComparer.Ordinal);   // objects staged under their hash
            long doneBytes  = 0;
            // Starts at -1 so the first Interlocked.Increment hands out index 0; each worker
            // claims a distinct index.
            int  next       = -1;
            int  completed  = 0;
            // Holds the first worker exception only; later ones are discarded.
            Exception fatal = null;
            List<string> pending = new List<string>();   // files not yet journalled

            Thread[] pool = new Thread[threads];
            for (int t = 0; t < threads; ++t)
            {
                pool[t] = new Thread(delegate () {
                    for (;;)
                    {
                        int mine = Interlocked.Increment(ref next);
                        if (mine >= todo.Count) return;
                        // Tested after claiming an index. Once any worker has failed, the others
                        // stop before starting a new file, but files already in progress run to
                        // completion.
                        lock (gate) { if (fatal != null) return; }

                        string rel  = todo[mine];
                        FileEntry want = manifest[rel];
                        try
                        {
                            string dest = FullPath(rel);
                            string parent = Path.GetDirectoryName(dest);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                            // Naming the part by hash lets a later run find the same partial for
                            // the same content and resume it.
                            string part = Path.Combine(tempDir, want.Hash);
                            long baseDone;
                            // Under the lock, two things happen. baseDone snapshots the bytes
                            // finished by all workers so far, so this file's progress is added on
                            // top of it. And a second file with a hash already staged gets a
                            // suffixed name, for example "<hash>.7" for index 7.
                            lock (gate)
                            {
                                baseDone = doneBytes;
                                // Files with the same bytes share one object: only the
                                // first stages it under its hash, so no two threads
                                // write the same part.
                                if (!staging.Add(want.Hash)) part += "." + mine.ToString(CultureInfo.InvariantCulture);
                            }

                            // Download throws on network errors and on a hash mismatch; the catch
                            // below records that as the fatal error.
                            Download(want.Hash, part, want.Size,
                                delegate (long fileBytes) {
                                    // Percent of this file. Example: 512 of 2048 bytes gives 25; a
                                    // zero-size file reports 100.
                                    int fp = want.Size > 0
                                        ? (int)((100L * fileBytes) / want.Size) : 100;
                                    // Overall bar runs from 30 to 98%. Example: needBytes 1000 and
                                    // now 500 gives 30 + (int)(68 × 0.5) = 64.
                                    long now = baseDone + fileBytes;
                                    // 30–98%: leave the tail of the bar for the end.
                                    int op = needBytes > 0
                                        ? 30 + (int)(68.0 * now / needBytes) : 98;
                                    if (op > 98) op = 98;
                                    int done;
                                    // Read under the lock, since other workers increment it; the
                                    // label shows done + 1 as the number of the file in progress.
                                    lock (gate) done = completed;
                                    ReportThrottled(op, fp,
                                        string.Format(CultureInfo.InvariantCulture,
                                                      "Downloading {0} of {1} files · {2} of {3}",
                                                      (done + 1).ToString("N0", CultureInfo.InvariantCulture),
                                                      todo.Count.ToString("N0", CultureInfo.InvariantCulture),
                                                      HumanShort(now),
                                                      HumanShort(needBytes)),
                                        rel);
                                });

                            // File.Move fails when the target exists, so the old file is deleted
                            // first; between the two steps the target is briefly absent.
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(part, dest);

                            lock (gate)
                            {
                                // The index, byte count and counter change together under one
                                // lock, so progress readers never see them out of step.
                                index[rel] = new FileEntry(want.Hash, want.Size);
                                doneBytes += want.Size;
                                ++completed;
                                // Journal in batches, not per file: the state
                                // file is only a resume cache, so a crash merely
                                // re-hashes the last unjournalled batch.
                                pending.Add(rel);
                                // Flushing inside the lock serialises the journal writes from all
                                // workers.
                                if (pending.Count >= 50) FlushJournal(pending, index);
                            }
                        }
                        catch (Exception e)
                        {
                            lock (gate) { if (fatal == null) fatal = e; }
                            // Only this worker exits here; the others notice fatal when they next
                            // claim a file.
                            return;
                        }
                    }
                });
                // Background threads do not keep the process alive if the application exits during
                // a download.
                pool[t].IsBackground = true;
                pool[t].Name = "zpatch-dl-" + t.ToString(CultureInfo.InvariantCulture);
                pool[t].Start();
            }
            // After Join returns, no worker touches the shared state any more.
            for (int t = 0; t < threads; ++t) pool[t].Join();

            // Writes the last batch of fewer than 50 files, including on failure, so completed
            // files are journalled.
            lock (gate) FlushJournal(pending, index);
            // On failure the temp folder and journal are kept, so the next run resumes partials
            // and merges the completed files.
            if (fatal != null) throw new Exception("Download stopped: " + fatal.Message, fatal);

            // ---- 5. delete what the new version removed ---------------------
            if (stale.Count > 0)
            {
                Report(99, 100, "Cleaning up...",
                    string.Format(CultureInfo.InvariantCulture, "{0} old file(s)", stale.Count));
                for (int i = 0; i < stale.Count; ++i)
                {
                    string p = FullPath(stale[i]);
                    try { if (File.Exists(p)) File.Delete(p); }
                    catch (IOException) { /* held open by the game: just stop tracking it */ }
                    // Removed from the index even when the delete failed, so the file is no longer
                    // tracked in the saved state.
                    index.Remove(stale[i]);
                }
            }

            // Removes the staged parts and the journal once the whole run has succeeded.
            try { Directory.Delete(tempDir, true); } catch (Exception) { /* stray .part files are harmless */ }

            // The state file now becomes the only resume record, since the journal was deleted
            // with the temp folder.
            SaveState(server, index);
            WriteVersionDat(server);
            ReportVersion(string.Format(CultureInfo.InvariantCulture, "v{0}", server));
            Report(100, 100,
                string.Format(CultureInfo.InvariantCulture, "Updated to version {0}", server), "");
        }

        /// Every path the manifest or state names must stay inside the game
        /// folder: no "..", no absolute path.
        string FullPath(string rel)
        {
            // Forward slashes are converted and GetFullPath resolves "..". A rooted rel makes
            // Path.Combine return rel itself, which then fails the prefix test below.
            string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps sibling folders such as "C:\Game2\" from matching root
            // "C:\Game". An empty rel resolves to the root without a trailing separator and is
            // rejected. The comparison is ordinal and case-sensitive.
            if (!full.StartsWith(Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                 StringComparison.Ordinal))
                throw new Exception("Path outside the game folder: " + rel);
            return full;
        }

        // ------------------------------------------------------------------
        // Network
        // ------------------------------------------------------------------

        int FetchVersion()
        {
            // The tick count makes every URL unique, so no intermediate cache can answer with an
            // older copy.
            HttpWebRequest rq = MakeRequest(_base + "/zpatch/version.txt?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            // No cache: the version must never be a cached answer.
            rq.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (WebResponse rs = rq.GetResponse())
            using (StreamReader r = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
            {
                // Trim drops whitespace and the line end, so "42\r\n" parses as 42.
                string txt = r.ReadToEnd().Trim();
                int v;
                // Any other answer throws, ending Run before anything on disk has changed.
                if (!int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    throw new Exception("Bad version answer from the server: " + txt);
                return v;
            }
        }

        Dictionary<string, FileEntry> FetchManifest(int version)
        {
            // Example: version 42 requests "/zpatch/manifest-42.txt.gz".
            string url = _base + "/zpatch/manifest-" + version.ToString(CultureInfo.InvariantCulture) + ".txt.gz";
            Dictionary<string, FileEntry> m = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
            // The body is read through GZipStream, so the server must send the gzip bytes
            // themselves.
            using (WebResponse rs = MakeRequest(url).GetResponse())
            using (Stream net = rs.GetResponseStream())
            using (GZipStream gz = new GZipStream(net, CompressionMode.Decompress))
            using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
            {
                string first = r.ReadLine();
                if (first == null || first.Trim() != ManifestTag)
                    throw new Exception("Bad manifest from " + url);

                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    // <hash> \t <size> \t <path>
                    string[] p = line.Split('\t');
                    // Lines with the wrong field count or a non-numeric size are skipped rather
                    // than failing the whole manifest.
                    if (p.Length != 3) continue;        // bad manifest line — skip it
                    long size;
                    if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
                    m[p[2]] = new FileEntry(p[0], size);
                }
            }
            return m;
        }

        /// Resumable chunked download of one object into @p part, verifying
        /// every byte before the file ever moves into place.
        ///
        /// Relies on the object being content-addressed (files/<hash>): same
        /// URL always serves the same bytes, so a partial pulled earlier can
        /// be continued with HTTP Range and still pass the hash check.
        void Download(string hash, string part, long expected, Action<long> onBytes)
        {
            // The object sits under a folder named by the first two characters of its hash, for
            // example "ab12…" under "files/ab/". A hash shorter than two characters throws here.
            string url = _base + "/zpatch/files/" + hash.Substring(0, 2) + "/" + hash;

            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part longer than the object cannot be a prefix of it, so it is discarded.
            if (have > expected)
            {
                File.Delete(part);          // longer than expected: not ours
                have = 0;
            }

            // expected > 0 keeps an empty part from counting as complete here; it falls through to
            // a fresh download instead.
            if (have == expected && expected > 0 && HashFile(part) == hash)
            {
                onBytes(expected);          // resumed into an already-complete file
                return;
            }
            // This also catches a zero-size object, where have and expected are both 0.
            if (have == expected)
            {
                File.Delete(part);          // full length but wrong bytes: start over
                have = 0;
            }

            HttpWebRequest rq = MakeRequest(url);
            // Asks the server for bytes from offset have to the end.
            if (have > 0) rq.AddRange(have);

            using (WebResponse rs = rq.GetResponse())
            using (Stream br = rs.GetResponseStream())
            // Resumed: append to the partial; otherwise, or when the server
            // ignored the range and sent the whole file, start a fresh file.
            using (FileStream o = new FileStream(part,
                       have > 0 && ((HttpWebResponse)rs).StatusCode == HttpStatusCode.PartialContent
                           ? FileMode.Append : FileMode.Create,
                       FileAccess.Write, FileShare.None, 64 * 1024))
            {
                byte[] buf = new byte[64 * 1024];
                // Starts from the existing length when appending, or 0 after Create, so onBytes
                // always reports bytes of the whole file.
                long done = o.Length;
                int n;
                while ((n = br.Read(buf, 0, buf.Length)) > 0)
                {
                    o.Write(buf, 0, n);
                    done += n;
                    onBytes(done);
                }
            }

            // The whole file is hashed, so bytes resumed from a partial are checked too.
            if (HashFile(part) != hash)
            {
                File.Delete(part);                    // corrupt: next run starts clean
                throw new Exception("Download corrupted: " + hash);
            }
        }

        static HttpWebRequest MakeRequest(string url)
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.UserAgent = "VellaTec/1.0";
            // Timeout covers GetResponse; ReadWriteTimeout covers each read from the response
            // stream.
            rq.Timeout = 10000;                 // connect
            rq.ReadWriteTimeout = 60000;        // stall on a read/write
            // A null Proxy bypasses the system proxy settings.
            rq.Proxy = null;                    // straight to the server
            rq.KeepAlive = true;
            // The ServicePoint is shared by every request to this host, so this sets the limit for
            // all of them.
            rq.ServicePoint.ConnectionLimit = MaxConnectionLimit;   // matches the largest download thread pool
            return rq;
        }

        static string HashFile(string path)
        {
            // Opened with FileShare.Read, so another reader does not block hashing but a writer
            // does.
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(s);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Lowercase hex, 64 characters. Manifest and state hashes are compared with ==, so
                // they must use the same lowercase form.
                for (int i = 0; i < h.Length; ++i) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // ------------------------------------------------------------------
        // Progress state
        // ------------------------------------------------------------------

        Dictionary<string, FileEntry> ReadState(out int version)
        {
            version = 0;
            Dictionary<string, FileEntry> m = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
            string path = Path.Combine(_root, StateName);
            if (!File.Exists(path)) return m;

            try
            {
                using (StreamReader r = new StreamReader(path, Encoding.UTF8))
                {
                    string first = r.ReadLine();
                    // A missing or different tag means the file is ignored and every existing file
                    // gets hashed once.
                    if (first == null || first.Trim() != StateTag) return m;   // not ours: start fresh

                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.StartsWith("#version"))
                        {
                            string[] v = line.Split('\t');
                            // int.TryParse sets version to 0 when the text does not parse.
                            if (v.Length > 1) { int.TryParse(v[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out version); }
                            continue;
                        }
                        // Blank lines and any other '#' line are skipped.
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // <expected-hash> \t <size> \t <flags=0> \t <path>
                        string[] p = line.Split('\t');
                        if (p.Length != 4) continue;                // bad state line — skip it
                        long size;
                        if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
                        // A repeated path keeps its last line.
                        m[p[3]] = new FileEntry(p[0], size);
                    }
                }
            }
            catch (IOException) { m.Clear(); version = 0; }   // unreadable state: start fresh
            // Only IOException resets the result; other exceptions leave this method.
            return m;
        }

        void SaveState(int version, Dictionary<string, FileEntry> index)
        {
            string path  = Path.Combine(_root, StateName);
            string tmp   = path + ".tmp";
            List<string> keys = new List<string>(index.Keys);
            // Sorting makes the file's content depend only on the index, not on insertion order.
            keys.Sort(StringComparer.Ordinal);

            using (StreamWriter w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
            {
                w.Write(StateTag + "\r\n");
                w.Write("#version\t" + version.ToString(CultureInfo.InvariantCulture) + "\r\n");
                for (int i = 0; i < keys.Count; ++i)
                {
                    FileEntry e = index[keys[i]];
                    w.Write(e.Hash + "\t" + e.Size.ToString(CultureInfo.InvariantCulture) + "\t0\t" + keys[i] + "\r\n");
                }
            }
            // Between this delete and the move, only the .tmp file exists. If the process stops
            // there, the next ReadState finds no state and hashes every file once.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        void WriteVersionDat(int version)
        {
            try
            {
                // version.dat holds just the number and CRLF; failure to write it never fails the
                // run.
                File.WriteAllText(Path.Combine(_root, "version.dat"),
                                  version.ToString(CultureInfo.InvariantCulture) + "\r\n",
                                  new UTF8Encoding(false));
            }
            catch (IOException) { /* best effort */ }
        }

        /// <summary>
        /// Examples: 900 gives "900 B", 1536 gives "1.5 KB", and 5,242,880 gives "5 MB". Only KB
        /// shows a decimal, and GB is the largest unit.
        /// </summary>
        static string HumanShort(long bytes)
        {
            double v = bytes;
            string[] u = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (v >= 1024.0 && i < u.Length - 1) { v /= 1024.0; ++i; }
            return i == 0
                ? ((long)v).ToString(CultureInfo.InvariantCulture) + " B"
                : v.ToString(i == 1 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + u[i];
        }

        /// <summary>
        /// Always one decimal and no space. Examples: 500 gives "500.0B", 1536 gives "1.5KB".
        /// </summary>
        static string Human(long bytes)
        {
            double v = bytes;
            string[] u = { "B", "KB", "MB", "GB" };
            int i = 0;
            while (v >= 1024.0 && i < u.Length - 1) { v /= 1024.0; ++i; }
            return v.ToString("0.0", CultureInfo.InvariantCulture) + u[i];
        }
    }
}
