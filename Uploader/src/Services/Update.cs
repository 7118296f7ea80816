/*
 * Compares the version published at Configuration.UpdateUrl with the built-in VERSION and passes
 * the download URL to a caller-supplied action when the published version is higher.
 * CheckForUpdates does this asynchronously, reads version and url elements from the root, and
 * ignores every error. GetUpdatesAndNorbenorHostNameInfo downloads synchronously, reads version
 * and url attributes from uploaders/win, may also set Configuration.NorbenorHostName, and rethrows
 * failures inside its try as a generic connection error.
 */
using System;
using System.Net;
using System.Xml.Linq;
using System.Globalization;
using Uploader.Model;

namespace Uploader.Services
{
    public class Update
    {
        /// <summary>
        /// Versions compare as decimal numbers, so 1.2 counts as newer than 1.13.
        /// </summary>
        public const double VERSION = 1.13;
        
        public static void CheckForUpdates(Action<string> action)
        {            
            string url = Configuration.UpdateUrl;
            WebClient webClient = new WebClient();
            // Handle event 
            webClient.DownloadStringCompleted += (x, y) => ProcessXmlResult(y, action);

            // Specify Async Call and pass in the Invoker.
            webClient.DownloadStringAsync(new Uri(url));
        }

        public static void GetUpdatesAndNorbenorHostNameInfo(Action<string> updateAction)
        {
            string url = Configuration.UpdateUrl;
            WebClient webClient = new WebClient();
            // This download sits outside the try, so a network failure reaches the caller as
            // WebClient's own exception and not as the generic one below.
            var strResult = webClient.DownloadString(url);

            try
            {
                var xDoc = XDocument.Parse(strResult);
                // A missing uploaders element throws NullReferenceException inside the try, which
                // ends in the generic exception; a missing win element reaches the explicit throw
                // below.
                var winUploader = xDoc.Root.Element("uploaders").Element("win");
                if (winUploader == null)
                    throw new Exception("Configuration file corrupted, win uploader settings cannot be found");


                double newVer;
                // A version attribute that cannot be parsed leaves newVer at 0, so no update is
                // offered.
                double.TryParse(winUploader.Attribute("version").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out newVer);

                if (newVer > VERSION)
                {
                    updateAction(winUploader.Attribute("url").Value);
                }

                // Optional; when absent, Configuration.NorbenorHostName keeps its current value.
                if (xDoc.Root.Element("norbenorHostName") != null)
                {
                    Configuration.NorbenorHostName = xDoc.Root.Element("norbenorHostName").Value;
                }
            }
            catch(Exception ex)
            {
                Logger.Log(ex);
                // The cause is logged but not attached as InnerException, so callers see only this
                // message.
                throw new Exception("Problems with connection.");
            }
            
        }

        private static void ProcessXmlResult(DownloadStringCompletedEventArgs e, Action<string> action)
        {
            try
            {
                XDocument xDoc = XDocument.Parse(e.Result);
                double newVer;
                // e.Result throws when the download failed, and the empty catch then drops the
                // check without notice.
                double.TryParse(xDoc.Root.Element("version").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out newVer);

                if (newVer > VERSION)
                {
                    action(xDoc.Root.Element("url").Value);
                }
            }
            catch { }
        }        
    }
}
