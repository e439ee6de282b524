/*
 * Wraps one database connection chosen by a DbType and reports outcomes through state rather than
 * exceptions. Connect must be called first. For DbType.Default it builds a connection from the
 * provider and connection string of DbUtil.DatabaseHelper and opens it, while every other type
 * throws inside Connect and ends as ConnectionError. The Execute methods then run SQL text, set
 * Result to OK or AccessError and keep the exception message in Error. On failure they return 0,
 * null or an empty string. Dispose releases the open connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Quanedex.Common.Database;

namespace Quanedex.Common
{
    public class DDbConnection : IDisposable
    {
        /// <summary>
        /// Selects the branch each method takes; Connect opens a connection only for Default.
        /// </summary>
        public enum DbType
        {
            Default,
            MSSQL,
            MySQL,
            Oracle,
            Firebird,
        }

        /// <summary>
        /// Connect sets OK or ConnectionError, and the Execute methods set OK or AccessError.
        /// </summary>
        public enum Results
        {
            OK,
            ConnectionError,
            LoginError,
            AccessError
        }

        private SqlConnection sqlcon;
        private DbType db;
        private Results result;
        private string error;
        /// <summary>
        /// Captured once from DbUtil.DatabaseHelper at construction; it supplies the provider
        /// factory and the connection string.
        /// </summary>
        private readonly IDatabase _dbHelper;

        public DDbConnection()
            : this(DbType.Default)
        {
        }

        /// <summary>
        /// Only stores the type; no connection exists until Connect runs.
        /// </summary>
        public DDbConnection(DbType dbType)
        {
            db = dbType;
            _dbHelper = DbUtil.DatabaseHelper;
        }

        /// <summary>
        /// Set by Connect for Default; it is null before Connect and after Dispose.
        /// </summary>
        public DbConnection BaseConnection { get; private set; }

        /// <summary>The outcome of the last call, and the message of its error.</summary>
        public Results Result => result;

        public string Error => error;

        /// <summary>
        /// Any exception, including a failed Open, is swallowed and turns into false with Result
        /// set to ConnectionError. Error is not updated here, so it may still hold a message from
        /// an earlier call.
        /// </summary>
        public bool Connect(int company)
        {
            try
            {
                switch (db)
                {
                    case DbType.Default:
                        BaseConnection = _dbHelper.GetProvider().CreateConnection();
                        BaseConnection.ConnectionString = _dbHelper.ConnectionString;
                        BaseConnection.Open();
                        break;
                    case DbType.MSSQL:
                    default:
                        throw new NotSupportedException();
                }

                // Reached only after Open has succeeded, so OK means the connection is open.
                result = Results.OK;
            }
            catch
            {
                result = Results.ConnectionError;
            }

            return result == Results.OK;
        }

        /// <summary>
        /// Returns the affected row count reported by the provider. On failure it returns 0, so a
        /// caller must check Result to tell an error apart from a statement that touched no rows.
        /// </summary>
        public int ExecuteNonQuery(string command)
        {
            int affected = 0;
            try
            {
                switch (db)
                {
                    case DbType.Default:
                        // The command is disposed after it runs, while the connection stays open
                        // for later calls.
                        using (var cmd = BaseConnection.CreateCommand())
                        {
                            cmd.Connection = BaseConnection;
                            cmd.CommandText = command;
                            affected = cmd.ExecuteNonQuery();
                        }

                        break;
                    case DbType.MSSQL:
                        affected = new SqlCommand(command, sqlcon).ExecuteNonQuery();
                        break;
                    case DbType.MySQL:
                    case DbType.Oracle:
                        throw new NotSupportedException();
                }

                result = Results.OK;
                return affected;
            }
            catch (Exception e)
            {
                // Errors are caught and turned into AccessError with the message kept, so callers
                // learn of failure through Result and Error.
                result = Results.AccessError;
                error = e.Message;
                return 0;
            }
        }

        /// <summary>
        /// Fills a new DataSet with every result set the command yields, for example one table per
        /// SELECT. It returns null on failure.
        /// </summary>
        public DataSet ExecuteQuery(string command)
        {
            var ds = new DataSet();

            try
            {
                switch (db)
                {
                    case DbType.Default:
                        // The adapter and the command come from the same provider factory as the
                        // connection, so their types match it.
                        var provider = _dbHelper.GetProvider();
                        using (var da = provider.CreateDataAdapter())
                        using (var cmd = provider.CreateCommand())
                        {
                            cmd.CommandText = command;
                            cmd.Connection = BaseConnection;
                            da.SelectCommand = cmd;
                            da.Fill(ds);
                        }
                        break;
                    case DbType.MSSQL:
                        new SqlDataAdapter(command, sqlcon).Fill(ds);
                        break;
                    case DbType.MySQL:
                    case DbType.Oracle:
                        throw new NotSupportedException();
                }

                result = Results.OK;
                return ds;
            }
            catch (Exception e)
            {
                result = Results.AccessError;
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text. SQL NULL or an empty result gives
        /// null, while an error gives an empty string, so null and "" mean different things to
        /// callers.
        /// </summary>
        public string ExecuteQueryString(string command)
        {
            try
            {
                object val;
                switch (db)
                {
                    case DbType.Default:
                        using (var cmd = BaseConnection.CreateCommand())
                        {
                            cmd.Connection = BaseConnection;
                            cmd.CommandText = command;
                            val = cmd.ExecuteScalar();
                        }
                        break;
                    case DbType.MSSQL:
                        val = new SqlCommand(command, sqlcon).ExecuteScalar();
                        break;
                    case DbType.MySQL:
                    case DbType.Oracle:
                        throw new NotSupportedException();
                    default:
                        val = null;
                        break;
                }

                // This local shadows the field, so the status below is written through
                // this.result.
                var result = val == null || val == DBNull.Value ? null : val.ToString();

                this.result = Results.OK;
                return result;
            }
            catch (Exception e)
            {
                result = Results.AccessError;
                error = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Releases the connection that belongs to the current type and sets it to null, so a
        /// second call finds nothing to release.
        /// </summary>
        public void Dispose()
        {
            switch (db)
            {
                case DbType.Default:
                    if (BaseConnection != null)
                    {
                        BaseConnection.Dispose();
                        BaseConnection = null;
                    }

                    break;
                case DbType.MSSQL:
                    if (sqlcon != null)
                    {
                        sqlcon.Dispose();
                        sqlcon = null;
                    }

                    break;
                case DbType.MySQL:
                case DbType.Oracle:
                    // Nothing is opened for these types, so there is nothing to release.
                    break;
            }

            // Cleared for every type, so BaseConnection reads null after Dispose whatever db
            // holds.
            BaseConnection = null;
        }
    }
}
