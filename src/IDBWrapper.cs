namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    using IXVEVO.Imaging.Wjp.Discovery.Client;

    /// <summary>
    /// Interface representing the methods that can be used to get pre-existing data from the cache DB.
    /// </summary>
    public interface IDBWrapper
    {
        /// <summary>
        /// This method provides the list of all Network Nodes persisted in the cache
        /// </summary>
        /// <returns>Network Nodes</returns>
        NetworkNodeCollection GetDiscoveredNodesDatabase();
    }
}
