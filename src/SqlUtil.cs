/*
 * Saves and loads typed DataSets through SqlDataAdapters supplied by
 * ePractice.AdapterRepository.Util, looked up by the dataset's ToString value and its table names.
 * The ExecuteUpdate overloads write every table of one or more datasets inside a single
 * TransactionScope, sending commands in batches of 100. FillData loads a dataset through the first
 * adapter that has a select command, binding its parameters from another dataset and retrying
 * transient failures such as timeouts, deadlocks and dropped connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using System.Transactions;

using MinoTia.WMI_UserGroup.DTO;

namespace MinoTia.WMI_UserGroup
{
    public static class SqlUtil
    {
        /// <summary>
        /// Counts failed attempts; FillData throws once the count exceeds this, so a fill is tried
        /// at most five times.
        /// </summary>
        private static int maxRetries = 4;
        /// <summary>
        /// All datasets are written in one scope: Complete runs only after every table of every
        /// dataset is updated, so an exception disposes the scope uncommitted and nothing is kept.
        /// An ambient transaction's isolation level is reused because joining it with a different
        /// level throws; otherwise ReadCommitted is used.
        /// </summary>
        public static void ExecuteUpdate(List<DataSet> dSetsData)
        {
            TransactionOptions options = new TransactionOptions();

            if (System.Transactions.Transaction.Current != null
                     && System.Transactions.Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.ReadCommitted)
                options.IsolationLevel = System.Transactions.Transaction.Current.IsolationLevel;
            else
                options.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;

            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, options))
            {
                foreach (DataSet dsData in dSetsData)
                {
                    string sDataControllerName = dsData.ToString();
                    // Tables are updated in the order the repository returns their names, which
                    // decides the order in which dependent rows reach the database.
                    string[] saTableNames = ePractice.AdapterRepository.Util.GetTableNames(sDataControllerName);

                    foreach (string sTableName in saTableNames)
                    {
                        SqlDataAdapter dataAdapter = ePractice.AdapterRepository.Util.GetDataAdapter(sDataControllerName, sTableName);

                        int batchSize = dataAdapter.UpdateBatchSize;
                        // Sends up to 100 commands per round trip; the adapter's own batch size is
                        // put back after the update.
                        dataAdapter.UpdateBatchSize = 100;
                        if (dataAdapter.UpdateCommand != null)
                            dataAdapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.InsertCommand != null)
                            dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.DeleteCommand != null)
                            dataAdapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;

                        dataAdapter.Update(dsData, sTableName);

                        dataAdapter.UpdateBatchSize = batchSize;
                    }
                }

                ts.Complete();
            }
        }

        /// <summary>
        /// Same steps as the list overload for a single dataset, with all its tables written in one
        /// transaction scope.
        /// </summary>
        public static void ExecuteUpdate(DataSet dsData)
        {
            TransactionOptions options = new TransactionOptions();
            if (System.Transactions.Transaction.Current != null
                     && System.Transactions.Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.ReadCommitted)
                options.IsolationLevel = System.Transactions.Transaction.Current.IsolationLevel;
            else
                options.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;

            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, options))
            {
                string sDataControllerName = dsData.ToString();
                string[] saTableNames = ePractice.AdapterRepository.Util.GetTableNames(sDataControllerName);

                foreach (string sTableName in saTableNames)
                {
                    SqlDataAdapter dataAdapter = ePractice.AdapterRepository.Util.GetDataAdapter(sDataControllerName, sTableName);

                    int batchSize = dataAdapter.UpdateBatchSize;
                    dataAdapter.UpdateBatchSize = 100;
                    if (dataAdapter.UpdateCommand != null)
                        dataAdapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                    if (dataAdapter.InsertCommand != null)
                        dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                    if (dataAdapter.DeleteCommand != null)
                        dataAdapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;

                    dataAdapter.Update(dsData, sTableName);

                    dataAdapter.UpdateBatchSize = batchSize;
                }
                ts.Complete();
            }
        }

        /// <summary>
        /// A timeout of -1 leaves the adapter's select timeout unchanged.
        /// </summary>
        public static void FillData(DataSet dsParameters, DataSet dsData)
        {
            FillData(dsParameters, dsData, -1);
        }

        public static void FillData(DataSet dsParameters, DataSet dsData, int timeOut)
        {
            SqlDataAdapter dataAdapter = GetDataAdapter(dsParameters, dsData);

            int currentSelectTimeout = dataAdapter.SelectCommand.CommandTimeout;

            try
            {
                // timeOut is in milliseconds and becomes whole seconds plus one: 2500 gives 3 and
                // 3000 gives 4. Zero or less keeps the current timeout.
                if (timeOut > 0)
                    dataAdapter.SelectCommand.CommandTimeout = timeOut / 1000 + 1;

                int tries = 0;
                bool hasObjectBeenFilled = false;
                do
                {
                    try
                    {
                        dataAdapter.Fill(dsData);

                        hasObjectBeenFilled = true;
                    }
                    catch (SqlException ex)
                    {
                        tries++;

                        if (tries > maxRetries)
                            throw;

                        // A timeout or deadlock message retries at once with the same adapter.
                        // Other SQL errors that CanRetryTransaction accepts, such as transport and
                        // connection failures, wait 500 ms and rebuild the adapter; anything else
                        // is rethrown.
                        if (!CanRetrySqlException(ex))
                        {
                            if (CanRetryTransaction(ex))
                            {
                                Thread.Sleep(500);

                                dataAdapter = GetDataAdapter(dsParameters, dsData);
                            }
                            else
                                throw;
                        }
                    }
                    catch (TransactionException ex)
                    {
                        tries++;

                        if (tries > maxRetries)
                            throw;

                        // CanRetryTransaction accepts every TransactionException, so these retry
                        // up to the limit after a 500 ms pause with a fresh adapter.
                        if (!CanRetryTransaction(ex))
                            throw;

                        Thread.Sleep(500);

                        dataAdapter = GetDataAdapter(dsParameters, dsData);
                    }
                } while (!hasObjectBeenFilled);
            }
            finally
            {
                // The original timeout is written back to whichever adapter was used last,
                // including one rebuilt during retries.
                dataAdapter.SelectCommand.CommandTimeout = currentSelectTimeout;
            }
        }

        /// <summary>
        /// Returns the adapter of the first table, in repository order, that has a select command,
        /// or null if none has. Select parameters are filled by position from the first row of the
        /// first table in dsParameters, so parameter i takes column i. Result sets are mapped by
        /// index to table names: with tables A and B, Table goes to A and Table1 to B.
        /// </summary>
        private static SqlDataAdapter GetDataAdapter(DataSet dsParameters, DataSet dsData)
        {
            string sDataControllerName = dsData.ToString();
            string[] saTableNames = ePractice.AdapterRepository.Util.GetTableNames(sDataControllerName);
            foreach (string sTableName in saTableNames)
            {
                SqlDataAdapter dataAdapter = ePractice.AdapterRepository.Util.GetDataAdapter(sDataControllerName, sTableName);

                if (dataAdapter.SelectCommand != null)
                {
                    if (dataAdapter.SelectCommand.Parameters.Count > 0)
                    {
                        DataRow dr = dsParameters.Tables[0].Rows[0];
                        for (int i = 0; i < dataAdapter.SelectCommand.Parameters.Count; i++)
                            dataAdapter.SelectCommand.Parameters[i].Value = dr[i];
                    }

                    for (int i = 0; i < saTableNames.Length; i++)
                        dataAdapter.TableMappings.Add("Table" + (i == 0 ? "" : i.ToString()), saTableNames[i]);

                    return dataAdapter;
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses errors to retry unchanged by message text: an exact match for the client timeout
        /// message and a suffix match for a deadlock victim.
        /// </summary>
        private static Boolean CanRetrySqlException(SqlException ex)
        {
            if (ex.Message.Equals("Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding."))
                return true;

            if (ex.Message.EndsWith("was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction."))
                return true;

            return false;
        }

        /// <summary>
        /// For a SqlException, accepts the same timeout and deadlock messages plus a lost
        /// transaction descriptor, transport errors and connection failures; every
        /// TransactionException is accepted, and any other exception returns false.
        /// </summary>
        private static Boolean CanRetryTransaction(Exception ex)
        {
            if (ex is SqlException)
            {
                if (ex.Message.Equals("Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding."))
                    return true;

                if (ex.Message.EndsWith("was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction."))
                    return true;

                if (ex.Message.Contains("New request is not allowed to start because it should come with valid transaction descriptor."))
                    return true;

                if (ex.Message.Contains("A transport-level error has occurred when sending the request to the server."))
                    return true;

                if (ex.Message.Contains("An error has occurred while establishing a connection to the server."))
                    return true;

            }

            if (ex is TransactionException)
            {
                return true;
            }

            return false;
        }
    }

}
