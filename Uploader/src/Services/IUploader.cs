using System;
using System.IO;
using System.Threading;
using Uploader.Model;

namespace Uploader.Services
{
    /// <summary>
    /// Uploads one file in the background and reports through its events, which are raised on
    /// the uploader's own threads.
    /// </summary>
    public interface IUploader : IDisposable
    {
        EncodingUser User { get; set; }
        bool Error { get; set; }

        event EventHandler<UploadEventArgs> OnStateChange;
        event EventHandler<UploadEventArgs> OnTimerTick;
        event EventHandler<UploadEventArgs> OnError;

        /// <summary>Starts the upload and returns at once.</summary>
        void Upload();
        /// <summary>Starts the upload again, after an error.</summary>
        void StartUpload();
        void CancelUpload();
    }

    /// <summary>
    /// What FaspUploader and AWSUploader share: the target folder, the events and the timer that
    /// reports speed and time left once a second.
    /// </summary>
    public abstract class UploaderBase : IUploader
    {
        protected readonly FileInfo file;
        protected readonly string name;
        private readonly WatchFolder watchFolder;
        private long uploadedBytes, totalBytes;
        private DateTime started;
        private Timer timer;
        private bool finished;

        public EncodingUser User { get; set; }
        public bool Error { get; set; }

        public event EventHandler<UploadEventArgs> OnStateChange;
        public event EventHandler<UploadEventArgs> OnTimerTick;
        public event EventHandler<UploadEventArgs> OnError;

        protected UploaderBase(FileInfo file, string name, WatchFolder watchFolder)
        {
            this.file = file;
            this.name = name;
            this.watchFolder = watchFolder;
        }

        /// <summary>
        /// The chosen watch folder's url, or the user's own folder user{UserID}.
        /// </summary>
        protected string Folder
        {
            get { return watchFolder != null && watchFolder.ID > 0 ? watchFolder.Url : "user" + User.UserID; }
        }

        public void Upload()
        {
            StartUpload();
        }

        public void StartUpload()
        {
            Error = false;
            finished = false;
            uploadedBytes = 0;
            file.Refresh();
            totalBytes = file.Exists ? file.Length : 0;
            started = DateTime.Now;
            timer = new Timer(x => Tick(), null, 1000, 1000);
            Start();
        }

        protected abstract void Start();

        protected abstract void Cancel();

        /// <summary>
        /// A cancelled upload reports nothing more.
        /// </summary>
        public void CancelUpload()
        {
            Finish();
            Cancel();
        }

        /// <summary>
        /// The upload goes on after this; its timer stops when it ends.
        /// </summary>
        public void Dispose()
        {
        }

        private double Percent
        {
            get { return totalBytes == 0 ? 0 : uploadedBytes * 100.0 / totalBytes; }
        }

        protected void Progress(long bytes)
        {
            if (finished) return;
            uploadedBytes = bytes;
            if (OnStateChange != null) OnStateChange(this, new UploadEventArgs(Percent));
        }

        /// <summary>
        /// Stops the timer; false when the upload had already ended, failed or been cancelled.
        /// </summary>
        private bool Finish()
        {
            timer.Dispose();
            if (finished) return false;
            finished = true;
            return true;
        }

        /// <summary>
        /// An upload reports one end: completed, failed or cancelled.
        /// </summary>
        protected void Complete()
        {
            if (!Finish()) return;
            uploadedBytes = totalBytes;
            if (OnStateChange != null) OnStateChange(this, new UploadEventArgs(100) { Completed = true });
        }

        protected void Fail(string error)
        {
            if (!Finish()) return;
            Error = true;
            if (OnError != null) OnError(this, new UploadEventArgs(Percent) { Error = error });
        }

        private void Tick()
        {
            var seconds = (DateTime.Now - started).TotalSeconds;
            var speed = uploadedBytes * 8 / 1000.0 / seconds;
            var args = new UploadEventArgs(Percent)
            {
                UploadedMB = uploadedBytes / 1048576.0,
                TotalMB = totalBytes / 1048576.0,
                Speed = speed,
                SecondsLeft = speed > 0 ? TimeSpan.FromSeconds((totalBytes - uploadedBytes) * 8 / 1000.0 / speed) : TimeSpan.Zero
            };
            if (OnTimerTick != null) OnTimerTick(this, args);
        }
    }
}
