using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Norbenor.Transfer;
using Xunit;

namespace Tests
{
    // The library's jobs through FaspManager, with the transfer stand-in as ascp and remote host.
    public class LibraryJobTests
    {
        /// <summary>
        /// Only the name is returned, because the tests give remote paths relative to Stand.Remote
        /// and look for landed files under it; a fresh Guid keeps tests from sharing folders.
        /// </summary>
        static string RemoteFolder()
        {
            var name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Stand.Remote, name));
            return name;
        }

        [Fact]
        public void StartsTheManagerWithAscpFromPathOnALoopbackPort()
        {
            Assert.True(Stand.Manager.isRunning());
            Assert.Equal(Stand.Ascp, Norbenor.Transfer.Environment.getFaspScpPath());
            using (var client = new TcpClient())
                client.Connect("127.0.0.1", Norbenor.Transfer.Environment.getManagementPort());
        }

        [Fact]
        public void UploadLandsWithEventsAndCredentials()
        {
            var src = Stand.NewFolder();
            // Spaces and double quotes in the name check that the path survives being passed to
            // ascp.
            var file = Stand.MakeFile(src, "a \"b\".bin", 300000);
            var remote = RemoteFolder();
            // At 100000 kbps the 300000 bytes take about 24 ms; the cookie and token must come
            // back in the session stats unchanged.
            var xp = new XferParams { targetRateKbps = 100000, cookie = "cookie-1", token = "token-1" };

            var r = Stand.Run(Stand.Upload(xp, remote, file));

            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Stand.Remote, remote, "a \"b\".bin")));
            var kinds = r.Kinds;
            // Only the first three and last two events are fixed; any number of progress events
            // may come between them.
            Assert.Equal(new[] { TransferEvent.CONNECTING, TransferEvent.SESSION_START, TransferEvent.FILE_START }, kinds.Take(3).ToArray());
            Assert.Equal(new[] { TransferEvent.FILE_STOP, TransferEvent.SESSION_STOP }, kinds.Skip(kinds.Count - 2).ToArray());
            var stats = r.Last;
            Assert.Equal(SessionState.FINISHED, stats.State);
            Assert.Equal("Send", stats.Direction);
            // "tester" is the remote user of the order that Stand.Upload builds, since xp sets no
            // user.
            Assert.Equal("tester", stats.User);
            Assert.Equal("cookie-1", stats.Cookie);
            Assert.Equal("token-1", stats.Token);
            Assert.Equal(300000UL, stats.TotalWrittenBytes);
            Assert.Equal(1UL, stats.FilesComplete);
            // The last FILE_STOP carries the file's final state and byte count.
            var last = r.Events.Last(x => x.Item1 == TransferEvent.FILE_STOP).Item3;
            Assert.Equal(FileState.FINISHED, last.state);
            Assert.Equal(300000L, last.writtenBytes);
        }

        [Fact]
        public void DownloadLandsLocally()
        {
            var remote = RemoteFolder();
            // Placing the source under Stand.Remote makes it the remote side of a download.
            var source = Stand.MakeFile(Path.Combine(Stand.Remote, remote), "d.bin", 50000);
            var dest = Stand.NewFolder();
            var remoteLocation = new RemoteFileLocation("localhost", "tester", "secret");
            // Remote paths are written with "/" and are relative to the remote root.
            remoteLocation.addPath(remote + "/d.bin");
            var local = new LocalFileLocation();
            local.addPath(dest);

            // Remote location first and local second gives a download, reported as "Receive".
            var r = Stand.Run(new JobOrder(remoteLocation, local, new XferParams()));

            Assert.Equal(SessionState.FINISHED, r.Last.State);
            Assert.Equal("Receive", r.Last.Direction);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(dest, "d.bin")));
        }

        [Fact]
        public void OverwritePolicyDecidesWhatIsReplaced()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "o.bin", 1000);
            var remote = RemoteFolder();
            var target = Path.Combine(Stand.Remote, remote, "o.bin");
            var old = new byte[] { 1, 2, 3 };

            // Each run resets the target to the same 3 old bytes with the chosen write time, so
            // every policy is judged from the same starting file.
            Action<OverwritePolicy, DateTime> run = (policy, targetTime) =>
            {
                File.WriteAllBytes(target, old);
                File.SetLastWriteTimeUtc(target, targetTime);
                Stand.Run(Stand.Upload(new XferParams { overwritePolicy = policy }, remote, file));
            };

            // NEVER keeps the target even though it is a day older than the source.
            run(OverwritePolicy.NEVER, DateTime.UtcNow.AddDays(-1));
            Assert.Equal(old, File.ReadAllBytes(target));
            // ALWAYS replaces the target even though it is a day newer.
            run(OverwritePolicy.ALWAYS, DateTime.UtcNow.AddDays(1));
            Assert.Equal(1000, File.ReadAllBytes(target).Length);
            // OLDER keeps the target, which is a day newer than the source.
            run(OverwritePolicy.OLDER, DateTime.UtcNow.AddDays(1));
            Assert.Equal(old, File.ReadAllBytes(target));
            // DIFFERENT replaces the newer target because it differs from the source (3 bytes
            // against 1000).
            run(OverwritePolicy.DIFFERENT, DateTime.UtcNow.AddDays(1));
            Assert.Equal(1000, File.ReadAllBytes(target).Length);
        }

        [Fact]
        public void CreateDirsPreserveDatesAndExcludesShapeWhatLands()
        {
            var src = Stand.NewFolder();
            var tree = Path.Combine(src, "tree");
            var kept = Stand.MakeFile(tree, "keep.txt", 10);
            Stand.MakeFile(tree, "skip.tmp", 10);
            // A fixed past write time makes a preserved date distinguishable from the time of the
            // upload.
            File.SetLastWriteTimeUtc(kept, new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            var remote = RemoteFolder();

            // Without createDirs, uploading into the missing folders new/deeper fails the file;
            // FILE_ERROR is the event just before the last one.
            var refused = Stand.Run(Stand.Upload(new XferParams(), remote + "/new/deeper/x.txt", kept));
            Assert.Equal(TransferEvent.FILE_ERROR, refused.Kinds[refused.Kinds.Count - 2]);
            Assert.Equal(1UL, refused.Last.FilesFailed);

            var xp = new XferParams { createDirs = true, preserveDates = true };
            xp.excludePatterns.Add("*.tmp");
            // Because copy does not exist yet, the tree's files land directly in copy rather than
            // in copy/tree.
            Stand.Run(Stand.Upload(xp, remote + "/new/copy", tree));

            var landed = Path.Combine(Stand.Remote, remote, "new", "copy");
            Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(landed).Select(Path.GetFileName));
            // preserveDates carries the fixed write time over to the landed copy.
            Assert.Equal(File.GetLastWriteTimeUtc(kept), File.GetLastWriteTimeUtc(Path.Combine(landed, "keep.txt")));
        }

        [Fact]
        public void DeleteSourceRemovesFilesAndEmptyDirectories()
        {
            var src = Stand.NewFolder();
            // Each file sits in its own subfolder, so the two delete modes can be told apart by
            // what happens to those folders.
            var onlyFiles = Stand.MakeFile(Path.Combine(src, "one"), "f.txt", 10);
            var withDirs = Stand.MakeFile(Path.Combine(src, "two"), "g.txt", 10);
            var remote = RemoteFolder();

            // The folders are uploaded, not the files, so deleteSource has directories to act on.
            Stand.Run(Stand.Upload(new XferParams { deleteSource = DeleteSource.FILES_ONLY }, remote, Path.GetDirectoryName(onlyFiles)));
            Stand.Run(Stand.Upload(new XferParams { deleteSource = DeleteSource.FILES_AND_DIRECTORIES }, remote, Path.GetDirectoryName(withDirs)));

            Assert.False(File.Exists(onlyFiles));
            // FILES_ONLY removes the file but leaves its now-empty folder in place.
            Assert.True(Directory.Exists(Path.GetDirectoryName(onlyFiles)));
            Assert.False(Directory.Exists(Path.GetDirectoryName(withDirs)));
            // When uploaded into an existing remote folder, the source folder lands there under
            // its own name.
            Assert.True(File.Exists(Path.Combine(Stand.Remote, remote, "two", "g.txt")));
        }

        [Fact]
        public void ManifestAndPreCalculatedJobSizeAreReported()
        {
            var src = Stand.NewFolder();
            var a = Stand.MakeFile(src, "m1.bin", 100);
            var b = Stand.MakeFile(src, "m2.bin", 250);
            var manifestDir = Path.Combine(src, "manifest dir");
            // The manifest path is a folder with a space in its name; the library picks the
            // manifest file's name inside it, which is why only a prefix is checked.
            var xp = new XferParams { preCalculateJobSize = true, fileManifestFormat = FileManifestFormat.TEXT, fileManifestPath = manifestDir };

            var r = Stand.Run(Stand.Upload(xp, RemoteFolder(), a, b));

            Assert.Equal(2UL, r.Last.PreCalcTotalFiles);
            // 100 + 250 = 350 bytes, counted before the transfer starts.
            Assert.Equal(350UL, r.Last.PreCalcTotalBytes);
            Assert.StartsWith(manifestDir, r.Last.ManifestFilePath);
            // A TEXT manifest lists each sent source path on its own line, in the order given.
            Assert.Equal(new[] { a, b }, File.ReadAllLines(r.Last.ManifestFilePath));
        }

        [Fact]
        public void RatesAndPolicyReachTheSession()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "r.bin", 10);

            var high = Stand.Run(Stand.Upload(new XferParams { targetRateKbps = 5000, minimumRateKbps = 1000, policy = Policy.HIGH }, RemoteFolder(), file));
            Assert.Equal(5000UL, high.Last.TargetRateKbps);
            Assert.Equal(1000UL, high.Last.MinRateKbps);
            Assert.Equal(Policy.HIGH, high.Last.Policy);

            // Setting only a policy is enough for LOW and FIXED to be reported.
            Assert.Equal(Policy.LOW, Stand.Run(Stand.Upload(new XferParams { policy = Policy.LOW }, RemoteFolder(), file)).Last.Policy);
            Assert.Equal(Policy.FIXED, Stand.Run(Stand.Upload(new XferParams { policy = Policy.FIXED }, RemoteFolder(), file)).Last.Policy);
        }

        [Fact]
        public void JobAndSessionListenersComeAndGo()
        {
            var src = Stand.NewFolder();
            // 40000 bytes at 800 kbps take about 0.4 s, long enough to add and remove job
            // listeners while the session runs.
            var file = Stand.MakeFile(src, "l.bin", 40000);
            var atStart = new Recorder();
            var added = new Recorder();
            var removed = new Recorder();
            var everySession = new Recorder();
            Stand.Manager.addListener(everySession);
            var gone = new Recorder();
            Stand.Manager.addListener(gone);
            // A listener removed before any session starts must receive nothing.
            Stand.Manager.removeListener(gone);

            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 800 }, RemoteFolder(), file), atStart);
            // A listener added after the job has started still receives its later events,
            // including SESSION_STOP.
            Stand.Manager.addJobListener(id, added);
            Stand.Manager.addJobListener(id, removed);
            Stand.Manager.removeJobListener(id, removed);
            atStart.WaitEnd();
            added.WaitEnd();
            everySession.WaitEnd();
            Stand.Manager.removeListener(everySession);

            Assert.Contains(TransferEvent.SESSION_STOP, added.Kinds);
            Assert.Empty(removed.Kinds);
            Assert.Empty(gone.Kinds);
            // Other sessions may run at the same time, so the every-session listener is filtered
            // by id before it is compared with the listener given at start.
            Assert.Equal(atStart.Kinds, everySession.Events.Where(x => x.Item2.Id == id).Select(x => x.Item1));
        }

        [Fact]
        public void SessionStatsByIdCookieAndList()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "s.bin", 40000);
            var r = new Recorder();
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 800, cookie = "stats-cookie" }, RemoteFolder(), file), r);
            // Waiting for FILE_START ensures the session is past connecting when it is queried.
            r.WaitFor(TransferEvent.FILE_START);

            Assert.Contains(id, Stand.Manager.getSessionIDList().Cast<string>());
            Assert.Equal(SessionState.TRANSFERRING, Stand.Manager.getSessionStats(id).State);
            Assert.Equal(id, Stand.Manager.getSessionStatsByCookie("stats-cookie").Id);
            r.WaitEnd();
            // Once the session has ended, its id is no longer listed.
            Assert.DoesNotContain(id, Stand.Manager.getSessionIDList().Cast<string>());
        }

        [Fact]
        public void SetRateChangesARunningTransfer()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "rate.bin", 400000);
            var r = new Recorder();
            var watch = Stopwatch.StartNew();
            // At 100 kbps the 400000 bytes would take 32 s, so finishing in time requires setRate
            // to take effect.
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 100 }, RemoteFolder(), file), r);
            r.WaitFor(TransferEvent.FILE_START);

            // The new target is 50000 kbps with a minimum of 10, under the FIXED policy.
            Stand.Manager.setRate(id, 50000, 10, Policy.FIXED);
            r.WaitEnd();

            Assert.Contains(TransferEvent.RATE_MODIFICATION, r.Kinds);
            Assert.Equal(50000UL, r.Last.TargetRateKbps);
            Assert.Equal(Policy.FIXED, r.Last.Policy);
            // The 15 s bound allows some slack but is well below the 32 s that the original rate
            // would need.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "400 kB at 100 kbps would take 32 s");
        }

        [Fact]
        public void CancelFailsTheSessionAndStopEndsItAfterTheCurrentFile()
        {
            var src = Stand.NewFolder();
            var first = Stand.MakeFile(src, "c1.bin", 30000);
            var second = Stand.MakeFile(src, "c2.bin", 30000);

            var cancelled = new Recorder();
            // 30000 bytes at 100 kbps take about 2.4 s, so the cancel arrives during the file.
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 100 }, RemoteFolder(), first), cancelled);
            cancelled.WaitFor(TransferEvent.FILE_START);
            Stand.Manager.cancelTransfer(id);
            cancelled.WaitEnd();
            // A cancel ends the session as failed, with SESSION_ERROR as the last event.
            Assert.Equal(TransferEvent.SESSION_ERROR, cancelled.Kinds.Last());
            Assert.Equal(SessionState.FAILED, cancelled.Last.State);

            var stopped = new Recorder();
            var remote = RemoteFolder();
            // At 400 kbps each file takes about 0.6 s; stopping during the first lets c1 finish,
            // and c2 is never sent.
            id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 400 }, remote, first, second), stopped);
            stopped.WaitFor(TransferEvent.FILE_START);
            Stand.Manager.stopTransfer(id);
            stopped.WaitEnd();
            Assert.Equal(TransferEvent.SESSION_STOP, stopped.Kinds.Last());
            Assert.True(File.Exists(Path.Combine(Stand.Remote, remote, "c1.bin")));
            Assert.False(File.Exists(Path.Combine(Stand.Remote, remote, "c2.bin")));
        }

        [Fact]
        public void PersistentSessionTakesSourcesUntilLocked()
        {
            var src = Stand.NewFolder();
            var whole = Stand.MakeFile(src, "p1-é.bin", 2000);
            var ranged = Stand.MakeFile(src, "p2.bin", 2000);
            var remote = RemoteFolder();
            var r = new Recorder();
            // A persistent order is given no files, and its sources are added while it runs.
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { persist = true }, null), r);
            // Sources are added only after SESSION_START.
            r.WaitFor(TransferEvent.SESSION_START);

            Stand.Manager.addSource(id, whole, remote + "/p1-é.bin");
            // The range 500 to 1500 gives a remote file of 1500 bytes; the assertions check its
            // length and that bytes 500 to 1499 match the source, and leave the first 500
            // unchecked.
            Stand.Manager.addSource(id, ranged, remote + "/p2.bin", 500, 1500);
            Stand.Manager.lockPersistentSession(id);
            var refused = Assert.Throws<FaspManagerException>(() => Stand.Manager.addSource(id, whole, remote + "/p3.bin"));
            // After locking, addSource is refused with a message that names the command
            // stopWhenIdle; the session then ends once the added sources are done.
            Assert.Contains("Cannot add source path after invoking command stopWhenIdle", refused.Message);
            r.WaitEnd();

            Assert.Equal(TransferEvent.SESSION_STOP, r.Kinds.Last());
            Assert.Equal(File.ReadAllBytes(whole), File.ReadAllBytes(Path.Combine(Stand.Remote, remote, "p1-é.bin")));
            var part = File.ReadAllBytes(Path.Combine(Stand.Remote, remote, "p2.bin"));
            Assert.Equal(1500, part.Length);
            Assert.Equal(File.ReadAllBytes(ranged).Skip(500).Take(1000), part.Skip(500));
        }

        [Fact]
        public void ServerSessionsUsePortFileAndReachEverySessionListeners()
        {
            var portFile = Norbenor.Transfer.Environment.getPortFilePath();
            Stand.Manager.listenForServerSessions(true);
            // Listening for server sessions writes the management port, as text, to the port file.
            Assert.Equal(Norbenor.Transfer.Environment.getManagementPort().ToString(), File.ReadAllText(portFile));

            var everySession = new Recorder();
            Stand.Manager.addListener(everySession);
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "srv.bin", 100);
            var remote = RemoteFolder();
            // ascp is started directly, with the port read from the file, so the session is
            // initiated outside the manager; -u carries a job id that the manager never issued.
            var ascp = Process.Start(new ProcessStartInfo(Stand.Ascp, "-M" + File.ReadAllText(portFile) + " -uelsewhere \"" + file + "\" peer@localhost:" + remote) { UseShellExecute = false });
            // The wait is bounded at 30 s so a hung process cannot stall the test forever.
            ascp.WaitForExit(30000);
            everySession.WaitEnd();
            Stand.Manager.removeListener(everySession);
            Stand.Manager.listenForServerSessions(false);

            // Turning off listening removes the port file.
            Assert.False(File.Exists(portFile));
            // The session is flagged as other-initiated, and its user is taken from
            // peer@localhost.
            Assert.True(everySession.Last.OtherInitiated);
            Assert.Equal("peer", everySession.Last.User);
            Assert.True(File.Exists(Path.Combine(Stand.Remote, remote, "srv.bin")));
        }

        /// <summary>
        /// The process id of the ascp that runs the job, found by its -u argument.
        /// </summary>
        static int? AscpOf(string id)
        {
            // Only the numeric entries under /proc are processes.
            foreach (var dir in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(x => x.All(char.IsDigit)))
            {
                try
                {
                    // cmdline holds the arguments separated by NUL bytes; "-u" and the id form one
                    // argument, so a plain substring search finds it. The first match wins.
                    if (File.ReadAllText("/proc/" + dir + "/cmdline").Contains("-u" + id)) return int.Parse(dir);
                }
                catch (IOException) { }
            }
            return null;
        }

        [Fact]
        public void AscpEndingWithoutDoneFailsTheSession()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "k.bin", 40000);
            var r = new Recorder();
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 100 }, RemoteFolder(), file), r);
            r.WaitFor(TransferEvent.FILE_START);

            // Killing ascp mid-file means it never reports that it is done.
            Process.GetProcessById(AscpOf(id).Value).Kill();
            r.WaitEnd();

            Assert.Equal(TransferEvent.SESSION_ERROR, r.Kinds.Last());
            Assert.Equal("ascp terminated prematurely", r.Last.ErrorDescription);
        }

        [Fact]
        public void DestroyCancelsSessionsStopsListeningAndRemovesThePortFile()
        {
            var src = Stand.NewFolder();
            var file = Stand.MakeFile(src, "x.bin", 40000);
            var r = new Recorder();
            var remote = RemoteFolder();
            // Listening is turned on so the test can show that destroy removes the port file.
            Stand.Manager.listenForServerSessions(true);
            var id = Stand.Manager.startTransfer(Stand.Upload(new XferParams { targetRateKbps = 100 }, remote, file), r);
            r.WaitFor(TransferEvent.FILE_START);
            // The port is read before destroy so that the refused connection below targets the old
            // manager.
            var port = Norbenor.Transfer.Environment.getManagementPort();

            FaspManager.destroy();
            // Polls up to 100 times every 100 ms, about 10 s in all, for the job's ascp to exit.
            for (int i = 0; i < 100 && AscpOf(id) != null; i++) Thread.Sleep(100);

            Assert.Null(AscpOf(id));
            // At 100 kbps the 40000 bytes need about 3.2 s, so a short remote file shows the
            // transfer was cut off.
            Assert.True(new FileInfo(Path.Combine(Stand.Remote, remote, "x.bin")).Length < 40000);
            Assert.False(File.Exists(Norbenor.Transfer.Environment.getPortFilePath()));
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
            // getInstance starts a new manager, leaving a running one for the tests that follow.
            Assert.True(FaspManager.getInstance().isRunning());
        }

        [Fact]
        public void DebugAddsDDAndTheTraceSourceLogsTheLaunch()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            var trace = Stand.Manager.getTraceSource();
            // The level is set to All so that the launch line is logged.
            trace.Switch.Level = SourceLevels.All;
            trace.Listeners.Add(listener);
            Stand.Manager.enableFaspDebug(true);
            try
            {
                var src = Stand.NewFolder();
                Stand.Run(Stand.Upload(new XferParams(), RemoteFolder(), Stand.MakeFile(src, "dbg.bin", 10)));
            }
            finally
            {
                // Debug is turned off and the listener removed in finally, so later launches
                // neither carry -DD nor write to this log.
                Stand.Manager.enableFaspDebug(false);
                trace.Listeners.Remove(listener);
            }
            // The listener is flushed so all buffered text is in the StringWriter before it is
            // read.
            listener.Flush();
            Assert.Contains("ascp.exe -DD -q -M", log.ToString());
        }
    }
}
