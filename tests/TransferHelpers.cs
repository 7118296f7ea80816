/*
 * Supports the transfer tests with two helpers: Recorder, a FileTransferListener that logs every
 * event with its stats and signals when a session stops or fails, and Stand, which sets up a
 * temporary root with a remote folder, points the environment at it and builds and runs upload
 * orders. Stand's static constructor runs before any of its members is used, so the variables are
 * set before Manager first reaches the library. The assembly attribute runs every test in turn, so
 * tests share the one root, the environment and port 8088 without overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Norbenor.Transfer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Records what a listener hears and signals the end of the session.
    /// </summary>
    class Recorder : FileTransferListener
    {
        /// <summary>
        /// Each entry keeps the event with the session and file stats that came with it. Every read
        /// and write takes a lock on this list, because WaitFor reads it while the session is still
        /// adding events.
        /// </summary>
        public readonly List<Tuple<TransferEvent, SessionStats, FileStats>> Events = new List<Tuple<TransferEvent, SessionStats, FileStats>>();
        /// <summary>
        /// A ManualResetEvent stays set once the session has ended, so later WaitEnd calls return
        /// at once.
        /// </summary>
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        /// <summary>
        /// Optional hook, called after the event is recorded and before the end signal is set.
        /// </summary>
        public Action<TransferEvent, SessionStats> OnEvent;

        public void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats)
        {
            lock (Events) Events.Add(Tuple.Create(evnt, sessionStats, fileStats));
            if (OnEvent != null) OnEvent(evnt, sessionStats);
            // A stop and an error both end the session, so WaitEnd returns in either case and the
            // test checks which one it got.
            if (evnt == TransferEvent.SESSION_STOP || evnt == TransferEvent.SESSION_ERROR) Ended.Set();
        }

        public List<TransferEvent> Kinds
        {
            // Returns a copy, so the caller can go through it without holding the lock.
            get { lock (Events) return Events.Select(x => x.Item1).ToList(); }
        }

        public SessionStats Last
        {
            // Throws InvalidOperationException if nothing has been heard yet, since Last on an
            // empty sequence throws.
            get { lock (Events) return Events.Last().Item2; }
        }

        public void WaitEnd()
        {
            Assert.True(Ended.WaitOne(30000), "the session did not end");
        }

        public void WaitFor(TransferEvent evnt)
        {
            // Polls every 20 ms and fails after 30 seconds. It searches the whole history, so an
            // event heard before the call also counts.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!Kinds.Contains(evnt))
            {
                Assert.True(DateTime.Now < deadline, "no " + evnt);
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Puts the transfer stand-in built beside the tests on PATH, with the folder Remote as its
    /// remote host.
    /// </summary>
    static class Stand
    {
        /// <summary>
        /// A fresh GUID folder, so files left by an earlier run do not clash with this one.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "norbenor-tests", Guid.NewGuid().ToString());
        public static readonly string Remote = Path.Combine(Root, "remote");
        public static readonly string Ascp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ascp.exe");

        static Stand()
        {
            Directory.CreateDirectory(Remote);
            System.Environment.SetEnvironmentVariable("ASCP_REMOTE_ROOT", Remote);
            // The library finds ascp.exe on PATH when it is first used.
            System.Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH"));
        }

        public static FaspManager Manager
        {
            get { return FaspManager.getInstance(); }
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes.
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string MakeFile(string dir, string name, int size)
        {
            var path = Path.Combine(dir, name);
            // Creates any subfolders that a name such as "a/b.mp4" asks for.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            // The generator is seeded with the size, so every file of the same size gets the same
            // bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static JobOrder Upload(XferParams xferParams, string remotePath, params string[] files)
        {
            var local = new LocalFileLocation();
            foreach (var f in files) local.addPath(f);
            // Host and credentials are fixed. A null remotePath leaves the remote location with no
            // path at all.
            var remote = new RemoteFileLocation("localhost", "tester", "secret");
            if (remotePath != null) remote.addPath(remotePath);
            return new JobOrder(local, remote, xferParams);
        }

        /// <summary>
        /// Uploads and waits for the end of the session.
        /// </summary>
        public static Recorder Run(JobOrder order)
        {
            var recorder = new Recorder();
            // The recorder is registered as the session's listener, and WaitEnd then blocks for up
            // to 30 seconds.
            Manager.startTransfer(order, recorder);
            recorder.WaitEnd();
            return recorder;
        }
    }
}
