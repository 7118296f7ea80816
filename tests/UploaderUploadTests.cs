/*
 * Drives FaspUploader and AWSUploader the way a dropped file starts them, and records their events
 * through UploadRecorder. Each test makes a 3,000,000-byte file in a fresh folder, starts the
 * upload, waits for the end signal or sleeps for a fixed time, and then checks the events and
 * where the bytes landed. The Fasp tests read the result from Stand.Remote. The AWS tests read it
 * back with an S3 client built from Upload's key, secret and bucket name. With user 42 set, both
 * uploaders are expected to put files under "user42" unless a watch folder is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Uploader.Model;
using Uploader.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Records what an uploader reports, as FileProgress hears it.
    /// </summary>
    class UploadRecorder
    {
        /// <summary>
        /// Each list gets its own lock, because handlers may add to them while the test is still
        /// waiting.
        /// </summary>
        public readonly List<UploadEventArgs> States = new List<UploadEventArgs>(), Ticks = new List<UploadEventArgs>(), Errors = new List<UploadEventArgs>();
        /// <summary>
        /// An AutoResetEvent clears itself after each wait, so each WaitEnd consumes one end. The
        /// restart test needs this to wait twice.
        /// </summary>
        public readonly AutoResetEvent Ended = new AutoResetEvent(false);

        public UploadRecorder(IUploader uploader)
        {
            uploader.User = new EncodingUser { UserID = "42", ApiKey = "key-42", PlanName = "Pro" };
            // A state marked Completed ends the wait, and so does any error.
            uploader.OnStateChange += (s, e) => { lock (States) States.Add(e); if (e.Completed) Ended.Set(); };
            uploader.OnTimerTick += (s, e) => { lock (Ticks) Ticks.Add(e); };
            uploader.OnError += (s, e) => { lock (Errors) Errors.Add(e); Ended.Set(); };
        }

        public void WaitEnd()
        {
            Assert.True(Ended.WaitOne(30000), "the upload did not end");
        }
    }

    // Uploading a dropped file, as FileProgress starts it: through the transfer library to the
    // transfer stand-in, or to the S3 stand-in.
    public class UploaderUploadTests : IClassFixture<S3Fixture>
    {
        static FileInfo MakeFile(string name)
        {
            // 3,000,000 bytes is large enough that progress below 100 and a partial remote file
            // can be observed.
            return new FileInfo(Stand.MakeFile(Stand.NewFolder(), name, 3000000));
        }

        [Fact]
        public void FaspUploaderLandsTheFileWithProgressAndTimerFigures()
        {
            var file = MakeFile("clip one.mp4");
            var uploader = new FaspUploader(file, file.Name, null);
            var r = new UploadRecorder(uploader);
            // The uploader is disposed as soon as Upload returns, and the test still waits for the
            // transfer and expects it to finish in full.
            using (uploader) uploader.Upload();
            r.WaitEnd();

            Assert.Equal(File.ReadAllBytes(file.FullName), File.ReadAllBytes(Path.Combine(Stand.Remote, "user42", "clip one.mp4")));
            Assert.Empty(r.Errors);
            Assert.True(r.States.Last().Completed);
            Assert.Equal(100, r.States.Last().Progress);
            Assert.Contains(r.States, x => x.Progress > 0 && x.Progress < 100);
            var tick = r.Ticks.First();
            // Total size in megabytes, 3,000,000 / 1,048,576, which is about 2.861.
            Assert.Equal(3000000 / 1048576.0, tick.TotalMB);
            Assert.True(tick.UploadedMB > 0 && tick.Speed > 0 && tick.SecondsLeft > TimeSpan.Zero);
        }

        [Fact]
        public void FaspUploaderUsesTheWatchFolder()
        {
            var file = MakeFile("watched.mp4");
            // With a watch folder, its Url takes the place of "user42" as the remote folder.
            var uploader = new FaspUploader(file, file.Name, new WatchFolder { ID = 7, Url = "watch/incoming" });
            var r = new UploadRecorder(uploader);
            uploader.Upload();
            r.WaitEnd();

            Assert.True(File.Exists(Path.Combine(Stand.Remote, "watch", "incoming", "watched.mp4")));
        }

        [Fact]
        public void FaspUploaderCancelStopsTheTransfer()
        {
            var file = MakeFile("cancelled.mp4");
            var uploader = new FaspUploader(file, file.Name, null);
            var r = new UploadRecorder(uploader);
            uploader.Upload();
            // Waits up to 5 seconds, 100 tries of 50 ms, for a first state, so that the cancel
            // arrives once the transfer is under way.
            for (int i = 0; i < 100 && r.States.Count == 0; i++) Thread.Sleep(50);
            uploader.CancelUpload();
            // No end signal comes after a cancel, so a fixed 3 seconds lets any late events arrive
            // before the checks.
            Thread.Sleep(3000);

            Assert.Empty(r.Errors);
            Assert.DoesNotContain(r.States, x => x.Completed);
            // A cancelled transfer should leave only part of the file at the remote end.
            Assert.True(new FileInfo(Path.Combine(Stand.Remote, "user42", "cancelled.mp4")).Length < file.Length);
        }

        [Fact]
        public void FaspUploaderReportsAnErrorAndRestarts()
        {
            var file = MakeFile("again.mp4");
            var content = File.ReadAllBytes(file.FullName);
            // The content is saved before the local file is deleted. The first upload then fails,
            // and the file can be written back for the retry.
            file.Delete();
            var uploader = new FaspUploader(file, file.Name, null);
            var r = new UploadRecorder(uploader);
            uploader.Upload();
            r.WaitEnd();

            Assert.True(uploader.Error);
            // Exactly one error is expected, and its message names the missing file.
            Assert.Contains("again.mp4", r.Errors.Single().Error);

            File.WriteAllBytes(file.FullName, content);
            // StartUpload is expected to clear Error and run the whole upload again. WaitEnd then
            // consumes the second end signal.
            uploader.StartUpload();
            r.WaitEnd();

            Assert.False(uploader.Error);
            Assert.True(r.States.Last().Completed);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(Stand.Remote, "user42", "again.mp4")));
        }

        static byte[] Read(string key)
        {
            using (var client = new AmazonS3Client(Upload.AWSKey, Upload.AWSSecret))
            using (var response = client.GetObject(Upload.BucketName, key))
            using (var copy = new MemoryStream())
            {
                // The response stream is copied into memory, so the bytes can be returned after
                // the client and response are disposed.
                response.ResponseStream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void AWSUploaderLandsTheFileInTheUsersFolder()
        {
            var file = MakeFile("s3 clip.mp4");
            var uploader = new AWSUploader(file, file.Name, null);
            var r = new UploadRecorder(uploader);
            using (uploader) uploader.Upload();
            r.WaitEnd();

            Assert.Empty(r.Errors);
            Assert.True(r.States.Last().Completed);
            Assert.Contains(r.States, x => x.Progress > 0 && !x.Completed);
            Assert.Equal(File.ReadAllBytes(file.FullName), Read("user42/s3 clip.mp4"));
            // An empty object under the key "user42/" is expected to exist beside the file.
            Assert.Empty(Read("user42/"));
        }

        [Fact]
        public void AWSUploaderCancelStopsTheUpload()
        {
            var file = MakeFile("s3 cancelled.mp4");
            var uploader = new AWSUploader(file, file.Name, new WatchFolder { ID = 7, Url = "watch/incoming" });
            var r = new UploadRecorder(uploader);
            uploader.Upload();
            // Cancels right after starting, with no wait for progress, so nothing should reach the
            // bucket.
            uploader.CancelUpload();
            Thread.Sleep(2000);

            Assert.Empty(r.Errors);
            Assert.DoesNotContain(r.States, x => x.Completed);
            // Reading the watch-folder key must fail with NoSuchKey, which shows no object was
            // written.
            Assert.Equal("NoSuchKey", Assert.Throws<AmazonS3Exception>(() => Read("watch/incoming/s3 cancelled.mp4")).ErrorCode);
        }
    }
}
