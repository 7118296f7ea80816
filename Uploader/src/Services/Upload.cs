/*
 * Holds the host names and S3 settings used by the uploader, and creates folder markers in the
 * upload bucket.
 */
using Norbenor.Transfer;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System.Windows.Threading;
using Uploader.Model;

namespace Uploader.Services
{
    public static class Upload
    {
        /// <summary>
        /// Reads through to Configuration on each access, so it follows any change made there.
        /// </summary>
        public static string NorbenorHostname
        {
            get
            {
                return Configuration.NorbenorHostName;
            }
        }

        /// <summary>
        /// Encoding source paths point at the S3 host, not the Norbenor host.
        /// </summary>
        public static string EncodingHostName
        {
            get
            {
                return Configuration.S3HostName;
            }
        }

        /// <summary>
        /// CreateFolder reads these each time it builds a client, so reassigning them affects later
        /// calls.
        /// </summary>
        public static string AWSKey = "YOUR_AWS_ACCESS_KEY_ID";
        public static string AWSSecret = "YOUR_AWS_SECRET_ACCESS_KEY";

        public static string BucketName = "desktop-uploads";


        /// <summary>
        /// S3 has no real folders, so an empty object whose key ends in a slash stands in for one.
        /// For example, "clips" becomes the key "clips/" in BucketName, and the client is disposed
        /// after the single put.
        /// </summary>
        public static void CreateFolder(string folderName)
        {
            using (AmazonS3Client c = new AmazonS3Client(AWSKey, AWSSecret))
            {
                string folderKey = folderName + "/";

                PutObjectRequest por = new PutObjectRequest();

                por.BucketName = BucketName;
                por.StorageClass = S3StorageClass.Standard;
                por.ServerSideEncryptionMethod = ServerSideEncryptionMethod.None;
                por.Key = folderKey;
                por.ContentBody = string.Empty;

                c.PutObject(por);
            }
        }
    }
}
