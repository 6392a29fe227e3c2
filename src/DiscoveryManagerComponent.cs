using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Collections;

using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Core.Framework;
using IXVEVO.Imaging.Wjp.Core.Framework.Utility;
using IXVEVO.Imaging.Wjp.Communication.Protocol.Dns;
using IXVEVO.Imaging.Wjp.Discovery.Library;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    /// <summary>
    /// This is a component that provides discovery functionality to an application.
    /// </summary>
    public class DiscoveryManagerComponent : IDiscoveryManagerPlus, IDiscoveryManager, IEventListener, IDisposable
    {
        /// <summary>
        /// This is the name of the QuickFind discovery method
        /// </summary>
        private const string QUICK_FIND = "QuickFind";

        /// <summary>
        /// The name of this component.
        /// </summary>
        public static string COMPONENT_NAME = "DiscoveryManagerComponent";

        /// <summary>
        /// This is the tracer for the discovery manager
        /// </summary>
        /// <remarks></remarks>
        private static readonly ITracer Tracer = InstrumentationFactory.CreateTracer(typeof(DiscoveryManagerComponent));

        /// <summary>
        /// Thread pool to process network nodes from event arguments
        /// </summary>
        private WorkerThreadPool processNodeThreadPool;
        
        /// <summary>
        /// All the discovery methods are registered with the DiscoveryManager for the instance of 
        /// the ProtocolHelper.
        /// </summary>
        private List<IDiscoveryMethod> discoveryMethodList;
        
        /// <summary>
        /// The discovery threads are placed in here when a new one is availble.
        /// </summary>
        private Hashtable discoveryThreads = new Hashtable();
        
        /// <summary>
        /// The resolver
        /// </summary>
        private IResolverManager resolverManager;
        
        /// <summary>
        /// The event router the discovery manager component can use to push or subscribe events to
        /// </summary>
        private IEventRouter eventRouter;
        
        /// <summary>
        /// This is the thread pool size used for all the thread pools in the discovery manager
        /// and all its children.
        /// </summary>
        private int threadPoolSize = 512;

        /// <summary>
        /// DiscoveryManager will subscribe to the EventDiscoveryNodeDiscovered events that come from SLP.
        /// We must always be aware of the IP address we have processed already so that we don't process
        /// the same event from the same IP repeatedly.
        /// </summary>
        private Dictionary<string, DateTime> listenerProcessedIPAddresses = new Dictionary<string, DateTime>();

        /// <summary>
        /// The protocol helper is used to get and set which discovery methods are enabled/disabled.
        /// </summary>
        private ProtocolHelper protocolHelper;

        /// <summary>
        /// Used to track if we are within a Dispose() call
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Performance tuning configuration settings
        /// </summary>
        private PerformanceTuningSettings performanceTuningSettings;

        /// <summary>
        /// This is the DbWrapper object to be used when DB changes are need to be made.
        /// </summary>
        private DbWrapper dbWrapper;

        /// <summary>
        /// This is the DnsResolver to be used by the QuickFind process.
        /// </summary>
        private DnsResolver dnsResolver;

         /// <summary>
        /// Creates the discovery manager component and starts listening for discovery events.
        /// </summary>
        /// <param name="resolverManager">the resolver with which the discovery manager can process nodes that need resolving</param>
        /// <param name="eventRouter">the event router that the discovery manager can subscribe or publish events to</param>
        /// <param name="performanceTuningSettings">Performance tuning settings</param>
            public DiscoveryManagerComponent(IResolverManager resolverManager, IEventRouter eventRouter, PerformanceTuningSettings performanceTuningSettings)
        {
            // All three are required; a null argument throws before any event subscription
            // happens.
            Guard.ArgumentNotNull(resolverManager, "resolverManager");
            Guard.ArgumentNotNull(eventRouter, "eventRouter");
            Guard.ArgumentNotNull(performanceTuningSettings, "performanceTuningSettings");

            this.resolverManager = resolverManager;
            this.eventRouter = eventRouter;
            this.protocolHelper = new ProtocolHelper();
            this.performanceTuningSettings = performanceTuningSettings;
            // The same wrapper instance serves sessions, QuickFind and outside callers through
            // DBWrapper, so all share one Database object.
            this.dbWrapper = new DbWrapper(new Database());
            this.DBWrapper = this.dbWrapper;
            this.dnsResolver = new DnsResolver(new DnsComponent());

            // Subscribes to listener and completion events, so the component can start receiving
            // events from inside its own constructor.
            OnStart();
        }

        /// <summary>
        /// The destructor for the class.
        /// </summary>
        ~DiscoveryManagerComponent()
        {
            // Dispose(false) does no work: when the object is only finalized, sessions are neither
            // stopped nor unsubscribed.
            this.Dispose(false);
        }

        internal void OnStartInternal(int maxEventThreads)
        {
            // One pool, named SLPListenerThreadPool, serves listener events for all sessions; its
            // size is maxEventThreads. It exists before the first event can arrive.
            this.processNodeThreadPool = new PerformanceWorkerThreadPool(maxEventThreads, "SLPListenerThreadPool");
            this.eventRouter.SubscribeEvent(this, typeof(EventDiscoveryNodeDiscovered));
            this.eventRouter.SubscribeEvent(this, typeof(EventDiscoveryComplete));
        }

        internal void OnStopInternal()
        {
            // Stops every known session. A DiscoveryException from one is ignored, so the
            // remaining sessions are still stopped and the subscriptions are still removed.
            Guid[] discoveries = this.GetDiscoveries();

            if (discoveries != null)
            {
                foreach (Guid discoveryId in discoveries)
                {
                    try
                    {
                        this.StopDiscovery(discoveryId);
                    }
                    catch (DiscoveryException)
                    {
                        // Don't have to worry about anything here; we're exiting, so everything will die.
                    }
                }
            }

            // Unsubscribed only after every session has been asked to stop.
            this.eventRouter.UnsubscribeEvent(this, typeof(EventDiscoveryNodeDiscovered));
            this.eventRouter.UnsubscribeEvent(this, typeof(EventDiscoveryComplete));
        }

        /// <summary>
        /// The IDBWrapper object that is created from this class and can be used by other
        /// objects in order to change the DB.
        /// </summary>
        public IDBWrapper DBWrapper
        {
            get;
            private set;
        }

        /// <summary>
        /// the size of the number of threads (for all of the thread pools: resolver and discovery methods) that are going to be available.  
        /// The value is handed to each discovery session when it is started.
        /// </summary>
        public int ThreadPoolSize
        {
            get { return this.threadPoolSize; }
            set { this.threadPoolSize = value; }
        }

        protected void OnStart()
        {
            // Size of the listener worker pool, read from configuration under this component's
            // name; 5 is passed as the default.
            int maxEventThreads = performanceTuningSettings.GetIntConfigItem(COMPONENT_NAME, "SLPListenerThreadPool", 5);
            OnStartInternal(maxEventThreads);
        }

        protected void OnStop()
        {
            OnStopInternal();
        }

        /// <summary>
        /// The name of the QuickFind discoveryMethod
        /// </summary>
        public string QuickFindMethodName
        {
            get { return QUICK_FIND; }
        }

        /// <summary>
        /// Gets a list of all available discovery methods.
        /// </summary>
        /// <returns>an ArrayList of all available discovery methods.</returns>
        public ArrayList GetDiscoveryMethods()
        {
            // Null, not an empty list, when nothing is registered. A non-null result is a new
            // ArrayList, so changing it leaves the registered methods untouched.
            if (this.discoveryMethodList == null || discoveryMethodList.Count < 1)
                return null;

            ArrayList discoveryMethods = new ArrayList();
            foreach (IDiscoveryMethod method in discoveryMethodList)
                discoveryMethods.Add(method);

            return discoveryMethods;
        }

        /// <summary>
        /// Gets the discovery method specified.
        /// </summary>
        /// <param name="methodUuid">the method uuid of the method requested</param>
        /// <returns>the requested discover method</returns>
        public IDiscoveryMethod GetDiscoveryMethod(Guid methodUuid)
        {
            // Implementation required by interface. No longer used, and requirement
            // should be updated in the future.
            return null;
        }

        /// <summary>
        /// Quickly finds an IPV4 address by address.
        /// </summary>
        /// <param name="address">the IPV4 address of the node to resolve</param>
        /// <param name="credentials">the credentials to use to resolve and create the object.</param>
        /// <param name="managedUnitType">the managed unit type to resolve the node to.</param>
        /// <param name="reason">the reason why the QuickFind was initiated.</param> 
        /// <returns>the resolved network node</returns>
        /// <exception cref="DiscoveryException">when the method cannot complete the request.</exception>
        public NetworkNode QuickFind(IPAddress address, CredentialList credentials, Type managedUnitType, Guid reason)
        {
            // If the address is NULL or it's not an IPV4 address then throw an exception.
            if (address == null)
                throw new DiscoveryException("QuickFind() - Address cannot be null.");
            else if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new DiscoveryException("QuickFind() - Must be an IP V4 address.");

            // Create a network node with an IP address.
            NetworkNode node = new NetworkNode();
            // Only the address is set; the host name is left to the DNS resolver in the shared
            // QuickFind step.
            node.AddressIpv4 = address;
            node.ManagedUnitType = managedUnitType;
            node.GuidDiscovery = reason;

            return this.QuickFind(node, credentials);
        }

        public NetworkNode QuickFind(IPAddress address, CredentialList credentials, Type managedUnitType)
        {
            // Guid.Empty is used as the reason when none is given.
            return QuickFind(address, credentials, managedUnitType, Guid.Empty);
        }

        /// <summary>
        /// Quickly find an IPV4 address by name.
        /// </summary>
        /// <param name="hostname">the hostname of the node to resolve</param>
        /// <param name="credentials">the credentials to use to resolve and create the object.</param>
        /// <param name="managedUnitType">the managed unit type to resolve the node to.</param>
        /// <param name="reason">the reason why the quick find is occuring.</param>
        /// <returns>the resolved network node</returns>
        /// <exception cref="DiscoveryException">when the method cannot complete the request.</exception>
        public NetworkNode QuickFind(string hostname, CredentialList credentials, Type managedUnitType, Guid reason)
        {
            // Whitespace-only names pass this check.
            if (string.IsNullOrEmpty(hostname))
                throw new DiscoveryException("QuickFind() - Hostname cannot be null or empty");

            // Create a network node with a hostname.
            NetworkNode node = new NetworkNode();
            node.Hostname = hostname;
            node.ManagedUnitType = managedUnitType;
            node.GuidDiscovery = reason;

            return this.QuickFind(node, credentials);
        }

        public NetworkNode QuickFind(string hostname, CredentialList credentials, Type managedUnitType)
        {
            return QuickFind(hostname, credentials, managedUnitType, Guid.Empty);
        }

        #pragma warning disable 1591
        /// <summary>
        /// Begins a discovery session based upon the settings in the object and 
        /// the unique guid of this discovery session.
        /// </summary>
        /// <param name="settings">the discovery settings collection</param>
        /// <param name="id">the discovery id for identifing the discovery session</param>
        /// <param name="credentials">the credentials used to connect to network nodes during the discovery session</param>
        /// <exception cref="DiscoveryException">when a session cannot be started</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public void StartDiscovery(DiscoverySettingsCollection settings, Guid id, CredentialList credentials)
        {
            // No OID collection and no supported model list are passed to the session.
            this.StartDiscovery(settings, id, credentials, null, null);
        }

        /// <summary>
        /// Begins a discovery session based upon the settings in the object and 
        /// the unique guid of this discovery session.
        /// </summary>
        /// <param name="settings">the discovery settings collection</param>
        /// <param name="id">the discovery id for identifing the discovery session</param>
        /// <param name="credentials">the credentials used to connect to network nodes during the discovery session</param>
        /// <param name="oidCollection">the required lists of device Oids to query</param>
        /// <param name="hpSupportedDeviceModelCollection">the supported device model list</param>
        /// <exception cref="DiscoveryException">when a session cannot be started</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public void StartDiscovery(DiscoverySettingsCollection settings, Guid id, CredentialList credentials,
            IDictionary<string, OidType> oidCollection,
            IEnumerable<string> hpSupportedDeviceModelCollection)
        {
            Tracer.Debug("StartDiscovery - " + id.ToString());

            // This can't be null.  If it is, throw an ex.
            if (settings == null)
            {
                Tracer.Debug("StartDiscovery - Must specify DiscoverySettings.");
                throw new DiscoveryException("Must specify DiscoverySettings.");              
            }

            // Create the thread based upon the settings.  This thread won't start until the 
            // discovery is actually started.
            DiscoveryThread discoveryThread = new DiscoveryThread(
                this.discoveryMethodList,               //List of methods to use
                settings,                               //The settings for the thread
                id,                                     //The unique Discovery Session ID
                credentials,                            //The credentials to use
                this.eventRouter,                       //our event router
                this.resolverManager,                   //our resolver
                this.dnsResolver,                       //our DNS resolver
                this.dbWrapper,                          //our database wrapper
                this.performanceTuningSettings,          //performance setting for any thread pools we create
                oidCollection,
                hpSupportedDeviceModelCollection);

            // The pool size is copied when the session starts; changing ThreadPoolSize later does
            // not reach running sessions.
            discoveryThread.ThreadPoolSize = this.ThreadPoolSize;
            // Sessions are stored under the Guid's string form once started. Hashtable.Add throws
            // ArgumentException if that id is already present. The table stays locked until the
            // session is in it, so its completion cannot be handled before.
            lock (this.discoveryThreads)
            {
                discoveryThread.Start();

                // Place the thread into the hash table.
                discoveryThreads.Add(discoveryThread.DiscoveryId.ToString(), discoveryThread);
            }
        }

        public void StopDiscovery(Guid discoveryId)
        {
            Tracer.Debug("StopDiscovery - " + discoveryId.ToString());

            // Get the discovery thread
            string id = discoveryId.ToString();
            // The session is not removed from discoveryThreads here; only EventDiscoveryComplete
            // removes it, so GetDiscoveries still lists it until then.
            DiscoveryThread discoveryThread = this.GetDiscoveryThread(id);

            // If we didn't find the discovery, then we need to say so.
            if (discoveryThread == null)
            {
                // An unknown id is only logged; the caller gets no error.
                Tracer.Warning("StopDiscovery - Discovery ID " + id + " not found.");
                return;
            }

            // If the discovery is running or waiting to run, mark it stopped and wait a second
            // before disposing.
            if (discoveryThread.State == DiscoveryState.Active || discoveryThread.State == DiscoveryState.Starting)
            {
                // The caller is blocked for that full second, so StopDiscovery and OnStop take at
                // least a second per running session.
                discoveryThread.State = DiscoveryState.Stopped;
                System.Threading.Thread.Sleep(1000);
            }

            discoveryThread.Dispose();
        }

        /// <summary>
        /// Gets a list of all the currently running discoveries.
        /// </summary>
        /// <returns>Guid[]</returns>
        public Guid[] GetDiscoveries()
        {
            // Null rather than an empty array when no sessions are stored. Sessions already
            // stopped but not yet completed are included.
            ArrayList threadArray = null;
            Guid[] guidArray = null;

            lock (this.discoveryThreads)
            {
                IDictionaryEnumerator enumerator = this.discoveryThreads.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    if (threadArray == null)
                        threadArray = new ArrayList();
                
                    threadArray.Add(enumerator.Value);
                }
            }

            if (threadArray != null)
            {
                guidArray = new Guid[threadArray.Count];
                for (int i = 0; i < threadArray.Count; i++)
                    guidArray[i] = ((DiscoveryThread)threadArray[i]).DiscoveryId;
            }

            return guidArray;
        }

        /// <summary>
        /// Return the settings currently being used by a specific discovery.
        /// </summary>
        /// <param name="id">the guid representing the discovery.</param>
        /// <returns>the discovery settings</returns>
        /// <exception cref="DiscoveryException">when the given discovery id cannot be found.</exception>
        public DiscoverySettingsCollection GetDiscoverySettings(Guid id)
        {
            string discoveryID = id.ToString();
            DiscoveryThread discovery = this.GetDiscoveryThread(discoveryID);

            // Unlike GetDiscoveryState, an unknown id throws here.
            if (discovery == null)
                throw new DiscoveryException("GetDiscoverySettings() - Could not find Discovery " + discoveryID);
            else
                return discovery.DiscoverySettings;
        }

        /// <summary>
        /// Gets a list of all listener discovery methods.
        /// </summary>
        /// <returns>an IListenerDiscovery[] of all listener discovery methods.</returns>
        public IListenerDiscovery[] GetListenerDiscoveries()
        {
            // Null both when nothing is registered and when no registered method is a listener.
            if (discoveryMethodList == null)
                return null;

            ArrayList discoveryMethods = new ArrayList();

            foreach (IDiscoveryMethod method in discoveryMethodList)
            {
                IListenerDiscovery listenerMethod = method as IListenerDiscovery;
                if (listenerMethod != null)
                    discoveryMethods.Add(listenerMethod);
            }

            if (discoveryMethods.Count > 0)
            {
                IListenerDiscovery[] foundDiscoveryMethods = new IListenerDiscovery[discoveryMethods.Count];

                for (int i = 0; i < discoveryMethods.Count; ++i)
                    foundDiscoveryMethods[i] = (IListenerDiscovery)discoveryMethods[i];

                return foundDiscoveryMethods;
            }
            else
                return null;
        }

        /// <summary>
        /// Gets the state of the discovery
        /// </summary>
        /// <param name="id">guid of the discovery session</param>
        /// <returns>state of the current discovery</returns>
        public DiscoveryState GetDiscoveryState(Guid id)
        {
            string discoveryID = id.ToString();
            DiscoveryThread discovery = this.GetDiscoveryThread(discoveryID);

            // An unknown id reports Stopped, the same as a session that really stopped.
            if (discovery == null)
                return DiscoveryState.Stopped;
            else
                return discovery.State;
        }

        /// <summary>
        /// Sets a discovery protocol as enabled/disabled
        /// </summary>
        /// <param name="protocol">the protocol type</param>
        /// <param name="enabled">a bool of enabled/disabled</param>
        public void SetProtocol(Protocol protocol, bool enabled)
        {
            this.protocolHelper.SetProtocol(protocol, enabled);
        }

        /// <summary>
        /// Gets a discovery protocol as enabled/disabled
        /// </summary>
        /// <param name="protocol">the protocol type</param>
        /// <returns>a bool of enabled/disabled</returns>
        public bool GetProtocol(Protocol protocol)
        {
            return this.protocolHelper.GetProtocol(protocol);
        }

        /// <summary>
        /// Deletes a network node from the database.
        /// </summary>
        /// <param name="ipv4Addr">the Ipv4 address of the node to delete</param>
        public void DeleteNetworkNode(IPAddress ipv4Addr)
        {
            // Uses a new Database instance directly, not dbWrapper or the DBWrapper property.
            Database db = new Database();
            db.DeleteNetworkNode(ipv4Addr);
        }

        public void Register(IDiscoveryMethod discoveryMethod)
        {
            // Created on first registration. StartDiscovery passes this list object itself, so a
            // session started before any Register receives null. Duplicates are not checked.
            if (this.discoveryMethodList == null)
                this.discoveryMethodList = new List<IDiscoveryMethod>();

            Tracer.Debug("Register() - Registering discovery method : " + discoveryMethod.MethodName);
            this.discoveryMethodList.Add(discoveryMethod);
        }
        #pragma warning restore 1591

        /// <summary>
        /// Given a discovery ID, retrieves the discovery thread from the
        /// hash table
        /// </summary>
        /// <param name="id">the discovery id to find</param>
        /// <returns></returns>
        private DiscoveryThread GetDiscoveryThread(string id)
        {
            DiscoveryThread discoveryThread = null;

            // Find the discovery.
            lock (this.discoveryThreads)
            {
                IDictionaryEnumerator enumerator = this.discoveryThreads.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    // Linear scan over all sessions, comparing string keys. Keys are unique, so at
                    // most one entry matches.
                    if (enumerator.Key.ToString().Equals(id))
                    {
                        discoveryThread = (DiscoveryThread)enumerator.Value;
                    }
                }
            }

            return discoveryThread;
        }

        /// <summary>
        /// Given a Network Node, attempt to resolve it with the list of credentials that
        /// are available.
        /// </summary>
        /// <param name="node">the network node to attempt to qucik find</param>
        /// <param name="credentials">the list of credentials to attempt to resolve the node with</param>
        /// <returns>The QuickFound node</returns>
        private NetworkNode QuickFind(NetworkNode node, CredentialList credentials)
        {
            try
            {
                // Both public QuickFind paths accept a null type, so it is rejected here.
                if (node.ManagedUnitType == null)
                    throw new DiscoveryException("QuickFind() - ManagedUnitType cannot be NULL");

                //The listener events could not provide the hostname
                dnsResolver.ResolveNode(node);

                // This follows DNS resolution and precedes the merge, so QUICK_FIND joins the
                // stored record's methods and becomes its last method.
                node.DiscoveryMethods.Add(QUICK_FIND);
                node.LastDiscoveryMethod = QUICK_FIND;

                // Initialize or get object attributes.
                // When a new node is found, the following values are initialized: GuidUnit;  ResolvedDeviceCaps.
                // All other values will be cleared.
                this.dbWrapper.FindNodeSetProperties(ref node);

                // A null result means the node did not resolve: nothing is stored and null goes
                // back to the caller.
                NetworkNode resolvedNode = this.resolverManager.ResolveNode(node, credentials);
                if (resolvedNode != null)
                    this.dbWrapper.AddNodeDatabase(resolvedNode);

                return resolvedNode;
            }
            catch (DiscoveryException)
            {
                // DiscoveryException passes through as is, and database errors are wrapped, so
                // callers see only DiscoveryException. Any other exception type propagates
                // unchanged.
                throw;
            }
            catch (DiscoveryDatabaseException dbEx)
            {
                throw new DiscoveryException("QuickFind() - DiscoveryDatabaseException caught", dbEx);
            }
        }

        /// <summary>
        /// This process is called from the work pool when a EventDiscoveryNodeDiscovered is found.
        /// </summary>
        /// <param name="data">This should be of type EventDiscoveryNodeDiscovered</param>
        private void ProcessDiscoveredNode(object data)
        {
            EventDiscoveryNodeDiscovered eventDiscoveryNodeDiscovered = data as EventDiscoveryNodeDiscovered;
            if (eventDiscoveryNodeDiscovered == null)
                throw new ArgumentException("ProcessDiscoveredNode() - passed an invalid data type.");

            NetworkNode discoveredNode = eventDiscoveryNodeDiscovered.DiscoveredNode;

            try
            {
                // Determine if the node was already persisted in database.
                NetworkNode oldNode = this.dbWrapper.FindNodeDatabase(discoveredNode);
                // A node already in the database is skipped entirely, not refreshed, so the merge
                // below normally takes the new-node branch.
                if (oldNode != null)
                    return; 

                // Initialize or get object attributes.
                this.dbWrapper.FindNodeSetProperties(ref discoveredNode);

                // Resolve the node.
                NetworkNode resolvedNode = this.resolverManager.ResolveNode(discoveredNode, eventDiscoveryNodeDiscovered.Credentials);
                    
                // Add the resolved network node to the discovered records.
                if (resolvedNode != null)
                    this.dbWrapper.AddNodeDatabase(resolvedNode);
                else
                {
                    // Only unresolved nodes are recorded, keyed by the IPv4 address string;
                    // resolved ones are caught by the database check above. The lock serializes
                    // writers from the pool threads.
                    lock(listenerProcessedIPAddresses)
                        listenerProcessedIPAddresses[discoveredNode.AddressIpv4.ToString()] = DateTime.Now;
                }
            }
            catch (DiscoveryException ex)
            {
                // Errors are logged and dropped because this runs on a pool thread with no caller
                // to report to.
                Tracer.Warning("ProcessDiscoveredNode() - DiscoveryException caught", ex);
            }
            catch (DiscoveryDatabaseException dbEx)
            {
                Tracer.Warning("ProcessDiscoveredNode() - DiscoveryDatabaseException caught", dbEx);
            }
        }

        /// <summary>
        /// When we know we only have a finite number of events from the listener
        /// nodes, we want to figure out the EventDiscoveryComplete method from the DiscoveryThread
        /// and cleanup the discovery manager's thread pool for space.
        /// </summary>
        /// <param name="completedDiscovery">the DiscoverySessionID that is coming from the EventDiscoveryComplete method</param>
        private void ProcessCompletedDiscovery(Guid completedDiscovery)
        {
            string guidDiscovery = completedDiscovery.ToString();

            // The Hashtable indexer gives null for a missing key, so completion events for unknown
            // sessions are ignored.
            DiscoveryThread discoveryThread;
            lock (this.discoveryThreads)
                discoveryThread = (DiscoveryThread)this.discoveryThreads[guidDiscovery];
            if (discoveryThread != null)
            {
                try
                {
                    // Dispose runs before Remove; if Dispose throws one of the caught exceptions,
                    // the entry stays in the table.
                    discoveryThread.Dispose();

                    lock (this.discoveryThreads)
                        this.discoveryThreads.Remove(guidDiscovery);
                }
                catch (NotSupportedException ex)
                {
                    Tracer.Warning("ProcessCompletedDiscovery() - NotSupportedException caught", ex);
                }
                catch (ArgumentNullException ex)
                {
                    Tracer.Warning("ProcessCompletedDiscovery() - ArgumentNullException caught", ex);
                }
            }
        }

        /// <summary>
        /// Sets the number of discovery logs in the configuration file.  This is <not currently used />.
        /// </summary>
        /// <param name="numDiscoveryLogs">Number of Discovery Logs</param>
        private void SetNumDiscoveryLogs(int numDiscoveryLogs)
        {
            try
            {
                // A configuration failure is only logged.
                ConfigurationHelper configHelper = ConfigurationHelper.Instance;
                ConfigurationItemString configItem = new ConfigurationItemString("SetNumDiscoveryLogs() - DiscoveryManagerComponent.NumDiscoveryLogs", null);
                configItem.StringValue = numDiscoveryLogs.ToString();
                configHelper.SetConfigurationItem(configItem);
            }
            catch (ConfigurationException ex)
            {
                Tracer.Warning("SetNumDiscoveryLogs() - Unable to Set NumDiscoveryLogs in config file.", ex);
            }
        }

        #region IEventListener Members

        /// <summary>
        /// This method is utilized to listen to the event router as it pushes
        /// events to this caller.
        /// </summary>
        /// <param name="theEvent">the incoming Event Object</param>
        public void OnEvent(Event theEvent)
        {
            if (theEvent is EventDiscoveryNodeDiscovered)
            {
                EventDiscoveryNodeDiscovered eventDiscoveryNodeDiscovered = (EventDiscoveryNodeDiscovered)theEvent;

                // Pool threads record addresses under this lock, so the reads take it as well.
                lock (listenerProcessedIPAddresses)
                {
                    //Do not process the IP Address if it has already been resolved once, recently
                    if (!listenerProcessedIPAddresses.ContainsKey(eventDiscoveryNodeDiscovered.DiscoveredNode.AddressIpv4.ToString()))
                    {
                        // Addresses not recorded as unresolved go to the pool; OnEvent itself does no
                        // resolving.
                        processNodeThreadPool.QueueUserWorkItem(new WaitCallback(ProcessDiscoveredNode), eventDiscoveryNodeDiscovered);
                    }
                    else
                    {
                        // A recorded address is skipped until more than a day has passed. The entry
                        // expires only when another event for it arrives, and that event is itself
                        // dropped. Example: recorded Monday 10:00, an event Tuesday 10:01 removes the
                        // entry, and the next event is queued.
                        DateTime discoveryPushDate = listenerProcessedIPAddresses[eventDiscoveryNodeDiscovered.DiscoveredNode.AddressIpv4.ToString()];
                        if (discoveryPushDate.AddDays(1) < DateTime.Now)
                        {
                            listenerProcessedIPAddresses.Remove(eventDiscoveryNodeDiscovered.DiscoveredNode.AddressIpv4.ToString());
                        }
                    }
                }
            }
            else if (theEvent is EventDiscoveryComplete)
            {
                EventDiscoveryComplete eventDiscoveryComplete = (EventDiscoveryComplete)theEvent;
                Tracer.Debug("OnEvent() - EventDiscoveryComplete " + eventDiscoveryComplete.GuidDiscovery.ToString());
                // Handled synchronously on the router's delivery thread, including the session's
                // Dispose.
                ProcessCompletedDiscovery(eventDiscoveryComplete.GuidDiscovery);
            }
        }

        #endregion // IEventListener Members
     
        #region IDisposable Members

        /// <summary>
        /// This process needs to kill the threads.  This is required by the IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the disposing path has already stopped sessions
            // and released the pool.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This method does the true disposing of the object.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Only the first disposing call stops sessions and disposes the pool; later calls
                // do nothing.
                if (disposed == false)
                {
                    this.OnStop();
                    if (this.processNodeThreadPool != null)
                        this.processNodeThreadPool.Dispose();
                }

                disposed = true;
            }
        }

        #endregion // IDisposable Members
    }
}
