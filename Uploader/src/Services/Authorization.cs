/*
 * Fetches a user's plan from the encoding service and keeps the signed-in user in per-user
 * isolated storage. LogIn and GetUserInfoAsync build the same getuserinfo XML query and post it
 * form-encoded, as the xml field, to Configuration.EncodingUrl. Each maps the reply's result
 * element onto a new EncodingUser only when the status is success and the account status is Active
 * or Sub. LogIn blocks and returns null on any failure, while the async variant reports through a
 * callback. GetUser, SetUser and ClearUser read, replace and delete the user.txt file with
 * XmlSerializer.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using System.Xml.Linq;
using Uploader.Model;
using System.Globalization;
namespace Uploader.Services
{
    public class Authorization
    {
        /// <summary>
        /// File name inside the assembly's isolated store; it holds XmlSerializer output rather
        /// than plain text.
        /// </summary>
        public const string USER_FILE = "user.txt";

        //to get user info we need to call api with "getuserinfo" & parameters:
        //<userid>user id</userid>
        //<action_user_id>user id</action_user_id>
        //<userkey>api key</userkey>
        //<action>getuserinfo</action>
        public static EncodingUser LogIn(string userId, string apiKey)
        {            
            var user = new EncodingUser();

            var xml = new XDocument();
            xml.Add(new XElement("query"));
            xml.Root.Add(new XElement("userid", userId));
            xml.Root.Add(new XElement("action_user_id", userId));
            xml.Root.Add(new XElement("userkey", apiKey));
            xml.Root.Add(new XElement("action", APIAction.getuserinfo));

            var writer = new StringWriter();
            xml.Save(writer);

            // A StringWriter reports UTF-16, so the saved declaration contains encoding="utf-16".
            // Removing that attribute leaves a declaration like <?xml version="1.0" ?>.
            string result = writer.ToString().Replace("encoding=\"utf-16\"", "");
            
            var webClient = new WebClient();            
            try
            {
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                // EscapeDataString percent-encodes the whole XML so that it travels as a single
                // xml= form field; UploadString blocks until the reply arrives.
                var newResult = webClient.UploadString(Configuration.EncodingUrl, "POST", string.Format("xml={0}", Uri.EscapeDataString(result)));
                // The raw reply goes to the local log only, because no user is passed and so no
                // report is sent.
                Logger.Log(newResult, null);

                var userXmlResult = XDocument.Parse(newResult);
                // A missing element (status, result, Status, PlanName and so on) throws
                // NullReferenceException, which the catch turns into a null return.
                if (userXmlResult.Root.Element("status").Value.ToLower() == "success")
                {
                    var plan = userXmlResult.Root.Element("result");
                    // Only Active and Sub accounts pass, and the reply's text must match those
                    // enum names exactly, case included.
                    if (plan.Element("Status").Value != UserStatus.Active.ToString() &&
                        plan.Element("Status").Value != UserStatus.Sub.ToString())
                    {
                        Logger.Log("Inactive user", null);
                        return null;
                    }                        

                    user.PlanName = plan.Element("PlanName").Value;
                    // int.Parse uses the current culture and throws on a fractional limit, which
                    // ends in a null return. PlanUsage is read with the invariant culture and
                    // becomes 0 if it cannot be parsed, so "12.5" always reads as 12.5.
                    user.PlanLimit = int.Parse(plan.Element("PlanLimit").Value);
                    double planUsage;
                    double.TryParse(plan.Element("PlanUsage").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out planUsage);
                    user.PlanUsage = planUsage;
                    user.ApiKey = apiKey;
                    user.UserID = userId;
                }                
                else return null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, null);
                return null;
            }           

            return user;
        }

        /// <summary>
        /// The callback gets null on a transport error or a reply it cannot read. It is never
        /// called for a non-success status or an inactive user.
        /// </summary>
        public static void GetUserInfoAsync(string userId, string apiKey, Action<EncodingUser> callback)
        {
            // Filled inside the completion handler, after the request has returned.
            var user = new EncodingUser();

            var xml = new XDocument();
            xml.Add(new XElement("query"));
            xml.Root.Add(new XElement("userid", userId));
            xml.Root.Add(new XElement("action_user_id", userId));
            xml.Root.Add(new XElement("userkey", apiKey));
            xml.Root.Add(new XElement("action", APIAction.getuserinfo));

            var writer = new StringWriter();
            xml.Save(writer);

            string result = writer.ToString().Replace("encoding=\"utf-16\"", "");

            var webClient = new WebClient();
            try
            {
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");

                webClient.UploadStringCompleted += (sender, e) =>
                {
                    // Transport failures, including HTTP error codes, arrive as e.Error rather
                    // than as thrown exceptions.
                    if (e.Error != null)
                    {
                        callback(null);
                        return;
                    }

                    try
                    {
                        var newResult = e.Result;
                        // Passes false for sendReport, so only the local log file is written.
                        Logger.Log(newResult, null, false);

                        var userXmlResult = XDocument.Parse(newResult);
                        if (userXmlResult.Root.Element("status").Value.ToLower() == "success")
                        {
                            var plan = userXmlResult.Root.Element("result");
                            if (plan.Element("Status").Value != UserStatus.Active.ToString() &&
                                plan.Element("Status").Value != UserStatus.Sub.ToString())
                            {
                                return;
                            }

                            user.PlanName = plan.Element("PlanName").Value;
                            user.PlanLimit = int.Parse(plan.Element("PlanLimit").Value);
                            double planUsage;
                            double.TryParse(plan.Element("PlanUsage").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out planUsage);
                            user.PlanUsage = planUsage;
                            user.ApiKey = apiKey;
                            user.UserID = userId;

                            callback(user);
                        }
                    }
                    catch
                    {
                        // Parse errors, missing elements and any exception thrown by the callback
                        // while it handles a user all end here and produce a null callback.
                        callback(null);
                    }
                };
                // Returns at once; WebClient raises the completed event on the caller's
                // synchronization context when there is one.
                webClient.UploadStringAsync(new Uri(Configuration.EncodingUrl), "POST", string.Format("xml={0}", Uri.EscapeDataString(result)));
            }
            catch { };
        }

        //get user from isolated storage
        public static EncodingUser GetUser()
        {
            var file = IsolatedStorageFile.GetUserStoreForAssembly();
            // Looking up the exact name works as an existence test; with no file there is no saved
            // user and the method returns null.
            if (file.GetFileNames(USER_FILE).Count() > 0)
            {
                var stream = new IsolatedStorageFileStream(USER_FILE, FileMode.Open, file);            
                var serializer = new XmlSerializer(typeof(EncodingUser));
                try
                {
                    // A corrupt or mismatched file makes Deserialize throw; the catch closes the
                    // stream, the method returns null, and the file stays in place.
                    var user = serializer.Deserialize(stream) as EncodingUser;
                    stream.Close();            

                    return user;
                }
                catch
                {
                    stream.Close();
                }                
            }            
            return null;                   
        }

        public static void SetUser(EncodingUser user)
        {
            // The old file is deleted first because OpenOrCreate does not truncate, so a shorter
            // document written over a longer one would leave trailing bytes of the old one.
            ClearUser();
            var file = IsolatedStorageFile.GetUserStoreForAssembly();
            var stream = new IsolatedStorageFileStream(USER_FILE, FileMode.OpenOrCreate, file);
            var serializer = new XmlSerializer(typeof(EncodingUser));
            serializer.Serialize(stream, user);
            stream.Close();
        }

        public static void ClearUser()
        {
            var file = IsolatedStorageFile.GetUserStoreForAssembly();
            if (file.GetFileNames(USER_FILE).Count() > 0)
            {
                file.DeleteFile(USER_FILE);
            }
        }
    }
}
