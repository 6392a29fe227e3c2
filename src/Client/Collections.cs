using System.Collections.ObjectModel;

namespace IXVEVO.Imaging.Wjp.Discovery.Client
{
    /// <summary>
    /// A list of network nodes.
    /// </summary>
    public class NetworkNodeCollection : Collection<NetworkNode>
    {
        /// <summary>
        /// Finds the member with the IPv4 address of the given node.
        /// </summary>
        /// <param name="node">the node whose address is looked for</param>
        /// <returns>the member with the same IPv4 address, or null when none has it</returns>
        public NetworkNode NodeOfIPv4Address(NetworkNode node)
        {
            if (node.AddressIpv4 == null)
                return null;

            foreach (NetworkNode member in this)
            {
                if (node.AddressIpv4.Equals(member.AddressIpv4))
                    return member;
            }

            return null;
        }
    }

    /// <summary>
    /// A credential used to reach a network node. Kinds of credential derive from it.
    /// </summary>
    public class Credential
    {
    }

    /// <summary>
    /// A list of credentials.
    /// </summary>
    public class CredentialList : Collection<Credential>
    {
    }

    /// <summary>
    /// The settings of one discovery method in a discovery session.
    /// </summary>
    public class DiscoverySettings
    {
        /// <summary>
        /// The name of the discovery method to run
        /// </summary>
        public string DiscoveryMethodName { get; set; }

        /// <summary>
        /// The managed unit type given to the nodes the method finds
        /// </summary>
        public System.Type ManagedUnitType { get; set; }
    }

    /// <summary>
    /// The settings of a discovery session, one for each discovery method.
    /// </summary>
    public class DiscoverySettingsCollection : Collection<DiscoverySettings>
    {
    }
}
