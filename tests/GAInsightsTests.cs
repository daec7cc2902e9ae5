/*
 * Tests GAInsights end to end against a GoogleAnalyticsServer that the static constructor starts
 * once on a loopback port, with GA_SERVER pointing at it before any tracker is used. Each test
 * instance resets the server's hits and request count, so every assertion sees only that test's
 * traffic. Tests use the shared tracker from GetGAInsights for single-id behaviour and NewTracker
 * for a fresh instance with the fixed client id "client" and an optional second tracking id. The
 * expectations cover building event dictionaries, formatting and checking hit bodies, immediate
 * sends, and the queue that is sent in batches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using GoogleAnalytics;
using Xunit;

namespace CommonLib.Tests
{
    public class GAInsightsTests
    {
        private static readonly GoogleAnalyticsServer server;

        /// <summary>
        /// Host name that the expected client and device ids are hashed with.
        /// </summary>
        private static readonly string hostName = Dns.GetHostEntry("LocalHost").HostName;

        /// <summary>
        /// Expected client id when none is given: the SHA-256 hex of the Windows user name followed
        /// by the host name.
        /// </summary>
        private static readonly string defaultClientId = Sha256(WindowsIdentity.GetCurrent().Name + hostName);

        /// <summary>
        /// Starts the Google Analytics stand-in on a free loopback port and points GA_SERVER at it, before GAInsights is used
        /// </summary>
        static GAInsightsTests()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the server
            // can bind that port.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();

            server = new GoogleAnalyticsServer(address + "/");
            server.Start();
            // No trailing slash here, yet the hits are expected under /collect and /batch of this
            // address.
            Environment.SetEnvironmentVariable("GA_SERVER", address);
        }

        public GAInsightsTests()
        {
            // Same lock the server takes while answering, so a request can't count or add a hit
            // halfway through the reset.
            lock (server.Hits)
            {
                server.Hits.Clear();
                server.Requests = 0;
            }
        }

        private static GAInsights Tracker => GAInsights.GetGAInsights("UA-1-1", "Test", "1.0");

        private static GAInsights NewTracker(string trackIdExt = null) => new GAInsights("UA-1-1", "Test", "1.0", trackIdExt, "client");

        private static IDictionary<string, string> Event(string label = null) => Tracker.GetEventDictionary("Video", "play", label);

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes, the form the tests expect in cid and ci.
        /// </summary>
        private static string Sha256(string value) => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));

        [Fact]
        public void GetGAInsightsGivesOneTrackerWithItsClientId()
        {
            Assert.Same(Tracker, GAInsights.GetGAInsights("UA-2-2", "Other", "2.0"));
            // Wrapping the id in ampersands proves it is a whole parameter value, not a prefix of
            // one.
            Assert.Contains("&cid=" + defaultClientId + "&", Tracker.GetRawBodyData(Event())[0]);
            Assert.Contains("&cid=client&", NewTracker().GetRawBodyData(Event())[0]);
            Assert.Equal(defaultClientId, Tracker.GetClientId());
            Assert.Equal(Sha256(hostName), Tracker.GetDeviceId());
        }

        [Fact]
        public void GetEventDictionaryGivesTrimmedEvent()
        {
            var expected = new Dictionary<string, string>
            {
                { "t", "event" }, { "ec", "Video" }, { "ea", "play" }, { "el", "intro" }, { "ev", "42" },
                { "ul", CultureInfo.CurrentUICulture.Name }, { "geoid", RegionInfo.CurrentRegion.TwoLetterISORegionName }
            };
            Assert.Equal(expected, Tracker.GetEventDictionary(" Video ", " play ", " intro ", " 42 "));
            // A label and value of only whitespace are dropped rather than sent as empty
            // parameters.
            Assert.False(Tracker.GetEventDictionary("Video", "play", " ", " ").Keys.Intersect(new[] { "el", "ev" }).Any());
        }

        [Fact]
        public void GetEventDictionaryGivesNullWithoutCategoryOrAction()
        {
            Assert.Null(Tracker.GetEventDictionary(" ", "play"));
            Assert.Null(Tracker.GetEventDictionary("Video", " "));
            Assert.Null(Tracker.GetEventDictionary("Video", null));
        }

        [Fact]
        public void GetRawBodyDataFormatsHit()
        {
            var datapoints = new Dictionary<string, string> { { "t", "event" }, { "ec", "Video" }, { "ea", "play" } };
            // Fixed fields v, tid, cid, an and av come first, then the datapoints in insertion
            // order; the second body is null without a second tracking id.
            Assert.Equal(new[] { "v=1&tid=UA-1-1&cid=" + defaultClientId + "&an=Test&av=1.0&t=event&ec=Video&ea=play", null }, Tracker.GetRawBodyData(datapoints));
        }

        [Fact]
        public void GetRawBodyDataThrowsOnMissingOrBadDatapoint()
        {
            // A missing ea, an ampersand in a value or an equals sign in a key would each break
            // the key=value&... body, so all three throw.
            Assert.Throws<ArgumentException>(() => Tracker.GetRawBodyData(new Dictionary<string, string> { { "t", "event" }, { "ec", "Video" } }));

            var ampersand = Event();
            ampersand["el"] = "a&b";
            Assert.Throws<ArgumentException>(() => Tracker.GetRawBodyData(ampersand));

            var equals = Event();
            equals["a=b"] = "c";
            Assert.Throws<ArgumentException>(() => Tracker.GetRawBodyData(equals));
        }

        [Fact]
        public void GetRawBodyDataBlendsTwoTrackingIds()
        {
            // Keys starting with ext go only to the second body with the prefix removed; all other
            // keys go only to the first.
            var datapoints = new Dictionary<string, string> { { "t", "event" }, { "ec", "Video" }, { "ea", "play" }, { "cd1", "a" }, { "cm2", "b" }, { "extcd3", "c" } };
            string[] bodies = NewTracker("UA-2-2").GetRawBodyData(datapoints);
            Assert.Equal("v=1&tid=UA-1-1&cid=client&an=Test&av=1.0&cd20=client&t=event&ec=Video&ea=play&cd1=a&cm2=b", bodies[0]);
            // Only the second body carries ci, the hashed host name, matching GetDeviceId; both
            // carry cd20 with the client id.
            Assert.Equal("v=1&tid=UA-2-2&cid=client&an=Test&av=1.0&ci=" + Sha256(hostName) + "&cd20=client&t=event&ec=Video&ea=play&cd3=c", bodies[1]);
        }

        [Fact]
        public void GetRawBodyDataTakesClientIdFromUsername()
        {
            var datapoints = Event();
            // A username datapoint replaces the client id with the hash of username plus host name
            // and is not sent itself.
            datapoints["username"] = "alice";
            string body = NewTracker().GetRawBodyData(datapoints)[0];
            Assert.Contains("&cid=" + Sha256("alice" + hostName) + "&", body);
            Assert.DoesNotContain("username", body);
        }

        [Fact]
        public void TrackEventPostsEachBody()
        {
            GAInsights ga = NewTracker("UA-2-2");
            Assert.Equal(HttpStatusCode.OK, ga.TrackEvent(Event()));
            // One /collect request per non-null body, so two hits here.
            Assert.Equal(ga.GetRawBodyData(Event()).Select(body => "/collect " + body), server.Hits);
        }

        [Fact]
        public void SendDataPointSends()
        {
            Assert.Equal(string.Empty, Tracker.SendDataPoint(Event()));
            Assert.Equal(new[] { "/collect " + Tracker.GetRawBodyData(Event())[0] }, server.Hits);
        }

        [Fact]
        public void SendDataPointGivesProtocolErrorWithoutRetry()
        {
            // An 8200-character label takes the hit past the server's 8192-byte limit; Requests of
            // 1 shows the 413 is reported and not retried.
            Assert.Contains("413", Tracker.SendDataPoint(Event(new string('x', 8200))));
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public void PushEventSendsOneBatchAtTheTwentiethHit()
        {
            GAInsights ga = NewTracker();
            // Nineteen pushes make no request; the twentieth fills the server's 20-hit batch limit
            // and sends at once, leaving the queue empty.
            for (int i = 1; i < 20; i++)
            {
                ga.PushEvent(Event(i.ToString()));
            }
            Assert.Equal(0, server.Requests);

            ga.PushEvent(Event("20"));
            Assert.Equal(1, server.Requests);
            Assert.Equal(20, server.Hits.Count(hit => hit.StartsWith("/batch ")));

            Assert.Equal(string.Empty, ga.SendPushedEvent());
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public void PushEventThrowsWithTwoTrackingIdsOrOversizedHit()
        {
            // Both cases are rejected when pushing, before anything is queued.
            Assert.Throws<ArgumentException>(() => NewTracker("UA-2-2").PushEvent(Event()));
            Assert.Throws<ArgumentException>(() => NewTracker().PushEvent(Event(new string('x', 8200))));
        }

        [Fact]
        public void SendPushedEventSendsQueue()
        {
            GAInsights ga = NewTracker();
            ga.PushEvent(Event("1"));
            ga.PushEvent(Event("2"));
            Assert.Equal(string.Empty, ga.SendPushedEvent());
            Assert.Equal(new[] { "/batch " + ga.GetRawBodyData(Event("1"))[0], "/batch " + ga.GetRawBodyData(Event("2"))[0] }, server.Hits);
        }

        [Fact]
        public void SendPushedEventSplitsQueueOverBatchSize()
        {
            GAInsights ga = NewTracker();
            // Five hits of over 4000 bytes each exceed the 16384-byte batch body, so they are
            // split over two requests.
            for (int i = 0; i < 5; i++)
            {
                ga.PushEvent(Event(new string('x', 4000)));
            }
            Assert.Equal(string.Empty, ga.SendPushedEvent());
            Assert.Equal(2, server.Requests);
            Assert.Equal(5, server.Hits.Count);
        }

        [Fact]
        public void SendPushedEventEmptiesQueueAfterProtocolError()
        {
            GAInsights ga = NewTracker();
            var noHitType = Event();
            // An empty hit type fails the server's required-parameter check, giving 400; the queue
            // is still emptied, so the next send makes no request.
            noHitType["t"] = "";
            ga.PushEvent(noHitType);
            Assert.Contains("400", ga.SendPushedEvent());
            Assert.Equal(1, server.Requests);

            Assert.Equal(string.Empty, ga.SendPushedEvent());
            Assert.Equal(1, server.Requests);
        }
    }
}
