using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using MIVOTO.Shared.Common;
using MIVOTO.Shared.Compress;
using MIVOTO.Shared.Encryption;
using MIVOTO.Shared.Stream;

namespace MIVOTO.WebService.EDI.OpenAPI
{
    public class DataManager : IDisposable
    {
        #region "Private"

        /// <summary>
        /// Connection string that StartWriteProcess opens for the log insert; the asynchronous
        /// processing setting is part of it because that insert is started with
        /// BeginExecuteNonQuery rather than run synchronously.
        /// </summary>
        private string LogDBString = "Asynchronous Processing=true;Data Source=203.0.113.67,13440;Initial Catalog=SDB_DMLLOG;Persist Security Info=True;User ID=loguser;Password=<LOG_DB_PASSWORD>";
        /// <summary>
        /// Stored procedure that StartWriteProcess calls with the eight parameters built by
        /// GetSqlInputParameter.
        /// </summary>
        private string LogDBProcedure = "USP_EXECUTE_INS";

        /// <summary>
        /// Target paths for the text logs. The date folder is evaluated once, when the instance is
        /// constructed, as an eight-digit year-month-day name, so every entry written by one
        /// instance goes under the folder of the day it was created. The WriteLogToFile overloads
        /// choose between these five paths; this one receives successful calls that carry a
        /// non-blank user.
        /// </summary>
        private string SuccessLogFile = @"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd") + @"\SERVICE_SUCCESS_LOG.txt";
        /// <summary>
        /// Receives failures from calls with a non-blank user whose exception message does not
        /// contain the !P! marker.
        /// </summary>
        private string FailLogFile = @"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd") + @"\SERVICE_FAIL_LOG.txt";
        /// <summary>
        /// Receives the entries written by WriteLogToFile(Exception), which are exception details
        /// only, except those whose message contains !P!.
        /// </summary>
        private string ExceptionFile = @"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd") + @"\EXCEPTION_LOG.txt";
        /// <summary>
        /// Receives failures from calls with a non-blank user whose exception message contains the
        /// !P! marker.
        /// </summary>
        private string ProcedureLogFile = @"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd") + @"\PROCEDURE_LOG.txt";
        /// <summary>
        /// Receives success and failure entries whose user is blank, and for customer-code calls
        /// also those whose code is the string 0.
        /// </summary>
        private string AdminLogFile = @"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd") + @"\ADMIN_LOG.txt";

        #endregion

        public DataManager()
        {
        }
        /// <summary>
        /// Empty because the instance holds nothing to release: every public database method opens,
        /// commits or rolls back, and disposes its own connection and transaction before returning.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Saves all pending row changes of a compressed DataSet against the contract's database in
        /// a single transaction, then returns the processed tables recompressed, including values
        /// the procedures handed back through output parameters. Tables are processed in the order
        /// they appear in the DataSet, so when rows of one table depend on rows of another, the
        /// table they depend on must come first. A failure in any table rolls back the work already
        /// done for every earlier table.
        /// </summary>
        public string EntryCommonOut(int CD_CONTRACT, string dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            // Both start null so the catch and finally blocks can tell how far setup got: a
            // failure in GetServerInformation or in decompression leaves Tran null and no rollback
            // is attempted.
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                // Receives a copy of each processed table; the tables themselves stay in ds, which
                // is disposed when its using block ends.
                DataSet OutputDataSet = new DataSet();

                // Resolving the connection string opens and closes a separate connection to the
                // management database inside GetServerInformation, so an unknown contract throws
                // here, before this connection is opened or any transaction exists.
                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                // The incoming string is turned back into a DataSet first; if that fails, the
                // connection has not been opened yet.
                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        // Opened inside the using blocks, after decompression, so the connection
                        // is only opened when there is a DataSet to save.
                        Con.Open();
                        // Every stored procedure for every table runs on this one transaction, so
                        // all rows commit or none do; the isolation level comes from the caller.
                        Tran = Con.BeginTransaction(isolationLevel);

                        // The command is reused for every row of every table, so binding it to the
                        // connection and transaction once here covers all calls made by
                        // EntryCommandOut.
                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        // For each table: make sure the audit columns exist, stamp them onto
                        // changed rows, then send the rows to their procedures.
                        foreach (DataTable dt in ds.Tables)
                        {
                            // The audit columns are added when absent because EntryCommandOut
                            // throws for any declared procedure parameter without a same-named
                            // column; procedures that declare @CD_USER and @NO_IPADDRESS would
                            // otherwise fail on tables that arrived without them.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // GetChanges returns null when the table has no added, modified or
                            // deleted rows, so the stamping pass is skipped for tables with
                            // nothing to save.
                            if (dt.GetChanges() != null)
                            {
                                // An index loop is used while rows change state: a row deleted
                                // after being unchanged or modified stays in Rows in the Deleted
                                // state, so Count does not shift during the pass.
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    // A Deleted row cannot be written to, and the delete procedure
                                    // later reads its Original version. The sequence restores the
                                    // row (RejectChanges returns it to its original values and
                                    // drops any edits made before the delete), writes the audit
                                    // values, makes them the new Original through AcceptChanges,
                                    // and deletes it again. Example: a row deleted by the client
                                    // while holding CD_USER u0 ends up Deleted with an Original
                                    // CD_USER equal to UserID.
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // EntryCommandOut returns dt itself, which still belongs to ds; a
                            // DataTable can belong to only one DataSet, so a Copy is what gets
                            // added to OutputDataSet.
                            using (DataTable OutputDataTable = EntryCommandOut(CD_CONTRACT, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        // Commit happens only after every table has been processed.
                        Tran.Commit();
                    }
                }

                // The copies were already accepted by EntryCommandOut; this call makes sure the
                // returned DataSet reports no pending changes before it is compressed.
                OutputDataSet.AcceptChanges();

                return CompressManager.CompressDataSet(OutputDataSet);
            }
            catch (Exception ex)
            {
                // The exception goes to the exception log, while EntryCommandOut has already
                // written its detailed row entry; then the transaction is rolled back and the
                // original exception rethrown.
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                // Runs after commit, after rollback and after an early failure alike;
                // DisposeAllResouces accepts a null connection or transaction.
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Same save path as EntryCommonOut, but the DataSet comes in and goes out as an object
        /// without compression. The caller's DataSet is modified in place (audit columns are added,
        /// row states change) and is disposed by the using block before the method returns; the
        /// returned DataSet holds copies of its tables.
        /// </summary>
        public DataSet EntryCommonOutNoEncoding(int CD_CONTRACT, DataSet dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));
                

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        // One transaction for all tables, at the caller's isolation level.
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        // Column handling and stamping match EntryCommonOut step for step.
                        foreach (DataTable dt in ds.Tables)
                        {
                            // Added when missing so the parameter-to-column check in
                            // EntryCommandOut finds a CD_USER column.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Tables without pending changes skip the stamping pass.
                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    // Rows are addressed by index; deleting a previously unchanged
                                    // row keeps it in Rows, so the count is stable.
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Restore, stamp, accept and delete again so the Original
                                        // version, which the delete procedure reads, carries the
                                        // caller's user and address.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Copied for the same reason as in EntryCommonOut: dt still belongs to
                            // the caller's DataSet.
                            using (DataTable OutputDataTable = EntryCommandOut(CD_CONTRACT, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }

                        }

                        // One commit covers every table of the DataSet.
                        Tran.Commit();
                    }
                }

                OutputDataSet.AcceptChanges();

                // Returned uncompressed; every table in it has been accepted, so all rows report
                // Unchanged.
                return OutputDataSet;
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Sends each changed row of one table to a stored procedure named from the table: Added
        /// rows to USP_&lt;name&gt;_INS, Modified rows to _UPD and Deleted rows to _DEL, all on the
        /// caller's command and transaction. Parameters are discovered from the procedure and
        /// filled from same-named columns, output values are written back into the row, and the
        /// table is accepted before it is returned. Any failure is logged with the row and its
        /// parameters and rethrown to the caller, which rolls back.
        /// </summary>
        private DataTable EntryCommandOut(int CD_CONTRACT, SqlCommand Command, DataTable Table, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            // Declared outside the try so the catch can log the procedure that was running when
            // the failure happened.
            string ProcedureType = "";
            // Removes every occurrence of T_, not just a leading prefix. Example: T_ORDER gives
            // ORDER and so USP_ORDER_INS, while T_PRODUCT_LIST gives PRODUCLIST, because the T_ at
            // the end of PRODUCT_ is removed too.
            string TableName = Table.TableName.Replace("T_", "");

            // Row and Params are declared outside the loop so the catch can log the row and
            // parameter values in use at the failure; when discovery fails, Params still holds the
            // previous row's set.
            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Rows are visited by index in table order; no rows are added or removed inside
                // the loop.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    // Rows carrying errors are not sent to any procedure; the AcceptChanges after
                    // the loop still settles their state like the others.
                    if (!Row.HasErrors)
                    {
                        // The row state picks the procedure suffix; any other state, such as
                        // Unchanged, falls to default and the row is skipped without any database
                        // call.
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                continue;
                        }

                        // Discovery runs for every row on a separate connection, even when
                        // consecutive rows use the same procedure: 50 added rows mean 50
                        // discoveries plus 50 executions. Each call returns fresh SqlParameter
                        // objects holding DBNull, so values from the previous row never leak into
                        // this one.
                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        // The command is shared across rows and tables, so the previous row's
                        // parameters are removed before this row's set is added.
                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // Every declared parameter needs a column named like it without the
                            // leading @, e.g. @CD_ITEM needs CD_ITEM; a missing column throws a
                            // NeedUpdateException message naming the procedure and the parameter.
                            // Columns that the procedure does not declare are simply not sent.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            // A deleted row's current values cannot be read, so the Original
                            // version is used; the public callers restamp that version before
                            // deleting so the audit values reach the delete procedure.
                            if (Row.RowState == DataRowState.Deleted)
                            {
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                // For image parameters the size is set to the actual byte length
                                // of the value, e.g. a 2048-byte array gives Size 2048; a DBNull
                                // or non-array value leaves the declared size in place.
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                
                                // The column value, including DBNull, becomes the parameter value;
                                // the DataColumn type has to be one the declared SQL type accepts.
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        // Runs inside the caller's transaction; an error raised by the procedure
                        // surfaces here as an exception and lands in the catch.
                        Command.ExecuteNonQuery();

                        // Output values are copied back into same-named columns; DeriveParameters
                        // reports a procedure's output parameters as InputOutput, which this check
                        // includes. A value produced by an insert procedure, such as a new key,
                        // therefore appears in the returned table. Deleted rows are skipped
                        // because they cannot be written.
                        if (Row.RowState != DataRowState.Deleted)
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                if (sp.Direction == ParameterDirection.Output || sp.Direction == ParameterDirection.InputOutput)
                                {
                                    Row[sp.ParameterName.Substring(1)] = sp.Value;
                                }
                            }
                        }
                    }
                }

                // Marks every row Unchanged and removes Deleted rows from Rows, so the returned
                // table shows the state after the save.
                Table.AcceptChanges();

                // When the table has a CK_SELECT column, every remaining row gets 0 there; the
                // second AcceptChanges keeps that reset from showing up as a modification in the
                // returned table.
                if (Table.Columns.IndexOf("CK_SELECT") >= 0)
                {
                    foreach (DataRow dr in Table.Rows)
                    {
                        dr["CK_SELECT"] = 0;
                    }
                }

                Table.AcceptChanges();

                return Table;
            }
            catch (Exception ex)
            {
                // Writes the detailed entry (contract, user, the row's DataSet and table,
                // procedure, parameter values) through the row-aware WriteLog, then rethrows; the
                // public caller also writes the exception to the exception log and rolls back.
                WriteLog(CD_CONTRACT, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        /// <summary>
        /// Customer-code version of EntryCommonOut. GetServerInformation(string) decrypts the code
        /// to find the database, while CD_CUST itself is passed on to EntryCommandOut and the logs
        /// in the form it was received. The stamping of deleted rows, the copy per table and the
        /// single commit are the same as for a contract number.
        /// </summary>
        public string EntryCommonOutByCust(string CD_CUST, string dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                // The connection string comes from the customer lookup; an unknown or ambiguous
                // customer throws before the connection is opened.
                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        // All tables share this transaction.
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            // The audit columns are needed for the column check in
                            // EntryCommandOut.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Skipped when the table has no added, modified or deleted rows.
                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Same restore-stamp-accept-delete sequence as
                                        // EntryCommonOut, so the delete procedure sees the
                                        // caller's user and address in the Original version.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        // Only added and modified rows are stamped; unchanged rows
                                        // keep their state.
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // The encoded customer code, not the decrypted one, goes to
                            // EntryCommandOut for its log entry.
                            using (DataTable OutputDataTable = EntryCommandOut(CD_CUST, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        // All tables commit together.
                        Tran.Commit();
                    }
                }

                OutputDataSet.AcceptChanges();

                // The accepted copies are compressed back into a string for the caller.
                return CompressManager.CompressDataSet(OutputDataSet);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed customer-code save: takes and returns DataSet objects. The caller's DataSet
        /// is changed in place and disposed by the using block; the returned DataSet holds accepted
        /// copies.
        /// </summary>
        public DataSet EntryCommonOutNoEncodingByCust(string CD_CUST, DataSet dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        // One transaction for all tables of the caller's DataSet.
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            // Added when missing so declared @CD_USER parameters find a column.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Stamping only runs when something changed.
                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Restamps the Original version of a deleted row before it
                                        // is deleted again.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Copy needed because dt still belongs to the caller's DataSet.
                            using (DataTable OutputDataTable = EntryCommandOut(CD_CUST, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        // Committed only after every table succeeded.
                        Tran.Commit();
                    }
                }

                OutputDataSet.AcceptChanges();

                return OutputDataSet;
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Same row-to-procedure logic as the contract-number EntryCommandOut; only the logging
        /// overload differs, writing the customer code as received in place of a contract number.
        /// </summary>
        private DataTable EntryCommandOut(string CD_CUST, SqlCommand Command, DataTable Table, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            string ProcedureType = "";
            // Every T_ in the table name is removed, as in the contract-number version.
            string TableName = Table.TableName.Replace("T_", "");

            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Rows are processed by index in table order.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    // Rows flagged with errors are not sent.
                    if (!Row.HasErrors)
                    {
                        // Added, Deleted and Modified pick INS, DEL and UPD; every other state
                        // skips the row.
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                continue;
                        }

                        // A fresh parameter set is discovered for every row, on a clone of this
                        // connection.
                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        // Cleared because the command still carries the previous row's parameters.
                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // A missing column for any declared parameter stops the whole save
                            // with a NeedUpdateException message.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                // Original version for deleted rows, since their current version
                                // cannot be read.
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    // Image parameters take the byte length of the value as their
                                    // size.
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        Command.ExecuteNonQuery();

                        // Output values are copied back only for inserted and updated rows.
                        if (Row.RowState != DataRowState.Deleted)
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                if (sp.Direction == ParameterDirection.Output || sp.Direction == ParameterDirection.InputOutput)
                                {
                                    Row[sp.ParameterName.Substring(1)] = sp.Value;
                                }
                            }
                        }
                    }
                }

                // The first acceptance settles row states and drops deleted rows.
                Table.AcceptChanges();

                if (Table.Columns.IndexOf("CK_SELECT") >= 0)
                {
                    foreach (DataRow dr in Table.Rows)
                    {
                        dr["CK_SELECT"] = 0;
                    }
                }

                // The second acceptance hides the CK_SELECT reset from the returned change set.
                Table.AcceptChanges();

                return Table;
            }
            catch (Exception ex)
            {
                // Detailed row entry under the customer code, then the exception goes back to the
                // public caller for rollback.
                WriteLog(CD_CUST, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        /// <summary>
        /// Short form with fixed settings: a 1800-second command timeout, ReadCommitted isolation,
        /// an empty form name and no success entry.
        /// </summary>
        public void ExecuteProcedure(int CD_CONTRACT, string ProcedureName, SqlParameter[] Params, string CD_USER, string NO_IPADDRESS)
        {
            ExecuteProcedure(CD_CONTRACT, ProcedureName, Params, 1800, IsolationLevel.ReadCommitted, CD_USER, NO_IPADDRESS, "");
        }
        public void ExecuteProcedure(int CD_CONTRACT, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData = false)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));
                // Opened before the transaction begins; parameter discovery below uses a clone of
                // this connection, outside the transaction.
                Con.Open();

                SqlParameter[] Parameters = null;

                using (SqlCommand Command = Con.CreateCommand())
                {
                    // The procedure runs on this transaction at the caller's isolation level.
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    // Declared parameters without the return value, in declaration order.
                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    // Matching pass: a declared parameter with no match in Params throws a
                    // NeedUpdateException message naming it. Caller parameters that the procedure
                    // does not declare are never added and so never sent. Names are compared
                    // exactly, including the @ and letter case.
                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            // A null or empty Params is allowed only when the procedure declares
                            // nothing but the two audit parameters.
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        // Size is taken from the declaration, e.g. a declared
                                        // length of 50 gives Size 50, so the value is sent with
                                        // the declared length. In this method the caller's
                                        // direction is left as it was set.
                                        sp.Size = spp.Size;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        // Raised on the first unmatched declared parameter, before anything runs.
                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    // The audit parameters are built from the method arguments; any @CD_USER or
                    // @NO_IPADDRESS inside Params is skipped by the matching pass above.
                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // Count check: the procedure must declare both audit parameters. Example:
                    // declared @A, @B, @CD_USER, @NO_IPADDRESS with Params {@A, @B} gives 2 + 2 =
                    // 4, which passes. If the procedure declares only @A, the command holds @A
                    // plus the two audit parameters, 3 against 1, and the call throws. A name
                    // listed twice in Params is added twice and also fails the count.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }


                    // Executed and committed before anything is logged, so a success entry
                    // describes work already committed.
                    Command.ExecuteNonQuery();
                    Tran.Commit();
                    // Detaches the caller's SqlParameter objects from this command's collection; a
                    // SqlParameter can belong to only one collection at a time, so this lets the
                    // caller reuse them on another command.
                    Command.Parameters.Clear();
                }

                // Optional success entry: Ex is null, so WriteLogToFile sends it to the success
                // log, or to the admin log when CD_USER is blank.
                if (LogSuccesData)
                {
                    WriteLog(CD_CONTRACT, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                }
            }
            catch (Exception ex)
            {
                // The failure entry lists the caller's Params with their current values; then
                // rollback and rethrow.
                WriteLog(CD_CONTRACT, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Like ExecuteProcedure, but the declared direction is also copied onto each caller
        /// parameter so output values come back, and after commit every command parameter is
        /// returned as a string column of a one-row table, compressed with CompressManager.
        /// LogSuccesData has no default here.
        /// </summary>
        public string ExecuteProcedureOut(int CD_CONTRACT, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));
                Con.Open();

                SqlParameter[] Parameters = null;
                string OutputValues = "";

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    // Discovered on a clone of the connection, so the pending transaction does not
                    // interfere with discovery.
                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        // The audit parameters count as found without appearing in Params.
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        sp.Size = spp.Size;
                                        // Direction is copied from the declaration, so output
                                        // parameters are read back even when the caller built them
                                        // as input; declared outputs come through as InputOutput,
                                        // so their input value is sent as well.
                                        sp.Direction = spp.Direction;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // Same count rule as ExecuteProcedure: both audit parameters must be declared
                    // and every other declared parameter matched once.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }

                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    // The success entry is written after commit and before the result is built.
                    if (LogSuccesData)
                    {
                        WriteLog(CD_CONTRACT, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                    // The DataSet and its table both take the procedure name. Columns follow the
                    // command's parameter order: the matched caller parameters in declaration
                    // order, then CD_USER and NO_IPADDRESS, each named without the @.
                    using (DataSet OutputDataSet = new DataSet(ProcedureName))
                    {
                        using (DataTable OutputDataTable = OutputDataSet.Tables.Add(ProcedureName))
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                // Every column is typed as string, whatever the SQL type of the
                                // parameter.
                                OutputDataTable.Columns.Add(new DataColumn(sp.ParameterName.Substring(1), typeof(string)));
                            }

                            DataRow dr = OutputDataTable.NewRow();

                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                // Every value is stored as text; a DBNull value becomes an empty
                                // string. Example: an output @TOTAL returning 42 gives column
                                // TOTAL holding 42 as a string.
                                dr[sp.ParameterName.Substring(1)] = sp.Value.ToString();
                            }

                            OutputDataTable.Rows.Add(dr);
                            // Accepted so the single row reports Unchanged to the caller.
                            OutputDataTable.AcceptChanges();
                        }

                        // Compressed inside the using so the string exists before the DataSet is
                        // disposed.
                        OutputValues = CompressManager.CompressDataSet(OutputDataSet);
                    }
                }

                return OutputValues;

            }
            catch (Exception ex)
            {
                WriteLog(CD_CONTRACT, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed form of ExecuteProcedureOut: the same checks and execution, returning the
        /// one-row DataSet of parameter values as an object.
        /// </summary>
        public DataSet ExecuteProcedureOutNoEncoding(int CD_CONTRACT, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData = false)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));
                Con.Open();

                SqlParameter[] Parameters = null;

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    // Declared parameters, without the return value, from a clone of the
                    // connection.
                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        // Audit parameters are supplied by this method, not by Params.
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        sp.Size = spp.Size;
                                        // The declared direction is copied so output values are
                                        // read back.
                                        sp.Direction = spp.Direction;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // The command must hold exactly as many parameters as the procedure declares.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }

                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    // Success entry after commit, before the result table is built.
                    if (LogSuccesData)
                    {
                        WriteLog(CD_CONTRACT, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                    // Built after commit from the command's final parameter values, one string
                    // column per parameter.
                    using (DataSet OutputDataSet = new DataSet(ProcedureName))
                    {
                        using (DataTable OutputDataTable = OutputDataSet.Tables.Add(ProcedureName))
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                OutputDataTable.Columns.Add(new DataColumn(sp.ParameterName.Substring(1), typeof(string)));
                            }

                            DataRow dr = OutputDataTable.NewRow();

                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                // DBNull values become empty strings.
                                dr[sp.ParameterName.Substring(1)] = sp.Value.ToString();
                            }

                            OutputDataTable.Rows.Add(dr);
                            OutputDataTable.AcceptChanges();
                        }

                        return OutputDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CONTRACT, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }


        /// <summary>
        /// Runs a text command in its own transaction with the caller's parameters added unchanged;
        /// unlike the procedure methods there is no declared-parameter check and no audit
        /// parameters are appended.
        /// </summary>
        public void ExecuteQuery(int CD_CONTRACT, string DBID, string DBPWD, string SQL, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));
                Con.Open();

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    // The SQL runs as given, with Params bound by name.
                    Command.CommandType = CommandType.Text;
                    Command.CommandText = SQL;

                    // Null or empty Params runs the SQL without parameters.
                    if (Params != null && Params.Length > 0)
                    {
                        foreach (SqlParameter sp in Params)
                        {
                            Command.Parameters.Add(sp);
                        }
                    }

                    // Affected-row counts are discarded; success means no exception before commit.
                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    // Success entry only after commit, with the SQL and parameters as passed in.
                    if (LogSuccesData)
                    {
                        WriteLog(CD_CONTRACT, null, SQL, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                }
            }
            catch (Exception ex)
            {
                // Failure entry, then rollback and rethrow.
                WriteLog(CD_CONTRACT, ex, SQL, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Customer-code version of the full ExecuteProcedure: the database comes from
        /// GetServerInformation(string), and log entries carry the customer code as received.
        /// </summary>
        public void ExecuteProcedureByCust(string CD_CUST, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CUST));
                Con.Open();

                SqlParameter[] Parameters = null;

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    // Declared parameters are discovered on a clone of the customer connection.
                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        // Audit parameters are always satisfied here and appended after the loop.
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        // Size from the declaration; direction stays as the caller
                                        // set it.
                                        sp.Size = spp.Size;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // Same count rule: the procedure must declare both audit parameters and each
                    // other declared parameter exactly once in Params.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }


                    Command.ExecuteNonQuery();
                    // Commit precedes the optional success entry below.
                    Tran.Commit();
                }

                if (LogSuccesData)
                {
                    WriteLog(CD_CUST, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Customer-code version of ExecuteProcedureOut, returning the compressed one-row DataSet
        /// of parameter values.
        /// </summary>
        public string ExecuteProcedureOutByCust(string CD_CUST, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CUST));
                Con.Open();

                SqlParameter[] Parameters = null;
                string OutputValues = "";

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    // Discovery happens before any caller parameter is added to the command.
                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        // Audit parameters are counted as found and appended later.
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        sp.Size = spp.Size;
                                        // The declared direction is copied so outputs are read
                                        // back.
                                        sp.Direction = spp.Direction;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // Both audit parameters must be declared by the procedure for this count to
                    // match.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }

                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CUST, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                    // One row, one string column per command parameter, named without the @.
                    using (DataSet OutputDataSet = new DataSet(ProcedureName))
                    {
                        using (DataTable OutputDataTable = OutputDataSet.Tables.Add(ProcedureName))
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                OutputDataTable.Columns.Add(new DataColumn(sp.ParameterName.Substring(1), typeof(string)));
                            }

                            DataRow dr = OutputDataTable.NewRow();

                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                // Values are stored as strings; DBNull becomes empty.
                                dr[sp.ParameterName.Substring(1)] = sp.Value.ToString();
                            }

                            OutputDataTable.Rows.Add(dr);
                            OutputDataTable.AcceptChanges();
                        }

                        // Compressed before the DataSet leaves the using block.
                        OutputValues = CompressManager.CompressDataSet(OutputDataSet);
                    }
                }

                return OutputValues;

            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Customer-code version of ExecuteProcedureOutNoEncoding, returning the parameter-value
        /// DataSet uncompressed.
        /// </summary>
        public DataSet ExecuteProcedureOutNoEncodingByCust(string CD_CUST, string ProcedureName, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CUST));
                Con.Open();

                SqlParameter[] Parameters = null;

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.StoredProcedure;
                    Command.CommandText = ProcedureName;

                    Parameters = GetSpParameterSet(Con, ProcedureName);

                    bool ParameterFound = false;

                    foreach (SqlParameter spp in Parameters)
                    {
                        ParameterFound = false;
                        // Audit parameters come from CD_USER and NO_IPADDRESS, not from Params.
                        if (spp.ParameterName == "@CD_USER" || spp.ParameterName == "@NO_IPADDRESS")
                        {
                            ParameterFound = true;
                        }
                        else
                        {
                            if (Params != null && Params.Length > 0)
                            {
                                foreach (SqlParameter sp in Params)
                                {
                                    if (spp.ParameterName == sp.ParameterName)
                                    {
                                        ParameterFound = true;
                                        sp.Size = spp.Size;
                                        // Declared direction copied so output values come back.
                                        sp.Direction = spp.Direction;
                                        Command.Parameters.Add(sp);
                                    }
                                }
                            }
                        }

                        if (!ParameterFound)
                        {
                            throw new Exception("NeedUpdateException [" + ProcedureName + " - " + spp.ParameterName + "]");
                        }
                    }

                    SqlParameter spUSER = new SqlParameter("@CD_USER", CD_USER);
                    SqlParameter spIP = new SqlParameter("@NO_IPADDRESS", NO_IPADDRESS);

                    Command.Parameters.Add(spUSER);
                    Command.Parameters.Add(spIP);

                    // Count must equal the declared parameter count.
                    if (Command.Parameters.Count != Parameters.Length)
                    {
                        throw new Exception("프로시저의 파라미터와 실제 파라미터의 갯수가 일치하지 않습니다");
                    }

                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CUST, null, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                    using (DataSet OutputDataSet = new DataSet(ProcedureName))
                    {
                        using (DataTable OutputDataTable = OutputDataSet.Tables.Add(ProcedureName))
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                OutputDataTable.Columns.Add(new DataColumn(sp.ParameterName.Substring(1), typeof(string)));
                            }

                            DataRow dr = OutputDataTable.NewRow();

                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                // DBNull values become empty strings.
                                dr[sp.ParameterName.Substring(1)] = sp.Value.ToString();
                            }

                            OutputDataTable.Rows.Add(dr);
                            OutputDataTable.AcceptChanges();
                        }

                        return OutputDataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, ProcedureName, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Customer-code version of ExecuteQuery; parameters are bound as given, with no
        /// declaration check.
        /// </summary>
        public void ExecuteQueryByCust(string CD_CUST, string DBID, string DBPWD, string SQL, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string CD_USER, string NO_IPADDRESS, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CUST));
                Con.Open();

                using (SqlCommand Command = Con.CreateCommand())
                {
                    Tran = Con.BeginTransaction(isolationLevel);

                    Command.Connection = Con;
                    Command.Transaction = Tran;

                    Command.CommandTimeout = commandTimeOut;
                    Command.CommandType = CommandType.Text;
                    Command.CommandText = SQL;

                    // Null or empty Params runs the SQL alone.
                    if (Params != null && Params.Length > 0)
                    {
                        foreach (SqlParameter sp in Params)
                        {
                            Command.Parameters.Add(sp);
                        }
                    }

                    // Committed right after execution; counts are discarded.
                    Command.ExecuteNonQuery();
                    Tran.Commit();

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CUST, null, SQL, Params, CD_USER, NO_IPADDRESS, Form);
                    }

                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, SQL, Params, CD_USER, NO_IPADDRESS, Form);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Fills a DataSet from a query or procedure inside a transaction at the caller's isolation
        /// level and returns it compressed. Each result set becomes one table with the adapter's
        /// default names (Table, Table1 and so on). For text commands a trailing SQL comment tags
        /// the statement with the contract, user, address and form.
        /// </summary>
        public string GetDataSet(int CD_CONTRACT, CommandType commandType, string SQL, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;

            SqlDataAdapter da = null;
            try
            {


                // The connection string is resolved first; an unknown contract throws before
                // anything is opened, leaving Tran null.
                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = new DataSet())
                {
                    

                    // Opened before Fill, so Fill leaves it open and the transaction stays usable;
                    // Fill only opens and closes connections it finds closed.
                    Con.Open();
                    Tran = Con.BeginTransaction(isolationLevel);

                    // The adapter's select command is created on Con from the SQL text; its
                    // transaction is assigned below, which SqlClient requires on a connection
                    // holding a pending local transaction.
                    using (da = new SqlDataAdapter(SQL, Con))
                    {
                        if (commandType == CommandType.Text)
                        {
                            // Appends a line comment so the statement can be traced on the server.
                            // Example: contract 15, user u1, address a1 and form F give the SQL
                            // followed by -- 15 / u1 / a1 (F). Carriage returns and line feeds are
                            // replaced with spaces because a line break would end the comment and
                            // the rest would be parsed as SQL. Only text commands get it, since a
                            // procedure name cannot carry a comment.
                            da.SelectCommand.CommandText = da.SelectCommand.CommandText + (" -- " + CD_CONTRACT.ToString() + " / " + UserID + " / " + IPAddress + " (" + Form + ")").Replace("\r", " ").Replace("\n", " ");
                        }

                        // Set after the tag is added; for a procedure, SQL is the procedure name.
                        da.SelectCommand.CommandType = commandType;
                        // The caller's timeout applies to the fill.
                        da.SelectCommand.CommandTimeout = commandTimeOut;
                        da.SelectCommand.Transaction = Tran;

                        if (Params != null && Params.Length > 0)
                        {
                            foreach (SqlParameter sp in Params)
                            {
                                // Parameters are bound as given, with no check against the query.
                                da.SelectCommand.Parameters.Add(sp);
                            }
                        }

                        // One table per result set; an empty result still yields a table with
                        // columns and no rows.
                        da.Fill(ds);

                        try
                        {
                            Tran.Commit();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Success entry carries the SQL as passed in, without the trace tag.
                    if (LogSuccesData)
                    {
                        WriteLog(CD_CONTRACT, null, SQL, Params, UserID, IPAddress, Form);
                    }

                    // Compressed before the using block disposes ds.
                    return CompressManager.CompressDataSet(ds);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Tran.Rollback();
                }
                catch (Exception)
                {
                }

                // Failure entry with the SQL as passed in and the caller's parameters, then
                // rethrow.
                WriteLog(CD_CONTRACT, ex, SQL, Params, UserID, IPAddress, Form);

                throw ex;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed GetDataSet with defaults: 1800-second timeout, ReadUncommitted isolation,
        /// empty user, address and form, and no success entry. With these defaults the tag on text
        /// SQL for contract 7 reads -- 7 /  /  (), with the empty fields left in place.
        /// </summary>
        public DataSet GetDataSetNoEncoding(int CD_CONTRACT, CommandType commandType, string SQL, SqlParameter[] Params, int commandTimeOut = 1800, IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted, string UserID = "", string IPAddress = "", string Form = "", bool LogSuccesData = false)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;

            SqlDataAdapter da = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = new DataSet())
                {


                    Con.Open();
                    // ReadUncommitted by default, so the fill does not wait on other transactions'
                    // row locks and can see uncommitted data.
                    Tran = Con.BeginTransaction(isolationLevel);

                    using (da = new SqlDataAdapter(SQL, Con))
                    {
                        if (commandType == CommandType.Text)
                        {
                            // Same trace tag as GetDataSet, with line breaks flattened so the
                            // comment stays on one line.
                            da.SelectCommand.CommandText = da.SelectCommand.CommandText + (" -- " + CD_CONTRACT.ToString() + " / " + UserID + " / " + IPAddress + " (" + Form + ")").Replace("\r", " ").Replace("\n", " ");
                        }

                        da.SelectCommand.CommandType = commandType;
                        da.SelectCommand.CommandTimeout = commandTimeOut;
                        // The fill command joins the transaction opened above.
                        da.SelectCommand.Transaction = Tran;

                        if (Params != null && Params.Length > 0)
                        {
                            foreach (SqlParameter sp in Params)
                            {
                                da.SelectCommand.Parameters.Add(sp);
                            }
                        }

                        // One table per result set.
                        da.Fill(ds);

                        try
                        {
                            Tran.Commit();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CONTRACT, null, SQL, Params, UserID, IPAddress, Form);
                    }

                    // Returned as an object without compression.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Tran.Rollback();
                }
                catch (Exception)
                {
                }

                WriteLog(CD_CONTRACT, ex, SQL, Params, UserID, IPAddress, Form);

                throw ex;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Customer-code version of GetDataSet; the trace tag carries the customer code in the form
        /// it was received.
        /// </summary>
        public string GetDataSetByCust(string CD_CUST, CommandType commandType, string SQL, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;

            SqlDataAdapter da = null;
            try
            {


                // Customer lookup happens before the connection is opened.
                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = new DataSet())
                {
                    

                    Con.Open();
                    Tran = Con.BeginTransaction(isolationLevel);

                    using (da = new SqlDataAdapter(SQL, Con))
                    {
                        if (commandType == CommandType.Text)
                        {
                            // The tag uses the code as received; line breaks are flattened as in
                            // GetDataSet.
                            da.SelectCommand.CommandText = da.SelectCommand.CommandText + (" -- " + CD_CUST.ToString() + " / " + UserID + " / " + IPAddress + " (" + Form + ")").Replace("\r", " ").Replace("\n", " ");
                        }

                        da.SelectCommand.CommandType = commandType;
                        da.SelectCommand.CommandTimeout = commandTimeOut;
                        // The fill joins this transaction.
                        da.SelectCommand.Transaction = Tran;

                        if (Params != null && Params.Length > 0)
                        {
                            foreach (SqlParameter sp in Params)
                            {
                                da.SelectCommand.Parameters.Add(sp);
                            }
                        }

                        // One table per result set.
                        da.Fill(ds);

                        try
                        {
                            Tran.Commit();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CUST, null, SQL, Params, UserID, IPAddress, Form);
                    }

                    // Compressed before the DataSet is disposed.
                    return CompressManager.CompressDataSet(ds);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Tran.Rollback();
                }
                catch (Exception)
                {
                }

                WriteLog(CD_CUST, ex, SQL, Params, UserID, IPAddress, Form);

                throw ex;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Customer-code version of GetDataSetNoEncoding, without default arguments.
        /// </summary>
        public DataSet GetDataSetNoEncodingByCust(string CD_CUST, CommandType commandType, string SQL, SqlParameter[] Params, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form, bool LogSuccesData)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;

            SqlDataAdapter da = null;
            try
            {


                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = new DataSet())
                {


                    Con.Open();
                    Tran = Con.BeginTransaction(isolationLevel);

                    using (da = new SqlDataAdapter(SQL, Con))
                    {
                        if (commandType == CommandType.Text)
                        {
                            // Trace tag with the customer code as received and line breaks
                            // flattened.
                            da.SelectCommand.CommandText = da.SelectCommand.CommandText + (" -- " + CD_CUST.ToString() + " / " + UserID + " / " + IPAddress + " (" + Form + ")").Replace("\r", " ").Replace("\n", " ");
                        }

                        da.SelectCommand.CommandType = commandType;
                        da.SelectCommand.CommandTimeout = commandTimeOut;
                        da.SelectCommand.Transaction = Tran;

                        if (Params != null && Params.Length > 0)
                        {
                            foreach (SqlParameter sp in Params)
                            {
                                da.SelectCommand.Parameters.Add(sp);
                            }
                        }

                        // Result sets become tables in order.
                        da.Fill(ds);

                        try
                        {
                            Tran.Commit();
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (LogSuccesData)
                    {
                        WriteLog(CD_CUST, null, SQL, Params, UserID, IPAddress, Form);
                    }

                    // Returned uncompressed.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Tran.Rollback();
                }
                catch (Exception)
                {
                }

                WriteLog(CD_CUST, ex, SQL, Params, UserID, IPAddress, Form);

                throw ex;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Writes a DataTable as delimited text through CommonFunction.SaveDataTableToFile, passing
        /// the field list, separators and target path unchanged; no database is involved. Failures
        /// go to the exception log and are rethrown.
        /// </summary>
        public void SaveDataTableToFlie(int CD_CONTRACT, DataTable DT, string[] FieldsArray, string FieldSplitChar, string RowSplitChar, string SaveFileFullPath)
        {
            try
            {
                CommonFunction.SaveDataTableToFile(DT, FieldsArray, FieldSplitChar, RowSplitChar, SaveFileFullPath);
            }
            catch (Exception ex)
            {
                WriteLog(ex);

                throw;
            }
        }
        /// <summary>
        /// Same file write as SaveDataTableToFlie, under the customer-code naming.
        /// </summary>
        public void SaveDataTableToFlieByCust(string CD_CUST, DataTable DT, string[] FieldsArray, string FieldSplitChar, string RowSplitChar, string SaveFileFullPath)
        {
            try
            {
                CommonFunction.SaveDataTableToFile(DT, FieldsArray, FieldSplitChar, RowSplitChar, SaveFileFullPath);
            }
            catch (Exception ex)
            {
                WriteLog(ex);

                throw;
            }
        }

        /// <summary>
        /// Builds a SQL Server connection string. When the SqlServer app setting is present, its
        /// value replaces the ip,port pair for every connection built here; otherwise an ip x and
        /// port 1433 give Data Source=x,1433.
        /// </summary>
        public string GetConnectionString(string dbip, string dbport, string dbname, string dbid, string dbpwd)
        {
            string server = System.Configuration.ConfigurationManager.AppSettings["SqlServer"];
            return "Data Source=" + (server ?? dbip + "," + dbport) + ";Initial Catalog=" + dbname + ";Persist Security Info=True;User ID=" + dbid + ";Password=" + dbpwd;
        }

        private SqlParameter[] DecryptParameterName(SqlParameter[] Params)
        {
            if (Params != null)
            {
                foreach (SqlParameter sp in Params)
                {
                    sp.ParameterName = Crypto.DecString(sp.ParameterName);
                }
            }

            return Params;
        }

        /// <summary>
        /// Releases a transaction and then a connection; either may be null. The close is skipped
        /// when the connection is already closed, and dispose follows in both cases.
        /// </summary>
        private void DisposeAllResouces(SqlConnection Con, SqlTransaction Tran)
        {
            if (Tran != null)
            {
                Tran.Dispose();
            }
            if (Con != null)
            {
                if (Con.State != ConnectionState.Closed)
                {
                    Con.Close();
                }
                Con.Dispose();
            }
        }

        #region "Using Open Key Columns"

        /// <summary>
        /// Save path for tables whose newly added rows need the key of a row newly inserted into
        /// the first table. Table 0 acts as the parent: when it has exactly one Added row, that
        /// row's values in the listed KeyColumns are copied into every Added row of each later
        /// table before those rows are inserted. Stamping, transaction handling and compression
        /// follow EntryCommonOut.
        /// </summary>
        public string EntryCommonOutKeyColumns(int CD_CONTRACT, string dataSet, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            // Audit columns are added when missing so declared audit parameters
                            // find their columns.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Stamping runs only when the table has pending changes.
                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Same restore-stamp-accept-delete sequence as
                                        // EntryCommonOut, so delete procedures read the caller's
                                        // audit values from the Original version.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Skips the parent itself; Equals on DataTable compares references, so
                            // only table 0 matches.
                            if (!dt.Equals(ds.Tables[0]))
                            {
                                // The parent's inserted row is still found after it was processed,
                                // because EntryCommandOutKeyColumns does not call AcceptChanges;
                                // the row stays Added while holding the values written back from
                                // output parameters.
                                if (ds.Tables[0].GetChanges(DataRowState.Added) != null)
                                {
                                    // Key propagation needs exactly one added parent row; with
                                    // none or several, child rows keep whatever key values they
                                    // arrived with.
                                    if (ds.Tables[0].GetChanges(DataRowState.Added).Rows.Count == 1)
                                    {
                                        // GetChanges returns a copy of the parent's added rows, so
                                        // RowReturnKey is a snapshot that already holds the
                                        // parent's output values.
                                        DataRow RowReturnKey = ds.Tables[0].GetChanges(DataRowState.Added).Rows[0];

                                        if (dt.GetChanges(DataRowState.Added) != null)
                                        {
                                            // Only Added child rows receive keys; modified and
                                            // deleted rows keep theirs.
                                            foreach (DataRow dr in dt.Rows)
                                            {
                                                if (dr.RowState == DataRowState.Added)
                                                {
                                                    // Example: KeyColumns {K}; the parent insert
                                                    // procedure returned 1001 in @K, so the parent row
                                                    // holds K = 1001, and each added child row with a K
                                                    // column is set to 1001 before its insert runs. Keys
                                                    // missing from a child table are skipped, while a
                                                    // key missing from the parent throws when read.
                                                    foreach (string key in KeyColumns)
                                                    {
                                                        string replaceKey = key;

                                                        if (dr.Table.Columns.Contains(replaceKey))
                                                        {
                                                            dr[replaceKey] = RowReturnKey[replaceKey];
                                                        }
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // The processed table keeps its row states; the copy is accepted only
                            // with OutputDataSet below.
                            using (DataTable OutputDataTable = EntryCommandOutKeyColumns(CD_CONTRACT, Command, dt, KeyColumns, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        Tran.Commit();
                    }
                }

                // The only acceptance in this path: it settles the copies, removing deleted rows
                // and marking the rest Unchanged. CK_SELECT is not reset here.
                OutputDataSet.AcceptChanges();

                return CompressManager.CompressDataSet(OutputDataSet);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed form of EntryCommonOutKeyColumns; the caller's DataSet is changed in place
        /// and disposed by the using block.
        /// </summary>
        public DataSet EntryCommonOutKeyColumnsNoEncoding(int CD_CONTRACT, DataSet dataSet, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        // Opened after the caller's DataSet is in hand; all tables share one
                        // transaction.
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Restamps the Original version of deleted rows before
                                        // deleting them again.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Only tables after the first receive keys.
                            if (!dt.Equals(ds.Tables[0]))
                            {
                                // The parent's single added row keeps its Added state through
                                // processing, which is what lets this lookup find it.
                                if (ds.Tables[0].GetChanges(DataRowState.Added) != null)
                                {
                                    if (ds.Tables[0].GetChanges(DataRowState.Added).Rows.Count == 1)
                                    {
                                        DataRow RowReturnKey = ds.Tables[0].GetChanges(DataRowState.Added).Rows[0];

                                        if (dt.GetChanges(DataRowState.Added) != null)
                                        {
                                            // Walks the current child table's rows; only those
                                            // still Added take the key.
                                            foreach (DataRow dr in dt.Rows)
                                            {
                                                if (dr.RowState == DataRowState.Added)
                                                {
                                                    foreach (string key in KeyColumns)
                                                    {
                                                        string replaceKey = key;

                                                        if (dr.Table.Columns.Contains(replaceKey))
                                                        {
                                                            // Copies the parent's key value, including any
                                                            // output value written back by its insert procedure.
                                                            dr[replaceKey] = RowReturnKey[replaceKey];
                                                        }
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // Child rows go to their procedures after their keys are filled in.
                            using (DataTable OutputDataTable = EntryCommandOutKeyColumns(CD_CONTRACT, Command, dt, KeyColumns, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        Tran.Commit();
                    }
                }

                // Settles the copies before they are returned.
                OutputDataSet.AcceptChanges();

                return OutputDataSet;
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Same row-to-procedure logic as EntryCommandOut, but it neither accepts changes nor
        /// resets CK_SELECT, so processed rows keep their Added, Modified or Deleted state. The
        /// public KeyColumns methods rely on that to find the parent's inserted row when later
        /// tables are processed.
        /// </summary>
        private DataTable EntryCommandOutKeyColumns(int CD_CONTRACT, SqlCommand Command, DataTable Table, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            string ProcedureType = "";
            string TableName = Table.TableName.Replace("T_", "");

            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Rows are processed by index in table order.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    // Rows carrying errors are skipped.
                    if (!Row.HasErrors)
                    {
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                continue;
                        }

                        // Per-row discovery on a clone of the connection.
                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        // Each declared parameter must have a same-named column without the @.
                        foreach (SqlParameter sp in Params)
                        {
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                // Deleted rows read their Original version.
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    // Image sizes follow the byte length of the value.
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        Command.ExecuteNonQuery();

                        // Output values written back here are what the public method later copies
                        // into child rows.
                        if (Row.RowState != DataRowState.Deleted)
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                if (sp.Direction == ParameterDirection.Output || sp.Direction == ParameterDirection.InputOutput)
                                {
                                    Row[sp.ParameterName.Substring(1)] = sp.Value;
                                }
                            }
                        }
                    }
                }

                // Returned without AcceptChanges, row states intact.
                return Table;
            }
            catch (Exception ex)
            {
                WriteLog(CD_CONTRACT, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        /// <summary>
        /// Customer-code version of EntryCommonOutKeyColumns: the database comes from the decrypted
        /// code, and table 0's single added row supplies the listed key values to added rows of
        /// later tables.
        /// </summary>
        public string EntryCommonOutKeyColumnsByCust(string CD_CUST, string dataSet, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        // Tables are processed in DataSet order, parent first.
                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Deleted rows are restored, stamped, accepted and deleted
                                        // again so their Original version carries the audit
                                        // values.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Only tables after the first take keys from the parent.
                            if (!dt.Equals(ds.Tables[0]))
                            {
                                // The parent row is still Added here because its processing does
                                // not accept changes.
                                if (ds.Tables[0].GetChanges(DataRowState.Added) != null)
                                {
                                    if (ds.Tables[0].GetChanges(DataRowState.Added).Rows.Count == 1)
                                    {
                                        DataRow RowReturnKey = ds.Tables[0].GetChanges(DataRowState.Added).Rows[0];

                                        if (dt.GetChanges(DataRowState.Added) != null)
                                        {
                                            // Only Added child rows are given the parent's key
                                            // values.
                                            foreach (DataRow dr in dt.Rows)
                                            {
                                                if (dr.RowState == DataRowState.Added)
                                                {
                                                    foreach (string key in KeyColumns)
                                                    {
                                                        string replaceKey = key;

                                                        if (dr.Table.Columns.Contains(replaceKey))
                                                        {
                                                            dr[replaceKey] = RowReturnKey[replaceKey];
                                                        }
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // The child table is processed after its keys are filled.
                            using (DataTable OutputDataTable = EntryCommandOutKeyColumns(CD_CUST, Command, dt, KeyColumns, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        Tran.Commit();
                    }
                }

                // Acceptance of the copies happens only here.
                OutputDataSet.AcceptChanges();

                return CompressManager.CompressDataSet(OutputDataSet);
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed customer-code form of the key-propagating save; the caller's DataSet is
        /// modified and disposed, and accepted copies are returned.
        /// </summary>
        public DataSet EntryCommonOutKeyColumnsNoEncodingByCust(string CD_CUST, DataSet dataSet, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                DataSet OutputDataSet = new DataSet();

                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            if (dt.GetChanges() != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    DataRow dr = dt.Rows[i];
                                    if (dr.RowState == DataRowState.Deleted)
                                    {
                                        // Same restamping of deleted rows as the other save paths.
                                        dr.RejectChanges();
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                        dr.AcceptChanges();
                                        dr.Delete();
                                    }
                                    else if (dr.RowState != DataRowState.Unchanged)
                                    {
                                        dr["CD_USER"] = UserID;
                                        dr["NO_IPADDRESS"] = IPAddress;
                                    }
                                }
                            }

                            // Table 0 is the parent and receives no keys.
                            if (!dt.Equals(ds.Tables[0]))
                            {
                                if (ds.Tables[0].GetChanges(DataRowState.Added) != null)
                                {
                                    // Exactly one added parent row is required for propagation.
                                    if (ds.Tables[0].GetChanges(DataRowState.Added).Rows.Count == 1)
                                    {
                                        DataRow RowReturnKey = ds.Tables[0].GetChanges(DataRowState.Added).Rows[0];

                                        if (dt.GetChanges(DataRowState.Added) != null)
                                        {
                                            foreach (DataRow dr in dt.Rows)
                                            {
                                                if (dr.RowState == DataRowState.Added)
                                                {
                                                    foreach (string key in KeyColumns)
                                                    {
                                                        string replaceKey = key;

                                                        if (dr.Table.Columns.Contains(replaceKey))
                                                        {
                                                            // The parent's value, possibly set by an output
                                                            // parameter, overwrites the child's column.
                                                            dr[replaceKey] = RowReturnKey[replaceKey];
                                                        }
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            using (DataTable OutputDataTable = EntryCommandOutKeyColumns(CD_CUST, Command, dt, KeyColumns, commandTimeOut, isolationLevel, UserID, IPAddress, Form).Copy())
                            {
                                OutputDataSet.Tables.Add(OutputDataTable);
                            }
                        }

                        Tran.Commit();
                    }
                }

                // The returned copies report no pending changes.
                OutputDataSet.AcceptChanges();

                return OutputDataSet;
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();

                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Customer-code version of EntryCommandOutKeyColumns; leaves row states as processed so
        /// the parent row stays Added.
        /// </summary>
        private DataTable EntryCommandOutKeyColumns(string CD_CUST, SqlCommand Command, DataTable Table, string[] KeyColumns, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            string ProcedureType = "";
            string TableName = Table.TableName.Replace("T_", "");

            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Rows are processed by index in table order.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    if (!Row.HasErrors)
                    {
                        // Unchanged rows are skipped by the default branch.
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                continue;
                        }

                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // A declared parameter without a column stops the save.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                // Current values for added and modified rows.
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        Command.ExecuteNonQuery();

                        if (Row.RowState != DataRowState.Deleted)
                        {
                            foreach (SqlParameter sp in Command.Parameters)
                            {
                                if (sp.Direction == ParameterDirection.Output || sp.Direction == ParameterDirection.InputOutput)
                                {
                                    // Output values are written back into the row without
                                    // accepting it.
                                    Row[sp.ParameterName.Substring(1)] = sp.Value;
                                }
                            }
                        }
                    }
                }

                return Table;
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// Turns a contract number into a connection string. Four reserved negative codes map to
        /// fixed connection settings; any other value is looked up in T_CONTRACT on the management
        /// database, where exactly one row must come back, and its NO_DBIP, NO_DBPORT, NM_DBNAME,
        /// NM_DBID and NM_DBPWD columns build the string. Zero or several rows throw an exception
        /// carrying the contract number.
        /// </summary>
        public string GetServerInformation(int CD_CONTRACT)
        {
            SqlConnection Con = null;
            string ReplaceDB = "";

            try
            {
                // The reserved codes need no lookup, so no connection is opened for them and Con
                // stays null for the finally block.
                if(CD_CONTRACT == -1)
                {
                    //Replace Manage
                    ReplaceDB = GetConnectionString("203.0.113.58", "1433", "SDB_MANAGE", "mivoto", "<MANAGE_DB_PASSWORD>");
                }
                else if (CD_CONTRACT == -2)
                {
                    //Replace SMS
                    ReplaceDB = GetConnectionString("203.0.113.58", "1433", "SDB_SMS", "sms", "<SMS_DB_PASSWORD>");
                }
                else if (CD_CONTRACT == -102)
                {
                    ReplaceDB = GetConnectionString("203.0.113.69", "13440", "TDB_DNDS", "mivoto", "<MANAGE_DB_PASSWORD>");
                }
                else if (CD_CONTRACT == -3)
                {
                    ReplaceDB = GetConnectionString("203.0.113.69", "13440", "TDB_MIVOTO", "mivoto", "<MANAGE_DB_PASSWORD>");
                }
                else
                {
                    Con = new SqlConnection(GetConnectionString("203.0.113.58", "1433", "SDB_MANAGE", "mivoto", "<MANAGE_DB_PASSWORD>"));

                    using (DataSet ds_replace = new DataSet())
                    {
                        SqlDataAdapter da_replace = null;

                        Con.Open();

                        // The contract number is an int, so its text form holds only digits and an
                        // optional sign.
                        using (da_replace = new SqlDataAdapter("SELECT * FROM T_CONTRACT WHERE CD_CONTRACT = " + CD_CONTRACT.ToString(), Con))
                        {
                            da_replace.SelectCommand.CommandType = CommandType.Text;
                            // The lookup gets a 60-second timeout, independent of the caller's
                            // command timeout.
                            da_replace.SelectCommand.CommandTimeout = 60;

                            da_replace.Fill(ds_replace);
                            // A single SELECT yields one table; the row-count check is what
                            // rejects unknown or duplicated contracts.
                            if (ds_replace.Tables.Count == 1)
                            {
                                if (ds_replace.Tables[0].Rows.Count == 1)
                                {
                                    // All five values pass through GetConnectionString, so the
                                    // SqlServer app setting overrides the stored ip and port here
                                    // too.
                                    ReplaceDB = GetConnectionString(ds_replace.Tables[0].Rows[0]["NO_DBIP"].ToString(), ds_replace.Tables[0].Rows[0]["NO_DBPORT"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBNAME"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBID"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBPWD"].ToString());
                                }
                                else
                                {
                                    throw new Exception("확인할 수 없는 사용정보입니다 (" + CD_CONTRACT.ToString() + ")");
                                }
                            }
                            else
                            {
                                throw new Exception("확인할 수 없는 사용정보입니다 (" + CD_CONTRACT.ToString() + ")");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes the management connection; the returned string is only text, and the
                // caller opens its own connection from it.
                DisposeAllResouces(Con, null);
            }

            return ReplaceDB;
        }
        /// <summary>
        /// Turns an encrypted customer code into a connection string: the code is decrypted with
        /// Crypto.DecString and looked up in T_CUSTINFO through a parameter. Exactly one row with a
        /// non-blank NO_DBIP is required; otherwise an exception carrying the decrypted code is
        /// thrown.
        /// </summary>
        public string GetServerInformation(string CD_CUST)
        {
            SqlConnection Con = null;
            string ReplaceDB = "";

            try
            {
                // Only this method's local copy is decrypted; callers keep passing the code as
                // received to their logging.
                CD_CUST = Crypto.DecString(CD_CUST);

                Con = new SqlConnection(GetConnectionString("203.0.113.58", "1433", "SDB_MANAGE", "mivoto", "<MANAGE_DB_PASSWORD>"));

                using (DataSet ds_replace = new DataSet())
                {
                    SqlDataAdapter da_replace = null;

                    Con.Open();

                    // The code is bound as a parameter rather than placed in the SQL text.
                    using (da_replace = new SqlDataAdapter("SELECT * FROM T_CUSTINFO WHERE CD_CUST = @CD_CUST", Con))
                    {
                        da_replace.SelectCommand.CommandType = CommandType.Text;
                        da_replace.SelectCommand.CommandTimeout = 60;
                        // A null decryption result is sent as an empty string rather than as
                        // DBNull.
                        da_replace.SelectCommand.Parameters.AddWithValue("@CD_CUST", CD_CUST ?? "");

                        da_replace.Fill(ds_replace);
                        // One table is expected from the single SELECT; the checks below reject
                        // anything other than one usable row.
                        if (ds_replace.Tables.Count == 1)
                        {
                            if (ds_replace.Tables[0].Rows.Count == 1)
                            {
                                // A row whose NO_DBIP is blank or whitespace is treated like a
                                // missing customer.
                                if (ds_replace.Tables[0].Rows[0]["NO_DBIP"].ToString().Trim().Length > 0)
                                {
                                    ReplaceDB = GetConnectionString(ds_replace.Tables[0].Rows[0]["NO_DBIP"].ToString(), ds_replace.Tables[0].Rows[0]["NO_DBPORT"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBNAME"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBID"].ToString(), ds_replace.Tables[0].Rows[0]["NM_DBPWD"].ToString());
                                }
                                else
                                {
                                    throw new Exception("확인할 수 없는 업체정보입니다 (" + CD_CUST.ToString() + ")");
                                }
                            }
                            else
                            {
                                throw new Exception("확인할 수 없는 업체정보입니다 (" + CD_CUST.ToString() + ")");
                            }
                        }
                        else
                        {
                            throw new Exception("확인할 수 없는 업체정보입니다 (" + CD_CUST.ToString() + ")");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes the management connection whether or not the lookup succeeded.
                DisposeAllResouces(Con, null);
            }

            return ReplaceDB;
        }

        /// <summary>
        /// Last-resort logger used by the public methods and as fallback for the other writers:
        /// everything it throws is swallowed, so logging never replaces the exception being
        /// handled.
        /// </summary>
        private void WriteLog(Exception Ex)
        {
            try
            {
                WriteLogToFile(Ex);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Routes a SQL or procedure entry to the text logs; if writing it fails, the failure goes
        /// to the exception log instead.
        /// </summary>
        private void WriteLog(int CD_CONTRACT, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                WriteLogToFile(CD_CONTRACT, Ex, SQL, Params, UserID, IPAddress, Form);
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        /// <summary>
        /// Customer-code counterpart with the same fallback to the exception log.
        /// </summary>
        private void WriteLog(string CD_CUST, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                WriteLogToFile(CD_CUST, Ex, SQL, Params, UserID, IPAddress, Form);
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        /// <summary>
        /// Row-aware entry used by the per-row save helpers; nothing is written when Ex is null, so
        /// these helpers never produce success entries.
        /// </summary>
        private void WriteLog(int CD_CONTRACT, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                if (Ex != null)
                {
                    WriteLogToFile(CD_CONTRACT, Ex, Row, ProcedureName, Params, UserID, IPAddress, Form);
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        /// <summary>
        /// Customer-code row entry; skips writing when Ex is null and falls back to the exception
        /// log on failure.
        /// </summary>
        private void WriteLog(string CD_CUST, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                if (Ex != null)
                {
                    WriteLogToFile(CD_CUST, Ex, Row, ProcedureName, Params, UserID, IPAddress, Form);
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }

        // Start Log
        private void WriteLogToDB(Exception Ex)
        {
            // Fills the eight log parameters with only the exception text and starts an
            // asynchronous insert; failures go to the exception file and are rethrown.
            try
            {
                SqlParameter[] InputParam = GetSqlInputParameter();

                StringBuilder sbError = new StringBuilder();
                ExceptionBuilder.AppendErrorLog(sbError, Ex);

                // Index 0 keeps the empty default from GetSqlInputParameter.
                InputParam[1].Value = "";
                InputParam[2].Value = "";
                InputParam[3].Value = "";
                InputParam[4].Value = "";
                InputParam[5].Value = "";
                InputParam[6].Value = "";
                InputParam[7].Value = sbError.ToString();

                // Starts the insert without waiting for it.
                StartWriteProcess(InputParam);
            }
            catch (Exception LoggingEx)
            {
                WriteLogToFile(LoggingEx);

                throw;
            }
        }
        /// <summary>
        /// Fills the eight log parameters in GetSqlInputParameter order: contract, decrypted user,
        /// address, form and SQL, one line per parameter, an empty row slot, and the exception text
        /// when present.
        /// </summary>
        private void WriteLogToDB(int CD_CONTRACT, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                SqlParameter[] InputParam = GetSqlInputParameter();

                StringBuilder sbError = new StringBuilder();
                StringBuilder sbParameter = new StringBuilder();

                InputParam[0].Value = CD_CONTRACT.ToString();
                InputParam[1].Value = Crypto.DecString(UserID);
                InputParam[2].Value = Crypto.DecString(IPAddress);
                InputParam[3].Value = Crypto.DecString(Form);
                InputParam[4].Value = Crypto.DecString(SQL);

                if (Params != null)
                {
                    foreach (SqlParameter sp in Params)
                    {
                        // Example line: @A(10) - Input = 5, built from name, size, direction and
                        // value.
                        sbParameter.AppendLine(sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                    }
                }

                InputParam[5].Value = sbParameter.ToString();
                InputParam[6].Value = "";

                sbError = new StringBuilder();

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbError, Ex);
                }

                InputParam[7].Value = sbError.ToString();

                StartWriteProcess(InputParam);
            }
            catch (Exception LoggingEx)
            {
                WriteLogToFile(LoggingEx);

                throw;
            }
        }
        /// <summary>
        /// Customer-code form of the same eight-slot entry, with the code placed in the contract
        /// slot.
        /// </summary>
        private void WriteLogToDB(string CD_CUST, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                SqlParameter[] InputParam = GetSqlInputParameter();

                StringBuilder sbError = new StringBuilder();
                StringBuilder sbParameter = new StringBuilder();

                InputParam[0].Value = CD_CUST.ToString();
                InputParam[1].Value = Crypto.DecString(UserID);
                InputParam[2].Value = Crypto.DecString(IPAddress);
                InputParam[3].Value = Crypto.DecString(Form);
                InputParam[4].Value = Crypto.DecString(SQL);

                if (Params != null)
                {
                    foreach (SqlParameter sp in Params)
                    {
                        // One line per parameter with name, size, direction and value.
                        sbParameter.AppendLine(sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                    }
                }

                InputParam[5].Value = sbParameter.ToString();
                InputParam[6].Value = "";

                sbError = new StringBuilder();

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbError, Ex);
                }

                InputParam[7].Value = sbError.ToString();

                StartWriteProcess(InputParam);
            }
            catch (Exception LoggingEx)
            {
                WriteLogToFile(LoggingEx);

                throw;
            }
        }
        /// <summary>
        /// Row variant: slot 4 holds the procedure name as is, and slot 6 the DataSet and table
        /// names joined by a dot, e.g. NewDataSet.T_ORDER.
        /// </summary>
        private void WriteLogToDB(int CD_CONTRACT, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                SqlParameter[] InputParam = GetSqlInputParameter();

                StringBuilder sbError = new StringBuilder();
                StringBuilder sbParameter = new StringBuilder();

                InputParam[0].Value = CD_CONTRACT.ToString();
                InputParam[1].Value = Crypto.DecString(UserID);
                InputParam[2].Value = Crypto.DecString(IPAddress);
                InputParam[3].Value = Crypto.DecString(Form);
                InputParam[4].Value = ProcedureName;

                if (Params != null)
                {
                    foreach (SqlParameter sp in Params)
                    {
                        sbParameter.AppendLine(sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                    }
                }

                InputParam[5].Value = sbParameter.ToString();
                // Row must belong to a table inside a DataSet, since both names are read.
                InputParam[6].Value = Row.Table.DataSet.DataSetName + "." + Row.Table.TableName;

                sbError = new StringBuilder();

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbError, Ex);
                }

                InputParam[7].Value = sbError.ToString();

                StartWriteProcess(InputParam);
            }
            catch (Exception LoggingEx)
            {
                WriteLogToFile(LoggingEx);

                throw;
            }
        }
        /// <summary>
        /// Customer-code row variant of the same eight-slot entry.
        /// </summary>
        private void WriteLogToDB(string CD_CUST, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                SqlParameter[] InputParam = GetSqlInputParameter();

                StringBuilder sbError = new StringBuilder();
                StringBuilder sbParameter = new StringBuilder();

                InputParam[0].Value = CD_CUST.ToString();
                InputParam[1].Value = Crypto.DecString(UserID);
                InputParam[2].Value = Crypto.DecString(IPAddress);
                InputParam[3].Value = Crypto.DecString(Form);
                InputParam[4].Value = ProcedureName;

                if (Params != null)
                {
                    foreach (SqlParameter sp in Params)
                    {
                        sbParameter.AppendLine(sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                    }
                }

                InputParam[5].Value = sbParameter.ToString();
                // DataSet and table names joined by a dot.
                InputParam[6].Value = Row.Table.DataSet.DataSetName + "." + Row.Table.TableName;

                sbError = new StringBuilder();

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbError, Ex);
                }

                InputParam[7].Value = sbError.ToString();

                StartWriteProcess(InputParam);
            }
            catch (Exception LoggingEx)
            {
                WriteLogToFile(LoggingEx);

                throw;
            }
        }

        /// <summary>
        /// Opens a log connection and starts the insert without waiting; the command is passed as
        /// the async state so EndWriteProcess can finish it and close its connection. Failures to
        /// start go to the exception log.
        /// </summary>
        private void StartWriteProcess(SqlParameter[] InputParam)
        {
            try
            {
                // EndWriteProcess runs when the asynchronous insert completes.
                AsyncCallback CallBack = new AsyncCallback(EndWriteProcess);

                SqlConnection Con = new SqlConnection(LogDBString);
                Con.Open();

                SqlCommand Command = new SqlCommand();
                Command.Connection = Con;
                Command.CommandType = CommandType.StoredProcedure;
                Command.CommandText = LogDBProcedure;

                foreach (SqlParameter sp in InputParam)
                {
                    Command.Parameters.Add(sp);
                }

                // The command itself is the async state; EndWriteProcess casts it back to reach
                // the connection.
                Command.BeginExecuteNonQuery(CallBack, Command);
            }
            catch (Exception Ex)
            {
                WriteLogToFile(Ex);
            }
        }
        /// <summary>
        /// Completes the insert, then closes and disposes the connection opened by
        /// StartWriteProcess; any failure goes to the exception log.
        /// </summary>
        private void EndWriteProcess(IAsyncResult result)
        {
            try
            {
                ((SqlCommand)result.AsyncState).EndExecuteNonQuery(result);
                ((SqlCommand)result.AsyncState).Connection.Close();
                ((SqlCommand)result.AsyncState).Connection.Dispose();
            }
            catch (Exception ex)
            {
                WriteLogToFile(ex);
            }
        }

        /// <summary>
        /// Fresh parameters on each call, since a SqlParameter can belong to only one command's
        /// collection; the order fixes the indexes the WriteLogToDB overloads assign.
        /// </summary>
        private SqlParameter[] GetSqlInputParameter()
        {
            return new SqlParameter[]
                {
                    new SqlParameter("@CD_CONTRACT", ""),
                    new SqlParameter("@CD_USER", ""),
                    new SqlParameter("@NO_IPADDRESS", ""),
                    new SqlParameter("@CD_FORM", ""),
                    new SqlParameter("@NM_SQL", ""),
                    new SqlParameter("@NM_PARAMETERS", ""),
                    new SqlParameter("@NM_ROW", ""),
                    new SqlParameter("@NM_EXCEPTION", ""),
                };
        }

        /// <summary>
        /// Ensures the log root and the current day's folder exist, creating the root first so the
        /// day folder has a parent; any failure is ignored.
        /// </summary>
        private void CreateLogFolders()
        {
            try
            {
                if (!System.IO.Directory.Exists(@"C:\MIVOTOWebServiceLog"))
                {
                    System.IO.Directory.CreateDirectory(@"C:\MIVOTOWebServiceLog");
                }
                // The folder name is computed from the current date at the time of the call.
                if (!System.IO.Directory.Exists(@"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd")))
                {
                    System.IO.Directory.CreateDirectory(@"C:\MIVOTOWebServiceLog\" + DateTime.Now.ToString("yyyyMMdd"));
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Appends a blank line, a 12-hour timestamp with an AM/PM designator and the exception
        /// details from ExceptionBuilder, then writes to the exception log unless the message
        /// contains !P!; every failure is swallowed.
        /// </summary>
        private void WriteLogToFile(Exception Ex)
        {
            try
            {
                CreateLogFolders();

                StringBuilder sbError = new StringBuilder();

                sbError.AppendLine("");
                sbError.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss") + "]");

                // ExceptionBuilder adds the exception details to the same builder.
                ExceptionBuilder.AppendErrorLog(sbError, Ex);

                sbError.AppendLine("");


                // Messages carrying !P! are kept out of the exception log; the detailed writers
                // send them to the procedure log instead, so such a failure from a save path is
                // recorded there only.
                if (Ex.Message.IndexOf("!P!") < 0)
                {
                    StreamManager.Writestring(ExceptionFile, sbError.ToString());
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Writes one detailed entry for a SQL or procedure call: timestamp, contract, user,
        /// address, form, the SQL or procedure text, each parameter with size, direction and value,
        /// and exception details when present, then picks the target log.
        /// </summary>
        private void WriteLogToFile(int CD_CONTRACT, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                CreateLogFolders();

                StringBuilder sbLog = new StringBuilder();

                sbLog.AppendLine("");
                sbLog.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss") + "]");
                sbLog.AppendLine("▷ CONTRACT : " + CD_CONTRACT.ToString());
                sbLog.AppendLine("▷ USERID : " + UserID);
                sbLog.AppendLine("▷ IPADDRESS : " + IPAddress);
                sbLog.AppendLine("▷ FORM : " + Form);
                sbLog.AppendLine("▷ SQL");
                // The SQL text is written as passed, indented under its heading.
                sbLog.AppendLine("    " + SQL);
                if (Params != null && Params.Length > 0)
                {
                    sbLog.AppendLine("▷ PARAMETERS");

                    foreach (SqlParameter sp in Params)
                    {
                        // Null and DBNull values are printed as Null. Example: @A with size 10,
                        // Input, value 5 prints ParameterName : @A(10) - Input = 5.
                        if (sp.Value == null || sp.Value == DBNull.Value)
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = Null");
                        }
                        else
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                        }
                    }
                }

                // Success entries carry no exception section.
                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbLog, Ex);
                }

                sbLog.AppendLine("");

                // Routing: without an exception, a UserID with non-blank text goes to the success
                // log and a blank one to the admin log. With an exception and a non-blank user, a
                // message containing !P! goes to the procedure log and any other to the fail log;
                // a blank user goes to the admin log. A null UserID throws at Trim, and the catch
                // sends that to the exception log.
                if (Ex == null)
                {
                    if (UserID.Trim().Length > 0)
                    {
                        StreamManager.Writestring(SuccessLogFile, sbLog.ToString());
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
                else
                {
                    if (UserID.Trim().Length > 0)
                    {
                        if (Ex.Message.IndexOf("!P!") >= 0)
                        {
                            StreamManager.Writestring(ProcedureLogFile, sbLog.ToString());
                        }
                        else
                        {
                            StreamManager.Writestring(FailLogFile, sbLog.ToString());
                        }
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        /// <summary>
        /// Customer-code variant; reaching the success, fail or procedure logs needs both a
        /// non-blank user and a code other than 0. Its own failures are swallowed without any
        /// fallback entry.
        /// </summary>
        private void WriteLogToFile(string CD_CUST, Exception Ex, string SQL, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                CreateLogFolders();

                StringBuilder sbLog = new StringBuilder();

                sbLog.AppendLine("");
                sbLog.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss") + "]");
                sbLog.AppendLine("▷ CUST : " + CD_CUST.ToString());
                sbLog.AppendLine("▷ USERID : " + UserID);
                sbLog.AppendLine("▷ IPADDRESS : " + IPAddress);
                sbLog.AppendLine("▷ FORM : " + Form);
                sbLog.AppendLine("▷ SQL");
                sbLog.AppendLine("    " + SQL);
                if (Params != null && Params.Length > 0)
                {
                    sbLog.AppendLine("▷ PARAMETERS");

                    foreach (SqlParameter sp in Params)
                    {
                        if (sp.Value == null || sp.Value == DBNull.Value)
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = Null");
                        }
                        else
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                        }
                    }
                }

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbLog, Ex);
                }

                sbLog.AppendLine("");

                if (Ex == null)
                {
                    // Example: user u1 with code 0 goes to the admin log, while user u1 with any
                    // other code goes to the success log. The comparison uses the code as passed
                    // in, after trimming.
                    if (UserID.Trim().Length > 0 && CD_CUST.Trim().ToUpper() != "0")
                    {
                        StreamManager.Writestring(SuccessLogFile, sbLog.ToString());
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
                else
                {
                    // Failures from a code of 0 or a blank user go to the admin log.
                    if (UserID.Trim().Length > 0 && CD_CUST.Trim().ToUpper() != "0")
                    {
                        if (Ex.Message.IndexOf("!P!") >= 0)
                        {
                            StreamManager.Writestring(ProcedureLogFile, sbLog.ToString());
                        }
                        else
                        {
                            StreamManager.Writestring(FailLogFile, sbLog.ToString());
                        }
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Row variant: the entry names the row's DataSet, table and procedure instead of SQL text.
        /// Row must be set, since its table is read; otherwise the catch writes to the exception
        /// log.
        /// </summary>
        private void WriteLogToFile(int CD_CONTRACT, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                CreateLogFolders();

                StringBuilder sbLog = new StringBuilder();

                sbLog.AppendLine("");
                sbLog.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss") + "]");
                sbLog.AppendLine("▷ CONTRACT : " + CD_CONTRACT.ToString());
                sbLog.AppendLine("▷ USERID : " + UserID);
                sbLog.AppendLine("▷ IPADDRESS : " + IPAddress);
                sbLog.AppendLine("▷ FORM : " + Form);
                // Row.Table.DataSet must be non-null for these lines.
                sbLog.AppendLine("▷ DataSet : " + Row.Table.DataSet.DataSetName);
                sbLog.AppendLine("▷ DataTable : " + Row.Table.TableName);
                sbLog.AppendLine("▷ Procedure : " + ProcedureName);
                if (Params != null && Params.Length > 0)
                {
                    sbLog.AppendLine("▷ PARAMETERS");

                    foreach (SqlParameter sp in Params)
                    {
                        if (sp.Value == null || sp.Value == DBNull.Value)
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = Null");
                        }
                        else
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                        }
                    }
                }

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbLog, Ex);
                }

                sbLog.AppendLine("");

                // Same routing as the SQL variant: success or admin log without an exception,
                // procedure, fail or admin log with one.
                if (Ex == null)
                {
                    if (UserID.Trim().Length > 0)
                    {
                        StreamManager.Writestring(SuccessLogFile, sbLog.ToString());
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
                else
                {
                    if (UserID.Trim().Length > 0)
                    {
                        if (Ex.Message.IndexOf("!P!") >= 0)
                        {
                            StreamManager.Writestring(ProcedureLogFile, sbLog.ToString());
                        }
                        else
                        {
                            StreamManager.Writestring(FailLogFile, sbLog.ToString());
                        }
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        /// <summary>
        /// Customer-code row variant; like the customer SQL variant, a code of 0 sends everything
        /// to the admin log, but its own failures fall back to the exception log.
        /// </summary>
        private void WriteLogToFile(string CD_CUST, Exception Ex, DataRow Row, string ProcedureName, SqlParameter[] Params, string UserID, string IPAddress, string Form)
        {
            try
            {
                CreateLogFolders();

                StringBuilder sbLog = new StringBuilder();

                sbLog.AppendLine("");
                sbLog.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss") + "]");
                sbLog.AppendLine("▷ CUST : " + CD_CUST.ToString());
                sbLog.AppendLine("▷ USERID : " + UserID);
                sbLog.AppendLine("▷ IPADDRESS : " + IPAddress);
                sbLog.AppendLine("▷ FORM : " + Form);
                sbLog.AppendLine("▷ DataSet : " + Row.Table.DataSet.DataSetName);
                sbLog.AppendLine("▷ DataTable : " + Row.Table.TableName);
                sbLog.AppendLine("▷ Procedure : " + ProcedureName);
                if (Params != null && Params.Length > 0)
                {
                    sbLog.AppendLine("▷ PARAMETERS");

                    foreach (SqlParameter sp in Params)
                    {
                        if (sp.Value == null || sp.Value == DBNull.Value)
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = Null");
                        }
                        else
                        {
                            sbLog.AppendLine("        ParameterName : " + sp.ParameterName + "(" + sp.Size.ToString() + ") - " + sp.Direction + " = " + sp.Value.ToString());
                        }
                    }
                }

                if (Ex != null)
                {
                    ExceptionBuilder.AppendErrorLog(sbLog, Ex);
                }

                sbLog.AppendLine("");

                if (Ex == null)
                {
                    // A code of 0 or a blank user routes to the admin log.
                    if (UserID.Trim().Length > 0 && CD_CUST.Trim().ToUpper() != "0")
                    {
                        StreamManager.Writestring(SuccessLogFile, sbLog.ToString());
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
                else
                {
                    // Failures with a real user and code split on the !P! marker between procedure
                    // and fail logs.
                    if (UserID.Trim().Length > 0 && CD_CUST.Trim().ToUpper() != "0")
                    {
                        if (Ex.Message.IndexOf("!P!") >= 0)
                        {
                            StreamManager.Writestring(ProcedureLogFile, sbLog.ToString());
                        }
                        else
                        {
                            StreamManager.Writestring(FailLogFile, sbLog.ToString());
                        }
                    }
                    else
                    {
                        StreamManager.Writestring(AdminLogFile, sbLog.ToString());
                    }
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc);
            }
        }
        
        /// <summary>
        /// Saves changed rows of a compressed DataSet in one transaction without returning
        /// anything. Unlike EntryCommonOut, audit values are not stamped onto rows, deleted rows
        /// are not restored and restamped, and no output values, acceptance or copies are produced;
        /// the audit columns are only added when missing, with the caller's values as column
        /// defaults.
        /// </summary>
        public void EntryCommon(int CD_CONTRACT, string dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            // Added with the caller's values as defaults so the column check in
                            // EntryCommandSQL passes for procedures that declare audit parameters.
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Each table's rows go to their INS, UPD or DEL procedures; row states
                            // are left as they were.
                            EntryCommandSQL(CD_CONTRACT, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        // One commit for every table.
                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed form of EntryCommon; the caller's DataSet is disposed by the using block.
        /// </summary>
        public void EntryCommonNoEncoding(int CD_CONTRACT, DataSet dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        // All tables share this transaction.
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Rows are sent without stamping; values come from whatever the rows
                            // hold.
                            EntryCommandSQL(CD_CONTRACT, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Row-to-procedure dispatch like EntryCommandOut without the write-back: output values are
        /// not read, and rows keep their states because nothing is accepted. Deleted rows send the
        /// Original values they already had, since no caller here restamps them.
        /// </summary>
        private void EntryCommandSQL(int CD_CONTRACT, SqlCommand Command, DataTable Table, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            string ProcedureType = "";
            // Every T_ in the table name is removed, as in EntryCommandOut.
            string TableName = Table.TableName.Replace("T_", "");

            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Rows are processed by index in table order.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    // Rows with errors are skipped.
                    if (!Row.HasErrors)
                    {
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                // Unchanged rows are skipped without a database call.
                                continue;
                        }

                        // Declared parameters are discovered per row on a clone of the connection.
                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // A declared parameter without a column throws a NeedUpdateException
                            // message.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                // Deleted rows use their Original version.
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    // Image parameters take the byte length of the value.
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        // The result is discarded; output parameter values are not copied back in
                        // this path.
                        Command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CONTRACT, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        /// <summary>
        /// Customer-code version of EntryCommon: no stamping, no write-back, one transaction for
        /// all tables.
        /// </summary>
        public void EntryCommonByCust(string CD_CUST, string dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Rows go to their procedures with the encoded code passed for
                            // logging.
                            EntryCommandSQL(CD_CUST, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Uncompressed customer-code version of EntryCommon; the caller's DataSet is disposed by
        /// the using block.
        /// </summary>
        public void EntryCommonNoEncodingByCust(string CD_CUST, DataSet dataSet, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = dataSet)
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }

                            // Row states in the caller's tables are left unaccepted.
                            EntryCommandSQL(CD_CUST, Command, dt, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Customer-code version of EntryCommandSQL.
        /// </summary>
        private void EntryCommandSQL(string CD_CUST, SqlCommand Command, DataTable Table, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            string ProcedureType = "";
            string TableName = Table.TableName.Replace("T_", "");

            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    if (!Row.HasErrors)
                    {
                        // Added, Deleted and Modified map to INS, DEL and UPD; other states are
                        // skipped.
                        switch (Row.RowState)
                        {
                            case DataRowState.Added:
                                ProcedureType = "USP_" + TableName + "_INS";
                                break;
                            case DataRowState.Deleted:
                                ProcedureType = "USP_" + TableName + "_DEL";
                                break;
                            case DataRowState.Modified:
                                ProcedureType = "USP_" + TableName + "_UPD";
                                break;
                            default:
                                continue;
                        }

                        Params = GetSpParameterSet(Command.Connection, ProcedureType);

                        Command.CommandText = ProcedureType;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // Each declared parameter needs a same-named column.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureType + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        // Runs inside the caller's transaction; nothing is read back.
                        Command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, Row, ProcedureType, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }


        /// <summary>
        /// Sends every row of every table, whatever its state, to one caller-named procedure in a
        /// single transaction. There is no state switch: unchanged rows are sent too, and deleted
        /// rows with their Original values.
        /// </summary>
        public void EntryCommonProcedure(int CD_CONTRACT, string dataSet, string ProcedureName, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CONTRACT));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        // Every table goes through the same procedure.
                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }


                            // ProcedureName is the same for all tables, so each table must carry a
                            // column for every declared parameter.
                            EntryCommandSQLProcedure(CD_CONTRACT, Command, dt, ProcedureName, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }
        /// <summary>
        /// Customer-code version of EntryCommonProcedure.
        /// </summary>
        public void EntryCommonProcedureByCust(string CD_CUST, string dataSet, string ProcedureName, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            SqlConnection Con = null;
            SqlTransaction Tran = null;
            try
            {
                Con = new SqlConnection(GetServerInformation(CD_CUST));

                using (DataSet ds = CompressManager.DecompressDataSet(dataSet))
                {
                    using (SqlCommand Command = Con.CreateCommand())
                    {
                        Con.Open();
                        Tran = Con.BeginTransaction(isolationLevel);

                        Command.Connection = Con;
                        Command.Transaction = Tran;

                        foreach (DataTable dt in ds.Tables)
                        {
                            if (dt.Columns.IndexOf("CD_USER") < 0)
                            {
                                DataColumn dco = new DataColumn("CD_USER", typeof(string));
                                dco.DefaultValue = UserID;
                                dt.Columns.Add(dco);
                            }
                            if (dt.Columns.IndexOf("NO_IPADDRESS") < 0)
                            {
                                DataColumn dco = new DataColumn("NO_IPADDRESS", typeof(string));
                                dco.DefaultValue = IPAddress;
                                dt.Columns.Add(dco);
                            }


                            // Same procedure for every table and row.
                            EntryCommandSQLProcedure(CD_CUST, Command, dt, ProcedureName, commandTimeOut, isolationLevel, UserID, IPAddress, Form);
                        }

                        Tran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                if (Tran != null) Tran.Rollback();
                throw;
            }
            finally
            {
                DisposeAllResouces(Con, Tran);
            }
        }

        /// <summary>
        /// Runs ProcedureName once for each row without errors, in table order, using the same
        /// column-to-parameter mapping as EntryCommandOut; nothing is written back or accepted.
        /// Example: a table of 3 rows, one unchanged, one modified and one deleted, makes 3 calls,
        /// the deleted one with its Original values.
        /// </summary>
        private void EntryCommandSQLProcedure(int CD_CONTRACT, SqlCommand Command, DataTable Table, string ProcedureName, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                // Every row is visited; there is no skip by state.
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    // Only rows carrying errors are left out.
                    if (!Row.HasErrors)
                    {
                        // Discovered again for every row, even though the name never changes.
                        Params = GetSpParameterSet(Command.Connection, ProcedureName);

                        Command.CommandText = ProcedureName;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        // Each declared parameter must have a same-named column.
                        foreach (SqlParameter sp in Params)
                        {
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureName + " - " + sp.ParameterName + "]");
                            }

                            // Deleted rows supply their Original version.
                            if (Row.RowState == DataRowState.Deleted)
                            {
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                // Image parameters take the byte length of the value.
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        // Result discarded; outputs are not read back.
                        Command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CONTRACT, ex, Row, ProcedureName, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }
        /// <summary>
        /// Customer-code version of EntryCommandSQLProcedure.
        /// </summary>
        private void EntryCommandSQLProcedure(string CD_CUST, SqlCommand Command, DataTable Table, string ProcedureName, int commandTimeOut, IsolationLevel isolationLevel, string UserID, string IPAddress, string Form)
        {
            DataRow Row = null;
            SqlParameter[] Params = null;
            try
            {
                for (int i = 0; i < Table.Rows.Count; i++)
                {
                    Row = Table.Rows[i];

                    if (!Row.HasErrors)
                    {
                        // Per-row discovery of the fixed procedure.
                        Params = GetSpParameterSet(Command.Connection, ProcedureName);

                        Command.CommandText = ProcedureName;
                        Command.CommandTimeout = commandTimeOut;
                        Command.CommandType = CommandType.StoredProcedure;

                        Command.Parameters.Clear();

                        foreach (SqlParameter sp in Params)
                        {
                            // Missing columns stop the whole call.
                            if (!Table.Columns.Contains(sp.ParameterName.Substring(1)))
                            {
                                throw new Exception("NeedUpdateException [" + ProcedureName + " - " + sp.ParameterName + "]");
                            }

                            if (Row.RowState == DataRowState.Deleted)
                            {
                                sp.Value = Row[sp.ParameterName.Substring(1), DataRowVersion.Original];
                            }
                            else
                            {
                                if (sp.SqlDbType == SqlDbType.Image)
                                {
                                    byte[] imageValue = Row[sp.ParameterName.Substring(1)] as byte[];
                                    if (imageValue != null) sp.Size = imageValue.Length;
                                }
                                sp.Value = Row[sp.ParameterName.Substring(1)];
                            }
                            Command.Parameters.Add(sp);
                        }

                        // Executed inside the caller's transaction.
                        Command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(CD_CUST, ex, Row, ProcedureName, Params, UserID, IPAddress, Form);

                throw ex;
            }
        }

        #region "Private Method for paramter"

        /// <summary>
        /// Discovery without the return value, which is the form every caller here uses.
        /// </summary>
        private static SqlParameter[] GetSpParameterSet(SqlConnection Connection, string ProcedureName)
        {
            return GetSpParameterSet(Connection, ProcedureName, false);
        }

        /// <summary>
        /// Runs discovery on a clone of the connection: the clone carries the connection string but
        /// is not open and has no transaction, so DeriveParameters can run while the original
        /// connection holds a pending local transaction, which SqlClient would otherwise require
        /// the discovery command to join. The using disposes the clone afterwards.
        /// </summary>
        private static SqlParameter[] GetSpParameterSet(SqlConnection Connection, string ProcedureName, bool includeReturnValueParameter)
        {
            using (SqlConnection clonedConnection = (SqlConnection)((ICloneable)Connection).Clone())
            {
                // The clone is opened and closed inside discovery.
                return GetSpParameterSetInternal(clonedConnection, ProcedureName, includeReturnValueParameter);
            }
        }
        /// <summary>
        /// Discovery followed by a clone of each parameter.
        /// </summary>
        private static SqlParameter[] GetSpParameterSetInternal(SqlConnection connection, string spName, bool includeReturnValueParameter)
        {
            SqlParameter[] spParameters = DiscoverSpParameterSet(connection, spName, includeReturnValueParameter);

            return CloneParameters(spParameters);

        }

        private static SqlParameter[] DiscoverSpParameterSet(SqlConnection connection, string spName, bool includeReturnValueParameter)
        {
            SqlCommand cmd = new SqlCommand(spName, connection);

            cmd.CommandType = CommandType.StoredProcedure;

            connection.Open();

            // Fills cmd.Parameters from the procedure's declaration, with names, types, sizes and
            // directions.
            SqlCommandBuilder.DeriveParameters(cmd);

            connection.Close();

            if (!includeReturnValueParameter)
            {
                // Index 0 is the return value slot.
                cmd.Parameters.RemoveAt(0);
            }

            // The array shares the parameter objects still held by cmd.Parameters; CloneParameters
            // makes independent ones.
            SqlParameter[] discoveredParameters = new SqlParameter[cmd.Parameters.Count];

            cmd.Parameters.CopyTo(discoveredParameters, 0);

            foreach (SqlParameter discoveredParameter in discoveredParameters)
            {
                // DBNull is the starting value, so a parameter that is never assigned is sent as
                // NULL.
                discoveredParameter.Value = DBNull.Value;
            }
            return discoveredParameters;
        }
        /// <summary>
        /// Copies each parameter with its name, type, size, direction and value. Needed because the
        /// discovered objects still sit in cmd's collection and a SqlParameter cannot be added to a
        /// second collection; the clones can be added to the caller's command.
        /// </summary>
        private static SqlParameter[] CloneParameters(SqlParameter[] originalParameters)
        {
            SqlParameter[] clonedParameters = new SqlParameter[originalParameters.Length];

            for (int i = 0, j = originalParameters.Length; i < j; i++)
            {
                // Each clone is an independent SqlParameter with the same settings.
                clonedParameters[i] = (SqlParameter)((ICloneable)originalParameters[i]).Clone();
            }

            return clonedParameters;
        }

        #endregion
    }
}
