// Stand-in for the maker's framework (DNS component): a small working replacement that hands each
// lookup on to System.Net.Dns.
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace IXVEVO.Imaging.Wjp.Communication.Protocol.Dns
{
    /// <summary>
    /// Looks up host names and addresses.
    /// </summary>
    public class DnsComponent
    {
        /// <summary>
        /// Gets the host name of an address.
        /// </summary>
        /// <param name="address">the address</param>
        /// <returns>the host name</returns>
        /// <exception cref="SocketException">when the lookup fails</exception>
        public string GetHostName(IPAddress address)
        {
            return System.Net.Dns.GetHostEntry(address).HostName;
        }

        /// <summary>
        /// Gets the IPv4 addresses of a host name.
        /// </summary>
        /// <param name="hostname">the host name</param>
        /// <returns>the IPv4 addresses, possibly none</returns>
        /// <exception cref="SocketException">when the lookup fails</exception>
        public IPAddress[] GetIPv4Addresses(string hostname)
        {
            return System.Net.Dns.GetHostAddresses(hostname)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
        }
    }
}
