/*
 * Common base for database-provider wrappers that keep one connection, data adapter, command and
 * transaction per instance and mostly report failures through out error strings. Subclasses supply
 * the provider objects and SQL through the abstract members, while this class creates the shared
 * objects lazily on first use. Connect must run first: it asks the subclass for the connection
 * string, records the user part as the database tag, opens the connection and resets the
 * transaction defaults. BeginTransaction, Commit and Rollback work on the single stored
 * transaction, and every change to it drops the cached command so the next one is built against
 * the new transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace PlmDbLayer
{
    internal abstract class DbWrapperBase
    {
        internal string m_UserID;
        private string m_connectionString;
        /// <summary>
        /// Text between "User ID=" and ";Password" in the connection string, set by Connect and
        /// returned by GetDbTag and GetDatabaseTag.
        /// </summary>
        private string m_DbTag;
        /// <summary>
        /// The raw parameters last passed to Connect, kept as passed; protected so subclasses can
        /// read them.
        /// </summary>
        protected string _objConnParams;
        internal string m_strDbType;
        internal string m_charParamsSep;
        internal DbConnection m_conn;
        private DbDataAdapter m_adapter;
        private DbCommand m_command;
        private DbTransaction m_transaction;
        /// <summary>
        /// Defaults for the transaction handling flags, set by the constructor and Connect and read
        /// through the FLG_ properties and GetTransactionMissingParametersDefault.
        /// </summary>
        protected bool _withTransaction;
        protected bool _closeTransaction;
        protected bool _rollbackTransactionOnError;
        protected bool _closeConnection;
        internal bool FirstCallToSupportIdentitySeed;
        internal bool ZzIdIdentitySeedSupported;
        internal bool FirstCallToSupportUpdatedOnColumn;
        internal bool UpdatedOnColumnSupported;
        internal bool FirstCallToSupportSequenceOnSyncTasks;
        internal bool SequenceOnSyncTasksSupported;

        /// <summary>
        /// Provider-specific members the subclass implements; within this class only
        /// New_DbConnection, New_DbDataAdapter, the three-argument New_DbCommand,
        /// GetConnectionString and GetSQLSelectForAllTables are called.
        /// </summary>
        internal abstract DbConnection New_DbConnection(string connectionString);
        internal abstract DbDataAdapter New_DbDataAdapter();
        internal abstract DbCommand New_DbCommand(string strSqlStatement, DbConnection conn, DbTransaction tx);
        internal abstract DbCommand New_DbCommand();
        internal abstract DbParameter New_DbParameter(string strParamName, DbType tType);
        internal abstract string GetConnectionString(string objConnParams, int iMinPoolSize, int iMaxPoolSize);
        internal abstract int GetDbAutoNumber(string objConnParams, string tableName, out string strOutputError);
        internal abstract DataSet GetSchema(string strTableName, out string strOutputError);
        internal abstract bool GetSchemaForTable(string strTableName, out string xmlSchema, out string strOutputError);
        internal abstract bool GetColumnsForTable(string strTableName, out DataColumnCollection columns, out string strOutputError);
        internal abstract bool ExecuteSql(string strSqlStatement, string[] vecParametersNames, object[] vecParametersValues, DataSet objOutputRS, out int outNumberOfRowsAffected, out string strOutputError);
        internal abstract bool ExecuteSql(string strSqlStatement, string[] vecParametersNames, object[] vecParametersValues, DataSet objOutputRS, bool bForceSelect, out int outNumberOfRowsAffected, out string strOutputError);
        internal abstract bool ExecuteSql(string strSqlStatement, string[] vecParametersNames, object[] vecParametersValues, bool withTransaction, bool closeTransaction, bool rollbackTransactionOnError, bool closeConnection, DataSet objOutputRS, bool bForceSelect, out int outNumberOfRowsAffected, out string strOutputError);
        internal abstract bool ExecuteSqlSelectCount(string strSqlStatement, string[] vecParametersNames, object[] vecParametersValues, out int count, out string strOutputError);
        internal abstract bool ExecuteSqlFromDataSet(DataSet objRS, string specialInsert, string specialUpdate, string specialDelete, out int outNumberOfRowsAffected, out string strOutputError);
        internal abstract void ClearAllPools();
        internal abstract string DATE_Current();
        internal abstract string GetSQLSelectForAllTables();
        internal abstract void SetSafeTypes(DbDataAdapter adapter);
        internal abstract bool SupportIdentitySeed(out string strError);
        internal abstract bool SupportUpdatedOnColumn(out string strOutputError);
        internal abstract string SetUpdatedOnSql { get; }
        internal abstract bool SupportSequenceOnSyncTasks(out string strOutputError);

        /// <summary>
        /// Free-form string settings kept sorted by key; nothing in this class reads or writes
        /// them.
        /// </summary>
        internal readonly IDictionary<string, string> Properties = new SortedDictionary<string, string>();

        /// <summary>
        /// Sets the same defaults that Connect later restores: no transaction, close it, roll back
        /// on error, and close the connection.
        /// </summary>
        internal DbWrapperBase()
        {
            _withTransaction = false;
            _closeTransaction = true;
            _rollbackTransactionOnError = true;
            _closeConnection = true;
        }

        internal string ConnectionString
        {
            get { return m_connectionString; }
        }

        internal string GetDbTag
        {
            get { return m_DbTag; }
        }

        public DbConnection DbWrapConn
        {
            get
            {
                // Recreates the connection on demand from the string Connect stored, for instance
                // after Disconnect sets m_conn to null; an empty stored string leaves the result
                // null.
                if (m_conn == null && !"".Equals(m_connectionString))
                {
                    m_conn = New_DbConnection(m_connectionString);
                }
                return m_conn;
            }
            set { m_conn = value; }
        }

        internal DbDataAdapter DbWrapAdapter
        {
            get
            {
                // Built once and reused by every caller, so its SelectCommand is whatever the last
                // user set.
                if (m_adapter == null)
                {
                    m_adapter = New_DbDataAdapter();
                }
                return m_adapter;
            }
            set { m_adapter = value; }
        }

        internal DbCommand DbWrapCommand
        {
            get
            {
                if (m_command == null)
                {
                    // Built from the m_conn field and the current transaction rather than through
                    // DbWrapConn, so a command created before a connection exists has no
                    // connection until one is assigned.
                    m_command = New_DbCommand(null, m_conn, m_transaction);
                }
                return m_command;
            }
            set { m_command = value; }
        }

        public DbTransaction DbWrapTransaction
        {
            get { return m_transaction; }
            set
            {
                m_transaction = value;
                // Dropping the cached command makes DbWrapCommand build a new one bound to this
                // transaction; otherwise a command created earlier would keep the old or missing
                // transaction.
                DbWrapCommand = null;
            }
        }

        internal string DbSpecificParameterSeperator
        {
            get { return m_charParamsSep; }
        }

        /// <summary>
        /// Returns false with the exception text when any step throws, including the open; on
        /// success strError is null.
        /// </summary>
        internal bool Connect(string objConnParams, int iMinPoolSize, int iMaxPoolSize, out string strError)
        {
            int userIdIndex = -1;
            int passwordIndex = -1;
            try
            {
                _objConnParams = objConnParams;
                strError = null;
                // Stored before the tag is parsed, so it stays set even if the parsing or the open
                // below fails.
                m_connectionString = GetConnectionString(objConnParams, iMinPoolSize, iMaxPoolSize);
                // Only these two spellings are searched; for "Server=s;User ID=plm;Password=x" the
                // user index is 9, the password index is 20, and the tag is Substring(17, 3),
                // which is "plm".
                userIdIndex = m_connectionString.IndexOf("User ID=");
                if (userIdIndex == -1)
                {
                    userIdIndex = m_connectionString.IndexOf("USER ID=");
                }
                passwordIndex = m_connectionString.IndexOf(";Password");
                if (passwordIndex == -1)
                {
                    passwordIndex = m_connectionString.IndexOf(";PASSWORD");
                }
                // The 8 skipped characters are the length of "User ID="; if ";Password" is missing
                // or comes before the user part, the length is negative, Substring throws and
                // Connect returns false.
                m_DbTag = m_connectionString.Substring(userIdIndex + 8, passwordIndex - userIdIndex - 8);
                m_conn = New_DbConnection(m_connectionString);
                // OpenConnection rethrows a failed open, so the failure lands in the catch below.
                OpenConnection(out strError);
                m_conn.Database.ToString();
                bool withTransaction = false;
                bool closeTransaction = true;
                bool rollbackTransactionOnError = true;
                bool closeConnection = true;
                // Restores the constructor defaults, so a reconnect discards any defaults set
                // since.
                SetTransactionMissingParametersDefault(withTransaction, closeTransaction, rollbackTransactionOnError, closeConnection);
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Opens only a Closed connection; one that is already Open or in another state is left as
        /// is, a null m_conn is skipped, and open failures propagate to the caller.
        /// </summary>
        internal virtual void OpenConnection(out string strError)
        {
            strError = null;
            try
            {
                if (m_conn != null && m_conn.State == ConnectionState.Closed)
                {
                    m_conn.Open();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Closes and disposes the connection and clears m_conn so DbWrapConn builds a new one
        /// later; a non-empty strPrevError is appended after a newline, so a clean close with "E1"
        /// gives a newline followed by "E1".
        /// </summary>
        internal virtual void Disconnect(string strPrevError, out string strError)
        {
            strError = null;
            CloseConnection(strError, out strError);
            if (strPrevError != null && !"".Equals(strPrevError))
            {
                strError = strError + "\n" + strPrevError;
            }
            m_conn.Dispose();
            m_conn = null;
        }

        /// <summary>
        /// Closes only an Open connection and rethrows a close failure; when nothing else set the
        /// error, the finally block hands strPrevError back, so a successful close returns the
        /// earlier error unchanged.
        /// </summary>
        internal virtual void CloseConnection(string strPrevError, out string strError)
        {
            strError = null;
            try
            {
                if (m_conn != null && m_conn.State == ConnectionState.Open)
                {
                    m_conn.Close();
                }
            }
            catch (Exception ex)
            {
                if (strError != null && !"".Equals(strError))
                {
                    strError = strError + "\n" + strPrevError;
                }
                throw ex;
            }
            finally
            {
                if (strError == null)
                {
                    strError = strPrevError;
                }
            }
        }

        /// <summary>
        /// Matches on Type.Name, which has no namespace, so any type with one of these simple names
        /// maps the same way; anything else, such as int? whose name is "Nullable`1", falls back to
        /// DbType.Object, and strOutputError is always empty.
        /// </summary>
        internal static DbType TypeToDbType(Type type, out string strOutputError)
        {
            string typeName = type.Name;
            strOutputError = "";
            try
            {
                switch (typeName)
                {
                    case "Boolean":
                        return DbType.Boolean;
                    case "Byte":
                        return DbType.Byte;
                    // Byte arrays map to Object and Object maps to Binary; DbTypeToType reverses
                    // both, so a round trip returns the original type.
                    case "Byte[]":
                        return DbType.Object;
                    case "Char":
                        return DbType.StringFixedLength;
                    case "DateTime":
                        return DbType.DateTime;
                    case "Decimal":
                        return DbType.Decimal;
                    case "Double":
                        return DbType.Double;
                    case "Int16":
                        return DbType.Int16;
                    case "Int32":
                        return DbType.Int32;
                    case "Int64":
                        return DbType.Int64;
                    case "Object":
                        return DbType.Binary;
                    case "SByte":
                        return DbType.SByte;
                    case "Single":
                        return DbType.Single;
                    case "String":
                        return DbType.String;
                    case "UInt16":
                        return DbType.UInt16;
                    case "UInt32":
                        return DbType.UInt32;
                    case "UInt64":
                        return DbType.UInt64;
                    // DateTimeOffset is stored as DateTime, and DbTypeToType gives DateTime back,
                    // so the offset type does not survive a round trip.
                    case "DateTimeOffset":
                        return DbType.DateTime;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
            return DbType.Object;
        }

        /// <summary>
        /// Any DbType not listed, such as Guid or AnsiString, falls through to System.String;
        /// strOutputError stays null unless an exception is caught.
        /// </summary>
        internal static Type DbTypeToType(DbType type, out string strOutputError)
        {
            try
            {
                strOutputError = null;
                switch (type)
                {
                    case DbType.Binary:
                        return Type.GetType("System.Object");
                    case DbType.Byte:
                        return Type.GetType("System.Byte");
                    case DbType.Boolean:
                        return Type.GetType("System.Boolean");
                    case DbType.DateTime:
                        return Type.GetType("System.DateTime");
                    case DbType.Decimal:
                        return Type.GetType("System.Decimal");
                    case DbType.Double:
                        return Type.GetType("System.Double");
                    case DbType.Int16:
                        return Type.GetType("System.Int16");
                    case DbType.Int32:
                        return Type.GetType("System.Int32");
                    case DbType.Int64:
                        return Type.GetType("System.Int64");
                    case DbType.Object:
                        return Type.GetType("System.Byte[]");
                    case DbType.SByte:
                        return Type.GetType("System.SByte");
                    case DbType.Single:
                        return Type.GetType("System.Single");
                    case DbType.String:
                        return Type.GetType("System.String");
                    case DbType.UInt16:
                        return Type.GetType("System.UInt16");
                    case DbType.UInt32:
                        return Type.GetType("System.UInt32");
                    case DbType.UInt64:
                        return Type.GetType("System.UInt64");
                    case DbType.StringFixedLength:
                        // Fixed-length strings come back as a single Char, matching TypeToDbType's
                        // Char mapping.
                        return Type.GetType("System.Char");
                    case DbType.DateTime2:
                        return Type.GetType("System.DateTime");
                    case DbType.DateTimeOffset:
                        return Type.GetType("System.DateTime");
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                strOutputError = ex.ToString();
            }
            return Type.GetType("System.String");
        }

        /// <summary>
        /// On an error the result is false, dsTables holds an empty DataSet and strOutputError the
        /// error.
        /// </summary>
        internal bool GetAllDbTablesNames(out DataSet dsTables, out string strOutputError)
        {
            DataSet tables = new DataSet();
            bool result = false;
            strOutputError = "";
            string sql = "";
            try
            {
                sql = GetSQLSelectForAllTables();
                // Reuses the cached command and adapter, replacing the command's connection and
                // text and the adapter's SelectCommand for every later user of them.
                DbCommand command = DbWrapCommand;
                command.Connection = DbWrapConn;
                command.CommandText = sql;
                DbDataAdapter adapter = DbWrapAdapter;
                adapter.SelectCommand = command;
                // Fill opens and closes the connection itself when it is closed, and leaves an
                // open one open.
                adapter.Fill(tables);
                result = true;
            }
            catch (Exception ex)
            {
                strOutputError = ex.ToString();
            }
            dsTables = tables;
            return result;
        }

        /// <summary>
        /// Read-only views of the current defaults, changed only by the constructor, Connect and
        /// SetTransactionMissingParametersDefault.
        /// </summary>
        internal bool FLG_WithTransaction
        {
            get { return _withTransaction; }
        }

        internal bool FLG_CloseTransaction
        {
            get { return _closeTransaction; }
        }

        internal bool FLG_RollbackTransactionOnError
        {
            get { return _rollbackTransactionOnError; }
        }

        internal bool FLG_CloseConnection
        {
            get { return _closeConnection; }
        }

        /// <summary>
        /// Always returns true; it only copies the four stored flags out.
        /// </summary>
        internal bool GetTransactionMissingParametersDefault(out bool withTransaction, out bool closeTransaction, out bool rollbackTransactionOnError, out bool closeConnection)
        {
            withTransaction = _withTransaction;
            closeTransaction = _closeTransaction;
            rollbackTransactionOnError = _rollbackTransactionOnError;
            closeConnection = _closeConnection;
            return true;
        }

        /// <summary>
        /// Always returns true and stores the flags without any checks; Connect calls it to reset
        /// them.
        /// </summary>
        internal bool SetTransactionMissingParametersDefault(bool withTransaction, bool closeTransaction, bool rollbackTransactionOnError, bool closeConnection)
        {
            _withTransaction = withTransaction;
            _closeTransaction = closeTransaction;
            _rollbackTransactionOnError = rollbackTransactionOnError;
            _closeConnection = closeConnection;
            return true;
        }

        /// <summary>
        /// Calling this while a transaction is open counts as success and keeps the existing
        /// transaction, so the isolation level passed in is ignored. An exception gives false with
        /// the exception as error text.
        /// </summary>
        internal bool BeginTransaction(IsolationLevel isolationLevel, out string strOutputError)
        {
            bool result = false;
            DbTransaction transaction = null;
            DbConnection connection = null;
            strOutputError = "";
            try
            {
                transaction = DbWrapTransaction;
                if (transaction == null)
                {
                    // DbWrapConn may create the connection here but does not open it; starting a
                    // transaction on a closed connection normally throws, which the catch turns
                    // into false.
                    connection = DbWrapConn;
                    if (connection != null)
                    {
                        transaction = connection.BeginTransaction(isolationLevel);
                        // Storing it also drops the cached command, so later commands are bound to
                        // this transaction.
                        DbWrapTransaction = transaction;
                        result = true;
                    }
                    else
                    {
                        strOutputError = "PLM-0020 No Connection was found.";
                    }
                }
                else
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                strOutputError = ex.ToString();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when a stored transaction commits, after which it is cleared. Because
        /// strOutputError starts empty, a non-empty strPrevError is always appended, so a
        /// successful commit with "E1" gives a newline followed by "E1".
        /// </summary>
        internal bool Commit(string strPrevError, out string strOutputError)
        {
            bool result = false;
            DbTransaction transaction = null;
            strOutputError = "";
            try
            {
                transaction = DbWrapTransaction;
                if (transaction != null)
                {
                    transaction.Commit();
                    DbWrapTransaction = null;
                    result = true;
                }
                else
                {
                    strOutputError = "PLM-0030 No Transaction was started.";
                }
            }
            catch (InvalidOperationException)
            {
                DbWrapTransaction = null;
                result = false;
            }
            catch (Exception ex)
            {
                // The transaction stays set, so that the caller can roll it back.
                strOutputError = ex.ToString();
                result = false;
            }
            finally
            {
                if (strPrevError != null && !"".Equals(strPrevError) && strOutputError != null)
                {
                    strOutputError = strOutputError + "\n" + strPrevError;
                }
            }
            return result;
        }

        /// <summary>
        /// Rollback clears the transaction, also when it throws, so that a later BeginTransaction
        /// starts a new one; the exception is then the error, followed by any earlier error.
        /// </summary>
        internal bool Rollback(string strPrevError, out string strError)
        {
            bool result = false;
            DbTransaction transaction = null;
            strError = null;
            try
            {
                transaction = DbWrapTransaction;
                if (transaction != null)
                {
                    transaction.Rollback();
                    // Clearing also drops the cached command, so the next command is not bound to
                    // the finished transaction.
                    DbWrapTransaction = null;
                    result = true;
                }
                else
                {
                    strError = "PLM-0040 No Transaction was started.";
                }
            }
            catch (Exception ex)
            {
                DbWrapTransaction = null;
                strError = ex.ToString();
                result = false;
            }
            finally
            {
                if (strPrevError != null && !"".Equals(strPrevError) && strError != null)
                {
                    strError = strError + "\n" + strPrevError;
                }
            }
            return result;
        }

        public string GetCurrectUser()
        {
            return m_UserID;
        }

        public string GetDatabaseTag()
        {
            return m_DbTag;
        }

        /// <summary>
        /// Base defaults for subclasses that resolve procedure schemas: this method answers true,
        /// and GetSchemaNameForProcedure reports no schema by returning false with a null name.
        /// </summary>
        internal virtual bool ReadSchemaNameForProcedure()
        {
            return true;
        }

        internal virtual bool GetSchemaNameForProcedure(string routineName, out string methodSchemaName)
        {
            methodSchemaName = null;
            return false;
        }

        /// <summary>
        /// Static, so one dictionary of string-to-string dictionaries is shared by every wrapper
        /// instance and thread; ConcurrentDictionary keeps single operations on it thread-safe.
        /// </summary>
        internal static ConcurrentDictionary<string, ConcurrentDictionary<string, string>> DictAllDbProcSchemas = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
    }
}
