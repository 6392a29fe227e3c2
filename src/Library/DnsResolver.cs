using System.Linq;
using System.Net.Sockets;
using IXVEVO.Imaging.Wjp.Communication.Protocol.Dns;
using IXVEVO.Imaging.Wjp.Discovery.Client;

namespace IXVEVO.Imaging.Wjp.Discovery.Library
{
    /// <summary>
    /// Fills in the half of a node's name and address that DNS can give.
    /// </summary>
    public class DnsResolver
    {
        private DnsComponent dnsComponent;

        public DnsResolver(DnsComponent dnsComponent)
        {
            this.dnsComponent = dnsComponent;
        }

        /// <summary>
        /// Gives a node with only an IPv4 address its host name, and a node with only a host name
        /// its IPv4 address. A lookup that fails leaves the node as it was.
        /// </summary>
        /// <param name="node">the node to complete</param>
        public void ResolveNode(NetworkNode node)
        {
            try
            {
                if (node.AddressIpv4 != null && node.Hostname == null)
                    node.Hostname = this.dnsComponent.GetHostName(node.AddressIpv4);
                else if (node.AddressIpv4 == null && node.Hostname != null)
                    node.AddressIpv4 = this.dnsComponent.GetIPv4Addresses(node.Hostname).FirstOrDefault();
            }
            catch (SocketException)
            {
                // The node keeps what it had.
            }
        }
    }
}
