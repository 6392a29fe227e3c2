// Example: the caller's part of using DiscoveryManagerComponent, with a discovery method and a
// resolver manager of its own. Run: dotnet run --project example -- 127.0.0.1 localhost
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using IXVEVO.Imaging.Wjp.Core.Framework.Utility;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Discovery.Manager;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;

namespace IXVEVO.Imaging.Wjp.Discovery.Example
{
    /// <summary>
    /// A discovery method that finds a node for each address or host name it is given.
    /// </summary>
    internal class ArgumentsMethod : IDiscoveryMethod
    {
        /// <summary>
        /// The address or host name strings to report, kept as given and read once for each
        /// StartDiscovery call.
        /// </summary>
        private readonly string[] names;

        public ArgumentsMethod(string[] names)
        {
            this.names = names;
        }

        public string MethodName { get { return "Arguments"; } }
        public int NodesDiscovered { get; private set; }
        public int PercentComplete { get; private set; }

        /// <summary>
        /// Makes one node for each name, with no network traffic, and ignores the settings and
        /// credentials.
        /// </summary>
        public NetworkNodeCollection StartDiscovery(DiscoverySettings settings, CredentialList credentials)
        {
            NetworkNodeCollection nodes = new NetworkNodeCollection();
            foreach (string name in this.names)
            {
                NetworkNode node = new NetworkNode();
                IPAddress address;
                if (IPAddress.TryParse(name, out address))
                    node.AddressIpv4 = address;
                else
                    node.Hostname = name;
                // Records the method's own name, so the cached listing in Main can show which
                // method found each node.
                node.DiscoveryMethods.Add(this.MethodName);
                nodes.Add(node);
                // Updated after each node, so a reader of NodesDiscovered during the loop sees the
                // count so far: 1, then 2 for two arguments.
                this.NodesDiscovered = nodes.Count;
            }
            // Reported as finished only after every name has a node.
            this.PercentComplete = 100;
            return nodes;
        }

        public void StopDiscovery()
        {
        }
    }

    /// <summary>
    /// A resolver manager that stamps each node resolved.
    /// </summary>
    internal class StampingResolver : IResolverManager
    {
        public NetworkNode ResolveNode(NetworkNode node, CredentialList credentials)
        {
            // Local time, so the QuickFind line in Main shows when this resolver last handled the
            // node.
            node.TimeResolvedLast = DateTime.Now;
            return node;
        }

        public NetworkNode ResolveNode(NetworkNode node, CredentialList credentials,
            IDictionary<string, OidType> oidCollection, IEnumerable<string> supportedDeviceModelCollection)
        {
            // The device OIDs and supported models are not used; both overloads give the same
            // result.
            return this.ResolveNode(node, credentials);
        }
    }

    /// <summary>
    /// Waits for the completion of one discovery session.
    /// </summary>
    internal class CompletionListener : IEventListener
    {
        public ManualResetEventSlim Completed { get; } = new ManualResetEventSlim();
        public DiscoveryResult Result { get; private set; }

        public void OnEvent(Event theEvent)
        {
            // The cast holds because Main subscribes this listener only to EventDiscoveryComplete.
            this.Result = ((EventDiscoveryComplete)theEvent).Result;
            // Releases the Wait in Main, after Result is set so Main reads the session's result.
            this.Completed.Set();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no names there is nothing to discover, so Main exits with code 1.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- 127.0.0.1 localhost");
                return 1;
            }

            EventRouter router = new EventRouter();
            CompletionListener listener = new CompletionListener();
            // Subscribing before StartDiscovery means the listener is in place before the session
            // begins.
            router.SubscribeEvent(listener, typeof(EventDiscoveryComplete));

            // The using block disposes the manager once the caching and QuickFind output are done.
            using (DiscoveryManagerComponent manager = new DiscoveryManagerComponent(new StampingResolver(), router, new PerformanceTuningSettings()))
            {
                ArgumentsMethod method = new ArgumentsMethod(args);
                manager.Register(method);

                DiscoverySettingsCollection settings = new DiscoverySettingsCollection();
                // DiscoveryMethodName matches the registered method's MethodName, "Arguments", to
                // pick that method for the session.
                settings.Add(new DiscoverySettings { DiscoveryMethodName = method.MethodName, ManagedUnitType = typeof(NetworkNode) });
                manager.StartDiscovery(settings, Guid.NewGuid(), new CredentialList());
                // Blocks until OnEvent sets Completed, with no timeout.
                listener.Completed.Wait();
                Console.WriteLine("Discovery: " + listener.Result);

                foreach (NetworkNode node in manager.DBWrapper.GetDiscoveredNodesDatabase())
                    Console.WriteLine("Cached: " + node.Hostname + " " + node.AddressIpv4 + " found by " + string.Join(", ", node.DiscoveryMethods));

                // Uses the same parse test as ArgumentsMethod to call either the address or the
                // host name overload of QuickFind for the first argument.
                NetworkNode found = IPAddress.TryParse(args[0], out IPAddress address)
                    ? manager.QuickFind(address, new CredentialList(), typeof(NetworkNode))
                    : manager.QuickFind(args[0], new CredentialList(), typeof(NetworkNode));
                Console.WriteLine("QuickFind: " + found.Hostname + " " + found.AddressIpv4 + " resolved " + found.TimeResolvedLast);
            }

            return 0;
        }
    }
}
