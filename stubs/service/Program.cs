// Stand-in for the web service behind the Uploader's EncodingUrl, UpdateUrl and SendErrorUrl.
// Users, plans and watch folders come from users.xml, the update document from update.xml, both
// in its data folder (beside it unless given); error reports are appended to errors.log there.
// Media it registers is kept while it runs.
//   service.exe [PORT [DATA_FOLDER]]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ServiceStandIn
{
    /// <summary>
    /// Answers HTTP requests on localhost one at a time, on port 8088 unless one is given. A GET of
    /// /update.xml returns that file's text, and POST bodies are read as URL-encoded forms.
    /// /senderror/ appends the form's error field to errors.log. /api/ parses the xml field as a
    /// query, finds the user whose id and key both match in users.xml, and answers according to the
    /// action; AddMediaBenchmark numbers media from 1 in memory. Unmatched requests get 404, and
    /// thrown exceptions get 400 with their message.
    /// </summary>
    class Program
    {
        static string data;
        static XDocument users;
        static readonly List<XElement> media = new List<XElement>();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8088;
            data = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
            users = XDocument.Load(Path.Combine(data, "users.xml"));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving on http://localhost:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                string reply;
                int status = 200;
                try
                {
                    reply = Answer(context.Request);
                    if (reply == null) status = 404;
                }
                catch (Exception e)
                {
                    status = 400;
                    reply = e.Message;
                }
                var bytes = Encoding.UTF8.GetBytes(reply ?? "Not found");
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/update.xml")
                return File.ReadAllText(Path.Combine(data, "update.xml"));
            if (request.HttpMethod != "POST")
                return null;

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = body.Split('&').Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => x[0], x => Uri.UnescapeDataString(x.Length > 1 ? x[1].Replace('+', ' ') : ""));

            if (path == "/senderror/")
            {
                File.AppendAllText(Path.Combine(data, "errors.log"), form["error"] + "\n----\n");
                return "<response><status>success</status></response>";
            }
            if (path == "/api/")
                return Query(XDocument.Parse(form["xml"]).Root).ToString();
            return null;
        }

        /// <summary>
        /// One API query: the user must be known and the key must match.
        /// </summary>
        static XElement Query(XElement query)
        {
            var user = users.Root.Elements("user").FirstOrDefault(x =>
                (string)x.Attribute("id") == (string)query.Element("userid") && (string)x.Attribute("key") == (string)query.Element("userkey"));
            if (user == null)
                return Response("error", new XElement("description", "Unknown user or wrong key"));

            switch ((string)query.Element("action"))
            {
                case "getuserinfo":
                    return Response("success", new XElement("result",
                        new XElement("Status", (string)user.Attribute("status")),
                        new XElement("PlanName", (string)user.Attribute("plan")),
                        new XElement("PlanLimit", (string)user.Attribute("limit")),
                        new XElement("PlanUsage", (string)user.Attribute("usage"))));
                case "GetWatchFolderList":
                    return Response("success", new XElement("folders", user.Elements("folder").Select(x => new XElement("folder",
                        new XElement("id", (string)x.Attribute("id")),
                        new XElement("url", (string)x.Attribute("url")),
                        new XElement("title", (string)x.Attribute("title"))))));
                case "AddMediaBenchmark":
                    lock (media)
                    {
                        var item = new XElement("media", new XAttribute("id", media.Count + 1), new XAttribute("user", (string)user.Attribute("id")),
                            new XAttribute("source", (string)query.Element("source")));
                        media.Add(item);
                        return Response("success", new XElement("MediaID", media.Count));
                    }
                default:
                    return Response("error", new XElement("description", "Unknown action"));
            }
        }

        static XElement Response(string status, XElement content)
        {
            return new XElement("response", new XElement("status", status), content);
        }
    }
}
