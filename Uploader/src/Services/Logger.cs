/*
 * Appends each message to error.log under the user's application-data folder, followed by a
 * timestamp and a "----" separator line, and can also post the message to
 * Configuration.SendErrorUrl. A report is sent only when the caller asks for one, passes a user,
 * and the SendErrors setting is on; the Exception overload always asks. Failures while writing or
 * sending are swallowed.
 */
using System;
using System.IO;
using Uploader.Model;
using Uploader.Properties;

namespace Uploader.Services
{
    public class Logger
    {
        protected static string LogFilePath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Fabrikam\\Uploader\\error.log";
            }
        }

        public static void Log(Exception ex, EncodingUser user = null)
        {
            try
            {
                Log(ex.ToString(), user, true);
            }
            catch { }
        }

        //logs error report
        public static void Log(string message, EncodingUser user = null, bool sendReport = false)
        {
            try
            {
                // On first use this creates the folder and an empty file; the append-mode
                // StreamWriter then adds to it.
                if (!File.Exists(LogFilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.Create(LogFilePath).Close();
                }

                var stream = new StreamWriter(LogFilePath, true);
                stream.WriteLine(message);
                // The timestamp uses the current culture's default date and time format.
                stream.WriteLine(DateTime.Now.ToString());
                stream.WriteLine("----");
                stream.Flush();
                stream.Close();                
            }
            catch { }
            
            // Runs even when writing the log file failed.
            if (sendReport && user != null)
            {
                SendError(message, user);
            }
        }

        private static void SendError(string error, EncodingUser user)
        {
            if (!Uploader.Properties.Settings.Default.SendErrors) return;
            try
            {
                var url = Configuration.SendErrorUrl;
                var client = new System.Net.WebClient();

                client.UploadStringCompleted += webClient_UploadStringCompleted;
                client.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                // The body is the local time, " User ID: " and the ID, then CRLF and the message,
                // all percent-encoded into the single error form field.
                var encodedErr = System.Uri.EscapeDataString(string.Format("{2} User ID: {0}\r\n{1}", user.UserID, error, DateTime.Now));
                client.UploadStringAsync(new Uri(url), "POST", string.Format("error={0}", encodedErr));                
            }
            catch (Exception)
            {
                
            }
        }

        private static void webClient_UploadStringCompleted(object sender, System.Net.UploadStringCompletedEventArgs e)
        {
            
        }
    }
}
