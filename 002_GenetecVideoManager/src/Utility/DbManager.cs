/*
 * Wraps one SqlConnection and one SqlCommand per instance to run stored procedures or SQL text
 * against SQL Server. A caller adds parameters to the shared command, then calls one Execute
 * method with the procedure name or query. That method opens the connection if needed, runs the
 * command, logs any exception and reports failure through a false or null result instead of
 * throwing, then clears the parameter list. The connection is closed after each call unless a
 * transaction started by BeginTransaction is pending. Because every call reuses the same command
 * and parameter list, calls on one instance have to run one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace GenetecVideoManager.Utility
{
    public class DbManager
    {
        /// <summary>
        /// Used to build _sc in both constructors.
        /// </summary>
        protected string _strConnString;
        protected SqlConnection _sc;
        protected SqlCommand _sComm;
        /// <summary>
        /// Set by BeginTransaction and reset to null by CommitTransaction and RollbackTransaction;
        /// while it is non-null, the Execute methods leave the connection open.
        /// </summary>
        protected SqlTransaction _st;
        
        private Logger _logger;

        /// <summary>
        /// Forwards to the shared command, so a value set here stays in effect for every later call
        /// until it is changed; both constructors default it to StoredProcedure.
        /// </summary>
        public CommandType CommandType
        {
            get { return _sComm.CommandType; }
            set { _sComm.CommandType = value; }
        }

        public DbManager()
        {
            // The connection is only constructed here, not opened; the Execute methods and
            // BeginTransaction open it when they need it.
            this._strConnString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];
            this._sc = new SqlConnection(this._strConnString);
            this._sComm = _sc.CreateCommand();
            this._sComm.CommandType = CommandType.StoredProcedure;
            this._st = null;

            this._logger = Logger.Instance;
        }

        public DbManager(string strConnString)
        {
            this._strConnString = strConnString;
            this._sc = new SqlConnection(this._strConnString);
            this._sComm = _sc.CreateCommand();
            this._sComm.CommandType = CommandType.StoredProcedure;
            this._st = null;

            this._logger = Logger.Instance;
        }

        /// <summary>
        /// Sets the command timeout. In 0, infinite time.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        public void SetTimeout(Int32 timeout)
        {
            if (_sComm != null)
            {
                // Applies to every later call on this instance, since the same command is reused.
                _sComm.CommandTimeout = timeout;
            }
        }
        /// <summary>
        /// Treats two DBNull values as equal and DBNull against any other value as unequal;
        /// otherwise uses Equals, so a boxed int 5 matches another int 5 but not a long 5.
        /// </summary>
        private static bool ColumnEqual(Object A, Object B)
        {
            if (A == DBNull.Value && B == DBNull.Value)
                return true;
            if (A == DBNull.Value || B == DBNull.Value )
                return false;
            return (A.Equals(B));
        }

        /// <summary>
        /// Builds a one-column table of the distinct values of FieldName. Select with an empty
        /// filter and FieldName as the sort returns every row ordered by that column, so equal
        /// values sit next to each other and comparing with the previous kept value is enough. For
        /// the values 3, 1, 3 the rows come back as 1, 3, 3 and the result holds 1 and 3.
        /// </summary>
        public static DataTable SelectDistinct(string TableName, DataTable SourceTable, string FieldName)
        {
            DataTable dt = new DataTable(TableName);
            dt.Columns.Add(FieldName, SourceTable.Columns[FieldName].DataType);

            object LastValue = null;
            foreach (DataRow dr in SourceTable.Select("", FieldName))
            {
                // LastValue is null only before the first row, so the first value is always kept;
                // DBNull.Value is not null, so a database null is compared like any other value.
                if (LastValue == null || !(ColumnEqual(LastValue, dr[FieldName])))
                {
                    LastValue = dr[FieldName];
                    dt.Rows.Add(new object[] { LastValue });
                }
            }
            return dt;
        }

        public bool ExecuteScalar(string strQuery, ref int iRet)
        {
            bool bRet = true;

            try
            {
                _sComm.CommandText = strQuery;
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();

                // Convert.ToInt32 turns a null result, as when no row comes back, into 0, while a
                // DBNull or non-numeric value throws and the method returns false. On failure iRet
                // is left unchanged.
                iRet = Convert.ToInt32(_sComm.ExecuteScalar());
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                // Closing here matters because the next call opens the same connection again, and
                // Open throws on a connection that is already open. Inside a transaction the
                // connection stays open until CommitTransaction or RollbackTransaction.
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
                // Runs even after a failure, so parameters added for this call never carry over to
                // the next one.
                _sComm.Parameters.Clear();
            }

            return bRet;
        }

        public void AddParameter(string paramName, object paramValue, ParameterDirection parameterDirection)
        {
            // This constructor infers the SQL type from the runtime type of paramValue.
            SqlParameter parameter = new SqlParameter(paramName, paramValue);
            parameter.Direction = parameterDirection;
            _sComm.Parameters.Add(parameter);
        }

        public void AddParameter(SqlParameter parameter, ParameterDirection parameterDirection)
        {
            parameter.Direction = parameterDirection;
            _sComm.Parameters.Add(parameter);
        }


        public void AddParameter(string paramName, object paramValue)
        {
            // Shortcut that fixes the direction to Input.
            AddParameter(paramName, paramValue, ParameterDirection.Input);
        }

        /// <param name="size"> indicates the size of the parameter. In case of creating a new variable char(4) - size = 4</param>
        public void AddParameter(string paramName, object paramValue, SqlDbType type, int? size)
        {
            // The size is passed only when the caller supplies one; otherwise the parameter is
            // created from its name and type alone.
            SqlParameter parameter = null;
            if (size.HasValue)
            {
                parameter = new SqlParameter(paramName, type, size.Value);
            }
            else
            {
                parameter = new SqlParameter(paramName, type);
            }
            parameter.Value = paramValue;

            try
            {
                // A failure to add is logged and swallowed, so the following Execute call runs
                // without this parameter.
                _sComm.Parameters.Add(parameter);
            }
            catch(Exception e)
            {
                _logger.Warning("error on AddParameter ", null, e);
            }
        }

        public DataTable ExecuteQuery(string strQuery)
        {
            DataTable dt = null;
            DataSet ds = new DataSet();
            bool bRet = true;

            // Uses whatever CommandType is currently set, which is StoredProcedure unless it was
            // changed, so strQuery is then taken as a procedure name.
            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                // Fill finds the connection already open and leaves it open, so the finally block
                // below still decides whether to close it.
                var adapter = new SqlDataAdapter(_sComm);
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
            }

            // Only the first result set is returned; on failure the method returns null.
            if (bRet)
                dt = ds.Tables[0];

            // Unlike ExecuteScalar, this clear is outside finally, but it still runs because every
            // exception above is caught.
            _sComm.Parameters.Clear();

            return dt;
        }

        public DataTable ExecuteQueryText(string strQuery)
        {
            DataTable dt = null;
            DataSet ds = new DataSet();
            bool bRet = true;

            _sComm.CommandText = strQuery;
            // Switches the shared command to Text and leaves it there, so later calls on this
            // instance also run as Text until CommandType is set back.
            _sComm.CommandType = CommandType.Text;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                var adapter = new SqlDataAdapter(_sComm);
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
            }

            if (bRet)
                dt = ds.Tables[0];

            _sComm.Parameters.Clear();

            return dt;
        }

        public DataTable ExecuteQueryWithPrepare(string strQuery)
        {
            DataTable dt = null;
            DataSet ds = new DataSet();
            bool bRet = true;

            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                // Prepare runs on the open connection before the adapter executes the command.
                _sComm.Prepare();
                var adapter = new SqlDataAdapter(_sComm);
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
            }

            if (bRet)
                dt = ds.Tables[0];

            _sComm.Parameters.Clear();

            return dt;
        }

        public bool ExecuteNonQuery(string strQuery)
        {
            bool bRet = true;

            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                _sComm.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
                _sComm.Parameters.Clear();
            }
            return bRet;
        }

        public bool ExecuteNonQuery(string strQuery, ref int affectedRows)
        {
            bool bRet = true;
            // Reset first so that a failed call reports 0. SqlCommand.ExecuteNonQuery itself gives
            // -1 for statements other than INSERT, UPDATE and DELETE.
            affectedRows = 0;

            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                affectedRows = _sComm.ExecuteNonQuery();
                
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
                _sComm.Parameters.Clear();
            }
            return bRet;
        }

        public bool ExecuteNonQueryWithPrepare(string strQuery)
        {
            bool bRet = true;

            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                _sComm.Prepare();
                _sComm.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
                _sComm.Parameters.Clear();
            }
            return bRet;
        }

        /// <summary>
        /// The keys of vParameters name parameters that were added before the call. After
        /// execution, each one's current value, such as an output value, is read into a new
        /// dictionary, which then replaces the caller's reference.
        /// </summary>
        public bool ExecuteNonQueryWithPrepareAndOutputParameters(string strQuery, ref Dictionary<string, object> vParameters)
        {
            bool bRet = true;

            _sComm.CommandText = strQuery;

            try
            {
                if (_sc.State != ConnectionState.Open)
                    _sc.Open();
                _sComm.Prepare();
                _sComm.ExecuteNonQuery();

                if (vParameters != null)
                {
                    Dictionary<string, object> ovParameters = new Dictionary<string, object>();

                    foreach (KeyValuePair<string, object> param in vParameters)
                    {
                        string name = param.Key;
                        // A key that matches no added parameter makes this indexer throw. The call
                        // then returns false and vParameters still refers to the caller's original
                        // dictionary, because the swap happens only after the loop.
                        object value = _sComm.Parameters[name].Value;

                        ovParameters.Add(name, value);
                    }

                    vParameters = ovParameters;
                }
            }
            catch (Exception e)
            {
                _logger.Warning("error executing the query " + strQuery.ToUpper(), null, e);
                bRet = false;
            }
            finally
            {
                if (_sc.State == ConnectionState.Open && _st == null)
                    _sc.Close();
                _sComm.Parameters.Clear();
            }
            return bRet;
        }

        /// <summary>
        /// Opens the connection, which the Execute calls then keep open for the transaction until
        /// CommitTransaction or RollbackTransaction closes it. A failing Open throws to the caller.
        /// </summary>
        public bool BeginTransaction()
        {
            if (_sc.State != ConnectionState.Open)
                _sc.Open();
            if (_sc.State == ConnectionState.Open)
            {
                _st = _sc.BeginTransaction();
                // Attaching the transaction to the shared command makes every later Execute call
                // on this instance part of it.
                _sComm.Transaction = _st;
                return true;
            }
            return false;
        }

        public bool CommitTransaction()
        {
            bool bRet = true;

            // Without a pending transaction nothing happens and the result is false.
            if (_st != null)
            {
                try
                {
                    _st.Commit();
                }
                catch (Exception e)
                {
                    _logger.Warning("error on CommitTransaction", null, e);
                    bRet = false;
                }
                // Cleared and closed even when Commit failed, so the instance can start a new
                // transaction or run plain calls afterwards.
                _st = null;
                _sComm.Transaction = null;
                _sc.Close();
            }
            else
            {
                bRet = false;
            }
            return bRet;
        }

        public void RollbackTransaction()
        {
            if (_st != null)
            {
                try
                {
                    _st.Rollback();
                }
                catch
                {
                }
                // Any Rollback error is ignored above; the state is then reset and the connection
                // closed, as in CommitTransaction.
                _st = null;
                _sComm.Transaction = null;
                _sc.Close();
            }
        }
    }
}
