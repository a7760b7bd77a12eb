/*
 * Fills typed DataSets from SQL Server and writes their changes back, with a repository, looked up
 * by a configuration path, supplying both the table names and a prepared SqlDataAdapter for a
 * dataset's string form. Both fill methods copy positional parameter values from the first row of
 * a parameter dataset into the select command, map the adapter's default result-set names onto the
 * repository's table names, then call Fill. The update methods push each named table through its
 * adapter inside one TransactionScope, so either every table of every dataset commits or none do.
 */
using cyteTra.AdapterRepository;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using System.Collections.Generic;

namespace MinoTia.WSEventing.DAL
{
    public class SqlUtil
    {
        #region private members
        /// <summary>
        /// Set once by the constructor and passed to the repository's Instance call on every
        /// lookup, so all work of one SqlUtil goes through the same repository instance.
        /// </summary>
        private string _configurationPath;
        #endregion

        #region public constructors and methods
        public SqlUtil(string configurationPath)
        {
            _configurationPath = configurationPath;
        }

        /// <summary>
        /// Same lookup and fill as the two-argument overload, but with an optional timeout in
        /// milliseconds and no retry on SqlException.
        /// </summary>
        public void FillData(
            DataSet dsParameters, 
            DataSet dsData,
            int timeOut
            )
        {        
            string stringRepresentation = dsData.ToString();
            
            string[] tableNames = cyteTra.AdapterRepository
                .AdapterRepository.Instance(_configurationPath)
                .GetTableNames(stringRepresentation);

            SqlDataAdapter dataAdapter = cyteTra.AdapterRepository
                .AdapterRepository.Instance(_configurationPath)
                .GetDataAdapter(stringRepresentation, tableNames[0]);

            // Parameters are matched by position, not by name: select parameter j takes column j
            // of the first row of the first table in dsParameters. When the command has
            // parameters, that table and row must exist and have at least as many columns.
            if (dataAdapter.SelectCommand.Parameters.Count > 0)
            {
                DataRow parameter = dsParameters.Tables[0].Rows[0];
                for (int j = 0;j < dataAdapter.SelectCommand.Parameters.Count;j++)
                {
                    dataAdapter.SelectCommand.Parameters[j].Value = 
                        parameter[j];
                }
            }
            
            // A multi-statement select returns result sets that Fill names "Table", "Table1",
            // "Table2" and so on; these mappings route them to the repository's names. With
            // tableNames {"A","B"}, "Table" goes to A and "Table1" goes to B.
            for (int j = 0; j < tableNames.Length; j++)
            {
                dataAdapter.TableMappings.Add("Table"
                    + (j == 0 ? "" : j.ToString()), tableNames[j]);
            }

            // The adapter's own timeout is kept so the finally block can put it back even when
            // Fill throws.
            int currentTimeOut = dataAdapter.SelectCommand.CommandTimeout;

            try
            {
                // CommandTimeout is in whole seconds, so the milliseconds are divided and rounded
                // up by adding one: 2500 becomes 2 + 1 = 3 seconds, and 999 becomes 0 + 1 = 1. A
                // timeout of zero or less leaves the adapter's timeout as it was.
                if(timeOut > 0)
                    // cant reciece one in ms so add one and divide by 1000
                    dataAdapter.SelectCommand.CommandTimeout = (timeOut / 1000)+1;
                dataAdapter.Fill(dsData);
            }
            finally
            {
                //let the connection to go back to normal.
                dataAdapter.SelectCommand.CommandTimeout = currentTimeOut;
            }
        }

