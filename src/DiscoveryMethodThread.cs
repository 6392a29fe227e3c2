using System;

using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;
using IXVEVO.Imaging.Wjp.Discovery.Client;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    /// <summary>
    /// This class is responsible for creating a thread used to discover network objects and
    /// report back any errors upon exceptions.
    /// </summary>
    public class DiscoveryMethodThread
    {
        /// <summary>
        /// The discovery settings used for the discover method
        /// </summary>
        private DiscoverySettings settings;

        /// <summary>
        /// The credentials used when resolving nodes
        /// </summary>
        private CredentialList credentials;

        /// <summary>
        /// The method to invoke for discovery methods
        /// </summary>
        private IDiscoveryMethod discoveryMethod;

        /// <summary>
        /// The discovered nodes to return for the discovery method
        /// </summary>
        private NetworkNodeCollection discoveredNodes;

        /// <summary>
        /// Tracks if the thread reported an exception
        /// </summary>
        private bool exception;

        /// <summary>
        /// Tracks if the thread has finished processing its discovery request
        /// </summary>
        private bool finished;

        /// <summary>
        /// The Discovery Settings associated with the thread
        /// </summary>
        public DiscoverySettings Settings
        {
            get { return this.settings; }
        }

        /// <summary>
        /// The Discovery Method associated with the thread
        /// </summary>
        public IDiscoveryMethod DiscoveryMethod
        {
            get { return this.discoveryMethod; }
        }

        /// <summary>
        /// The discovered nodes as a result of the end of the discovery.
        /// </summary>
        public NetworkNodeCollection DiscoveredNodes
        {
            get { return this.discoveredNodes; }
        }

        /// <summary>
        /// Returns whether or not there was an exception thrown during
        /// discovery.
        /// </summary>
        public bool Exception
        {
            get { return this.exception; }
        }

        /// <summary>
        /// Returns wheter or not the thread thought it had finished.
        /// </summary>
        public bool Finished
        {
            get { return this.finished; }
        }

        /// <summary>
        /// This constructor creates a thread used to discover network nodes, ensuring
        /// the thread is only valid for network objects.
        /// </summary>
        /// <param name="method">the discovery method the thread is going to use</param>
        /// <param name="settings">the discovery settings for the object</param>
        /// <param name="credentials">the credentials used when resolving network nodes</param>
        public DiscoveryMethodThread(IDiscoveryMethod method, DiscoverySettings settings,
            CredentialList credentials)
        {
            // No argument is checked. A null method fails only in Start, where the failure is
            // reported through Exception.
            this.discoveryMethod = method;
            this.settings = settings;
            this.credentials = credentials;
        }

        /// <summary>
        /// This method starts the disover method and catches any exceptions/
        /// </summary>
        public void Start()
        {
            NetworkNodeCollection nodes = null;

            try
            {
                // Runs the discovery method synchronously on the thread that calls Start; this
                // class creates no thread itself.
                nodes = this.discoveryMethod.StartDiscovery(settings, credentials);
            }
            catch (DiscoveryException)
            {
                exception = true;
            }
            catch (Exception)
            {
                // Every exception type is caught and only the flag is kept; the exception object
                // is discarded.
                exception = true;
            }

            // Null after a failure. Finished is set whether or not the method failed, so readers
            // check Exception before using DiscoveredNodes.
            this.discoveredNodes = nodes;
            this.finished = true;
        }
    }
}
