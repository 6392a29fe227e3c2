using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IXVEVO.Imaging.Wjp.Discovery.Client;

namespace IXVEVO.Imaging.Wjp.Discovery.Library
{
    /// <summary>
    /// The discovery cache: one SQLite file beside the application, shared by every instance.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// The cache file, the same for every instance.
        /// </summary>
        private static readonly string ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(AppContext.BaseDirectory, "DiscoveryCache.db")
        }.ToString();

        /// <summary>
        /// The columns of the table, one for each NetworkNode field.
        /// </summary>
        private const string Columns = "GuidNetworkNode, AddressIpv4, Hostname, TimeDiscoveredFirst, TimeDiscoveredLast, " +
            "TimeResolvedFirst, TimeResolvedLast, GuidDiscovery, ManagedUnitType, LastDiscoveryMethod, DiscoveryMethods, " +
            "Data, AdObjects, ProbeMatch";

        /// <summary>
        /// A node is one row, known by its id and by its IPv4 address; storing it again replaces
        /// the row that has either.
        /// </summary>
        private const string CreateTable = "CREATE TABLE IF NOT EXISTS NetworkNode (" +
            "GuidNetworkNode TEXT NOT NULL PRIMARY KEY, AddressIpv4 TEXT UNIQUE, Hostname TEXT, " +
            "TimeDiscoveredFirst INTEGER, TimeDiscoveredLast INTEGER, TimeResolvedFirst INTEGER, TimeResolvedLast INTEGER, " +
            "GuidDiscovery TEXT, ManagedUnitType TEXT, LastDiscoveryMethod TEXT, DiscoveryMethods TEXT, " +
            "Data TEXT, AdObjects TEXT, ProbeMatch TEXT)";

        /// <summary>
        /// Stores a node, replacing the stored row of the same node.
        /// </summary>
        /// <param name="node">the node to store</param>
        /// <exception cref="DiscoveryDatabaseException">when the node cannot be stored</exception>
        public void AddNetworkNode(NetworkNode node)
        {
            this.Execute("INSERT OR REPLACE INTO NetworkNode (" + Columns + ") VALUES (@GuidNetworkNode, @AddressIpv4, " +
                "@Hostname, @TimeDiscoveredFirst, @TimeDiscoveredLast, @TimeResolvedFirst, @TimeResolvedLast, @GuidDiscovery, " +
                "@ManagedUnitType, @LastDiscoveryMethod, @DiscoveryMethods, @Data, @AdObjects, @ProbeMatch)", command =>
            {
                command.Parameters.AddWithValue("@GuidNetworkNode", node.GuidNetworkNode.ToString());
                command.Parameters.AddWithValue("@AddressIpv4", (object)node.AddressIpv4?.ToString() ?? DBNull.Value);
                command.Parameters.AddWithValue("@Hostname", (object)node.Hostname ?? DBNull.Value);
                command.Parameters.AddWithValue("@TimeDiscoveredFirst", node.TimeDiscoveredFirst.ToBinary());
                command.Parameters.AddWithValue("@TimeDiscoveredLast", node.TimeDiscoveredLast.ToBinary());
                command.Parameters.AddWithValue("@TimeResolvedFirst", node.TimeResolvedFirst.ToBinary());
                command.Parameters.AddWithValue("@TimeResolvedLast", node.TimeResolvedLast.ToBinary());
                command.Parameters.AddWithValue("@GuidDiscovery", node.GuidDiscovery.ToString());
                command.Parameters.AddWithValue("@ManagedUnitType", (object)node.ManagedUnitType?.AssemblyQualifiedName ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastDiscoveryMethod", (object)node.LastDiscoveryMethod ?? DBNull.Value);
                command.Parameters.AddWithValue("@DiscoveryMethods", JsonSerializer.Serialize(node.DiscoveryMethods));
                command.Parameters.AddWithValue("@Data", (object)node.Data ?? DBNull.Value);
                command.Parameters.AddWithValue("@AdObjects", (object)node.AdObjects ?? DBNull.Value);
                command.Parameters.AddWithValue("@ProbeMatch", (object)node.ProbeMatch ?? DBNull.Value);
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Gives every stored node.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the nodes cannot be read</exception>
        public NetworkNodeCollection GetNetworkNodes()
        {
            return this.Read("SELECT " + Columns + " FROM NetworkNode", null);
        }

        /// <summary>
        /// Gives the stored node with the IPv4 address, or null.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the node cannot be read</exception>
        public NetworkNode FindByIpv4Address(IPAddress address)
        {
            return First(this.Read("SELECT " + Columns + " FROM NetworkNode WHERE AddressIpv4 = @value", address.ToString()));
        }

        /// <summary>
        /// Gives a stored node with the host name, or null.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the node cannot be read</exception>
        public NetworkNode FindByHostname(string hostname)
        {
            return First(this.Read("SELECT " + Columns + " FROM NetworkNode WHERE Hostname = @value LIMIT 1", hostname));
        }

        /// <summary>
        /// Removes the stored node with the IPv4 address.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the node cannot be removed</exception>
        public void DeleteNetworkNode(IPAddress address)
        {
            this.Execute("DELETE FROM NetworkNode WHERE AddressIpv4 = @value", command =>
            {
                command.Parameters.AddWithValue("@value", (object)address?.ToString() ?? DBNull.Value);
                return command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Removes every stored node; the table remains.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the rows cannot be removed</exception>
        public void DeleteAllRows()
        {
            this.Execute("DELETE FROM NetworkNode", command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Drops the table; it is created again when next used.
        /// </summary>
        /// <exception cref="DiscoveryDatabaseException">when the table cannot be dropped</exception>
        public void DeleteTables()
        {
            this.Execute("DROP TABLE IF EXISTS NetworkNode", command => command.ExecuteNonQuery());
        }

        private static NetworkNode First(NetworkNodeCollection nodes)
        {
            return nodes.Count > 0 ? nodes[0] : null;
        }

        private NetworkNodeCollection Read(string sql, string value)
        {
            return this.Execute(sql, command =>
            {
                if (value != null)
                    command.Parameters.AddWithValue("@value", value);

                NetworkNodeCollection nodes = new NetworkNodeCollection();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        nodes.Add(ReadNode(reader));
                }
                return nodes;
            });
        }

        private static NetworkNode ReadNode(SqliteDataReader reader)
        {
            NetworkNode node = new NetworkNode();
            node.GuidNetworkNode = Guid.Parse(reader.GetString(0));
            node.AddressIpv4 = reader.IsDBNull(1) ? null : IPAddress.Parse(reader.GetString(1));
            node.Hostname = GetString(reader, 2);
            node.TimeDiscoveredFirst = DateTime.FromBinary(reader.GetInt64(3));
            node.TimeDiscoveredLast = DateTime.FromBinary(reader.GetInt64(4));
            node.TimeResolvedFirst = DateTime.FromBinary(reader.GetInt64(5));
            node.TimeResolvedLast = DateTime.FromBinary(reader.GetInt64(6));
            node.GuidDiscovery = Guid.Parse(reader.GetString(7));
            node.ManagedUnitType = reader.IsDBNull(8) ? null : Type.GetType(reader.GetString(8));
            node.LastDiscoveryMethod = GetString(reader, 9);
            node.DiscoveryMethods = JsonSerializer.Deserialize<List<string>>(reader.GetString(10));
            node.Data = GetString(reader, 11);
            node.AdObjects = GetString(reader, 12);
            node.ProbeMatch = GetString(reader, 13);
            return node;
        }

        private static string GetString(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        /// <summary>
        /// Runs a command on the cache, creating its table when missing. A database error is
        /// thrown as DiscoveryDatabaseException.
        /// </summary>
        private T Execute<T>(string sql, Func<SqliteCommand, T> run)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqliteCommand create = new SqliteCommand(CreateTable, connection))
                        create.ExecuteNonQuery();
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                        return run(command);
                }
            }
            catch (DbException ex)
            {
                throw new DiscoveryDatabaseException("Database - " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Thrown when the discovery cache cannot be read or written.
    /// </summary>
    public class DiscoveryDatabaseException : Exception
    {
        public DiscoveryDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
