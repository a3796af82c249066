/*
 * Drives FlickrWrapper end to end against a FlickrServer.FlickrServer that runs on a free local
 * port with an account written to a temp XML file. FLICKR_API_URL is set to that server's URL
 * before any wrapper is created. The variable is process-wide, and xUnit runs the tests of one
 * class one after another. Authorize goes through the browser sign-in by fetching the returned URL
 * with HttpClient and then waits for AuthorizationFinished. The wrapper's PhotoProcessor is then
 * run through Run, which records its events and blocks until ProcessFinish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using FlickrNet;
using TELDAFEN.FlickrManager;
using TELDAFEN.FlickrManager.DataTypes;
using TELDAFEN.Infrastructure;
using Xunit;

namespace FlickrViews.Tests
{
    public class FlickrTests
    {
        private readonly Logger m_logger = new Logger(Path.Combine(InfrastructureTests.TempDir(), "flickr"));

        // Starts the Flickr stand-in on a free port with the given account and points FlickrNet at it.
        private static FlickrServer.FlickrServer StartServer(string account)
        {
            // Binds a listener to port 0 to learn a free port, then stops it so the server can
            // bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new FlickrServer.FlickrServer(account, port);
            Environment.SetEnvironmentVariable("FLICKR_API_URL", server.Url);
            return server;
        }

        /// <summary>
        /// Writes one group, 7@N20, and photos 1 to the given count. Photo i gets i*10 views and is
        /// in the group only when i is even. For example, photo 44 has 440 views and the group, and
        /// photo 45 has 450 views and no group.
        /// </summary>
        private static string Account(int photos)
        {
            string file = Path.Combine(InfrastructureTests.TempDir(), "account.xml");
            new XElement("account", new XAttribute("nsid", "42@N01"), new XAttribute("username", "tester"),
                new XElement("group", new XAttribute("id", "7@N20"), new XAttribute("name", "Seven")),
                Enumerable.Range(1, photos).Select(i => new XElement("photo", new XAttribute("id", i), new XAttribute("secret", "s" + i),
                    new XAttribute("server", "1"), new XAttribute("farm", "2"), new XAttribute("title", "Photo " + i),
                    new XAttribute("views", i * 10), new XAttribute("groups", i % 2 == 0 ? "7@N20" : "")))).Save(file);
            return file;
        }

        // Runs the browser flow as FlickrConnection does, with the browser's visit made by HTTP.
        private string Authorize(FlickrWrapper wrapper)
        {
            string token = null;
            var finished = new ManualResetEventSlim();
            wrapper.AuthorizationFinished += t => { token = t; finished.Set(); };
            // An empty token makes Init return false and hand back a sign-in URL. The GET below
            // plays the browser's visit, and the wait allows ten seconds for
            // AuthorizationFinished.
            Assert.False(wrapper.Init("", out string url));
            Assert.Contains("/services/auth/", url);
            new HttpClient().GetStringAsync(url).Wait();
            Assert.True(finished.Wait(10000));
            return token;
        }

        [Fact]
        public void AuthorizationGrantsATokenThatAStartAccepts()
        {
            using (StartServer(Account(1)))
            {
                string token = Authorize(new FlickrWrapper(m_logger, true));

                var next = new FlickrWrapper(m_logger, true);
                // A token from Authorize lets a fresh wrapper start at once with an empty URL.
                // User info comes back as the username followed by the nsid in parentheses.
                Assert.True(next.Init(token, out string url));
                Assert.Equal("", url);
                Assert.Equal("tester (42@N01)", next.GetUserInfo());
            }
        }

        [Fact]
        public void UnknownTokenStartsBrowserFlowAndCancelEndsIt()
        {
            using (StartServer(Account(1)))
            {
                // This wrapper has no AuthorizationFinished handler and gets back an empty URL.
                // The next wrapper, which has a handler, gets a sign-in URL.
                Assert.False(new FlickrWrapper(m_logger, true).Init("never-given", out string noUrl));
                Assert.Equal("", noUrl);

                var wrapper = new FlickrWrapper(m_logger, true);
                bool finished = false;
                wrapper.AuthorizationFinished += t => finished = true;
                Assert.False(wrapper.Init("never-given", out string url));
                Assert.Contains("/services/auth/", url);
                // The URL is still visited after CancelAuthorize, and the 1.5 second pause gives
                // any late callback time to arrive before the test checks that none came.
                wrapper.CancelAuthorize();
                new HttpClient().GetStringAsync(url).Wait();
                Thread.Sleep(1500);
                Assert.False(finished);
            }
        }

        /// <summary>
        /// Subscribes to the processor's events before Start and records each PhotoProcess as
        /// "current of total". It also passes the current count to onPhoto, so a test can act at a
        /// chosen photo. It waits up to 30 seconds for ProcessFinish, then the extra 300 ms sleep
        /// lets any second ProcessFinish land, so Finished can be checked to be exactly 1.
        /// </summary>
        private class Run
        {
            public readonly List<PhotoItem> Items = new List<PhotoItem>();
            public readonly List<string> Counts = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public int Finished;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public Run(PhotoProcessor processor, Action<int> onPhoto = null)
            {
                processor.PhotoProcess += (item, current, total) =>
                {
                    Items.Add(item);
                    Counts.Add(current + " of " + total);
                    onPhoto?.Invoke(current);
                };
                processor.Error += Errors.Add;
                processor.ProcessFinish += () => { Finished++; Done.Set(); };
                processor.Start();
                Assert.True(Done.Wait(30000));
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void UpdateWalksAllPagesWithViewsAndGroups()
        {
            using (StartServer(Account(45)))
            {
                var wrapper = new FlickrWrapper(m_logger, true);
                Authorize(wrapper);
                var run = new Run(wrapper.PhotoProcessor);

                // Every one of the 45 photos is reported once, in order, with the total known from
                // the first report on.
                Assert.Equal(Enumerable.Range(1, 45).Select(i => i + " of 45"), run.Counts);
                // Index 44 is photo 45, with 45*10 = 450 views and, being odd, no groups. Index 43
                // is photo 44, which is even and so lists group Seven.
                Assert.Equal(450, run.Items[44].Views);
                Assert.Equal("https://www.flickr.com/photos/42@N01/45/", run.Items[44].URL);
                Assert.Empty(run.Items[44].Groups);
                Assert.Equal("Seven", run.Items[43].Groups.Single().Title);
                Assert.Empty(run.Errors);
                Assert.Equal(1, run.Finished);
            }
        }

        [Fact]
        public void CancelStopsUpdateAndFinishesOnce()
        {
            using (StartServer(Account(45)))
            {
                var wrapper = new FlickrWrapper(m_logger, true);
                Authorize(wrapper);
                PhotoProcessor processor = wrapper.PhotoProcessor;
                // Cancel is called inside the fifth PhotoProcess callback. No further photo is
                // reported after that, and ProcessFinish still fires once.
                var run = new Run(processor, current => { if (current == 5) processor.Cancel(); });

                Assert.Equal(5, run.Items.Count);
                Assert.Equal(1, run.Finished);
            }
        }

        [Fact]
        public void FailedPageRaisesErrorAndRunStillFinishes()
        {
            // There is no using block here, because the server is disposed inside the run after
            // photo 20. The next page request then fails and raises Error naming page 2, and the
            // run still finishes exactly once.
            var server = StartServer(Account(45));
            var wrapper = new FlickrWrapper(m_logger, true);
            Authorize(wrapper);
            var run = new Run(wrapper.PhotoProcessor, current => { if (current == 20) server.Dispose(); });

            Assert.Equal(20, run.Items.Count);
            Assert.StartsWith("Error in GetCollectionPage. Current page:2 Exception:", run.Errors.First());
            Assert.Equal(1, run.Finished);
        }

        [Fact]
        public void PhotoItemKeepsGroupOnNullUpdateAndEncodesSmallLink()
        {
            // The title holds quotes and angle brackets so the link check can see them
            // HTML-encoded in both the title and alt attributes.
            var item = new PhotoItem(new Photo { PhotoId = "9", OwnerId = "42@N01", Secret = "s", Server = "1", Farm = "2", Title = "A \"big\" <day>" });
            var group = new GroupData("7@N20", "50");
            item.Update(group, true);
            Assert.Equal("Graduating from group:50", item.ToolTip);
            // Updating with null clears the tooltip but keeps the earlier GroupShouldBelong and
            // leaving flag, and the views colour stays Blue.
            item.Update(null, false);
            Assert.Equal("", item.ToolTip);
            Assert.Same(group, item.GroupShouldBelong);
            Assert.True(item.IsLeavingGroupSoon);
            Assert.Equal("Blue", item.ViewsForeground);

            // The image URL is built from farm, server, id and secret with an _m suffix, at a
            // fixed 240 by 180.
            Assert.Equal("<a href=\"https://www.flickr.com/photos/42@N01/9/\" title=\"A &quot;big&quot; &lt;day&gt;\">"
                + "<img src=\"https://farm2.staticflickr.com/1/9_s_m.jpg\" width=\"240\" height=\"180\" alt=\"A &quot;big&quot; &lt;day&gt;\" /></a>",
                item.GetSmallLink());
        }
    }
}
