using System;
using System.Collections.Generic;
using System.Net;

namespace IXVEVO.Imaging.Wjp.Discovery.Client
{
    /// <summary>
    /// A node found on the network, with what discovery and resolution learned of it.
    /// </summary>
    public class NetworkNode
    {
        /// <summary>
        /// The IPv4 address of the node
        /// </summary>
        public IPAddress AddressIpv4 { get; set; }

        /// <summary>
        /// The host name of the node
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// When the node was first discovered
        /// </summary>
        public DateTime TimeDiscoveredFirst { get; set; }

        /// <summary>
        /// When the node was last discovered
        /// </summary>
        public DateTime TimeDiscoveredLast { get; set; }

        /// <summary>
        /// When the node was first resolved
        /// </summary>
        public DateTime TimeResolvedFirst { get; set; }

        /// <summary>
        /// When the node was last resolved
        /// </summary>
        public DateTime TimeResolvedLast { get; set; }

        /// <summary>
        /// The unique id of the node
        /// </summary>
        public Guid GuidNetworkNode { get; set; }

        /// <summary>
        /// The discovery session, or QuickFind reason, that last found the node
        /// </summary>
        public Guid GuidDiscovery { get; set; }

        /// <summary>
        /// The managed unit type the node resolves to
        /// </summary>
        public Type ManagedUnitType { get; set; }

        /// <summary>
        /// The name of the discovery method that last found the node
        /// </summary>
        public string LastDiscoveryMethod { get; set; }

        /// <summary>
        /// The names of the discovery methods that found the node
        /// </summary>
        public List<string> DiscoveryMethods { get; set; } = new List<string>();

        /// <summary>
        /// Data of the node, as the discovery method or resolver gives it
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Directory objects of the node
        /// </summary>
        public string AdObjects { get; set; }

        /// <summary>
        /// The probe match that found the node
        /// </summary>
        public string ProbeMatch { get; set; }

        /// <summary>
        /// Adds the discovery method names that the node does not hold yet.
        /// </summary>
        /// <param name="discoveryMethods">the names to add</param>
        public void AddDiscoveryMethods(List<string> discoveryMethods)
        {
            foreach (string method in discoveryMethods)
            {
                if (!this.DiscoveryMethods.Contains(method))
                    this.DiscoveryMethods.Add(method);
            }
        }

        /// <summary>
        /// Makes this node hold every property value of another.
        /// </summary>
        /// <param name="node">the node to copy</param>
        public void Copy(NetworkNode node)
        {
            this.AddressIpv4 = node.AddressIpv4;
            this.Hostname = node.Hostname;
            this.TimeDiscoveredFirst = node.TimeDiscoveredFirst;
            this.TimeDiscoveredLast = node.TimeDiscoveredLast;
            this.TimeResolvedFirst = node.TimeResolvedFirst;
            this.TimeResolvedLast = node.TimeResolvedLast;
            this.GuidNetworkNode = node.GuidNetworkNode;
            this.GuidDiscovery = node.GuidDiscovery;
            this.ManagedUnitType = node.ManagedUnitType;
            this.LastDiscoveryMethod = node.LastDiscoveryMethod;
            this.DiscoveryMethods = node.DiscoveryMethods == null ? null : new List<string>(node.DiscoveryMethods);
            this.Data = node.Data;
            this.AdObjects = node.AdObjects;
            this.ProbeMatch = node.ProbeMatch;
        }
    }
}
