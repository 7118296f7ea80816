/*
 * These tests exercise error paths of the shared manager that Stand provides. One writes
 * management protocol text straight to the manager's socket in pieces. Another holds the
 * management port open so that a fresh start fails. Others run uploads and record their events
 * with a Recorder, or call manager commands with ids that are unknown or belong to a finished
 * session. Listeners added to the shared manager are removed in finally blocks, so later tests
 * don't feed them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Norbenor.Transfer;
using Xunit;

namespace Tests
{
    // The rules and error paths that the library's jobs rest on.
    public class LibraryErrorPathTests
    {
        [Fact]
        public void ManagementMessagesSplitOverReadsAreJoined()
        {
            // A listener added to the manager, rather than to one job, also receives sessions the
            // manager did not start, such as this hand-written one.
            var everySession = new Recorder();
            Stand.Manager.addListener(everySession);
            try
            {
                using (var client = new TcpClient("127.0.0.1", Norbenor.Transfer.Environment.getManagementPort()))
                {
                    var stream = client.GetStream();
                    // Each piece ends mid-field: "User" and "Str: split" join into the header
                    // UserStr, "élève" is split between two writes, and the blank line ending the
                    // first message arrives in the same write as the start of the second.
                    foreach (var part in new[] { "FASPMGR 2\nType: INIT\nUser", "Str: split\nUser: é", "lève\n\nFASPMGR 2\nType: ERROR\nCo", "de: 7\nDescription: broken\n\n" })
                    {
                        var bytes = Encoding.UTF8.GetBytes(part);
                        stream.Write(bytes, 0, bytes.Length);
                        // The pause makes the pieces likely to reach the manager as separate reads
                        // rather than one.
                        Thread.Sleep(200);
                    }
                    everySession.WaitEnd();
                }
            }
            finally
            {
                Stand.Manager.removeListener(everySession);
            }

            // INIT is reported as CONNECTING and ERROR as SESSION_ERROR; getting exactly these two
            // events shows that no message was lost or cut into extra ones.
            Assert.Equal(new[] { TransferEvent.CONNECTING, TransferEvent.SESSION_ERROR }, everySession.Kinds.ToArray());
            // User is "élève" and not "split", so the joined name UserStr is not read as User.
            Assert.Equal("élève", everySession.Events[0].Item2.User);
            // "Co" and "de: 7" were sent apart, yet the code parses as 7.
            Assert.Equal(7, everySession.Last.ErrorCode);
            Assert.Equal("broken", everySession.Last.ErrorDescription);
        }

        [Fact]
        public void AManagementPortInUseFailsTheStart()
        {
            Assert.True(Stand.Manager.isRunning());
            // The shared instance is destroyed so that getInstance must start a new manager on the
            // port chosen below.
            FaspManager.destroy();
            // Port 0 lets the system pick a free port; holding the listener open keeps that port
            // in use.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                Norbenor.Transfer.Environment.setManagementPort(((IPEndPoint)taken.LocalEndpoint).Port);
                Assert.Contains("Unable to start fasp manager", Assert.Throws<FaspManagerException>(() => FaspManager.getInstance()).Message);
            }
            finally
            {
                taken.Stop();
                // The port setting is reset so later starts do not aim at this test's port again.
                Norbenor.Transfer.Environment.setManagementPort(0);
            }
            // Stand.Manager gives a running manager again after the destroy above.
            Assert.True(Stand.Manager.isRunning());
        }

        [Fact]
        public void AFileThatCannotBeReadIsAFileError()
        {
            var missing = Path.Combine(Stand.NewFolder(), "missing.bin");

            var r = Stand.Run(Stand.Upload(new XferParams(), ".", missing));

            // Single requires exactly one FILE_ERROR event; Item3 holds the file's details.
            var error = r.Events.Single(x => x.Item1 == TransferEvent.FILE_ERROR);
            Assert.Equal(missing, error.Item3.name);
            Assert.Equal(FileState.FAILED, error.Item3.state);
            Assert.Contains("missing.bin", error.Item3.errDescription);
            Assert.Equal(1UL, r.Last.FilesFailed);
        }

        [Fact]
        public void UnknownJobIdsAreRefused()
        {
            // Lookups by id or cookie fail with "No session found", while commands aimed at a job
            // fail with "job id not found".
            Assert.Contains("No session found", Assert.Throws<FaspManagerException>(() => Stand.Manager.getSessionStats("nope")).Message);
            Assert.Contains("No session found", Assert.Throws<FaspManagerException>(() => Stand.Manager.addJobListener("nope", new Recorder())).Message);
            Assert.Contains("No session found", Assert.Throws<FaspManagerException>(() => Stand.Manager.getSessionStatsByCookie("nope")).Message);
            Assert.Contains("job id not found", Assert.Throws<FaspManagerException>(() => Stand.Manager.setRate("nope", 1, 1, Policy.FAIR)).Message);
            Assert.Contains("job id not found", Assert.Throws<FaspManagerException>(() => Stand.Manager.cancelTransfer("nope")).Message);
            Assert.Contains("job id not found", Assert.Throws<FaspManagerException>(() => Stand.Manager.stopTransfer("nope")).Message);
            Assert.Contains("job id not found", Assert.Throws<FaspManagerException>(() => Stand.Manager.addSource("nope", "a", "b")).Message);
        }

        [Fact]
        public void ChangesAfterTheSessionFinishedAreRefused()
        {
            var file = Stand.MakeFile(Stand.NewFolder(), "f.bin", 10);
            var r = new Recorder();
            string id = null;
            Exception rate = null, cancel = null, source = null;
            // The calls are made from inside the SESSION_STOP event, when the session has already
            // finished; Record.Exception keeps each failure so that the test thread can assert
            // after WaitEnd.
            r.OnEvent = (evnt, stats) =>
            {
                if (evnt != TransferEvent.SESSION_STOP) return;
                rate = Record.Exception(() => Stand.Manager.setRate(id, 10, 1, Policy.FAIR));
                cancel = Record.Exception(() => Stand.Manager.cancelTransfer(id));
                source = Record.Exception(() => Stand.Manager.addSource(id, file, "g.bin"));
            };
            // The handler captures id as a variable, so it sees the value assigned here.
            id = Stand.Manager.startTransfer(Stand.Upload(new XferParams(), ".", file), r);
            r.WaitEnd();

            Assert.Contains("Transfer already completed", rate.Message);
            Assert.Contains("Transfer already completed", cancel.Message);
            // addSource is refused for a different reason: the session is not persistent.
            Assert.Contains("non persistent session", source.Message);
        }
    }
}
