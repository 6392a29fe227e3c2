using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace IXVEVO.Imaging.Wjp.Discovery.Client
{
    /// <summary>
    /// A way of finding network nodes, supplied by the application and registered with the
    /// discovery manager.
    /// </summary>
    public interface IDiscoveryMethod
    {
        /// <summary>
        /// The name that discovery settings use for this method
        /// </summary>
        string MethodName { get; }

        /// <summary>
        /// The number of nodes found so far
        /// </summary>
        int NodesDiscovered { get; }

        /// <summary>
        /// How far the running discovery has come, in percent
        /// </summary>
        int PercentComplete { get; }

        /// <summary>
        /// Runs the discovery and gives the nodes it found.
        /// </summary>
        NetworkNodeCollection StartDiscovery(DiscoverySettings settings, CredentialList credentials);

        /// <summary>
        /// Asks a running discovery to stop.
        /// </summary>
        void StopDiscovery();
    }

    /// <summary>
    /// A discovery method that also listens for nodes announcing themselves, and publishes each
    /// as an EventDiscoveryNodeDiscovered.
    /// </summary>
    public interface IListenerDiscovery : IDiscoveryMethod
    {
    }

    /// <summary>
    /// Resolves discovered nodes, supplied by the application.
    /// </summary>
    public interface IResolverManager
    {
        /// <summary>
        /// Resolves a node with the given credentials.
        /// </summary>
        /// <returns>the resolved node, or null when it did not resolve</returns>
        NetworkNode ResolveNode(NetworkNode node, CredentialList credentials);

        /// <summary>
        /// Resolves a node with the given credentials, device OIDs and supported models.
        /// </summary>
        /// <returns>the resolved node, or null when it did not resolve</returns>
        NetworkNode ResolveNode(NetworkNode node, CredentialList credentials,
            IDictionary<string, OidType> oidCollection, IEnumerable<string> supportedDeviceModelCollection);
    }

    /// <summary>
    /// The discovery calls of the discovery manager.
    /// </summary>
    public interface IDiscoveryManager
    {
        string QuickFindMethodName { get; }
        void Register(IDiscoveryMethod discoveryMethod);
        ArrayList GetDiscoveryMethods();
        IDiscoveryMethod GetDiscoveryMethod(Guid methodUuid);
        IListenerDiscovery[] GetListenerDiscoveries();
        NetworkNode QuickFind(IPAddress address, CredentialList credentials, Type managedUnitType, Guid reason);
        NetworkNode QuickFind(IPAddress address, CredentialList credentials, Type managedUnitType);
        NetworkNode QuickFind(string hostname, CredentialList credentials, Type managedUnitType, Guid reason);
        NetworkNode QuickFind(string hostname, CredentialList credentials, Type managedUnitType);
        void StartDiscovery(DiscoverySettingsCollection settings, Guid id, CredentialList credentials);
        void StopDiscovery(Guid discoveryId);
        Guid[] GetDiscoveries();
        DiscoverySettingsCollection GetDiscoverySettings(Guid id);
        DiscoveryState GetDiscoveryState(Guid id);
        void SetProtocol(Protocol protocol, bool enabled);
        bool GetProtocol(Protocol protocol);
        void DeleteNetworkNode(IPAddress ipv4Addr);
    }

    /// <summary>
    /// The discovery manager's calls that also take device OIDs and supported models.
    /// </summary>
    public interface IDiscoveryManagerPlus : IDiscoveryManager
    {
        void StartDiscovery(DiscoverySettingsCollection settings, Guid id, CredentialList credentials,
            IDictionary<string, OidType> oidCollection, IEnumerable<string> hpSupportedDeviceModelCollection);
    }
}
