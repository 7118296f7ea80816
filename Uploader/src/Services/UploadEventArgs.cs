/*
 * Carries one upload progress report, with progress, megabytes done and total, speed, time left, a
 * completion flag and error text.
 */
using System;

namespace Uploader.Services
{
    public class UploadEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public double UploadedMB { get; set; }
        public double TotalMB { get; set; }
        public double Speed { get; set; }
        public TimeSpan SecondsLeft { get; set; }
        public bool Completed { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Completed starts false, and the other values stay zero or null until set.
        /// </summary>
        public UploadEventArgs(double progress)
        {
            this.Progress = progress;
            this.Completed = false;
        }
    }
}
