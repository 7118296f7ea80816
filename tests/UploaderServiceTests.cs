/*
 * Tests the Uploader's sign-in, user storage, watch-folder, benchmark, update-check and
 * error-report calls in three setups. The first class runs against the service started by
 * ServiceFixture, and some of its tests edit that service's data folder and restore it afterwards.
 * The second class starts nothing, so the calls find no server. The third answers every request
 * with text that is not XML. Wait turns the callback-style async calls into blocking ones, and the
 * other two classes reuse it together with Active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WebException = System.Net.WebException;
using HttpListener = System.Net.HttpListener;
using System.Threading;
using Uploader;
using Uploader.Model;
using Uploader.Services;
using Xunit;

namespace Tests
{
    // The Uploader's service jobs through its own classes, against the web service stand-in.
    public class UploaderServiceTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture service;

        public UploaderServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Runs call with a callback that stores its argument and then sets the event. The result
        /// is therefore set before WaitOne returns. If nothing calls back within 10 seconds the
        /// test fails, and a callback given null makes Wait return null.
        /// </summary>
        internal static T Wait<T>(Action<Action<T>> call) where T : class
        {
            T result = null;
            var done = new ManualResetEvent(false);
            call(x => { result = x; done.Set(); });
            Assert.True(done.WaitOne(10000), "no callback");
            return result;
        }

        /// <summary>
        /// User 42 with no plan figures, shared by the tests that only need an identity.
        /// </summary>
        internal static readonly EncodingUser Active = new EncodingUser { UserID = "42", ApiKey = "key-42", PlanName = "Pro" };

        [Fact]
        public void LogInTakesActiveAndSubUsersOnly()
        {
            var user = Authorization.LogIn("42", "key-42");
            Assert.Equal("42", user.UserID);
            Assert.Equal("key-42", user.ApiKey);
            Assert.Equal("Pro", user.PlanName);
            Assert.Equal(50, user.PlanLimit);
            // The test expects PlanName, PlanLimit and PlanUsage to be filled from the service for
            // a known ID and key.
            Assert.Equal(12.5, user.PlanUsage);

            Assert.Equal("Free", Authorization.LogIn("43", "key-43").PlanName);
            // The test expects null both for user 44 and for a wrong key, not an exception.
            Assert.Null(Authorization.LogIn("44", "key-44"));
            Assert.Null(Authorization.LogIn("42", "wrong"));
        }

        [Fact]
        public void GetUserInfoAsyncCallsBackWithTheUser()
        {
            var user = Wait<EncodingUser>(callback => Authorization.GetUserInfoAsync("42", "key-42", callback));
            Assert.Equal("Pro", user.PlanName);
            // The expected 37.5 equals the limit of 50 less the usage of 12.5 that LogIn reports
            // for the same user.
            Assert.Equal(37.5, user.Remaining);
        }

        [Fact]
        public void TheUserIsStoredAndCleared()
        {
            Authorization.SetUser(new EncodingUser { UserID = "42", ApiKey = "key-42", PlanName = "Pro", PlanLimit = 50, PlanUsage = 1.5 });
            var stored = Authorization.GetUser();
            Assert.Equal("42", stored.UserID);
            Assert.Equal("key-42", stored.ApiKey);
            Assert.Equal(1.5, stored.PlanUsage);

            Authorization.ClearUser();
            // After ClearUser, GetUser returns null and not an empty user.
            Assert.Null(Authorization.GetUser());
        }

        [Fact]
        public void WatchFoldersWithoutATitleShowTheirUrl()
        {
            // The synchronous and async results go through the same checks, so the two paths must
            // agree.
            foreach (var folders in new[] { Encoding.GetWatchFolders(Active), Wait<IList<WatchFolder>>(callback => Encoding.GetWatchFoldersAsync(Active, callback)) })
            {
                Assert.Equal(new[] { 7, 8 }, folders.Select(x => x.ID));
                // Folder 8 is expected to show "watch/raw" as its Title.
                Assert.Equal(new[] { "Incoming", "watch/raw" }, folders.Select(x => x.Title));
                Assert.Equal("watch/incoming", folders[0].Url);
            }
        }

        [Fact]
        public void AddMediaBenchmarkGivesNewIdsAndNothingWhenRefused()
        {
            var first = long.Parse(Encoding.AddMediaBenchmark("a b.mp4", Active));
            // The service's data persists while the class runs, so the test checks only that IDs
            // are consecutive, for example 5 then 6, and never an absolute value.
            Assert.Equal(first + 1, long.Parse(Encoding.AddMediaBenchmark("c.mp4", Active)));
            // A refused call yields an empty string rather than null or an exception.
            Assert.Equal("", Encoding.AddMediaBenchmark("d.mp4", new EncodingUser { UserID = "42", ApiKey = "wrong" }));
        }

        [Fact]
        public void UpdateCheckOffersANewerVersionAndTakesTheHostName()
        {
            var update = Path.Combine(service.Data, "update.xml");
            var original = File.ReadAllText(update);
            try
            {
                // Rewrites the fixture's update.xml so the service serves this reply. The check
                // should pass the url to the callback and store the host name in Configuration.
                File.WriteAllText(update, "<update><uploaders><win version=\"1.2\" url=\"http://localhost/new.msi\" /></uploaders><norbenorHostName>transfer.test</norbenorHostName></update>");
                string offered = null;
                Update.GetUpdatesAndNorbenorHostNameInfo(url => offered = url);
                Assert.Equal("http://localhost/new.msi", offered);
                Assert.Equal("transfer.test", Configuration.NorbenorHostName);

                // Truncated XML, for which the check is expected to throw a plain Exception with
                // this message.
                File.WriteAllText(update, "<update><uploaders>");
                Assert.Equal("Problems with connection.", Assert.Throws<Exception>(() => Update.GetUpdatesAndNorbenorHostNameInfo(url => { })).Message);
            }
            finally
            {
                File.WriteAllText(update, original);
                // Restoring the file and clearing the host name in finally keeps later tests from
                // seeing the edited reply or the stored name.
                Configuration.NorbenorHostName = null;
            }
        }

        [Fact]
        public void ErrorsAreLoggedAndReportedOnlyWithAUserAndSendErrorsOn()
        {
            var log = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Fabrikam", "Uploader", "error.log");
            var reports = Path.Combine(service.Data, "errors.log");
            // Settings is reached by reflection because the tests do not reference the type
            // directly. SendErrors is then switched through its property.
            var settings = typeof(Logger).Assembly.GetType("Uploader.Properties.Settings").GetProperty("Default").GetValue(null);
            var sendErrors = settings.GetType().GetProperty("SendErrors");

            // Three calls cover no user, a user with SendErrors off, and a user with SendErrors
            // on. Only the last is expected to reach the service's errors.log.
            Logger.Log(new InvalidOperationException("no user"));
            sendErrors.SetValue(settings, false);
            Logger.Log(new InvalidOperationException("errors off"), Active);
            sendErrors.SetValue(settings, true);
            Logger.Log(new InvalidOperationException("reported"), Active);

            // Polls for up to 10 seconds, 100 tries of 100 ms, for the report file to appear. The
            // extra 500 ms gives any further reports time to land before the file is read.
            for (int i = 0; i < 100 && !File.Exists(reports); i++) Thread.Sleep(100);
            Thread.Sleep(500);
            var sent = File.ReadAllText(reports);
            Assert.Contains("User ID: 42", sent);
            Assert.Contains("reported", sent);
            Assert.DoesNotContain("no user", sent);
            Assert.DoesNotContain("errors off", sent);
            // The unreported error is still expected in the local log under ApplicationData.
            Assert.Contains("no user", File.ReadAllText(log));
        }
    }

    // With the service down, sign-in and lookups fail quietly and the update check throws.
    public class UploaderServiceDownTests
    {
        [Fact]
        public void NothingAnswers()
        {
            // The test expects sign-in to return null and the lookup an empty list, while the
            // update check lets the WebException through.
            Assert.Null(Authorization.LogIn("42", "key-42"));
            Assert.Empty(Encoding.GetWatchFolders(new EncodingUser { UserID = "42", ApiKey = "key-42" }));
            Assert.Throws<WebException>(() => Update.GetUpdatesAndNorbenorHostNameInfo(url => { }));
        }
    }

    // A service whose reply is not XML: the lookups made in the background still call back.
    public class UploaderServiceBadReplyTests
    {
        [Fact]
        public void AsyncLookupsCallBack()
        {
            var listener = new HttpListener();
            // Takes port 8088, where the Uploader's calls go in these tests.
            listener.Prefixes.Add("http://localhost:8088/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        var bytes = System.Text.Encoding.UTF8.GetBytes("not xml");
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        // Every request gets the same non-XML body. When the listener closes,
                        // GetContext throws and the catch ends the background thread.
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                // Both async calls must still call back, with null and with an empty list, within
                // Wait's 10 seconds.
                Assert.Null(UploaderServiceTests.Wait<EncodingUser>(callback => Authorization.GetUserInfoAsync("42", "key-42", callback)));
                Assert.Empty(UploaderServiceTests.Wait<IList<WatchFolder>>(callback => Encoding.GetWatchFoldersAsync(UploaderServiceTests.Active, callback)));
            }
            finally
            {
                // Closing the listener frees the port for the other classes and stops the
                // answering thread.
                listener.Close();
            }
        }
    }
}
