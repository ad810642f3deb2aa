/*
 * Names the tables of two typed data sets, keyed by full type name, in write order, and builds one
 * SqlDataAdapter per table. The permissions set is only read. The user-group set is only inserted,
 * and its first table's insert is a DELETE of the other three tables, so a row there clears stored
 * data before the new rows go in. Adapters made under one ambient transaction share its single
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;

namespace ePractice.AdapterRepository
{
    /// <summary>
    /// Hands out the data adapters of each data set ("data controller", named by the data set's full
    /// type name), one per table, in the order the tables are to be written.
    /// </summary>
    public static class Util
    {
        private const string ConnectionStringName = "WMI_UserGroup";
        private const string Permissions = "MinoTia.WMI_UserGroup.DTO.DTOPermissions";
        private const string UserGroupDomain = "MinoTia.WMI_UserGroup.DTO.DTOUserGroupDomain";

        /// <summary>
        /// Each key and table here needs a matching case in GetDataAdapter, which throws for any
        /// pair it lacks.
        /// </summary>
        private static readonly Dictionary<string, string[]> tableNames = new Dictionary<string, string[]>
        {
            { Permissions, new[] { "DIM_PERMISSION" } },
            { UserGroupDomain, new[] { "DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY", "DIM_DOMAIN_USER", "DIM_DOMAIN_GROUP", "DOMAIN_USER_GROUP" } }
        };

        /// <summary>
        /// The one open connection of each ambient transaction, closed when the transaction ends.
        /// Under Mono, a pooled connection closed inside a TransactionScope makes the scope's Dispose
        /// throw after a successful commit, and DbDataAdapter.Update closes a connection it opened.
        /// </summary>
        private static readonly Dictionary<Transaction, SqlConnection> transactionConnections = new Dictionary<Transaction, SqlConnection>();

        public static string[] GetTableNames(string dataControllerName)
        {
            string[] names;
            // An unknown name throws ArgumentException; a null one throws ArgumentNullException
            // from TryGetValue.
            if (!tableNames.TryGetValue(dataControllerName, out names))
                throw new ArgumentException("No data adapters for " + dataControllerName, "dataControllerName");

            // A copy, so a caller changing the array can't change the order other callers get.
            return (string[])names.Clone();
        }

        public static SqlDataAdapter GetDataAdapter(string dataControllerName, string tableName)
        {
            SqlDataAdapter dataAdapter = new SqlDataAdapter();
            SqlConnection connection = GetConnection();

            // The key joins both names with a slash, so the same table name under two data sets
            // would select different adapters.
            switch (dataControllerName + "/" + tableName)
            {
                case Permissions + "/DIM_PERMISSION":
                    // No other command is set, so Update on changed rows of this table throws for
                    // want of one.
                    dataAdapter.SelectCommand = new SqlCommand("SELECT SID FROM DIM_PERMISSION", connection);
                    break;
                case UserGroupDomain + "/DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY":
                    // The statement takes no parameters, so the row's VALUE is ignored. Each Added
                    // row runs the three deletes once, mappings before groups and users.
                    dataAdapter.InsertCommand = new SqlCommand("DELETE FROM DOMAIN_USER_GROUP; DELETE FROM DIM_DOMAIN_GROUP; DELETE FROM DIM_DOMAIN_USER", connection);
                    break;
                case UserGroupDomain + "/DIM_DOMAIN_USER":
                case UserGroupDomain + "/DIM_DOMAIN_GROUP":
                    dataAdapter.InsertCommand = GetInsertCommand(connection, tableName, "NAME", "SID", "DOMAIN");
                    break;
                case UserGroupDomain + "/DOMAIN_USER_GROUP":
                    dataAdapter.InsertCommand = GetInsertCommand(connection, tableName, "GROUP_NAME", "GROUP_DOMAIN", "USER_NAME", "USER_DOMAIN");
                    break;
                default:
                    throw new ArgumentException("No data adapter for " + dataControllerName + " table " + tableName, "tableName");
            }

            return dataAdapter;
        }

        private static SqlCommand GetInsertCommand(SqlConnection connection, string tableName, params string[] columnNames)
        {
            // For DIM_DOMAIN_USER this gives INSERT INTO DIM_DOMAIN_USER (NAME, SID, DOMAIN)
            // VALUES (@NAME, @SID, @DOMAIN).
            SqlCommand command = new SqlCommand("INSERT INTO " + tableName + " (" + string.Join(", ", columnNames) + ") VALUES (@" + string.Join(", @", columnNames) + ")", connection);
            // Each parameter takes the row's column of the same name, as nvarchar(256).
            foreach (string columnName in columnNames)
                command.Parameters.Add("@" + columnName, SqlDbType.NVarChar, 256, columnName);

            return command;
        }

        /// <summary>
        /// Inside an ambient transaction, its one connection, opened when first needed; outside,
        /// a new closed connection.
        /// </summary>
        private static SqlConnection GetConnection()
        {
            // A name missing from the configuration makes the indexer give null, and this line
            // then throws.
            string connectionString = ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString;
            Transaction transaction = Transaction.Current;
            if (transaction == null)
                return new SqlConnection(connectionString);

            lock (transactionConnections)
            {
                SqlConnection connection;
                if (!transactionConnections.TryGetValue(transaction, out connection))
                {
                    connection = new SqlConnection(connectionString);
                    // Opened here so DbDataAdapter.Update finds it open and leaves it open for the
                    // next adapter of the same transaction.
                    connection.Open();
                    transactionConnections.Add(transaction, connection);
                    // Runs on commit and rollback alike: it drops the entry, then closes the
                    // connection.
                    transaction.TransactionCompleted += delegate
                    {
                        lock (transactionConnections)
                            transactionConnections.Remove(transaction);
                        connection.Close();
                    };
                }

                return connection;
            }
        }
    }
}
