/*
 * Starts a transfer job through the FaspManager singleton with this object as its listener, and
 * keeps the returned job ID. The manager's events for that job are mapped onto the base class's
 * Progress, Complete and Fail. Cancel passes the same ID to cancelTransfer.
 */
using System.IO;
using Norbenor.Transfer;
using Uploader.Model;

namespace Uploader.Services
{
    /// <summary>
    /// Uploads through the transfer library to the Norbenor host, listening to its own job.
    /// </summary>
    public class FaspUploader : UploaderBase, FileTransferListener
    {
        private string jobId;

        public FaspUploader(FileInfo file, string name, WatchFolder watchFolder)
            : base(file, name, watchFolder)
        {
        }

        protected override void Start()
        {
            // Cleared first, so events from the previous job fail the ID check in fileSessionEvent
            // until startTransfer returns the new ID.
            jobId = null;
            var source = new LocalFileLocation();
            source.addPath(file.FullName);
            var destination = new RemoteFileLocation(Services.Upload.NorbenorHostname, User.FaspUsername, User.FaspPassword);
            destination.addPath(Folder + "/" + name);
            var xferParams = new XferParams();
            // Asks the transfer to create the Folder path on the host when it does not exist yet.
            xferParams.createDirs = true;

            jobId = FaspManager.getInstance().startTransfer(new JobOrder(source, destination, xferParams), this);
        }

        protected override void Cancel()
        {
            FaspManager.getInstance().cancelTransfer(jobId);
        }

        /// <summary>
        /// Events of an earlier job, one that failed before a restart, are not this upload's.
        /// </summary>
        public void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats)
        {
            if (sessionStats.Id != jobId) return;
            switch (evnt)
            {
                case TransferEvent.FILE_START:
                case TransferEvent.PROGRESS:
                case TransferEvent.FILE_STOP:
                    // writtenBytes counts bytes of the one file in this job, so it serves as the
                    // upload's total progress.
                    Progress(fileStats.writtenBytes);
                    break;
                case TransferEvent.SESSION_STOP:
                    Complete();
                    break;
                case TransferEvent.SESSION_ERROR:
                    Fail(sessionStats.ErrorDescription);
                    break;
                case TransferEvent.FILE_ERROR:
                    // A file error ends the upload here too, as the job carries only this file.
                    Fail(fileStats.errDescription);
                    break;
            }
        }
    }
}
