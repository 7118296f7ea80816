/*
 * Starts s3rver under node in the stub folder with a fresh data directory, sets the S3 endpoint
 * for this process, then blocks until the port answers; Dispose kills the server and waits for it
 * to exit.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs the S3 stand-in (s3rver with its preload, from stubs/s3) with the bucket
    /// desktop-uploads, and points the S3 client at it.
    /// </summary>
    public class S3Fixture : IDisposable
    {
        const int Port = 4568;
        readonly Process s3;

        public S3Fixture()
        {
            // Climbs four folders up from the test binaries, so this depends on the build output
            // layout.
            var stand = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "s3"));
            // A new GUID per fixture keeps each run's stored objects apart.
            var data = Path.Combine(Path.GetTempPath(), "norbenor-s3", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            s3 = Process.Start(new ProcessStartInfo("node", "-r ./preload.js node_modules/s3rver/bin/s3rver.js -d \"" + data + "\" -a 127.0.0.1 -p " + Port + " --configure-bucket desktop-uploads")
            {
                WorkingDirectory = stand,
                UseShellExecute = false
            });
            System.Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + Port);
            ServiceFixture.WaitForPort("127.0.0.1", Port);
        }

        public void Dispose()
        {
            s3.Kill();
            s3.WaitForExit();
        }
    }
}
