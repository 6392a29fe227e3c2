/*
 * Runs one discovery session on its own thread and stores the devices it finds. Start launches
 * Run, which holds a lock shared by every instance for the whole session, so sessions run one
 * after another. Run starts each configured discovery method on its own thread and merges the
 * nodes they find by IPv4 address. It then resolves hostnames in a worker pool, stores the
 * unresolved nodes, resolves them in a second pool and stores the results. The state field is
 * written from outside through State and read by every loop: any value other than Active makes the
 * loops wind down, and Run then reports a cancelled result. Progress, start and completion events
 * go out through the event router, tagged with the discovery id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

using IXVEVO.Imaging.Wjp.Core.Framework;
using IXVEVO.Imaging.Wjp.Core.Framework.Utility;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Discovery.Library;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    /// <summary>
    /// This class is responsible for threaded discovery, resolution and DB insertion.
    /// It also publishes events during discovery process.
    /// </summary>
    public class DiscoveryThread : IDisposable
    {
        #region Member Variables
        private ITracer tracer;
        private DiscoverySettingsCollection settings;

        /// <summary>
        /// Static, so it is shared by all DiscoveryThread instances. A second session's Run waits
        /// on it, still in the Starting state, until the running session leaves its lock block.
        /// </summary>
        private static object syncRoot = new object();
        private List<IDiscoveryMethod> discoveryMethods;
        private IResolverManager resolverManager;
        /// <summary>
        /// Limit on work items waiting in a resolver pool's queue. While more than this many are
        /// waiting, the queuing loops sleep for 1 s and then check again.
        /// </summary>
        private int threadPoolSize = 512;
        private Guid guidDiscovery;
        /// <summary>
        /// Starts as Cancelled. Run and the pool loops read it on the worker thread, while other
        /// threads write it through State. Every loop treats any value other than Active as a
        /// request to stop.
        /// </summary>
        private DiscoveryState state = DiscoveryState.Cancelled;
        /// <summary>
        /// Each DiscoveryMethodThread receives this list, and DoResolverMethods copies it into a
        /// new list for each node it resolves.
        /// </summary>
        internal CredentialList credentials;
        private PerformanceTuningSettings performanceTuningSettings;
        public static string CONFIG_FILE = DiscoveryManagerComponent.COMPONENT_NAME;
        /// <summary>
        /// Used as the default value when the performance tuning settings have no
        /// NumResolverThreads entry.
        /// </summary>
        private const int NUM_RESOLVER_THREADS = 10; // Default
        /// <summary>
        /// Used as the default value when the settings have no NumHostIpResolverThreads entry.
        /// </summary>
        private const int NUM_HOSTNAME_RESOLVER_THREADS = 30; // Default
        /// <summary>
        /// Created on the first Start call and kept for the life of the instance. A Thread cannot
        /// be started twice, so each instance runs at most one session.
        /// </summary>
        private Thread discoveryThread;
        private bool disposed = false;
        private IEventRouter eventRouter;
        private DbWrapper dbWrapper;
        private DnsResolver dnsResolver;
        /// <summary>
        /// The constructor does not check this for null, or the model collection below. Both are
        /// passed unchanged to resolverManager.ResolveNode for every node.
        /// </summary>
        internal IDictionary<string, OidType> oidCollection;
        internal IEnumerable<String> hpSupportedDeviceModelCollection;

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Allocates and initializes a DiscoveryThread object from the caller-supplied argument
        /// </summary>
        /// <param name="discoveryMethods">methods you can use to discover</param>
        /// <param name="settings">Thread-specific info</param>
        /// <param name="id">ID of the discovery</param>
        /// <param name="credentials">Credentials for discovery</param>
        /// <param name="eventRouter"> Event Router</param>
        public DiscoveryThread(List<IDiscoveryMethod> discoveryMethods, DiscoverySettingsCollection settings, Guid id,
                               CredentialList credentials, IEventRouter eventRouter,
                               IResolverManager resolverMgr, DnsResolver dnsResolver, DbWrapper dbWrapper,
                               PerformanceTuningSettings performanceTuningSettings,
                               IDictionary<string, OidType> oidCollection, IEnumerable<String> hpSupportedDeviceModelCollection)
        {
            // Only these eight arguments are checked for null. An empty Guid is rejected further
            // down, because the id tags every event the session publishes.
            Guard.ArgumentNotNull(discoveryMethods, "discoveryMethods");
            Guard.ArgumentNotNull(settings, "settings");
            Guard.ArgumentNotNull(credentials, "credentials");
            Guard.ArgumentNotNull(eventRouter, "eventRouter");
            Guard.ArgumentNotNull(resolverMgr, "resolverMgr");
            Guard.ArgumentNotNull(performanceTuningSettings, "performanceTuningSettings");
            Guard.ArgumentNotNull(dbWrapper, "dbWrapper");
            Guard.ArgumentNotNull(dnsResolver, "dnsResolver");

            this.eventRouter = eventRouter;
            this.resolverManager = resolverMgr;
            this.discoveryMethods = discoveryMethods;

            tracer = InstrumentationFactory.CreateTracer(typeof (DiscoveryThread));

            if (id.Equals(Guid.Empty))
            {
                throw new DiscoveryException("Invalid Guid: " + id.ToString());
            }

            this.settings = settings;

            guidDiscovery = id;

            this.credentials = credentials;
            this.performanceTuningSettings = performanceTuningSettings;
            this.dbWrapper = dbWrapper;
            this.dnsResolver = dnsResolver;
            this.oidCollection = oidCollection;
            this.hpSupportedDeviceModelCollection = hpSupportedDeviceModelCollection;
        }

        // Destructor - to be called to cleanup unmanaged resources
        ~DiscoveryThread()
        {
            Dispose(true);
        }
        #endregion

        #region Property Accessors
        public DiscoverySettingsCollection DiscoverySettings
        {
            get { return settings; }
        }

        public int ThreadPoolSize
        {
            get { return threadPoolSize; }
            // The new value takes effect at the next throttle check of any pool that is currently
            // queuing.
            set { threadPoolSize = value; }
        }

        public Guid DiscoveryId
        {
            get { return guidDiscovery; }
        }

        public DiscoveryState State
        {
            get { return state; }
            // Writing any value other than Active here makes Run and the pool loops stop at their
            // next check and publish a Cancelled completion. If Stopped is written before Run
            // takes the lock, the session is skipped entirely.
            set { state = value; }
        }
        #endregion

        /// <summary>
        /// Called by managed and unmanaged resources to cleanup
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Suppresses finalization, so the finalizer will not run Dispose again after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called to cleanup all resources
        /// </summary>
        /// <param name="disposing"> Whether it is being disposed or not</param>
        private void Dispose(bool disposing)
        {
            // Nothing is done when disposing is false.
            if (disposing == true)
            {
                // dispose managed resources
                if (this.disposed == false && this.discoveryThread != null)
                {
                    // The join happens only when the thread is in the Running state. A thread that
                    // is sleeping or waiting on syncRoot is in WaitSleepJoin and is not joined.
                    // The join waits at most 2000 ms and does not stop the thread, so Dispose can
                    // return while Run is still going.
                    if (discoveryThread.ThreadState.Equals(System.Threading.ThreadState.Running))
                    {
                        this.discoveryThread.Join(2000);                        
                    }
                }

                // Set even when no thread was ever created, so later calls skip the join.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Creates and starts a worker thread that runs all discovery methods,
        /// resolves the discovered devices and stores them in the database.
        /// </summary>
        public void Start()
        {
            // The thread name is the full type name with the discovery id appended, with no
            // separator between them.
            if (discoveryThread == null)
            {
                discoveryThread = new Thread(new ThreadStart(this.Run));
                discoveryThread.Name = (typeof(DiscoveryThread)).FullName + DiscoveryId.ToString();
            }

            // Don't proceed further if discovery is already active or its thread has been started
            if (this.State != DiscoveryState.Active && discoveryThread.ThreadState == System.Threading.ThreadState.Unstarted)
            {
                try
                {
                    // Starting until Run holds the lock, so StopDiscovery can stop a waiting session.
                    this.state = DiscoveryState.Starting;
                    // The Unstarted check above ensures this call is reached only for a thread
                    // that was never started.
                    discoveryThread.Start();
                }
                catch (ThreadStartException threadStartE)
                {
                    // Each of the three exceptions is logged and rethrown wrapped in a
                    // DiscoveryException. In those cases state stays at Starting, because it was
                    // set before the thread failed to start.
                    tracer.Error("ThreadStartException occurred in DiscoveryThread.Start()", threadStartE);
                    throw new DiscoveryException("ThreadStartException occurred in DiscoveryThread.Start()", threadStartE);
                }
                catch (SecurityException securityE)
                {
                    tracer.Error("SecurityException occurred in DiscoveryThread.Start()", securityE);
                    throw new DiscoveryException("SecurityException occurred in DiscoveryThread.Start()", securityE);
                }
                catch (OutOfMemoryException outofmemoryE)
                {
                    tracer.Error("OutOfMemoryException occurred in DiscoveryThread.Start()", outofmemoryE);
                    throw new DiscoveryException("OutOfMemoryException occurred in DiscoveryThread.Start()", outofmemoryE);
                }
            }
        }

        /// <summary>
        /// Builds one line per concrete credential type, in the form "TypeFullName: count\n", in
        /// dictionary enumeration order. For example, two credentials of type A and one of type B
        /// give "A: 2\nB: 1\n". A null or empty list gives an empty string.
        /// </summary>
        private static string CountNumCreds(CredentialList creds)
        {
            Dictionary<Type, int> dict = new Dictionary<Type, int>();

            if (creds != null)
            {
                foreach (Credential cred in creds)
                {
                    if (dict.ContainsKey(cred.GetType()))
                    {
                        dict[cred.GetType()] += 1;
                    }
                    else
                    {
                        dict.Add(cred.GetType(), 1);
                    }
                }
            }

            string ret = "";
            foreach (KeyValuePair<Type, int> kv in dict)
            {
                ret += kv.Key.FullName + ": " + kv.Value + "\n";
            }

            return ret;
        }

        /// <summary>
        /// Worker-thread body. It publishes EventDiscoveryStarted, runs discovery, stores
        /// unresolved nodes, resolves and stores them, and finishes with a completion event whose
        /// result is success, cancelled or error. State is checked between phases and inside the
        /// loops, so cancellation ends the session at the next check.
        /// </summary>
        private void Run()
        {
            try
            {
                // The lock is held for the whole session, including both resolver pools, which is
                // what serializes sessions across instances.
                lock (syncRoot)
                {
                    // A session stopped while it waited for the lock ends as cancelled without
                    // running. Otherwise the state becomes Active only once the lock is held.
                    if (state == DiscoveryState.Stopped)
                    {
                        eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Cancelled));
                        return;
                    }
                    state = DiscoveryState.Active;
                    // send discovery start event before discovery start
                    eventRouter.PublishEvent(new EventDiscoveryStarted(guidDiscovery));

                    // Returns the nodes from all methods, already merged by IPv4 address and
                    // stamped with this session's id.
                    NetworkNodeCollection nodes = DoDiscoveryMethods(settings);
                    tracer.Debug("Run() - TOTAL nodes discovered with all discovery methods : " + nodes.Count);
                    // If the session was stopped during discovery, the nodes gathered so far are
                    // discarded and nothing is written to the database.
                    if (state != DiscoveryState.Active || nodes == null)
                    {
                        // send discovery cancel event after discovery cancel
                        eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Cancelled));
                        return;
                    }

                    // it is possible that no nodes got discovered. At which time, we need to send a "complete" event
                    if (nodes.Count == 0)
                    {
                        // This is the one completion that passes Success explicitly. The normal
                        // end of Run uses the constructor that takes only the id.
                        eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Success));
                        return;
                    }

                    // Verify if IP hostnames are provided in the discovery results, and
                    // call the resolver to verify
                    DoIpHostnameResolution(nodes);

                    // Insert the discovered nodes in the database unresolved
                    // so that we don't lose the devices even if something goes wrong.
                    int index = 0;
                    // The count is read once before the loop starts. The state check at the top of
                    // each pass means cancellation is noticed before every database write.
                    int nodesDiscoveredCount = nodes.Count;
                    while (true)
                    {
                        if (state != DiscoveryState.Active)
                        {
                            // send discovery cancel event after discovery cancel
                            eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery,
                                                                                DiscoveryResult.Cancelled));
                            return;
                        }

                        if (index >= nodesDiscoveredCount)
                        {
                            break;
                        }
                                
                        NetworkNode node = nodes[index];
                        
                        // Nodes with no IPv4 address are not stored here, but they are still
                        // passed to DoResolverMethods with all the others.
                        if (node.AddressIpv4 != null)
                        {
                            // Removes duplicate method names and keeps first-seen order, so the
                            // list ["A", "B", "A"] becomes ["A", "B"]. The list is built from
                            // nodes[index] before the ref call below, so it comes from the
                            // discovered node even if that call replaces node.
                            List<string> methods = new List<string>();
                            foreach (string discovery in nodes[index].DiscoveryMethods)
                            {
                                if (!methods.Contains(discovery))
                                {
                                    methods.Add(discovery);
                                }
                            }
                            // Passed by ref, so the call may substitute another NetworkNode object
                            // before the method list is reset and the node is inserted.
                            dbWrapper.FindNodeSetProperties(ref node);
                            node.DiscoveryMethods.Clear();
                            // The deduplicated list replaces whatever method list the database
                            // lookup left on the node.
                            node.DiscoveryMethods = methods;
                            
                            dbWrapper.AddNodeDatabase(node);
                        }

                        index++;
                    }

                    // Resolution works on the same node objects that were just stored. Any
                    // hostname resolution done earlier is already on those objects.
                    NetworkNodeCollection resolvednodes = DoResolverMethods(nodes);
                    tracer.Debug("Run() - TOTAL resolved nodes : " + resolvednodes.Count);
                    if (state != DiscoveryState.Active)
                    {
                         // send discovery cancel event after discovery cancel
                        eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Cancelled));                            
                        return;
                    }

                    foreach (NetworkNode node in resolvednodes)
                    {
                        // Each resolved node is written through the same AddNodeDatabase call used
                        // for the unresolved insert. The cancellation check comes after the write,
                        // so the node in hand is always stored before the method stops.
                        dbWrapper.AddNodeDatabase(node);

                        if (state != DiscoveryState.Active)
                        {
                            // send discovery cancel event after discovery cancel
                            eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Cancelled));   
                            return;
                        }
                    }

                    /* Simulate some wait for the phase after resolver. */
                    for (int i=0; i<8; i++)
                    {
                        // Eight checks spaced 250 ms apart, about 2 s in total. A cancellation
                        // during this wait is noticed within 250 ms.
                        if (state != DiscoveryState.Active)
                        {
                            // send discovery cancel event after discovery cancel
                            eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Cancelled));  
                            return;
                        }
                        Thread.Sleep(250);
                    }                    

                    // Let everybody know that discovery has completed
                    state = DiscoveryState.Completed;
                    tracer.Debug("Run() - post EventDiscoveryComplete");
                    // State is set to Completed before this event, so any later check of State
                    // already shows the session as finished.
                    eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery));
                }
            }
            // Catch discovery exceptions
            catch (DiscoveryException discoveryE)
            {
                // Handlers run in order: DiscoveryException, then DiscoveryDatabaseException, then
                // any other exception. Each one logs the exception and publishes an Error
                // completion. Leaving the lock block releases syncRoot before these handlers run.
                tracer.Warning("Run() - DiscoveryException caught", discoveryE);
                eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Error));
            }
            // Catch Discovery database exception and Resolution Database Exceptions
            catch (DiscoveryDatabaseException discoDbE)
            {
                tracer.Warning("Run() - DiscoveryDatabaseException caught", discoDbE);
                eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Error));
            }

            catch (Exception e)
            {
                tracer.Warning("Run() - Exception caught", e);
                eventRouter.PublishEvent(new EventDiscoveryComplete(guidDiscovery, DiscoveryResult.Error));
            }
        }


        /// <summary>
        /// Arguments for one resolver work item. ResolvedNodesList is the single collection shared
        /// by every work item of one DoResolverMethods call, so work items lock it when they add to
        /// it.
        /// </summary>
        internal class ResolverData
        {
            private NetworkNodeCollection resolvedNodesList;
            public NetworkNodeCollection ResolvedNodesList
            {
                get { return resolvedNodesList; }
            }

            private NetworkNode discoveredNode;
            public NetworkNode DiscoveredNode
            {
                get { return discoveredNode; }
            }

            private CredentialList credentials;
            public CredentialList Credentials
            {
                get { return credentials; }
            }

            public ResolverData(NetworkNodeCollection resolvedNodesList, NetworkNode discoveredNode, CredentialList credentials)
            {
                this.resolvedNodesList = resolvedNodesList;
                this.discoveredNode = discoveredNode;
                this.credentials = credentials;
            }
        }


        /// <summary>
        /// Queues one work item per node in a pool sized from configuration and waits for the items
        /// to finish. It publishes progress as it goes. Percentages are scaled to 99 while work is
        /// running, so 100 appears only in the final event. The method stops waiting early on
        /// cancellation or after about 6 s without progress.
        /// </summary>
        internal NetworkNodeCollection DoResolverMethods(NetworkNodeCollection newNodesToResolve)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            
            NetworkNodeCollection resolvedNodesList = new NetworkNodeCollection();

            int numThreads = this.GetNumResolverThreads();


            tracer.Debug("DoResolverMethods() - Number of Threads for Resolution = " + numThreads);
            

            // The using block disposes the pool when resolution ends, on every exit path from the
            // block.
            using (WorkerThreadPool pool = new PerformanceWorkerThreadPool(numThreads, "ResolverMethodThread"))
            {                
                double lastPct = -1;
                int lastProcessedCount = -1;
                int numElementsProcessed = 0;
                int numElementsQueued = 0;

                // Start Resolving all queued nodes
                foreach (NetworkNode discoveredNode in newNodesToResolve)
                {
                    // Throttle: while more than ThreadPoolSize items are waiting, sleep for 1 s. A
                    // state change ends this wait, and the check below then stops queuing.
                    while (pool.NumWorkItemsInQueue > this.ThreadPoolSize)
                    {
                        if (state != DiscoveryState.Active)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                    }

                    if (state != DiscoveryState.Active)
                    {
                        break;
                    }
                    // Each work item gets its own list object. The Credential objects in it are
                    // the same references as in the shared list.
                    CredentialList copyCredentials = new CredentialList();
                    if (credentials != null)
                    {
                        foreach (Credential cred in credentials)
                        {
                            copyCredentials.Add(cred);
                        }
                    }
                    ResolverData threadParameters =
                        new ResolverData(resolvedNodesList, discoveredNode, copyCredentials);
                    pool.QueueUserWorkItem(new WaitCallback(DoResolverMethodsWorkItem), threadParameters);
                    numElementsQueued++;

                    // Publish EventResolutionProgress
                    numElementsProcessed = numElementsQueued - pool.NumWorkItemsInQueue - pool.NumWorkItemsRunning;
                    // The processed count is queued minus waiting minus running. For example, 10
                    // queued with 3 waiting and 2 running gives 5 processed; with 20 nodes in
                    // total, pct = 5 / 20 * 99 = 24.75, which is published as 24.
                    double pct = 0;
                    if (newNodesToResolve.Count > 0)
                    {
                        pct = (double)numElementsProcessed / newNodesToResolve.Count * 99;
                    }

                    // An event is published only when the percentage or the processed count has
                    // changed since the last event.
                    if (!lastPct.Equals(pct) || lastProcessedCount != numElementsProcessed)
                    {
                        eventRouter.PublishEvent(new EventResolutionProgress(guidDiscovery, newNodesToResolve.Count,
                                                                             numElementsProcessed, (int)pct));
                        lastPct = pct;
                        lastProcessedCount = numElementsProcessed;
                    }
                }

                tracer.Debug("DoResolverMethods() - Finished Queuing all Nodes to Resolve");

                // Wait for all threads to stop, or until no item has finished for 6s
                int waitedTime = -500;
                // waitedTime starts at -500, so the first increment brings it to 0. Each pass then
                // adds 500 for one 500 ms wait. A change records lastProgressTime as the value
                // waitedTime reaches in that same pass.
                int lastProgressTime = 0;
                do
                {
                    if (state != DiscoveryState.Active)
                    {
                        break;
                    }

                    numElementsProcessed = numElementsQueued - pool.NumWorkItemsInQueue - pool.NumWorkItemsRunning;
                    double pct = 0;
                    if (newNodesToResolve.Count > 0)
                    {
                        pct = (double)numElementsProcessed / newNodesToResolve.Count * 99;
                    }

                    if (!lastPct.Equals(pct) || lastProcessedCount != numElementsProcessed)
                    {
                        eventRouter.PublishEvent(new EventResolutionProgress(guidDiscovery, newNodesToResolve.Count,
                                                                             numElementsProcessed, (int)pct));
                        lastPct = pct;
                        lastProcessedCount = numElementsProcessed;
                        lastProgressTime = waitedTime + 500;
                    }
                    waitedTime += 500;
                    // The loop breaks once waitedTime is at least 6000 past the last change. For
                    // example, with the last change at 1000, it breaks when waitedTime reaches
                    // 7000, after twelve waits with no change. Items still running are no longer
                    // waited on here.
                    if (waitedTime - lastProgressTime > 5500)
                    {
                        tracer.Debug(
                    "DoResolverMethods() - No progress of the Resolver for more than 6s. Don't wait it any more.");
                        break;
                    }
                } while (!pool.WaitForAllItems(500));

                tracer.Debug("DoResolverMethods() - Waiting time for resolver: " + waitedTime);

                // The pool is shut down only on cancellation. The 100% event below is sent
                // whatever the outcome, including cancellation and the 6 s timeout.
                if (state != DiscoveryState.Active)
                {
                    // Discovery was stopped, so clean up the queue;
                    tracer.Debug("DoResolverMethods() - Discovery Stopped for " + guidDiscovery + ": Shutting down the pool..");
                    pool.ShutDown(1000);
                }

                // Send 100% resolution progress event
                eventRouter.PublishEvent(new EventResolutionProgress(guidDiscovery, newNodesToResolve.Count,
                                                                     newNodesToResolve.Count, 100));                
            }

            stopwatch.Stop();
            tracer.Debug("DoResolverMethods() - EXIT. TimeSpan: " + stopwatch.Elapsed);

            // This may hold fewer nodes than were queued. Nodes are missing when ResolveNode
            // returned null, a work item threw, or items were skipped because of shutdown or
            // cancellation.
            return resolvedNodesList;
        }

        /// <summary>
        /// Applies dnsResolver.ResolveNode to every node through a pool sized from configuration.
        /// Any return value is not used, so Run continues with the same node objects afterwards.
        /// Unlike DoResolverMethods, there are no progress events and no timeout: the method waits
        /// until the pool is empty or the state changes.
        /// </summary>
        private void DoIpHostnameResolution(NetworkNodeCollection newNodesToResolve)
        {
            tracer.Debug("DoIpHostnameResolution() - Starting IP Hostname Resolution");

            using (
                WorkerThreadPool pool =
                    new PerformanceWorkerThreadPool(GetNumHostResolverThreads(), "ResolverMethodIpHostnameThread"))
            {
                // Start Resolving all queued nodes
                foreach (NetworkNode node in newNodesToResolve)
                {
                    // Same throttle as in DoResolverMethods: while the queue holds more than
                    // ThreadPoolSize items, sleep for 1 s and check the state again.
                    while (pool.NumWorkItemsInQueue > this.ThreadPoolSize)
                    {
                        if (state != DiscoveryState.Active)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                    }

                    if (state != DiscoveryState.Active)
                    {
                        break;
                    }

                    IpHostnameData threadParameters = new IpHostnameData(node);
                    pool.QueueUserWorkItem(new WaitCallback(DoIpHostnameResolverWorkItem), threadParameters);
                }

                tracer.Debug("DoIpHostnameResolution() - Finished Queuing all Nodes for IP Hostname Resolution");

                // Wait for all nodes to be resolved.
                do
                {
                    // The state is checked every 500 ms, and waiting stops at the first non-Active
                    // value.
                    if (state != DiscoveryState.Active)
                    {
                        break;
                    }
                } while (!pool.WaitForAllItems(500));
            }

            tracer.Debug("DoIpHostnameResolution() - Finished IP Hostname Resolution");
        }

        /// <summary>
        /// Does the resolution work item on the current thread
        /// </summary>
        /// <param name="data">arguments as found in the ResolverData class</param>
        internal void DoResolverMethodsWorkItem(Object data)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Arguments for thread

            try
            {
                // An argument that is not a ResolverData throws InvalidCastException, which the
                // general handler below catches and logs.
                ResolverData threadParameters = (ResolverData)data;
                NetworkNode discoveredNode = threadParameters.DiscoveredNode;
                discoveredNode.AddressIpv4.ToString();
                NetworkNodeCollection resolvedNodesList = threadParameters.ResolvedNodesList;
                CredentialList credentials = threadParameters.Credentials;
                NetworkNode resolvedNode = null;

                // The flag is read through the type, not through this pool instance. Items taken
                // from the queue after shutdown return without resolving anything.
                if (WorkerThreadPool.IsShuttingDown == true)
                {
                    return;
                }

                // Each call gets its own credentials list, while oidCollection and the model
                // collection are shared across all pool threads.
                resolvedNode = resolverManager.ResolveNode(discoveredNode, credentials, oidCollection, hpSupportedDeviceModelCollection);

                if (resolvedNode != null)
                {
                    // Several pool threads add to this collection at the same time, so every
                    // addition happens under its lock.
                    lock (resolvedNodesList)
                    {
                        // let's enqueue
                        resolvedNodesList.Add(resolvedNode);
                    }
               }

                stopwatch.Stop();
                tracer.Fatal("DoResolverMethodsWorkItem() - TimeSpan: " + stopwatch.Elapsed);
            }
            // Catch discovery exceptions
            catch (DiscoveryException discoveryE)
            {
                // Exceptions are logged and swallowed, so one failing node does not stop the pool;
                // that node is simply absent from the resolved list.
                tracer.Warning("DoResolverMethodsWorkItem() - DiscoveryException caught", discoveryE);
            }
            catch (Exception e)
            {
                tracer.Warning("DoResolverMethodsWorkItem() - Exception caught", e);
            }
        }

        /// <summary>
        /// Same pattern as DoResolverMethodsWorkItem: cast the argument, skip if the pool is
        /// shutting down, and log any exception instead of letting it leave the pool thread.
        /// </summary>
        private void DoIpHostnameResolverWorkItem(Object data)
        {
            try
            {
                IpHostnameData threadParameters = (IpHostnameData)data;

                if (WorkerThreadPool.IsShuttingDown == true)
                {
                    return;
                }
                dnsResolver.ResolveNode(threadParameters.IpHostnameNode);
            }
            // Catch discovery exceptions
            catch (DiscoveryException discoveryE)
            {
                tracer.Warning("DoIpHostnameResolverWorkItem() - DiscoveryException caught", discoveryE);
            }
            catch (Exception e)
            {
                tracer.Warning("DoIpHostnameResolverWorkItem() - Exception caught", e);
            }
        }

        /// <summary>
        /// Carries the single node argument for one hostname work item.
        /// </summary>
        private class IpHostnameData
        {
            private NetworkNode ipHostnameNode;

            public NetworkNode IpHostnameNode
            {
                get { return ipHostnameNode; }
            }

            public IpHostnameData(NetworkNode ipHostnameNode)
            {
                this.ipHostnameNode = ipHostnameNode;
            }
        }


        /// <summary>
        /// Has four phases. It starts one DiscoveryMethodThread per setting, then polls them and
        /// publishes progress until all are done or the state changes. If cancelled, it stops the
        /// unfinished methods. Finally it merges every method's nodes into one collection keyed by
        /// IPv4 address.
        /// </summary>
        internal NetworkNodeCollection DoDiscoveryMethods(DiscoverySettingsCollection settings)
        {
            NetworkNodeCollection discoveredNodesList = new NetworkNodeCollection();

            List<DiscoveryMethodThread> discoveryMethodThreads = new List<DiscoveryMethodThread>();

            
            // A setting whose method name matches no registered method makes DoDiscoveryMethod
            // throw. The exception is logged and that setting is skipped.
            foreach (DiscoverySettings setting in settings)
            {
                try
                {
                    DiscoveryMethodThread discoveryMethodThread = DoDiscoveryMethod(setting);
                    
                    //Add thread to list;
                    discoveryMethodThreads.Add(discoveryMethodThread);
                }
                catch (DiscoveryException de)
                {
                    tracer.Warning(de.ToString(), de);
                    // A failed setting ends the loop if the session is no longer Active; otherwise
                    // the loop moves on to the next setting.
                    if (state != DiscoveryState.Active)
                    {
                        break;
                    }
                    //get next method and continue for now
                    continue;
                }

                if (state != DiscoveryState.Active)
                {
                    break;
                }
            }

            int numDiscoveryMethods = discoveryMethodThreads.Count;

            // Starting both lists at -1 means the first poll of each method always publishes a
            // progress event.
            List<int> lastNumNodesDiscovered = new List<int>();
            List<int> lastPercentComplete = new List<int>();
            for (int i = 0; i < numDiscoveryMethods; i++)
            {
                lastNumNodesDiscovered.Add(-1);
                lastPercentComplete.Add(-1);
            }

            // Let the discovery methods run for some time
            while (state == DiscoveryState.Active)
            {
                // Each pass sleeps 250 ms per method, so three methods make a pass of at least 750
                // ms. With no methods started, numFinished equals 0 on the first pass and the loop
                // ends immediately.
                int numFinished = 0;
                for (int i = 0; i < numDiscoveryMethods; i++)
                {
                    Thread.Sleep(250);
                    DiscoveryMethodThread discoveryMethodThread = discoveryMethodThreads[i];
                    // We presume to care about threads that were created and started sucessfully, but 
                    // in case that didn't happen, we must break out and handle that state graciously
                    if (discoveryMethodThread.Finished || discoveryMethodThread.Exception)
                    {
                        // A method counts as done if it finished normally or if its thread
                        // reported an exception.
                        numFinished++;
                        continue;
                    }

                    // Else get discovery status from each method
                    if (discoveryMethodThread.DiscoveryMethod.NodesDiscovered != lastNumNodesDiscovered[i] ||
                        discoveryMethodThread.DiscoveryMethod.PercentComplete != lastPercentComplete[i])
                    {
                        // Publish EventDiscoveryProgress
                        eventRouter.PublishEvent(new EventDiscoveryProgress(guidDiscovery,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                MethodName,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                NodesDiscovered,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                PercentComplete));

                        // The values remembered here are the ones compared on the next pass, so an
                        // event goes out only when a method's node count or percentage has
                        // changed.
                        lastNumNodesDiscovered[i] = discoveryMethodThread.DiscoveryMethod.NodesDiscovered;
                        lastPercentComplete[i] = discoveryMethodThread.DiscoveryMethod.PercentComplete;
                    }
                }

                if (numFinished == numDiscoveryMethods)
                {
                    break; // All discovery methods have finished
                }
            }

            if (state != DiscoveryState.Active)
            {
                // Discovery has been stopped so stop all the methods and update progress

                foreach (DiscoveryMethodThread discoveryMethodThread in discoveryMethodThreads)
                {
                    if (discoveryMethodThread.Finished == false)
                    {
                        // Every method whose thread is not Finished is stopped and gets one last
                        // progress event. This includes methods whose thread reported an
                        // exception.
                        discoveryMethodThread.DiscoveryMethod.StopDiscovery();

                        // Publish EventDiscoveryProgress
                        eventRouter.PublishEvent(new EventDiscoveryProgress(guidDiscovery,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                MethodName,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                NodesDiscovered,
                                                                            discoveryMethodThread.DiscoveryMethod.
                                                                                PercentComplete));
                    }
                }
            }

            // add discovered nodes from all the different methods.
            foreach (DiscoveryMethodThread discoveryMethodThread in discoveryMethodThreads)
            {
                // The merge runs even after cancellation, but Run discards the result in that
                // case.
                NetworkNodeCollection discoveredNodes = discoveryMethodThread.DiscoveredNodes;

                // Append only if some nodes were discovered
                if (discoveredNodes != null && discoveredNodes.Count != 0)
                {
                    tracer.Info("DoDiscoveryMethods() - TOTAL NUMBER of discovered nodes in method " +
                                       discoveryMethodThread.Settings.DiscoveryMethodName +
                                       " = " + discoveredNodes.Count);

                    foreach (NetworkNode discoveredNode in discoveredNodes)
                    {
                        // This break leaves only the inner loop. The outer loop moves on, and each
                        // later inner loop breaks at once.
                        if (state != DiscoveryState.Active)
                        {
                            // Make sure we break out of the loop if cancelled
                            break;
                        }

                        // Each node is stamped with this session's id and with the managed unit
                        // type and method name from its own setting.
                        discoveredNode.GuidDiscovery = this.guidDiscovery;
                        discoveredNode.ManagedUnitType = discoveryMethodThread.Settings.ManagedUnitType;
                        discoveredNode.LastDiscoveryMethod = discoveryMethodThread.Settings.DiscoveryMethodName;

                        // Add to discovered Nodes
                        NetworkNode node = discoveredNodesList.NodeOfIPv4Address(discoveredNode);
                        // A node is added if no node with the same IPv4 address exists yet.
                        // Otherwise, an existing node without a probe match copies from a new node
                        // that has one; in every other case the existing node only gains the new
                        // node's method names.
                        if (node == null)
                        {
                            discoveredNodesList.Add(discoveredNode);
                        }
                        else
                        {
                            if (node.ProbeMatch == null && discoveredNode.ProbeMatch != null)
                            {
                                node.Copy(discoveredNode);
                            }
                            else
                            {
                                node.AddDiscoveryMethods(discoveredNode.DiscoveryMethods);
                            }
                        }
                    }
                }
            }
            
            return discoveredNodesList;
        }

        /// <summary>
        /// Wrapper to perform a single discovery method for a discovery method.
        /// </summary>
        /// <param name="setting"> Discovery Method settings such as subnets etc</param>
        private DiscoveryMethodThread DoDiscoveryMethod(DiscoverySettings setting)
        {
            // Picks the first registered method whose MethodName equals the setting's name. The
            // comparison is a case-sensitive ordinal string comparison. No match throws a
            // DiscoveryException.
            Thread methodThread = null;

            IDiscoveryMethod method = null;

            // Get discovery method from list

            if (discoveryMethods != null)
            {
                foreach (IDiscoveryMethod discoveryMethod in discoveryMethods)
                {
                    if (discoveryMethod.MethodName == setting.DiscoveryMethodName)
                    {
                        method = discoveryMethod;
                        break;
                    }
                }
            }

            if (method == null)
            {
                throw new DiscoveryException("DoDiscoveryMethod() - Discovery Method was not found : " +
                                             setting.DiscoveryMethodName);
            }

            // The finally block also runs after a successful start. While the method thread is
            // alive, each call blocks for up to 2 s, so four settings can delay the start of
            // polling by up to 8 s.
            try
            {

                // Kick off thread - - - - - - -
                DiscoveryMethodThread discoveryMethodThread = new DiscoveryMethodThread(method, setting, credentials);

                methodThread = new Thread(new ThreadStart(discoveryMethodThread.Start));
                // A background thread does not keep the process alive when foreground threads end.
                methodThread.IsBackground = true;
                methodThread.Name = (typeof(DiscoveryMethodThread)).FullName;
                methodThread.Start();
                return discoveryMethodThread;
            }
            catch (SocketException se)
            {
                // A SocketException raised while starting is wrapped in a DiscoveryException,
                // which DoDiscoveryMethods catches and logs.
                throw new DiscoveryException(
                    "DoDiscoveryMethod() - Error received SocketException in DoDiscoveryMethod()," +
                    "SocketErrorCode : " + se.SocketErrorCode, se);
            }
            catch (DiscoveryException)
            {
                throw;
            }
            finally
            {
                // Wait to allow thread to die gracefully but 2s should be long enough
                if (methodThread != null && methodThread.IsAlive == true && methodThread.Join(2000) == false)
                {
                    // A thread still alive after the 2 s join is logged and keeps running. Its
                    // DiscoveryMethodThread is returned as usual for polling.
                    tracer.Warning("DoDiscoveryMethod() - DiscoveryMethodThread did not terminate on Join()");
                }
            }
        }

        /// <summary>
        /// Retrieves the number of discovery resolver threads from the discoveryManager.config file
        /// </summary>
        /// <returns>Number of threads as an integer</returns>
        private int GetNumResolverThreads()
        {
            // Reads NumResolverThreads from the component's performance tuning settings,
            // defaulting to 10 when the entry is absent.
            return this.performanceTuningSettings.GetIntConfigItem(
                DiscoveryManagerComponent.COMPONENT_NAME, "NumResolverThreads", DiscoveryThread.NUM_RESOLVER_THREADS);
        }

        /// <summary>
        /// Retrieves the number of resolver threads set aside to resolve IP hostnames.
        /// </summary>
        /// <returns>Number of threads as an integer</returns>
        private int GetNumHostResolverThreads()
        {
            // Reads NumHostIpResolverThreads, defaulting to 30 when the entry is absent.
            return this.performanceTuningSettings.GetIntConfigItem(
                DiscoveryManagerComponent.COMPONENT_NAME, "NumHostIpResolverThreads",
                DiscoveryThread.NUM_HOSTNAME_RESOLVER_THREADS);
        }
    }
}
