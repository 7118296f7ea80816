using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs the web service stand-in on the port the Uploader's resources name, with a copy of
    /// its data files in a folder of its own.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "norbenor-service", Guid.NewGuid().ToString("N"));
        readonly Process service;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Data);
            foreach (var file in new[] { "users.xml", "update.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Data, file));
            service = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.exe"), "8088 \"" + Data + "\"") { UseShellExecute = false });
            WaitForPort("localhost", 8088);
        }

        /// <summary>
        /// Waits up to ten seconds for a server to take connections.
        /// </summary>
        public static void WaitForPort(string host, int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient(host, port)) return;
                }
                catch (SocketException)
                {
                    if (i == 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            service.Kill();
            service.WaitForExit();
        }
    }
}
