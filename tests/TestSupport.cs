/*
 * Test doubles for the discovery manager tests: discovery methods, a resolver and an event
 * recorder that tests can hold and release. TestMethod blocks StartDiscovery on its Gate and then
 * builds one node per address string, tagged with its MethodName. StopDiscovery opens that Gate
 * and then waits on StopGate, so a test can keep a stop from returning. TestResolver records each
 * node it receives and waits on its own Gate and Delay before answering. EventLog collects routed
 * events under a lock, and WaitFor blocks until a matching event arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;
using Xunit;

// Sessions share one static lock and the cache file: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Imaging.Wjp.Discovery.Manager.Tests
{
    /// <summary>
    /// A discovery method of the caller: gives its nodes, tagged with its name, once its gate is
    /// open; an address that does not parse makes it fail.
    /// </summary>
    internal class TestMethod : IDiscoveryMethod
    {
        private readonly string[] addresses;

        /// <summary>
        /// With gated false the Gate starts set, so StartDiscovery returns at once; with gated true
        /// it blocks until Gate is set.
        /// </summary>
        public TestMethod(string name, bool gated, params string[] addresses)
        {
            this.MethodName = name;
            this.addresses = addresses;
            this.Gate = new ManualResetEventSlim(!gated);
        }

        /// <summary>Held closed, StartDiscovery keeps working until it opens or the method is stopped.</summary>
        public ManualResetEventSlim Gate { get; private set; }

        /// <summary>Held closed, StopDiscovery does not return until it opens.</summary>
        public ManualResetEventSlim StopGate { get; } = new ManualResetEventSlim(true);

        public string MethodName { get; private set; }
        public int NodesDiscovered { get { return this.addresses.Length; } }
        /// <summary>
        /// Reports 50 while the Gate is closed and 100 once it is open, so a stopped method also
        /// reports 100.
        /// </summary>
        public int PercentComplete { get { return this.Gate.IsSet ? 100 : 50; } }

        public NetworkNodeCollection StartDiscovery(DiscoverySettings settings, CredentialList credentials)
        {
            // IPAddress.Parse throws FormatException for an address that does not parse, and that
            // exception is how a failing method is made.
            this.Gate.Wait();
            NetworkNodeCollection nodes = new NetworkNodeCollection();
            foreach (string address in this.addresses)
            {
                NetworkNode node = new NetworkNode { AddressIpv4 = IPAddress.Parse(address) };
                node.DiscoveryMethods.Add(this.MethodName);
                nodes.Add(node);
            }
            return nodes;
        }

        public void StopDiscovery()
        {
            // Setting Gate first releases a StartDiscovery blocked on it; only then can StopGate
            // hold this call back.
            this.Gate.Set();
            this.StopGate.Wait();
        }
    }

    internal class TestListenerMethod : TestMethod, IListenerDiscovery
    {
        /// <summary>
        /// Never gated and given no addresses, so StartDiscovery returns an empty collection at
        /// once.
        /// </summary>
        public TestListenerMethod(string name) : base(name, false) { }
    }

    /// <summary>
    /// The caller's resolver: records each call, after its delay marks every node but 127.0.0.2
    /// resolved.
    /// </summary>
    internal class TestResolver : IResolverManager
    {
        public List<NetworkNode> Calls { get; } = new List<NetworkNode>();
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);
        public IDictionary<string, OidType> Oids { get; private set; }
        public IEnumerable<string> Models { get; private set; }
        public int Delay { get; set; }

        public NetworkNode ResolveNode(NetworkNode node, CredentialList credentials)
        {
            return this.ResolveNode(node, credentials, null, null);
        }

        public NetworkNode ResolveNode(NetworkNode node, CredentialList credentials,
            IDictionary<string, OidType> oidCollection, IEnumerable<string> supportedDeviceModelCollection)
        {
            // Calls is locked because the resolver can be called from several threads;
            // CalledAddresses takes the same lock.
            lock (this.Calls)
                this.Calls.Add(node);
            // Only the latest call's collections are kept; the two-argument overload passes null
            // for both.
            this.Oids = oidCollection;
            this.Models = supportedDeviceModelCollection;
            this.Gate.Wait();
            Thread.Sleep(this.Delay);
            if (IPAddress.Parse("127.0.0.2").Equals(node.AddressIpv4))
                return null;
            node.Data = "resolved";
            return node;
        }

        public string[] CalledAddresses()
        {
            lock (this.Calls)
                return this.Calls.Select(n => n.AddressIpv4.ToString()).ToArray();
        }
    }

    /// <summary>
    /// Records every event the router delivers.
    /// </summary>
    internal class EventLog : IEventListener
    {
        private readonly List<Event> events = new List<Event>();

        public EventLog(IEventRouter router)
        {
            // Events routed before this constructor runs are not recorded.
            router.SubscribeEvent(this, typeof(Event));
        }

        public void OnEvent(Event theEvent)
        {
            lock (this.events)
            {
                this.events.Add(theEvent);
                // PulseAll wakes WaitFor so it searches again at once instead of after its 100 ms
                // wait.
                Monitor.PulseAll(this.events);
            }
        }

        public List<T> All<T>() where T : Event
        {
            lock (this.events)
                return this.events.OfType<T>().ToList();
        }

        public T WaitFor<T>(Func<T, bool> match) where T : Event
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            lock (this.events)
            {
                while (true)
                {
                    T found = this.events.OfType<T>().FirstOrDefault(match);
                    if (found != null)
                        return found;
                    // Assert.True throws once the 30 s deadline has passed, failing the test with
                    // the missing event's type name.
                    Assert.True(DateTime.Now < end, "no " + typeof(T).Name + " arrived");
                    // Monitor.Wait releases the lock so that OnEvent can add events while this
                    // waits.
                    Monitor.Wait(this.events, 100);
                }
            }
        }
    }
}
