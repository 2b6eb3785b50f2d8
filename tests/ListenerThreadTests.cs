/*
 * Runs ListenerThread on a loopback port and drives it through Client to check granting, denying,
 * renewing, revoking, a restart, expiry and bad requests. xUnit makes a new instance per test, so
 * the constructor clears the saved state and Dispose stops every server the test started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Tracealyzer.Licensing.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The state file is one fixed path under Mono, so these tests share a collection and never
    /// run in parallel.
    /// </summary>
    [Collection("State file")]
    public class ListenerThreadTests : IDisposable
    {
        const string Product = "6f1c2e7a-3b4d-4c5e-8f90-1a2b3c4d5e6f";

        readonly int port = Client.FreePort();
        readonly List<ListenerThread> servers = new List<ListenerThread>();
        readonly List<string> log = new List<string>();

        public ListenerThreadTests()
        {
            File.Delete(LicenseState.StateFileName);
        }

        public void Dispose()
        {
            servers.ForEach(s => s.Stop());
        }

        LicenseSet Set(params LicensedProduct[] products)
        {
            var set = new LicenseSet { HostData = new HostData { BindAddress = "127.0.0.1", Port = port } };
            set.LicensedProducts.AddRange(products);
            return set;
        }

        static LicensedProduct Seats(int slots, string entryId = "entry-1", DateTime? expiresAfter = null)
        {
            return new LicensedProduct
            {
                EntryId = entryId, Name = "Product " + entryId, ProductGuid = new Guid(Product),
                Slots = slots, MinimumNodeLockTime = TimeSpan.FromMinutes(30), ExpiresAfter = expiresAfter
            };
        }

        ListenerThread StartServer(LicenseSet set)
        {
            var server = new ListenerThread();
            var listening = new ManualResetEvent(false);
            server.LogEntry += line =>
            {
                lock (log) log.Add(line);
                // Start logs this line only after its listener has started, so requests sent after
                // the wait find the port open.
                if (line.StartsWith("[INFO] Listening")) listening.Set();
            };
            new Thread(() => server.Start(set)).Start();
            // A server that never listens fails here within ten seconds instead of hanging the
            // test.
            Assert.True(listening.WaitOne(10000));
            servers.Add(server);
            return server;
        }

        XmlElement Send(string operation, string node)
        {
            return Client.Send(port, operation, node, Product);
        }

        [Fact]
        public void GrantsSeatsUntilSlotsRunOutThenDeniesWithRetryAfter()
        {
            StartServer(Set(Seats(1)));

            var granted = Send("LicenseRequest", "node-1");
            Assert.Equal("Granted", granted["Result"].InnerText);
            Assert.Equal("entry-1", granted["License"].InnerText);
            var validTo = DateTime.ParseExact(granted["ValidTo"].InnerText, "yyyy-MM-dd HH:mm:ss", null);
            // With one slot and a 30-minute MinimumNodeLockTime, the seat runs out just under 30
            // minutes from now. It is compared with UtcNow because release times are kept in UTC.
            Assert.InRange(validTo - DateTime.UtcNow, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));

            var denied = Send("LicenseRequest", "node-2");
            Assert.Equal("Denied", denied["Result"].InnerText);
            // RetryAfter is the remaining lock time rounded up to whole seconds, so 29 to 30
            // minutes gives 1740 to 1800. For example, 1799.2 seconds left gives 1800.
            Assert.InRange(int.Parse(denied["RetryAfter"].InnerText), 1740, 1800);
        }

        [Fact]
        public void RenewExtendsOnlyAnExistingSeat()
        {
            StartServer(Set(Seats(2)));

            var noSeat = Send("RenewLicenseRequest", "node-1");
            Assert.Equal("Denied", noSeat["Result"].InnerText);
            // With slots free but no existing seat, renewal is denied and no RetryAfter element is
            // sent.
            Assert.Null(noSeat["RetryAfter"]);

            Send("LicenseRequest", "node-1");
            Assert.Equal("Granted", Send("RenewLicenseRequest", "node-1")["Result"].InnerText);
        }

        [Fact]
        public void RevokedSeatIsNotRenewedButCanBeRequestedAgain()
        {
            StartServer(Set(Seats(1)));

            Assert.Equal("NotFound", Send("RevokeLicenseRequest", "node-1")["Result"].InnerText);
            Send("LicenseRequest", "node-1");
            Assert.Equal("Revoked", Send("RevokeLicenseRequest", "node-1")["Result"].InnerText);
            Assert.Equal("Denied", Send("RenewLicenseRequest", "node-1")["Result"].InnerText);
            // The revoked seat still counts until it expires.
            Assert.Equal("Denied", Send("LicenseRequest", "node-2")["Result"].InnerText);
            // A fresh request from the node that revoked its seat is granted again.
            Assert.Equal("Granted", Send("LicenseRequest", "node-1")["Result"].InnerText);
        }

        [Fact]
        public void SeatsAreRestoredFromTheStateFileAfterARestart()
        {
            var set = Set(Seats(1));
            var first = StartServer(set);
            Send("LicenseRequest", "node-1");
            // Stop saves the state, and the second server on the same port loads it. So node-1's
            // seat still fills the only slot.
            first.Stop();

            StartServer(set);
            Assert.Equal("Denied", Send("LicenseRequest", "node-2")["Result"].InnerText);
            Assert.Equal("Granted", Send("RenewLicenseRequest", "node-1")["Result"].InnerText);
        }

        [Fact]
        public void ExpiredProductIsSkipped()
        {
            StartServer(Set(
                Seats(1, "expired", DateTime.Now.Date.AddDays(-1)),
                Seats(1, "current", DateTime.Now.Date)));

            Assert.Equal("current", Send("LicenseRequest", "node-1")["License"].InnerText);
            Assert.Equal("Denied", Send("LicenseRequest", "node-2")["Result"].InnerText);
        }

        [Fact]
        public void UnreadableOrDroppedRequestLeavesServingGoingOn()
        {
            StartServer(Set(Seats(1)));

            // A document cut off mid-element fails to parse, and an unknown root name fails in
            // Handle. Both get Error and a warning in the log.
            Assert.Equal("Error", Client.Send(port, "<LicenseRequest><ProductGuid>x")["Result"].InnerText);
            Assert.Equal("Error", Send("UnknownRequest", "node-1")["Result"].InnerText);
            Assert.Contains(log, line => line.StartsWith("[WARN]"));
            using (var dropped = new TcpClient("127.0.0.1", port))
            {
                dropped.GetStream().Write(new byte[] { (byte)'<' }, 0, 1);
                // A zero linger time makes closing reset the connection instead of shutting it
                // down, so the server's read of the one-byte request fails.
                dropped.Client.LingerState = new LingerOption(true, 0);
            }
            Assert.Equal("Granted", Send("LicenseRequest", "node-1")["Result"].InnerText);
        }
    }
}
