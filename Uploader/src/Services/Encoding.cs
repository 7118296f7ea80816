/*
 * Talks to the encoding service by posting XML queries that carry the user's ID and API key. Each
 * public method builds a query element and serializes it through a StringWriter. It then strips
 * the UTF-16 declaration and posts the result, URL-escaped, as the xml form field to
 * Configuration.EncodingUrl. AddMediaBenchmark sends a source path built by GetFaspSource from
 * Upload.EncodingHostName and returns the new media ID. The watch-folder methods read the folders
 * element of the reply, one blocking and one through a callback. Errors are swallowed rather than
 * thrown, so callers get empty strings, empty or partial lists, null, or no callback at all.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Xml.Linq;
using Uploader.Model;
using Uploader.Services;
using System.Xml.Serialization;
using System.Text;
using System.Web;

namespace Uploader.Services
{
    public class Encoding
    {
        /// <summary>
        /// Returns the media ID as text, or an empty string when the request fails, the reply does
        /// not parse or it has no MediaID element.
        /// </summary>
        public static string AddMediaBenchmark(string sourceFile, EncodingUser user)
        {
            var doc = new XDocument();

            doc.Add(new XElement("query"));
            doc.Root.Add(new XElement("userid", user.UserID));
            doc.Root.Add(new XElement("userkey", user.ApiKey));
            doc.Root.Add(new XElement("action", APIAction.AddMediaBenchmark));
            doc.Root.Add(new XElement("source", GetFaspSource(sourceFile, user)));

            var sw = new StringWriter();
            doc.Save(sw);
            // Saving through a StringWriter declares encoding="utf-16", but the text goes out as
            // an escaped form field, so that attribute is removed from the declaration.
            var xml = sw.ToString().Replace("encoding=\"utf-16\"", "");

            var client = new WebClient();
            try
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                // Blocks until the service replies, and any network or HTTP error drops into the
                // empty catch.
                string resultXml = client.UploadString(Configuration.EncodingUrl, "POST", string.Format("xml={0}", Uri.EscapeDataString(xml)));
                var result = XDocument.Parse(resultXml);
                if (result.Root.Element("MediaID") != null)
                {
                    // The round trip through long normalizes the ID, so "0042" comes back as "42".
                    // A non-numeric value throws, and the method returns an empty string.
                    long res = long.Parse(result.Root.Element("MediaID").Value);
                    return res.ToString();
                }
            }
            catch
            { }

            return String.Empty;
        }

        /// <summary>
        /// Returns a list that is never null. It is empty on a transport failure and keeps any
        /// folders parsed before a malformed entry.
        /// </summary>
        public static IList<WatchFolder> GetWatchFolders(EncodingUser user)
        {
            var doc = new XDocument();

            doc.Add(new XElement("query"));
            doc.Root.Add(new XElement("userid", user.UserID));
            doc.Root.Add(new XElement("userkey", user.ApiKey));
            doc.Root.Add(new XElement("action", APIAction.GetWatchFolderList));

            var sw = new StringWriter();
            doc.Save(sw);
            var xml = sw.ToString().Replace("encoding=\"utf-16\"", "");

            var client = new WebClient();
            List<WatchFolder> folders = new List<WatchFolder>();

            try
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                string resultXml = client.UploadString(Configuration.EncodingUrl, "POST", string.Format("xml={0}", Uri.EscapeDataString(xml)));
                var result = XDocument.Parse(resultXml);

                var foldersNode = result.Root.Element("folders");

                if (foldersNode != null)
                {
                    foreach (var folder in foldersNode.Elements())
                    {
                        var watchFolder = new WatchFolder()
                        {
                            ID = int.Parse(folder.Element("id").Value),
                            Url = folder.Element("url").Value,
                            Title = folder.Element("title").Value
                        };

                        // Only an empty or null title falls back to the URL. A missing id, url or
                        // title element throws instead and ends the loop.
                        if (string.IsNullOrEmpty(watchFolder.Title))
                        {
                            watchFolder.Title = watchFolder.Url;
                        }

                        folders.Add(watchFolder);
                    }
                }
            }
            catch
            {
            }

            return folders;
        }

        /// <summary>
        /// Sends the same query as GetWatchFolders, but parses the reply in UploadStringCompleted.
        /// The callback gets null on a transport error and otherwise gets the list.
        /// </summary>
        public static void GetWatchFoldersAsync(EncodingUser user, Action<IList<WatchFolder>> callback)
        {
            var doc = new XDocument();

            doc.Add(new XElement("query"));
            doc.Root.Add(new XElement("userid", user.UserID));
            doc.Root.Add(new XElement("userkey", user.ApiKey));
            doc.Root.Add(new XElement("action", APIAction.GetWatchFolderList));

            var sw = new StringWriter();
            doc.Save(sw);
            var xml = sw.ToString().Replace("encoding=\"utf-16\"", "");

            var client = new WebClient();
            List<WatchFolder> folders = new List<WatchFolder>();

            try
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                client.UploadStringCompleted += (sender, args) =>
                {
                    if (args.Error != null)
                    {
                        callback(null);
                        return;
                    }

                    // As in GetWatchFolders, a bad reply keeps the folders already read.
                    try
                    {
                        var result = XDocument.Parse(args.Result);

                        var foldersNode = result.Root.Element("folders");

                        if (foldersNode != null)
                        {
                            foreach (var folder in foldersNode.Elements())
                            {
                                var watchFolder = new WatchFolder()
                                {
                                    ID = int.Parse(folder.Element("id").Value),
                                    Url = folder.Element("url").Value,
                                    Title = folder.Element("title").Value
                                };

                                if (string.IsNullOrEmpty(watchFolder.Title))
                                {
                                    watchFolder.Title = watchFolder.Url;
                                }

                                folders.Add(watchFolder);
                            }
                        }
                    }
                    catch
                    {
                    }

                    callback(folders);
                };
                // If setting up or starting the request throws, the outer catch swallows it and
                // callback is never invoked.
                client.UploadStringAsync(new Uri(Configuration.EncodingUrl), "POST", string.Format("xml={0}", Uri.EscapeDataString(xml)));
            }
            catch
            {
            }

        }

        /// <summary>
        /// Builds the source path from the S3 host, the user folder and the escaped file name. With
        /// host H, user ID 7 and "my clip.mp4" it gives "H/user7/my%20clip.mp4", and a slash inside
        /// sourceFile becomes %2F.
        /// </summary>
        private static string GetFaspSource(string sourceFile, EncodingUser user)
        {
            return string.Format("{0}/user{1}/{2}", Upload.EncodingHostName, user.UserID, Uri.EscapeDataString(sourceFile));
        }


    }
}
