/*
 * Runs the S3 upload on a thread-pool task. The task makes the target folder through the Upload
 * service, uploads the file to the configured bucket under Folder/name, and feeds the SDK's
 * progress events into Progress. It ends in Complete, or in Fail for any exception. Cancel signals
 * the token that UploadAsync awaits.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Transfer;
using Uploader.Model;

namespace Uploader.Services
{
    /// <summary>
    /// Uploads to the S3 bucket with the SDK's TransferUtility, after making the folder.
    /// </summary>
    public class AWSUploader : UploaderBase
    {
        private CancellationTokenSource cancellation;

        public AWSUploader(FileInfo file, string name, WatchFolder watchFolder)
            : base(file, name, watchFolder)
        {
        }

        protected override void Start()
        {
            // A fresh source on each start, so a restart after an error is not affected by an
            // earlier Cancel.
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            Task.Run(async () =>
            {
                try
                {
                    Services.Upload.CreateFolder(Folder);
                    using (var client = new AmazonS3Client(Services.Upload.AWSKey, Services.Upload.AWSSecret))
                    using (var transfer = new TransferUtility(client))
                    {
                        var request = new TransferUtilityUploadRequest
                        {
                            BucketName = Services.Upload.BucketName,
                            Key = Folder + "/" + name,
                            FilePath = file.FullName
                        };
                        request.UploadProgressEvent += (sender, e) => Progress(e.TransferredBytes);
                        await transfer.UploadAsync(request, token);
                    }
                    Complete();
                }
                catch (Exception ex)
                {
                    // After CancelUpload has already finished the upload, the resulting
                    // cancellation exception reaches Fail, which then reports nothing.
                    Fail(ex.Message);
                }
            });
        }

        protected override void Cancel()
        {
            cancellation.Cancel();
        }
    }
}