        /// <summary>
        /// Used by the GetData overloads without a timeout; it keeps the adapter's configured
        /// timeout.
        /// </summary>
        internal void FillData(
            DataSet dsParameters,
            DataSet dsData
            )
        {
            // get the string representation of the selec command for the current
            // dataset
            try
            {
                string stringRepresentation = dsData.ToString();
                // retrieve the table names
                string[] tableNames = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetTableNames(stringRepresentation);

                SqlDataAdapter dataAdapter = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetDataAdapter(stringRepresentation, tableNames[0]);

                if (dataAdapter.SelectCommand.Parameters.Count > 0)
                {
                    DataRow parameter = dsParameters.Tables[0].Rows[0];
                    for (int j = 0; j < dataAdapter.SelectCommand.Parameters.Count; j++)
                    {
                        dataAdapter.SelectCommand.Parameters[j].Value = parameter[j];
                    }
                }

                // load the data
                for (int j = 0; j < tableNames.Length; j++)
                {
                    dataAdapter.TableMappings.Add("Table" + (j == 0 ? "" : j.ToString()), tableNames[j]);
                }

                dataAdapter.Fill(dsData);
            }
            catch (SqlException exception)
            {
                // Only error number 10054 leads to a second attempt, which repeats the whole
                // lookup, parameter copy, mapping and fill once. Any other SqlException, and any
                // exception from the second attempt, reaches the caller.
                if (exception.Number == 10054)
                {

                    string stringRepresentation = dsData.ToString();
                    // retrieve the table names
                    string[] tableNames = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetTableNames(stringRepresentation);

                    SqlDataAdapter dataAdapter = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetDataAdapter(stringRepresentation, tableNames[0]);

                    if (dataAdapter.SelectCommand.Parameters.Count > 0)
                    {
                        DataRow parameter = dsParameters.Tables[0].Rows[0];
                        for (int j = 0; j < dataAdapter.SelectCommand.Parameters.Count; j++)
                        {
                            dataAdapter.SelectCommand.Parameters[j].Value = parameter[j];
                        }
                    }

                    // load the data
                    for (int j = 0; j < tableNames.Length; j++)
                    {
                        dataAdapter.TableMappings.Add("Table" + (j == 0 ? "" : j.ToString()), tableNames[j]);
                    }

                    dataAdapter.Fill(dsData);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Every table name the repository lists for the dataset is updated in that order with its
        /// own adapter, all enlisted in the ambient transaction this scope creates.
        /// </summary>
        internal void ExecuteUpdate(DataSet dsData)
        {
                TransactionScope ts = null;
                try
                {
                    ts = new TransactionScope();

                    string stringRepresentation = dsData.ToString();
                    // retrieve the table names
                    string[] tableNames = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetTableNames(stringRepresentation);

                    foreach (string tableName in tableNames)
                    {
                        // Create the dataadapter to update the new define
                        SqlDataAdapter dataAdapter = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetDataAdapter(stringRepresentation, tableName);
                        int batchSize = dataAdapter.UpdateBatchSize;
                        // Rows go to the server in groups of up to 100 commands, and the adapter's
                        // earlier batch size is put back after Update. Batching permits
                        // UpdatedRowSource to be OutputParameters, which the next lines set so
                        // values returned through output parameters, such as generated keys, are
                        // written back into the rows.
                        dataAdapter.UpdateBatchSize = 100; // if got low I wont call stored procedure couple times.
                        //  Sets row information to be refreshed from the data source after the insert
                        if (dataAdapter.UpdateCommand != null) dataAdapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.InsertCommand != null) dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.DeleteCommand != null) dataAdapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        // update the data
                        dataAdapter.Update(dsData, tableName);
                        dataAdapter.UpdateBatchSize = batchSize;
                    }

                    // Complete is reached only when every Update succeeded; disposing the scope
                    // without it rolls back all changes made inside it.
                    ts.Complete();
                }
                finally
                {
                    if (ts != null) ts.Dispose();
                }
            
        }

        /// <summary>
        /// Like the single-dataset update, but every table of every dataset in the list shares one
        /// transaction, so a failure in a later dataset also undoes the changes from earlier ones.
        /// An empty list commits an empty transaction.
        /// </summary>
        internal void ExecuteUpdate(List<DataSet> dataSets)
        {
            TransactionScope ts = null;
            try
            {
                ts = new TransactionScope();
                               
                    
                foreach (DataSet ds in dataSets)
                {
                    string stringRepresentation = ds.ToString();
                    // retrieve the table names
                    string[] tableNames = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetTableNames(stringRepresentation);

                    foreach (string tableName in tableNames)
                    {
                        // Create the dataadapter to update the new define
                        SqlDataAdapter dataAdapter = cyteTra.AdapterRepository.AdapterRepository.Instance(_configurationPath).GetDataAdapter(stringRepresentation, tableName);
                        int batchSize = dataAdapter.UpdateBatchSize;
                        //Sets how many rows does message will be updated in the data source
                        dataAdapter.UpdateBatchSize = 100;
                        // Sets row information to be refreshed from the data source after the insert
                        if (dataAdapter.UpdateCommand != null) dataAdapter.UpdateCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.InsertCommand != null) dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        if (dataAdapter.DeleteCommand != null) dataAdapter.DeleteCommand.UpdatedRowSource = UpdateRowSource.OutputParameters;
                        // update the data
                        dataAdapter.Update(ds, tableName);
                        dataAdapter.UpdateBatchSize = batchSize;
                    }
                }
                // Reached only after every dataset in the list has been updated without an
                // exception.
                ts.Complete();
            }
            finally
            {
                if (ts != null) ts.Dispose();
            }
        }
        #endregion
    }
}
