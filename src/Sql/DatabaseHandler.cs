using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml;
using ZalteVik.Common;
using ZalteVik.Config;

namespace ZalteVik.Sql
{
    /// <summary>
    /// Handles database connections etc, should handle retries when detecting that database is busy etc
    /// </summary>
    public class DatabaseHandler : IDisposable
    {
        const int NumberOfRetries = 3;
        const int RetrySleep = 3000;
        private ConnectionStringSettings _connectionStringSettings;
        private DbConnection _conn;
        private DbTransaction _trans;
        private string _configPath;
        private string _connectionStringName;
        private string _connectionString;
        private string _providerName = "System.Data.SqlClient"; //just a default
        private bool _shouldRunUnderTransaction;

        public DatabaseHandler(string configPath, string connectionStringName, bool inTransaction)
        {
            _configPath = configPath;
            _connectionStringName = connectionStringName;
            _shouldRunUnderTransaction = inTransaction;
        }

        public DatabaseHandler(string connectionString, bool inTransaction, string providerName)
        {
            _connectionString = connectionString;
            _shouldRunUnderTransaction = inTransaction;
            // An empty provider name keeps the SqlClient default.
            _providerName = !string.IsNullOrEmpty(providerName) ? providerName : _providerName;
        }

        public ConnectionStringSettings ConnectionStringSettings
        {
            // The lookup is cached after the first non-null result. A null result is looked up
            // again on every access, and the setter bypasses the lookup.
            get { return _connectionStringSettings ?? (_connectionStringSettings = GetConnectionStringSetting()); }
            set { _connectionStringSettings = value; }
        }

        /// <summary>
        /// returns the connection string setting from the web.config or the connection string set in the constructor
        /// </summary>
        /// <returns></returns>
        protected virtual ConnectionStringSettings GetConnectionStringSetting()
        {
            // This throws only when neither source was given. An empty name with a config path
            // ends with null.
            if (string.IsNullOrEmpty(_configPath) && string.IsNullOrEmpty(_connectionString))
                throw new ArgumentNullException("missing configPath or connectionstring");

            // A configured name takes precedence. If no entry matches, null is returned without
            // falling back to a direct connection string.
            if (!string.IsNullOrEmpty(_connectionStringName))
            {
                var configFile = new ConfigMerger(_configPath);
                configFile.LoadConfigSourceFiles();
                return configFile.WebConfig.SelectNodes("/configuration/connectionStrings/add")
                    .Cast<XmlNode>()
                    .Where(x => string.Equals(x.Attributes["name"].Value, _connectionStringName, StringComparison.OrdinalIgnoreCase))
                    .Select(x =>
                        new ConnectionStringSettings(
                            x.Attributes["name"].Value,
                            x.Attributes["connectionString"].Value,
                            x.Attributes["providerName"] != null ? x.Attributes["providerName"].Value : _providerName))
                    .FirstOrDefault();
            }
            
            if (!string.IsNullOrEmpty(_connectionString))
            {
                return new ConnectionStringSettings("my", _connectionString, _providerName);
            }
                
            return null;
        }

