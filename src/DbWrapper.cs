using System;
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;
using IXVEVO.Imaging.Wjp.Discovery.Client;
using IXVEVO.Imaging.Wjp.Discovery.Library;

namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    /// <summary>
    /// Wrapper class for the Database. Use this to call Database methods,
    /// as there are additional things that need to happen before calling 
    /// database methods.
    /// </summary>
    public class DbWrapper : IDBWrapper
    {
        private Database db = new Database();

        public DbWrapper(Database database)
        {
            db = database;
        }

        /// <summary>
        /// Adds a Node to the Database
        /// </summary>
        /// <param name="node"></param>
        /// <exception cref="DiscoveryDatabaseException"> when the node cannot be added to the database.</exception>
        public void AddNodeDatabase(NetworkNode node)
        {
            // Database errors reach the caller unchanged as DiscoveryDatabaseException; nothing is
            // logged or wrapped here.
            try
            {
                db.AddNetworkNode(node);
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a collection of all the discovered nodes in the database
        /// </summary>
        /// <returns>NetworkNodeCollection of all of the nodes</returns>
        /// <exception cref="DiscoveryDatabaseException"> when there is a database access problem.</exception>
        public NetworkNodeCollection GetDiscoveredNodesDatabase()
        {
            try
            {                
                return db.GetNetworkNodes();
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }

        /// <summary>
        /// Finds a discovered node that has already been persisted in the database.
        /// </summary>
        /// <param name="node"></param>
        /// <returns>NULL if the node is not found, or the node if it is found.</returns>
        /// <exception cref="DiscoveryDatabaseException"> when there is a database access problem.</exception>
        public NetworkNode FindNodeDatabase(NetworkNode node)
        {
            NetworkNode foundNode = null;
            try
            {
                // The IPv4 address takes precedence over the host name. With neither set, the
                // database is not queried and null is returned.
                if (node.AddressIpv4 != null)
                    foundNode = db.FindByIpv4Address(node.AddressIpv4);
                else if (node.Hostname != null)
                    foundNode = db.FindByHostname(node.Hostname);

                return foundNode;
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }

        public void FindNodeSetProperties(ref NetworkNode node)
        {
            // Nothing is written to the database here; callers persist the node afterwards with
            // AddNodeDatabase.
            NetworkNode foundNode = FindNodeDatabase(node);
            if (foundNode == null)
            {
                // New node: each timestamp reads the clock separately, so the four values can
                // differ by a few ticks. A fresh GUID identifies the node.
                node.TimeDiscoveredFirst = System.DateTime.Now;
                node.TimeDiscoveredLast = System.DateTime.Now;
                node.TimeResolvedFirst = System.DateTime.Now;
                node.TimeResolvedLast = System.DateTime.Now;
                node.GuidNetworkNode = Guid.NewGuid();
            }
            else
            {
                // Known node: only the last-discovered time is refreshed; first-discovered and
                // resolved times keep their stored values.
                foundNode.TimeDiscoveredLast = System.DateTime.Now;
                // These three overwrite the stored values even when the incoming ones are null or
                // empty. Discovery methods are added to the stored set, not replaced.
                foundNode.GuidDiscovery = node.GuidDiscovery;
                foundNode.AddDiscoveryMethods(node.DiscoveryMethods);
                foundNode.AdObjects = node.AdObjects;
                foundNode.ManagedUnitType = node.ManagedUnitType;
                // Data, the last method and the host name keep their stored values unless the
                // incoming node supplies one.
                if (node.Data != null)
                    foundNode.Data = node.Data;
                if (node.LastDiscoveryMethod != null)
                    foundNode.LastDiscoveryMethod = node.LastDiscoveryMethod;
                if (node.Hostname != null && !node.Hostname.Equals(foundNode.Hostname))
                    foundNode.Hostname = node.Hostname;
                // The merged record is handed to Copy on the caller's node; the node reference
                // itself is never reassigned despite ref.
                node.Copy(foundNode);
            }
        }

        /// <summary>
        /// Removes a network node from the database.  This would only happen
        /// if the item does not resolve, publish or create.
        /// </summary>
        /// <param name="node"></param>
        public void DeleteNodeDatabase(NetworkNode node)
        {
            try
            {
                // Deletion is keyed on the IPv4 address alone; the host name plays no part.
                db.DeleteNetworkNode(node.AddressIpv4);
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes all rows from the database.
        /// </summary>
        public void ClearDatabase()
        {
            try
            {
                // Rows are removed but the tables remain, unlike DeleteDatabase, which drops the
                // tables.
                db.DeleteAllRows();
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }
        /// <summary>
        /// Deletes the database, including its tables.
        /// </summary>
        public void DeleteDatabase()
        {
            try
            {
                db.DeleteTables();
            }
            catch (DiscoveryDatabaseException)
            {
                throw;
            }
        }        
    }
}
