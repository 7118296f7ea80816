// Stand-in for the ascp transfer tool and for the remote host, which here is this machine.
// It reads the command line that Norbenor.Transfer builds, reports to the library's management
// port (-M) in the FASPMGR 2 format, and copies the files itself, paced at the target rate.
// Remote paths resolve under the folder named by ASCP_REMOTE_ROOT (the working folder when unset).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AscpStandIn
{
    class Program
    {
        // The modelled link: rates given in percent (-wf) are shares of it.
        const long LinkKbps = 1000000;
        const int CodeFileNotFound = 2, CodeFileWrite = 3, CodeCancelled = 4;

        class Job
        {
            public string Source, Destination;
            public long StartByte, EndByte;
        }

        static readonly Regex RemoteSpec = new Regex(@"^([^@:/\\]*)@([^:/\\]*)(?::(.*))?$");

        static string root = Environment.GetEnvironmentVariable("ASCP_REMOTE_ROOT") ?? Directory.GetCurrentDirectory();
        static string userStr = "", user = "", host = "", policy = "Fixed", manifestPath;
        static long targetKbps = 10000, minKbps;
        static int udpPort = 33001;
        static bool encryption = true, high, autoDetect, createDirs, preserveDates, preCalc, removeSource,
            removeEmptyDirs, persistent, upload = true, debug;
        static readonly List<string> excludes = new List<string>();
        static readonly HashSet<string> overwrite = new HashSet<string>();
        static readonly List<string> positional = new List<string>();

        static Socket mgmt;
        static readonly object sendLock = new object();
        static readonly Queue<Job> queue = new Queue<Job>();
        static volatile bool cancelled, stopAfterFile, linger, ended;
        static string sessionId = Guid.NewGuid().ToString();
        static readonly Stopwatch elapsed = Stopwatch.StartNew();
        static readonly Stopwatch paceClock = new Stopwatch();
        static long paceBytes, totalBytes;
        static readonly List<string> manifest = new List<string>();

        static int Main(string[] args)
        {
            int port = ParseArgs(args);
            mgmt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            mgmt.Connect("127.0.0.1", port);
            new Thread(ReadManagement) { IsBackground = true }.Start();

            var jobs = Plan();
            string direction = upload ? "Send" : "Receive";
            Send("INIT", "UserStr", userStr, "Direction", direction, "Host", host, "User", user,
                "Rate", RateKbps(targetKbps), "MinRate", RateKbps(minKbps), "Adaptive", policy,
                "Priority", high ? "1" : "2");

            // Port and Encryption are only reported: the stub opens no UDP socket and copies files
            // on the local disk. The real tool sends the data over UDP to the remote host,
            // encrypted unless -T is given.
            var session = new List<string> { "SessionId", sessionId, "Direction", direction, "Host", host, "User", user,
                "Encryption", encryption ? "Yes" : "No", "Port", udpPort.ToString(),
                "Cookie", Environment.GetEnvironmentVariable("NORBENOR_SCP_COOKIE") ?? "",
                "Token", Environment.GetEnvironmentVariable("NORBENOR_SCP_TOKEN") ?? "" };
            // The real tool reports a measured bandwidth here; the stub always reports the fixed
            // LinkKbps.
            if (autoDetect) session.AddRange(new[] { "BWMeasurement", LinkKbps.ToString() });
            if (preCalc)
            {
                var files = jobs.SelectMany(x => FilesOf(x.Source)).ToList();
                session.AddRange(new[] { "PreTransferFiles", files.Count.ToString(),
                    "PreTransferBytes", files.Sum(x => new FileInfo(x).Length).ToString() });
            }
            Send("SESSION", session.ToArray());

            paceClock.Start();
            if (persistent)
            {
                Job job;
                while ((job = NextQueued()) != null)
                    Transfer(job.Source, job.Destination, job.StartByte, job.EndByte);
            }
            else
            {
                foreach (var job in jobs)
                    Transfer(job.Source, job.Destination, 0, 0);
            }

            if (cancelled)
            {
                Send("ERROR", "Code", CodeCancelled.ToString(), "Description", "Cancelled by user");
                ended = true;
                mgmt.Close();
                return 1;
            }

            // Loss is always 0 and TransferBytes equals FileBytes, because no network is used. The
            // real tool reports measured loss and counts bytes on the wire apart from file bytes.
            var done = new List<string> { "TransferBytes", totalBytes.ToString(), "FileBytes", totalBytes.ToString(),
                "Elapsedusec", (elapsed.ElapsedTicks * 1000000 / Stopwatch.Frequency).ToString(), "Loss", "0" };
            if (manifestPath != null)
            {
                string file = Path.Combine(manifestPath, "norbenor-transfer-" + sessionId + ".txt");
                Directory.CreateDirectory(manifestPath);
                File.WriteAllLines(file, manifest);
                done.AddRange(new[] { "ManifestFile", file });
            }
            Send("DONE", done.ToArray());
            ended = true;
            mgmt.Close();
            return 0;
        }

        static int ParseArgs(string[] args)
        {
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // The values of -L, -R and -i are skipped unused; the real tool takes them as the
                // local and remote log folders and a key file.
                if (a == "-L" || a == "-R" || a == "-i") i++;
                else if (a == "-o") ParseOptions(args[++i]);
                else if (a == "-DD") debug = true;
                else if (a == "-T") encryption = false;
                else if (a == "-Q") policy = "Adaptive";
                else if (a == "-QQ") policy = "Trickle";
                else if (a == "-U1") high = true;
                else if (a == "-wf") autoDetect = true;
                else if (a == "-d") createDirs = true;
                else if (a == "-p") preserveDates = true;
                else if (a.StartsWith("-M")) port = int.Parse(a.Substring(2));
                else if (a.StartsWith("-O")) udpPort = int.Parse(a.Substring(2));
                else if (a.StartsWith("-u")) userStr = a.Substring(2);
                else if (a.StartsWith("-E")) excludes.Add(a.Substring(2));
                else if (a.StartsWith("-l")) targetKbps = ParseRate(a.Substring(2));
                else if (a.StartsWith("-m")) minKbps = ParseRate(a.Substring(2));
                else if (a.StartsWith("-")) continue; // -q, -P, -k, -Z: accepted, nothing to do here
                else positional.Add(a);
            }
            return port;
        }

        static long ParseRate(string value)
        {
            long rate = long.Parse(value.TrimEnd('%'));
            return value.EndsWith("%") ? rate * LinkKbps / 100 : rate;
        }

        static string RateKbps(long kbps)
        {
            return autoDetect ? (kbps * 100 / LinkKbps).ToString() : kbps.ToString();
        }

        static void ParseOptions(string options)
        {
            foreach (var option in options.Split(','))
            {
                var kv = option.Split(new[] { '=' }, 2);
                string value = kv.Length > 1 ? kv[1].Trim('"') : "";
                switch (kv[0])
                {
                    case "Overwrite": overwrite.Add(value); break;
                    case "PreCalculateJobSize": preCalc = value.Equals("yes", StringComparison.OrdinalIgnoreCase); break;
                    case "FileManifest": if (value == "text" && manifestPath == null) manifestPath = Directory.GetCurrentDirectory(); break;
                    case "FileManifestPath": manifestPath = value; break;
                    case "RemoveAfterTransfer": removeSource = value == "yes"; break;
                    case "RemoveEmptyDirectories": removeEmptyDirs = value == "yes"; break;
                    case "Keepalive": persistent = value == "yes"; break;
                    case "Mode": upload = value == "send"; break;
                }
            }
        }

        /// <summary>
        /// Sources and destination from the command line, as scp places them: into an existing
        /// folder, or a single source under the destination's own name.
        /// </summary>
        static List<Job> Plan()
        {
            string dest = positional.Last();
            var sources = positional.Take(positional.Count - 1).ToList();
            if (!persistent) upload = RemoteSpec.IsMatch(dest);
            Match remote = RemoteSpec.Match(upload || persistent ? dest : sources[0]);
            user = remote.Groups[1].Value;
            host = remote.Groups[2].Value;
            if (persistent) return new List<Job>();

            dest = Resolve(dest, upload);
            return sources.Select(s => Resolve(s, !upload)).Select(s => new Job
            {
                Source = s,
                Destination = Directory.Exists(dest) || sources.Count > 1 ? Path.Combine(dest, Path.GetFileName(s.TrimEnd('/', '\\'))) : dest
            }).ToList();
        }

        static string Resolve(string path, bool remote)
        {
            if (!remote) return path;
            var m = RemoteSpec.Match(path);
            return Path.Combine(root, m.Success ? m.Groups[3].Value : path);
        }

        static Job NextQueued()
        {
            lock (queue)
            {
                while (queue.Count == 0 && !cancelled && !stopAfterFile && !linger)
                    Monitor.Wait(queue);
                if (cancelled || stopAfterFile || queue.Count == 0) return null;
                return queue.Dequeue();
            }
        }

        static IEnumerable<string> FilesOf(string path)
        {
            if (Excluded(path)) return new string[0];
            if (Directory.Exists(path)) return Directory.GetFileSystemEntries(path).SelectMany(FilesOf);
            return File.Exists(path) ? new[] { path } : new string[0];
        }

        static bool Excluded(string path)
        {
            string name = Path.GetFileName(path.TrimEnd('/', '\\'));
            return excludes.Any(p => Regex.IsMatch(name, "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
        }

        static void Transfer(string src, string dst, long startByte, long endByte)
        {
            if (cancelled || stopAfterFile || Excluded(src)) return;
            if (Directory.Exists(src))
            {
                Directory.CreateDirectory(dst);
                foreach (var entry in Directory.GetFileSystemEntries(src))
                    Transfer(entry, Path.Combine(dst, Path.GetFileName(entry)), 0, 0);
                if (removeEmptyDirs && !cancelled && Directory.GetFileSystemEntries(src).Length == 0)
                    Directory.Delete(src);
                return;
            }

            string local = upload ? src : dst;
            if (!File.Exists(src))
            {
                Send("FILEERROR", "File", local, "Code", CodeFileNotFound.ToString(), "Description", "No such file: " + src);
                return;
            }
            var info = new FileInfo(src);
            bool range = startByte != 0 || endByte != 0;
            if (!range && !ShouldWrite(info, new FileInfo(dst))) return;

            long from = startByte, to = endByte > 0 ? Math.Min(endByte, info.Length) : info.Length, written = 0;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(dst));
                if (!Directory.Exists(dir) && createDirs) Directory.CreateDirectory(dir);
                using (var input = File.OpenRead(src))
                using (var output = new FileStream(dst, range ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
                {
                    input.Seek(from, SeekOrigin.Begin);
                    output.Seek(from, SeekOrigin.Begin);
                    var buffer = new byte[65536];
                    var lastStats = Stopwatch.StartNew();
                    Stats("STATS", local, info.Length, from, written);
                    while (from + written < to)
                    {
                        if (cancelled) return;
                        int chunk = (int)Math.Min(Math.Max(1024, Math.Min(buffer.Length, Interlocked.Read(ref targetKbps) * 1000 / 8 / 20)), to - from - written);
                        int n = input.Read(buffer, 0, chunk);
                        output.Write(buffer, 0, n);
                        written += n;
                        Interlocked.Add(ref totalBytes, n);
                        Pace(n);
                        if (lastStats.ElapsedMilliseconds >= 100)
                        {
                            Stats("STATS", local, info.Length, from, written);
                            lastStats.Restart();
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Send("FILEERROR", "File", local, "Code", CodeFileWrite.ToString(), "Description", e.Message);
                return;
            }

            if (preserveDates)
            {
                File.SetLastWriteTimeUtc(dst, info.LastWriteTimeUtc);
                File.SetLastAccessTimeUtc(dst, info.LastAccessTimeUtc);
            }
            Stats("STOP", local, info.Length, from, written);
            manifest.Add(local);
            if (removeSource) File.Delete(src);
        }

        /// <summary>
        /// Overwrite=always|diff|older|never; diff, the default, overwrites a file whose size or
        /// time differs, older one that is not newer than the source.
        /// </summary>
        static bool ShouldWrite(FileInfo src, FileInfo dst)
        {
            if (!dst.Exists || overwrite.Contains("always")) return true;
            if (overwrite.Contains("never")) return false;
            bool different = src.Length != dst.Length || Seconds(src.LastWriteTimeUtc) != Seconds(dst.LastWriteTimeUtc);
            bool notNewer = Seconds(dst.LastWriteTimeUtc) <= Seconds(src.LastWriteTimeUtc);
            if (overwrite.Contains("older"))
                return overwrite.Contains("diff") ? different && notNewer : notNewer;
            return different;
        }

        static long Seconds(DateTime time)
        {
            return time.Ticks / TimeSpan.TicksPerSecond;
        }

        static void Stats(string type, string file, long size, long startByte, long written)
        {
            Send(type, "File", file, "Size", size.ToString(), "StartByte", startByte.ToString(),
                "Written", written.ToString(), "Bytescont", (startByte + written).ToString(),
                "FileBytes", Interlocked.Read(ref totalBytes).ToString(), "TransferBytes", Interlocked.Read(ref totalBytes).ToString());
        }

        /// <summary>
        /// Sleeps while the bytes sent since the last rate change run ahead of the target rate.
        /// </summary>
        static void Pace(int bytes)
        {
            double ahead;
            lock (paceClock)
            {
                paceBytes += bytes;
                long kbps = targetKbps;
                if (kbps <= 0) return;
                ahead = paceBytes * 8.0 / 1000 / kbps - paceClock.Elapsed.TotalSeconds;
            }
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        static void ReadManagement()
        {
            var bytes = new byte[4096];
            string buffer = "";
            int n;
            try
            {
                while ((n = mgmt.Receive(bytes)) > 0)
                {
                    buffer += Encoding.UTF8.GetString(bytes, 0, n);
                    int end;
                    while ((end = buffer.IndexOf("\n\n")) >= 0)
                    {
                        Handle(buffer.Substring(0, end));
                        buffer = buffer.Substring(end + 2);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            // Unless this side ended the session, the manager closed the connection: it is over.
            if (!ended) Environment.Exit(2);
        }

        static void Handle(string message)
        {
            if (debug) Console.Error.WriteLine("ascp: received\n" + message);
            var fields = new Dictionary<string, string>();
            foreach (var line in message.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string value;
            switch (fields.TryGetValue("Type", out value) ? value : "")
            {
                case "RATE":
                    lock (paceClock)
                    {
                        targetKbps = long.Parse(fields["Rate"]);
                        minKbps = long.Parse(fields["MinRate"]);
                        policy = fields["Adaptive"];
                        paceBytes = 0;
                        paceClock.Restart();
                    }
                    Send("NOTIFICATION", "Rate", fields["Rate"], "MinRate", fields["MinRate"], "Adaptive", policy);
                    break;
                case "CANCEL":
                    cancelled = true;
                    break;
                case "DONE":
                    if (fields.TryGetValue("Operation", out value) && value == "Linger") linger = true;
                    else stopAfterFile = true;
                    break;
                case "START":
                    var job = new Job { Source = Resolve(fields["Source"], !upload), Destination = Resolve(fields["Destination"], upload) };
                    if (fields.TryGetValue("FileBytes", out value))
                    {
                        var range = value.Split(':');
                        job.StartByte = range[0].Length > 0 ? long.Parse(range[0]) : 0;
                        job.EndByte = range[1].Length > 0 ? long.Parse(range[1]) : 0;
                    }
                    lock (queue) queue.Enqueue(job);
                    break;
                case "STOP":
                    lock (queue)
                    {
                        var kept = queue.Where(x => x.Source != Resolve(fields["Source"], !upload)).ToList();
                        queue.Clear();
                        kept.ForEach(queue.Enqueue);
                    }
                    break;
            }
            lock (queue) Monitor.PulseAll(queue);
        }

        static void Send(string type, params string[] fields)
        {
            var text = new StringBuilder("FASPMGR 2\nType: " + type + "\n");
            for (int i = 0; i + 1 < fields.Length; i += 2)
                text.Append(fields[i]).Append(": ").Append(fields[i + 1]).Append('\n');
            text.Append('\n');
            if (debug) Console.Error.WriteLine("ascp: sent\n" + text);
            lock (sendLock)
                mgmt.Send(Encoding.UTF8.GetBytes(text.ToString()));
        }
    }
}
