using System;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;

namespace IXVEVO.Imaging.Wjp.Discovery.Client
{
    /// <summary>
    /// Published when a discovery session starts.
    /// </summary>
    public class EventDiscoveryStarted : Event
    {
        public EventDiscoveryStarted(Guid guidDiscovery)
        {
            this.GuidDiscovery = guidDiscovery;
        }

        /// <summary>
        /// The discovery session
        /// </summary>
        public Guid GuidDiscovery { get; private set; }
    }

    /// <summary>
    /// Published when a discovery method of a session has found more nodes or come further.
    /// </summary>
    public class EventDiscoveryProgress : Event
    {
        public EventDiscoveryProgress(Guid guidDiscovery, string methodName, int nodesDiscovered, int percentComplete)
        {
            this.GuidDiscovery = guidDiscovery;
            this.MethodName = methodName;
            this.NodesDiscovered = nodesDiscovered;
            this.PercentComplete = percentComplete;
        }

        /// <summary>
        /// The discovery session
        /// </summary>
        public Guid GuidDiscovery { get; private set; }

        /// <summary>
        /// The discovery method
        /// </summary>
        public string MethodName { get; private set; }

        /// <summary>
        /// The number of nodes the method has found
        /// </summary>
        public int NodesDiscovered { get; private set; }

        /// <summary>
        /// How far the method has come, in percent
        /// </summary>
        public int PercentComplete { get; private set; }
    }

    /// <summary>
    /// Published while the nodes of a discovery session are resolved.
    /// </summary>
    public class EventResolutionProgress : Event
    {
        public EventResolutionProgress(Guid guidDiscovery, int total, int processed, int percent)
        {
            this.GuidDiscovery = guidDiscovery;
            this.Total = total;
            this.Processed = processed;
            this.Percent = percent;
        }

        /// <summary>
        /// The discovery session
        /// </summary>
        public Guid GuidDiscovery { get; private set; }

        /// <summary>
        /// The number of nodes to resolve
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// The number of nodes processed
        /// </summary>
        public int Processed { get; private set; }

        /// <summary>
        /// How far resolution has come, in percent
        /// </summary>
        public int Percent { get; private set; }
    }

    /// <summary>
    /// Published when a discovery session ends.
    /// </summary>
    public class EventDiscoveryComplete : Event
    {
        public EventDiscoveryComplete(Guid guidDiscovery)
            : this(guidDiscovery, DiscoveryResult.Success)
        {
        }

        public EventDiscoveryComplete(Guid guidDiscovery, DiscoveryResult result)
        {
            this.GuidDiscovery = guidDiscovery;
            this.Result = result;
        }

        /// <summary>
        /// The discovery session
        /// </summary>
        public Guid GuidDiscovery { get; private set; }

        /// <summary>
        /// How the session ended
        /// </summary>
        public DiscoveryResult Result { get; private set; }
    }

    /// <summary>
    /// Published by a listener discovery method when a node announces itself.
    /// </summary>
    public class EventDiscoveryNodeDiscovered : Event
    {
        public EventDiscoveryNodeDiscovered(NetworkNode discoveredNode, CredentialList credentials)
        {
            this.DiscoveredNode = discoveredNode;
            this.Credentials = credentials;
        }

        /// <summary>
        /// The node that announced itself
        /// </summary>
        public NetworkNode DiscoveredNode { get; private set; }

        /// <summary>
        /// The credentials to resolve the node with
        /// </summary>
        public CredentialList Credentials { get; private set; }
    }
}
