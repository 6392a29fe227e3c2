using System;

namespace IXVEVO.Imaging.Wjp.Discovery.Client
{
    /// <summary>
    /// The state of a discovery session.
    /// </summary>
    public enum DiscoveryState
    {
        Starting,
        Active,
        Stopped,
        Cancelled,
        Completed
    }

    /// <summary>
    /// How a discovery session ended.
    /// </summary>
    public enum DiscoveryResult
    {
        Success,
        Cancelled,
        Error
    }

    /// <summary>
    /// The discovery protocols that can be enabled or disabled.
    /// </summary>
    public enum Protocol
    {
        SnmpV3,
        LargeSubnetDiscovery
    }

    /// <summary>
    /// The value type of a device OID.
    /// </summary>
    public class OidType
    {
    }

    /// <summary>
    /// Thrown when a discovery request cannot be completed.
    /// </summary>
    public class DiscoveryException : Exception
    {
        public DiscoveryException(string message)
            : base(message)
        {
        }

        public DiscoveryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
