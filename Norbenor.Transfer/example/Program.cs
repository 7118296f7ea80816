/*
 * Parses the arguments into a local and a remote location and starts one transfer through the
 * FaspManager singleton, with a new Program as its listener. The main thread then blocks on the
 * reset event until the listener sees a session error or stop. The manager is destroyed only after
 * that wait.
 */
using System;
using System.Linq;
using System.Threading;
using Norbenor.Transfer;

namespace Norbenor.Transfer.Example
{
    /// <summary>
    /// Uploads or downloads the paths on its command line and prints each event:
    ///   example.exe [--ascp PATH] upload FILE... user@host:DEST
    ///   example.exe [--ascp PATH] download user@host:SRC DEST
    /// The password comes from NORBENOR_PASSWORD.
    /// </summary>
    class Program : FileTransferListener
    {
        static readonly ManualResetEvent ended = new ManualResetEvent(false);
        static int exitCode;

        static int Main(string[] args)
        {
            var words = args.ToList();
            int ascp = words.IndexOf("--ascp");
            if (ascp >= 0)
            {
                Environment.setFaspScpPath(System.IO.Path.GetFullPath(words[ascp + 1]));
                // The option and its path are removed together, so the remaining positions match
                // the usage line.
                words.RemoveRange(ascp, 2);
            }
            if (words.Count < 3 || (words[0] != "upload" && words[0] != "download"))
            {
                Console.Error.WriteLine("usage: example [--ascp PATH] upload FILE... user@host:DEST | download user@host:SRC DEST");
                return 2;
            }

            bool upload = words[0] == "upload";
            string spec = upload ? words.Last() : words[1];
            // For u@h:/in, at is 1 and colon is 3, giving host "h", user "u" and path "/in".
            int at = spec.IndexOf('@'), colon = spec.IndexOf(':', at + 1);
            var remote = new RemoteFileLocation(spec.Substring(at + 1, colon - at - 1), spec.Substring(0, at),
                System.Environment.GetEnvironmentVariable("NORBENOR_PASSWORD") ?? "");
            remote.addPath(spec.Substring(colon + 1));
            var local = new LocalFileLocation();
            // For upload, the files are every word between the verb and the last word; for
            // download, every word after the remote spec.
            foreach (var path in upload ? words.Skip(1).Take(words.Count - 2) : words.Skip(2))
                local.addPath(path);

            var order = upload ? new JobOrder(local, remote, new XferParams()) : new JobOrder(remote, local, new XferParams());
            FaspManager.getInstance().startTransfer(order, new Program());
            // exitCode stays 0 unless a SESSION_ERROR arrives before the wait ends.
            ended.WaitOne();
            FaspManager.destroy();
            return exitCode;
        }

        public void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats)
        {
            // A null fileStats marks a session-level event, so only the session total is printed.
            if (fileStats == null)
                Console.WriteLine("{0}: {1} bytes in all", evnt, sessionStats.TotalWrittenBytes);
            else
                Console.WriteLine("{0}: {1} {2} of {3} bytes", evnt, fileStats.name, fileStats.writtenBytes, fileStats.sizeBytes);

            if (evnt == TransferEvent.SESSION_ERROR)
            {
                Console.WriteLine("Failed: " + sessionStats.ErrorDescription);
                exitCode = 1;
                ended.Set();
            }
            else if (evnt == TransferEvent.SESSION_STOP)
                ended.Set();
        }
    }
}
