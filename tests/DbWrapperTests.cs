/*
 * Checks the node cache that the component's jobs rest on, in two steps. First, a Database keeps a
 * stored node field for field, and adding the same node again replaces it instead of adding a
 * second one. Second, the wrapper's FindNodeSetProperties either starts a node that is not cached
 * or merges the cached node into an incoming one. The constructor clears the cache before each
 * test, because the stored nodes outlive a test instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Discovery.Library;
using Xunit;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager.Tests
{
    /// <summary>
    /// The rules of the cache that every job rests on.
    /// </summary>
    public class DbWrapperTests
    {
        private readonly Database database = new Database();
        private readonly DbWrapper wrapper;

        public DbWrapperTests()
        {
            // The wrapper works over the same Database that the first test reads directly.
            this.wrapper = new DbWrapper(this.database);
            // xUnit builds a new instance for each test, but the cache is not emptied with it, so
            // it is cleared here to give each test an empty start.
            this.wrapper.ClearDatabase();
        }

        /// <summary>
        /// Every property gets a value other than its default, and the four times are one hour
        /// apart and in order. A property that the database drops, or that a merge takes from the
        /// wrong side, then shows up as a mismatch.
        /// </summary>
        private static NetworkNode FullNode()
        {
            DateTime now = DateTime.Now;
            return new NetworkNode
            {
                AddressIpv4 = IPAddress.Parse("127.0.0.1"),
                Hostname = "localhost",
                TimeDiscoveredFirst = now.AddHours(-4),
                TimeDiscoveredLast = now.AddHours(-3),
                TimeResolvedFirst = now.AddHours(-2),
                TimeResolvedLast = now.AddHours(-1),
                GuidNetworkNode = Guid.NewGuid(),
                GuidDiscovery = Guid.NewGuid(),
                ManagedUnitType = typeof(DbWrapperTests),
                LastDiscoveryMethod = "Slp",
                DiscoveryMethods = new List<string> { "Ping", "Slp" },
                Data = "data",
                AdObjects = "ad",
                ProbeMatch = "probe",
            };
        }

        [Fact]
        public void Database_KeepsEveryFieldAndReplacesTheStoredNode()
        {
            NetworkNode node = FullNode();
            this.database.AddNetworkNode(node);
            NetworkNode read = this.database.FindByHostname("localhost");
            // Compares every public property through reflection, so a property added to
            // NetworkNode later is checked too.
            foreach (var property in typeof(NetworkNode).GetProperties())
                Assert.Equal(property.GetValue(node), property.GetValue(read));

            node.Hostname = null;
            node.Data = "new";
            // The same node is added a second time, now without a host name. Exactly one node
            // remains and it holds the new values, so a lookup by the old host name finds nothing.
            this.database.AddNetworkNode(node);
            read = Assert.Single(this.database.GetNetworkNodes());
            Assert.Null(read.Hostname);
            Assert.Equal("new", read.Data);
            Assert.Null(this.database.FindByHostname("localhost"));
        }

        [Fact]
        public void FindNodeSetProperties_StartsANewNodeAndMergesACachedOne()
        {
            NetworkNode fresh = new NetworkNode { AddressIpv4 = IPAddress.Parse("127.0.0.1") };
            // The node has only an address and nothing is cached for it, so it gets a new GUID and
            // its first discovery and last resolution times.
            this.wrapper.FindNodeSetProperties(ref fresh);
            Assert.NotEqual(Guid.Empty, fresh.GuidNetworkNode);
            Assert.NotEqual(default(DateTime), fresh.TimeDiscoveredFirst);
            Assert.NotEqual(default(DateTime), fresh.TimeResolvedLast);

            NetworkNode stored = FullNode();
            this.wrapper.AddNodeDatabase(stored);
            Guid session = Guid.NewGuid();
            // The cache now holds FullNode at the same address. The incoming node brings its own
            // session GUID, managed unit type and one discovery method.
            NetworkNode incoming = new NetworkNode { AddressIpv4 = stored.AddressIpv4, GuidDiscovery = session, ManagedUnitType = typeof(string) };
            incoming.DiscoveryMethods.Add("QuickFind");
            this.wrapper.FindNodeSetProperties(ref incoming);

            // Merged: the cached identity, first discovery time and resolution time are kept, and
            // the last discovery time moves forward. The incoming method is appended after the
            // cached ones, and the incoming session and type are kept. Data, last method and host
            // name come from the cache, while AdObjects comes back null.
            Assert.Equal(stored.GuidNetworkNode, incoming.GuidNetworkNode);
            Assert.Equal(stored.TimeDiscoveredFirst, incoming.TimeDiscoveredFirst);
            Assert.Equal(stored.TimeResolvedLast, incoming.TimeResolvedLast);
            Assert.True(incoming.TimeDiscoveredLast > stored.TimeDiscoveredLast);
            Assert.Equal(new[] { "Ping", "Slp", "QuickFind" }, incoming.DiscoveryMethods);
            Assert.Equal(session, incoming.GuidDiscovery);
            Assert.Equal(typeof(string), incoming.ManagedUnitType);
            Assert.Null(incoming.AdObjects);
            Assert.Equal("data", incoming.Data);
            Assert.Equal("Slp", incoming.LastDiscoveryMethod);
            Assert.Equal("localhost", incoming.Hostname);
        }
    }
}