        /// <summary>
        /// Helper method to write out all connection strings found in specified configuration file (uses /configuration/connectionStrings/add as xpath)
        /// </summary>
        public virtual void PrintConnectionStrings()
        {
            var configMerger = new ConfigMerger(_configPath);
            configMerger.LoadConfigSourceFiles();

            var strings = configMerger.WebConfig.SelectNodes("/configuration/connectionStrings/add");
            if (strings == null || strings.Count == 0)
            {
                ConsoleOutput.Instance.WriteLineDebug("No connection strings found in configuration file (under /configuration/connectionStrings/add)");
                return;
            }

            var conns = new System.Collections.Generic.List<string>();
            for (var i = 0; i < strings.Count; i++)
            {
                // Entries without a name attribute are skipped.
                if (strings[i].Attributes["name"] != null)
                {
                    conns.Add(strings[i].Attributes["name"].Value);
                }
            }

            ConsoleOutput.Instance.WriteLineDebug("The following connection strings was found in the configuration file: " + string.Join(", ", conns));
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public virtual void OpenConnection()
        {
            try
            {
                if (_conn == null)
                {
                    _conn = GetConnection();
                }
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                }
            }
            catch (Exception)
            {
                // The failed connection is disposed and cleared so the next OpenConnection builds
                // a new one instead of reusing a broken one.
                if (_conn != null)
                {
                    _conn.Dispose();
                    _conn = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public virtual void CloseConnection()
        {
            if (_conn == null)
            {
                return;
            }
            // An open connection commits any pending transaction before closing.
            if (_conn.State != ConnectionState.Closed)
            {
                CommitTransaction();
                _conn.Close();
            }
            else
            {
                _conn.Dispose();
            }
            _conn = null;
        }

        /// <summary>
        /// A transaction that has already completed reports a null Connection, so it counts as
        /// absent too.
        /// </summary>
        protected bool IsNoTransaction { get { return _trans == null || _trans.Connection == null; } }

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        public void BeginTransaction()
        {
            // This does nothing when the handler was built without a transaction or one is already
            // active, so repeated calls share one transaction.
            if (IsNoTransaction && _shouldRunUnderTransaction)
            {
                OpenConnection();
                _trans = _conn.BeginTransaction();
            }
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void CommitTransaction()
        {
            if (IsNoTransaction)
                return;
            _trans.Commit();
            _trans = null;
        }

        /// <summary>
        /// Roll-back the given transaction
        /// </summary>
        public void RollbackTransaction()
        {
            if (IsNoTransaction)
                return;
            _trans.Rollback();
            _trans = null;
        }

        /// <summary>
        /// Used when creating a command
        /// </summary>
        public int CommandTimeout { get; set; }


        /// <summary>
        /// Create a command with the given SQL
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public virtual DbCommand CreateCommand(string commandText)
        {
            OpenConnection();
            var cmd = _conn.CreateCommand();
            cmd.CommandText = commandText;
            // Zero or negative keeps the provider's own command timeout.
            if (CommandTimeout > 0)
            {
                cmd.CommandTimeout = CommandTimeout;
            }
            // Commands join the active transaction so they commit or roll back with it.
            if (_trans != null)
            {
                cmd.Transaction = _trans;
            }
            return cmd;
        }

        protected virtual T ExecuteWithRetry<T>(Func<T> f)
        {
            for (int attempt = 0; attempt <= NumberOfRetries; attempt++)
            {
                try
                {
                    var t = f.Invoke();
                    if (attempt > 0)
                        ConsoleOutput.Instance.WriteLineInfo("Database operation succeeded on retry {0}", attempt);
                    return t;
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    // On the last attempt the original exception is rethrown unchanged.
                    if (attempt == NumberOfRetries)
                        throw;

                    ConsoleOutput.Instance.WriteLineInfo("Database operation failed, will do retry {0} of {1} [{2}]", attempt + 1, NumberOfRetries, ex.Message);
                    // The wait grows with each attempt: no wait before the first retry, then 3000
                    // ms, then 6000 ms. With NumberOfRetries = 3 there are at most four attempts
                    // in all.
                    System.Threading.Thread.Sleep(RetrySleep * attempt); // every retry will last longer
                }
            }
            return default(T);
        }

        protected virtual DbConnection GetConnection()
        {
            var providerFactory = System.Data.Common.DbProviderFactories.GetFactory(ConnectionStringSettings.ProviderName);
            // The connection is opened inside the retry, so OpenConnection finds it already open
            // and does not call Open again.
            return _conn = ExecuteWithRetry(() =>
            {
                var conn = providerFactory.CreateConnection();
                try
                {
                    conn.ConnectionString = ConnectionStringSettings.ConnectionString;
                    conn.Open(); //open so DataAdapter will not close connection, we do want to close it ourselves
                }
                catch
                {
                    // A failed attempt's connection is released before the retry makes a new one.
                    conn.Dispose();
                    throw;
                }
                return conn;
            }
            );
        }

        /// <summary>
        /// General purpose method to run database related operations (for example applying sql update scripts)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="f">code that should run in a transaction</param>
        /// <param name="commit">flag to tell if operation should be commited automatically after its done or not</param>
        /// <returns></returns>
        public T Execute<T>(Func<T> f, bool commit)
        {
            try
            {
                OpenConnection();
                BeginTransaction();

                var result = f.Invoke();

                // With commit false the transaction stays open. A later CloseConnection commits
                // it, while Dispose rolls it back.
                if (commit)
                    CommitTransaction();

                return result;
            }
            catch (Exception)
            {
                // On any failure the work is rolled back and the connection dropped. A later call
                // opens a fresh connection.
                RollbackTransaction();
                CloseConnection();
                throw;
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) { return; }

            // Rollback must come first, because CloseConnection would otherwise commit a
            // transaction left open by Execute(f, false).
            RollbackTransaction();
            CloseConnection();
        }
    }
}
