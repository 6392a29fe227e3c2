/*
 * Drives DiscoveryManagerComponent as a caller would, through its public calls and the events it
 * publishes on the router. The tests cover registration, discovery sessions with their progress,
 * resolution and completion events, stopping and disposing, QuickFind, protocol flags kept in the
 * configuration, the node cache, and nodes announced on the router. Gated test methods hold a
 * session open until the test sets their Gate or StopGate, which lets a test look at a session
 * while it runs. Each test clears the shared cache first, and Dispose releases every remembered
 * gate before disposing the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using IXVEVO.Imaging.Wjp.Communication.Protocol.Dns;
using IXVEVO.Imaging.Wjp.Core.Framework.Utility;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Discovery.Library;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;
using Xunit;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager.Tests
{
    /// <summary>
    /// The jobs of the component, joined as a caller joins it: the stubs' router and settings, the
    /// real cache, and a resolver and discovery methods of the test's own.
    /// </summary>
    public class DiscoveryManagerComponentTests : IDisposable
    {
        private static readonly IPAddress Loopback = IPAddress.Parse("127.0.0.1");

        /// <summary>
        /// The router has a single delivery thread. The component and the EventLog get each event
        /// one after the other, and a listener that blocks holds back every later event.
        /// </summary>
        private readonly EventRouter router = new EventRouter();
        private readonly TestResolver resolver = new TestResolver();
        private EventLog log;
        private readonly CredentialList credentials = new CredentialList { new Credential() };
        private readonly List<TestMethod> methods = new List<TestMethod>();
        /// <summary>
        /// Kept so that Dispose can dispose whichever component the test created; it is null when
        /// the test never called Create.
        /// </summary>
        private DiscoveryManagerComponent component;

        public DiscoveryManagerComponentTests()
        {
            // The cache outlives each test instance: the component's own Database sees nodes
            // stored through another one. It is therefore cleared through a throwaway wrapper
            // before anything else is built.
            new DbWrapper(new Database()).ClearDatabase();
        }

        public void Dispose()
        {
            // A failed test leaves no session holding the sessions' lock.
            foreach (TestMethod method in this.methods)
            {
                method.Gate.Set();
                method.StopGate.Set();
            }
            this.component?.Dispose();
        }

        /// <summary>
        /// Methods made here are remembered so that Dispose can open their gates. A TestMethod
        /// created directly with new is not released by Dispose, so it must not block.
        /// </summary>
        private TestMethod Method(string name, bool gated, params string[] addresses)
        {
            TestMethod method = new TestMethod(name, gated, addresses);
            this.methods.Add(method);
            return method;
        }

        private DiscoveryManagerComponent Create()
        {
            this.component = new DiscoveryManagerComponent(this.resolver, this.router, new PerformanceTuningSettings());
            // Subscribed after the component, the log sees an event once the component handled it.
            this.log = new EventLog(this.router);
            return this.component;
        }

        private static void SetConfig(string name, string value)
        {
            // The configuration is process-wide, so a value set here stays for later tests unless
            // it is set back to null.
            ConfigurationHelper.Instance.SetConfigurationItem(new ConfigurationItemString(name, value));
        }

        /// <summary>
        /// Each entry names a registered method by DiscoveryMethodName. The managed unit type set
        /// here is the one the tests later find on stored nodes.
        /// </summary>
        private static DiscoverySettingsCollection Settings(params string[] methodNames)
        {
            DiscoverySettingsCollection settings = new DiscoverySettingsCollection();
            foreach (string name in methodNames)
                settings.Add(new DiscoverySettings { DiscoveryMethodName = name, ManagedUnitType = typeof(string) });
            return settings;
        }

        private NetworkNodeCollection Cached()
        {
            // Reads through the component's own wrapper, so it sees every node in the shared
            // cache, whoever stored it.
            return this.component.DBWrapper.GetDiscoveredNodesDatabase();
        }

        private void WaitUntilCached(string address)
        {
            // Polls for up to 10 s and ignores the result of SpinUntil, so a timeout does not fail
            // here; the asserts that follow catch a node that never arrived.
            SpinWait.SpinUntil(() => Cached().Any(n => n.AddressIpv4.ToString() == address), 10000);
        }

        private void PublishNode(string address)
        {
            // Publishes a discovered-node event on the router, so the component handles the node
            // on its listener thread pool.
            this.router.PublishEvent(new EventDiscoveryNodeDiscovered(
                new NetworkNode { AddressIpv4 = IPAddress.Parse(address), ManagedUnitType = typeof(string) }, this.credentials));
        }

        [Fact]
        public void Create_SubscribesSizesListenerPoolFromSettingAndStoresProtocolDefaults()
        {
            // Each of the three constructor arguments is checked for null.
            Assert.Throws<ArgumentNullException>(() => new DiscoveryManagerComponent(null, this.router, new PerformanceTuningSettings()));
            Assert.Throws<ArgumentNullException>(() => new DiscoveryManagerComponent(this.resolver, null, new PerformanceTuningSettings()));
            Assert.Throws<ArgumentNullException>(() => new DiscoveryManagerComponent(this.resolver, this.router, null));

            // Null clears a value that another test may have left. The two protocol flags then
            // show their defaults: SNMPv3 on and large-subnet discovery off.
            SetConfig("DiscoveryManagerComponent.Snmpv3Enabled", null);
            SetConfig("DiscoveryManagerComponent.LargeSubnetDiscovery", null);
            SetConfig("DiscoveryManagerComponent.SLPListenerThreadPool", "1");
            Create();
            Assert.True(this.component.GetProtocol(Protocol.SnmpV3));
            Assert.False(this.component.GetProtocol(Protocol.LargeSubnetDiscovery));

            // With one listener thread, the second node waits until the first is resolved.
            this.resolver.Gate.Reset();
            PublishNode("127.0.0.1");
            PublishNode("127.0.0.3");
            // The first node reaches the resolver. Half a second later the second still has not,
            // which shows that the pool runs one thread rather than the second node just being
            // slow.
            Assert.True(SpinWait.SpinUntil(() => this.resolver.CalledAddresses().Length == 1, 10000));
            Thread.Sleep(500);
            Assert.Single(this.resolver.CalledAddresses());
            // Releasing the gate lets both nodes resolve. The node queued last being cached
            // implies the first was handled before it, and the count confirms both.
            this.resolver.Gate.Set();
            WaitUntilCached("127.0.0.3");
            Assert.Equal(2, Cached().Count);
        }

        [Fact]
        public void Register_ListsMethodsAndListenerMethods()
        {
            Create();
            // Before any registration both lists come back null, not empty.
            Assert.Null(this.component.GetDiscoveryMethods());
            Assert.Null(this.component.GetListenerDiscoveries());

            TestMethod method = new TestMethod("Ping", false);
            TestListenerMethod listener = new TestListenerMethod("Slp");
            this.component.Register(method);
            // Registering a plain method leaves the listener list null.
            Assert.Null(this.component.GetListenerDiscoveries());
            this.component.Register(listener);

            // The method list keeps registration order and also holds listener methods.
            Assert.Equal(new object[] { method, listener }, this.component.GetDiscoveryMethods().ToArray());
            Assert.Equal(new IListenerDiscovery[] { listener }, this.component.GetListenerDiscoveries());
            // An unknown id gives null rather than an exception.
            Assert.Null(this.component.GetDiscoveryMethod(Guid.NewGuid()));
            Assert.Equal("QuickFind", this.component.QuickFindMethodName);
        }

        [Fact]
        public void StartDiscovery_MergesNodesOfTwoMethodsFillsHostNameStoresResolvedNodesAndPublishesEvents()
        {
            Create();
            // Ping is gated so that progress can be seen mid-session. Slp finds the same address,
            // so its node is merged with Ping's.
            TestMethod ping = Method("Ping", true, "127.0.0.1");
            this.component.Register(ping);
            this.component.Register(new TestMethod("Slp", false, "127.0.0.1"));
            this.component.Register(new TestMethod("Broken", false, "no address"));
            Guid id = Guid.NewGuid();

            // An unknown method is skipped and a failing one adds nothing.
            this.component.StartDiscovery(Settings("Ping", "Unknown", "Broken", "Slp"), id, this.credentials);
            // Progress is published while a method is still working.
            EventDiscoveryProgress progress = this.log.WaitFor<EventDiscoveryProgress>(e => e.GuidDiscovery == id);
            // The progress event names the method still working and its node count while Ping is
            // held at its gate.
            Assert.Equal(new object[] { "Ping", 1, 50 }, new object[] { progress.MethodName, progress.NodesDiscovered, progress.PercentComplete });
            ping.Gate.Set();

            Assert.Equal(DiscoveryResult.Success, this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id).Result);
            Assert.Contains(this.log.All<EventDiscoveryStarted>(), e => e.GuidDiscovery == id);
            EventResolutionProgress resolution = this.log.All<EventResolutionProgress>().Last(e => e.GuidDiscovery == id);
            // Both methods found the same single address, so resolution reports one node in total,
            // one processed, at 100 percent.
            Assert.Equal(new[] { 1, 1, 100 }, new[] { resolution.Total, resolution.Processed, resolution.Percent });

            NetworkNode node = Assert.Single(Cached());
            Assert.Equal(Loopback, node.AddressIpv4);
            Assert.Equal("localhost", node.Hostname);
            Assert.Equal(new[] { "Ping", "Slp" }, node.DiscoveryMethods);
            Assert.Equal(typeof(string), node.ManagedUnitType);
            Assert.Equal(id, node.GuidDiscovery);
            Assert.Equal("resolved", node.Data);
            Assert.Single(this.resolver.Calls);
        }

        [Fact]
        public void StartDiscovery_WaitsForAResolutionThatKeepsProgressingPastSixSeconds()
        {
            // One resolver thread, 3.5 s a node: the second node is resolved 7 s after queuing.
            SetConfig("DiscoveryManagerComponent.NumResolverThreads", "1");
            try
            {
                Create();
                this.component.Register(new TestMethod("Ping", false, "127.0.0.1", "127.0.0.3"));
                // With two nodes at 3.5 s each on one thread, the second is resolved about 7 s
                // after queuing. The session is expected to wait for it and still complete with
                // Success.
                this.resolver.Delay = 3500;
                Guid id = Guid.NewGuid();
                this.component.StartDiscovery(Settings("Ping"), id, this.credentials);

                Assert.Equal(DiscoveryResult.Success, this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id).Result);
                // Both nodes are cached and both carry the resolver's data, so neither was dropped
                // by a wait that gave up early.
                Assert.Equal(2, Cached().Count);
                Assert.All(Cached(), n => Assert.Equal("resolved", n.Data));
            }
            finally
            {
                // Set back so that later tests get the default number of resolver threads.
                SetConfig("DiscoveryManagerComponent.NumResolverThreads", null);
            }
        }

        [Fact]
        public void DiscoveryThread_StartedAgainRunsItsSessionOnce()
        {
            // No component is created here; the log subscribes to the router directly, and the
            // thread gets its own collaborators.
            this.log = new EventLog(this.router);
            Guid id = Guid.NewGuid();
            DiscoveryThread thread = new DiscoveryThread(new List<IDiscoveryMethod> { Method("Ping", false, "127.0.0.1") },
                Settings("Ping"), id, this.credentials, this.router, this.resolver, new DnsResolver(new DnsComponent()),
                new DbWrapper(new Database()), new PerformanceTuningSettings(), null, null);

            // Two starts before completion and one after it still publish a single Started event
            // for the id, so a thread runs its session at most once.
            thread.Start();
            thread.Start();
            this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id);
            thread.Start();
            thread.Dispose();
            Assert.Single(this.log.All<EventDiscoveryStarted>(), e => e.GuidDiscovery == id);
        }

        [Fact]
        public void StartDiscovery_RejectsNullSettingsAndEmptyId()
        {
            Create();
            this.component.Register(new TestMethod("Ping", false));
            // Both bad calls throw DiscoveryException and leave no session listed.
            Assert.Throws<DiscoveryException>(() => this.component.StartDiscovery(null, Guid.NewGuid(), this.credentials));
            Assert.Throws<DiscoveryException>(() => this.component.StartDiscovery(Settings("Ping"), Guid.Empty, this.credentials));
            Assert.Null(this.component.GetDiscoveries());
        }

        [Fact]
        public void GetDiscoveries_ListsARunningSessionUntilItCompletes()
        {
            Create();
            TestMethod ping = Method("Ping", true, "127.0.0.1");
            this.component.Register(ping);
            DiscoverySettingsCollection settings = Settings("Ping");
            // The OID map and the model list are expected to reach the resolver as the same
            // instances.
            Dictionary<string, OidType> oids = new Dictionary<string, OidType> { { "1.3.6.1.2.1.1.1.0", new OidType() } };
            string[] models = { "Model 1" };
            Guid id = Guid.NewGuid();

            this.component.StartDiscovery(settings, id, this.credentials, oids, models);
            // Once Started is published, and while Ping is held, the session is listed as Active
            // with the very settings object passed in. An unknown id throws instead of giving
            // null.
            this.log.WaitFor<EventDiscoveryStarted>(e => e.GuidDiscovery == id);
            Assert.Equal(new[] { id }, this.component.GetDiscoveries());
            Assert.Equal(DiscoveryState.Active, this.component.GetDiscoveryState(id));
            Assert.Same(settings, this.component.GetDiscoverySettings(id));
            Assert.Throws<DiscoveryException>(() => this.component.GetDiscoverySettings(Guid.NewGuid()));

            ping.Gate.Set();
            this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id);
            // After completion the list is null again, as it was before any session.
            Assert.Null(this.component.GetDiscoveries());
            Assert.Same(oids, this.resolver.Oids);
            Assert.Same(models, this.resolver.Models);
        }

        /// <summary>
        /// Starts a session whose method works, and whose StopDiscovery waits, until released.
        /// </summary>
        private Guid StartStoppableSession(out TestMethod ping)
        {
            Create();
            ping = Method("Ping", true, "127.0.0.1");
            // Reset makes the method's stop call block, so the session stays listed after
            // StopDiscovery until the test sets StopGate.
            ping.StopGate.Reset();
            this.component.Register(ping);
            Guid id = Guid.NewGuid();
            this.component.StartDiscovery(Settings("Ping"), id, this.credentials);
            this.log.WaitFor<EventDiscoveryStarted>(e => e.GuidDiscovery == id);
            return id;
        }

        [Fact]
        public void StopDiscovery_CancelsARunningSession()
        {
            TestMethod ping;
            Guid id = StartStoppableSession(out ping);

            // Stopping an unknown id is ignored. Stopping the running session marks it Stopped at
            // once, but it stays listed while the method's stop is held.
            this.component.StopDiscovery(Guid.NewGuid());
            this.component.StopDiscovery(id);
            Assert.Equal(new[] { id }, this.component.GetDiscoveries());
            Assert.Equal(DiscoveryState.Stopped, this.component.GetDiscoveryState(id));

            // Once released, the session completes as Cancelled, is dropped from the list, and
            // caches none of its nodes.
            ping.StopGate.Set();
            Assert.Equal(DiscoveryResult.Cancelled, this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id).Result);
            Assert.Null(this.component.GetDiscoveries());
            Assert.Empty(Cached());
        }

        [Fact]
        public void StopDiscovery_CancelsASessionStillWaitingForTheOneBeforeIt()
        {
            Create();
            TestMethod ping = Method("Ping", true, "127.0.0.1");
            this.component.Register(ping);
            this.component.Register(new TestMethod("Slp", false, "127.0.0.3"));
            Guid first = Guid.NewGuid();
            Guid second = Guid.NewGuid();
            this.component.StartDiscovery(Settings("Ping"), first, this.credentials);
            this.log.WaitFor<EventDiscoveryStarted>(e => e.GuidDiscovery == first);

            this.component.StartDiscovery(Settings("Slp"), second, this.credentials);
            this.component.StopDiscovery(second);
            ping.Gate.Set();
            Assert.Equal(DiscoveryResult.Cancelled, this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == second).Result);
            Assert.Equal(Loopback, Assert.Single(Cached()).AddressIpv4);
        }

        [Fact]
        public void Dispose_StopsSessionsAndUnsubscribes()
        {
            TestMethod ping;
            Guid id = StartStoppableSession(out ping);

            // Dispose stops the running session as StopDiscovery would, and the session still ends
            // as Cancelled.
            this.component.Dispose();
            ping.StopGate.Set();
            Assert.Equal(DiscoveryResult.Cancelled, this.log.WaitFor<EventDiscoveryComplete>(e => e.GuidDiscovery == id).Result);
            // Unsubscribed, the component no longer drops the session when its completion arrives.
            Thread.Sleep(200);
            Assert.Equal(new[] { id }, this.component.GetDiscoveries());
        }

        [Fact]
        public void QuickFind_ByHostNameThenByAddressResolvesAndCachesOneNode()
        {
            Create();
            Guid reason = Guid.NewGuid();

            // Looked up by host name, the node has the loopback address, the given reason id and
            // the QuickFind method name.
            NetworkNode byName = this.component.QuickFind("localhost", this.credentials, typeof(string), reason);
            Assert.Equal(Loopback, byName.AddressIpv4);
            Assert.Equal(reason, byName.GuidDiscovery);
            Assert.Equal("QuickFind", byName.LastDiscoveryMethod);

            // Found again by address it is the same node, with the same GUID. The cache holds one
            // node that keeps the host name from the first lookup and lists QuickFind once.
            NetworkNode byAddress = this.component.QuickFind(Loopback, this.credentials, typeof(string));
            Assert.Equal(byName.GuidNetworkNode, byAddress.GuidNetworkNode);
            NetworkNode cached = Assert.Single(Cached());
            Assert.Equal("localhost", cached.Hostname);
            Assert.Equal(new[] { "QuickFind" }, cached.DiscoveryMethods);

            // A node that does not resolve is not returned nor cached.
            Assert.Null(this.component.QuickFind(IPAddress.Parse("127.0.0.2"), this.credentials, typeof(string), reason));
            Assert.Single(Cached());
        }

        [Fact]
        public void QuickFind_RejectsMissingOrIpv6AddressEmptyHostNameAndMissingType()
        {
            Create();
            // Every bad argument throws before the resolver is reached, so no call is recorded.
            Assert.Throws<DiscoveryException>(() => this.component.QuickFind((IPAddress)null, this.credentials, typeof(string)));
            Assert.Throws<DiscoveryException>(() => this.component.QuickFind(IPAddress.IPv6Loopback, this.credentials, typeof(string)));
            Assert.Throws<DiscoveryException>(() => this.component.QuickFind("", this.credentials, typeof(string)));
            Assert.Throws<DiscoveryException>(() => this.component.QuickFind("localhost", this.credentials, null));
            Assert.Empty(this.resolver.Calls);
        }

        [Fact]
        public void Protocol_IsKeptInTheConfigurationAndABadValueThrows()
        {
            Create();
            // Each flag is written to the configuration and read back from it.
            this.component.SetProtocol(Protocol.SnmpV3, false);
            this.component.SetProtocol(Protocol.LargeSubnetDiscovery, true);
            Assert.False(this.component.GetProtocol(Protocol.SnmpV3));
            Assert.True(this.component.GetProtocol(Protocol.LargeSubnetDiscovery));

            // A value that is not a boolean makes GetProtocol throw ConfigurationException.
            // Setting the flag afterwards writes a valid value back, so later tests read true.
            SetConfig("DiscoveryManagerComponent.Snmpv3Enabled", "yes");
            Assert.Throws<ConfigurationException>(() => this.component.GetProtocol(Protocol.SnmpV3));
            this.component.SetProtocol(Protocol.SnmpV3, true);
        }

        [Fact]
        public void Cache_ListsFindsDeletesClearsAndDropsNodes()
        {
            Create();
            // A separate wrapper over a new Database stores nodes that the component's Cached
            // sees, which is the shared cache the constructor clears.
            DbWrapper wrapper = new DbWrapper(new Database());
            wrapper.AddNodeDatabase(new NetworkNode { GuidNetworkNode = Guid.NewGuid(), AddressIpv4 = Loopback });
            wrapper.AddNodeDatabase(new NetworkNode { GuidNetworkNode = Guid.NewGuid(), Hostname = "localhost" });
            Assert.Equal(2, Cached().Count);

            // Deleting by address removes only the node with that address; the node known only by
            // host name stays.
            this.component.DeleteNetworkNode(Loopback);
            Assert.Null(wrapper.FindNodeDatabase(new NetworkNode { AddressIpv4 = Loopback }));
            Assert.NotNull(wrapper.FindNodeDatabase(new NetworkNode { Hostname = "localhost" }));

            // ClearDatabase and DeleteDatabase each leave the cache empty.
            wrapper.ClearDatabase();
            Assert.Empty(Cached());
            wrapper.AddNodeDatabase(new NetworkNode { GuidNetworkNode = Guid.NewGuid(), AddressIpv4 = Loopback });
            wrapper.DeleteDatabase();
            Assert.Empty(Cached());
        }

        [Fact]
        public void ListenerEvent_ResolvesAndStoresNodeSkipsCachedAndUnresolvedAddresses()
        {
            // With one listener thread, nodes are handled in the order they were published.
            SetConfig("DiscoveryManagerComponent.SLPListenerThreadPool", "1");
            Create();
            // 127.0.0.2 does not resolve. With one listener thread, the last node of each round
            // is stored only after the ones before it were handled.
            PublishNode("127.0.0.1");
            PublishNode("127.0.0.2");
            PublishNode("127.0.0.3");
            WaitUntilCached("127.0.0.3");
            PublishNode("127.0.0.1");
            PublishNode("127.0.0.2");
            PublishNode("127.0.0.4");
            WaitUntilCached("127.0.0.4");

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4" }, this.resolver.CalledAddresses());
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3", "127.0.0.4" },
                Cached().Select(n => n.AddressIpv4.ToString()).OrderBy(a => a));
        }
    }
}
