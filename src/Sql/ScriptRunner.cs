/*
 * Runs SQL script files against a database. For each file it reads an optional validation query at
 * the top, runs it to learn whether the script is valid, already installed or invalid, then
 * executes the script in batches split on GO lines. The DatabaseHandler is created lazily on first
 * access, from a named connection string in the site config or from an explicit connection string.
 * Database calls go through its Execute wrapper. An invalid script throws and stops the remaining
 * files; an already installed one is skipped.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using ZalteVik.Common;
using ZalteVik.Locations;

namespace ZalteVik.Sql
{
    public class ScriptRunner : IUpdateExecuter
    {
        #region Constants

        /// <summary>
        /// Some SQL statements can't be run the first time since meta data changes however the 
        /// second time will work, eg. view depends on columns in a table that has changed, etc.
        /// </summary>
        private const int NumberOfRetries = 3;

        #endregion

        #region Fields

        private Options _options;
        private DatabaseHandler _databaseHandler;

        #endregion

        #region Properties

        /// <summary>
        /// The first get builds the handler and applies the timeout. A handler assigned beforehand
        /// skips both and keeps its own settings.
        /// </summary>
        public DatabaseHandler DatabaseHandler
        {
            get
            {
                if (_databaseHandler == null)
                {
                    SetConnectionString();
                    SetCommandTimeout();
                }
                return _databaseHandler;
            }
            set
            {
                _databaseHandler = value;
            }
        }

        /// <summary>
        /// A CommandTimeout that is not an integer leaves the handler's default in place.
        /// </summary>
        private void SetCommandTimeout()
        {
            int commandTimeout;
            if (int.TryParse(_options.CommandTimeout, out commandTimeout))
            {
                _databaseHandler.CommandTimeout = commandTimeout;
            }
        }

        /// <summary>
        /// A non-empty ConnectionStringName takes precedence over ConnectionString. Transaction
        /// must be boolean text, or bool.Parse throws.
        /// </summary>
        private void SetConnectionString()
        {
            if (!string.IsNullOrEmpty(_options.ConnectionStringName))
            {
                _databaseHandler = new DatabaseHandler(Path.Combine(_options.SitePath, _options.ConfigName), _options.ConnectionStringName, bool.Parse(_options.Transaction));
            }
            else
            {
                // else we are using an explicit connectionstring
                _databaseHandler = new DatabaseHandler(_options.ConnectionString, bool.Parse(_options.Transaction), _options.ProviderName);
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Only Options and SitePath are checked here. Connection settings are checked when Execute
        /// first touches DatabaseHandler.
        /// </summary>
        public ScriptRunner(Options options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("Missing Options");
            }

            if (string.IsNullOrEmpty(options.SitePath))
            {
                throw new ArgumentNullException("Missing SitePath");
            }

            _options = options;
        }

        #endregion

        #region Methods

        /// <summary>
        /// When no connection string settings are resolved, the available connection strings are
        /// printed and nothing runs, so a bad name is reported rather than thrown. Validation stays
        /// required when its option is not boolean text.
        /// </summary>
        public virtual void Execute(IEnumerable<IFileInfo> files)
        {
            bool requiresValidation;
            if (this.DatabaseHandler.ConnectionStringSettings == null)
            {
                if (!string.IsNullOrEmpty(_options.ConnectionStringName))
                {
                    ConsoleOutput.Instance.WriteLineInfo("Cannot find connectionstringname " + _options.ConnectionStringName + " in configuration file");
                    this.DatabaseHandler.PrintConnectionStrings();
                    return;
                }
                else
                {
                    if (string.IsNullOrEmpty(_options.ConnectionString))
                    {
                        ConsoleOutput.Instance.WriteLineInfo("Missing connectionstring ");
                        this.DatabaseHandler.PrintConnectionStrings();
                        return;
                    }
                }
            }

            if (!bool.TryParse(_options.Validation, out requiresValidation))
            {
                requiresValidation = true;
            }

            //Execute scripts on resources
            DatabaseHandler.Execute(
                () =>
                {
                    ExecuteScripts(files, requiresValidation);
                    return true;
                }, true);
        }

        /// <summary>
        /// Returns null when the parser finds no validation query, and the caller decides whether
        /// that is acceptable. The parser reads from the given reader, so the reader's position
        /// afterwards depends on what the parser consumed.
        /// </summary>
        public virtual SqlValidationStatus ValidateScript(StreamReader stream)
        {
            var parser = new ScriptValidatorParser(stream);
            var validateCommandText = parser.GetValidationQuery();
            if (validateCommandText == null)
            {
                return null;
            }

            return GetSqlValidationStatus(validateCommandText);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Accumulates non-empty lines and sends a batch whenever a line is exactly GO after
        /// trimming, in any case, or when the stream ends. For example, the lines "CREATE TABLE t
        /// (a int)", "go" and "INSERT INTO t VALUES (1)" give two commands. A line such as "GO 5"
        /// is not a separator. Whitespace-only lines are kept and empty ones are dropped.
        /// </summary>
        private void ExecuteScript(StreamReader stream)
        {
            StringBuilder sqlStatement = new StringBuilder();

            string sqlLine = String.Empty;
            while (sqlLine != null)
            {
                sqlLine = stream.ReadLine();

                if (sqlLine == null || String.Compare(sqlLine.Trim().ToUpper(), "GO") == 0)
                {
                    // Consecutive GO lines or a trailing GO send nothing, because an empty batch
                    // is skipped.
                    if (sqlStatement.Length > 0)
                    {
                        DatabaseHandler.Execute(
                            () =>
                                {
                                    using (var cmd = this.DatabaseHandler.CreateCommand(sqlStatement.ToString()))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    return true;
                                }, 
                             false);
                        sqlStatement = new StringBuilder();
                    }
                }
                else
                {
                    if (sqlLine.Length > 0)
                    {
                        // Do not execute line by line due to charset issue in MySQL, so store the SQL statement
                        sqlStatement.Append(sqlLine);
                        sqlStatement.Append("\r\n");
                    }
                }
            }
        }

        private void ExecuteScripts(IEnumerable<IFileInfo> files, bool requiresValidation)
        {
            foreach (var fileInfo in files)
            {
                ConsoleOutput.Instance.WriteLineInfo("Processing {0}", fileInfo.FullName);

                using (var fileStream = fileInfo.OpenRead())
                {
                    // Detects the encoding from a byte order mark.
                    StreamReader stream = new StreamReader(fileStream, true);

                    //Validate script
                    var validationResult = ValidateScript(stream);
                    // Without a validation section, a required validation becomes Invalid and
                    // throws below. Otherwise the script runs. The stream is rewound and a new
                    // reader is made because the parser has already consumed text and the old
                    // reader has buffered it.
                    if (validationResult == null)
                    {
                        validationResult = new SqlValidationStatus
                        {
                            StatusCode = requiresValidation ? SqlStatusCode.Invalid : SqlStatusCode.Valid,
                            StatusString = requiresValidation ? "Missing validation section in beginning of SQL script" : ""
                        };
                        fileStream.Seek(0, SeekOrigin.Begin);
                        stream = new StreamReader(fileStream, true);
                    }

                    // When a validation section was found, the reader is not rewound, so execution
                    // continues from where the parser left it.
                    switch (validationResult.StatusCode)
                    {
                        case SqlStatusCode.Valid:
                            ConsoleOutput.Instance.WriteLineDebug("Running script {0}", fileInfo.Name);
                            ExecuteScript(stream);
                            break;
                        case SqlStatusCode.Invalid:
                            throw new InvalidOperationException(string.Format("Failed to execute script because validation failed: {0} [{1}]", validationResult.StatusString, fileInfo.Name));
                        case SqlStatusCode.AlreadyInstalled:
                        default:
                            break;
                    }

                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// The first column is unboxed straight to int, so it must be a 32-bit integer; a bigint or
        /// smallint column throws InvalidCastException. Its value must match one of the three
        /// checked SqlStatusCode members. The optional second column becomes the message, or null
        /// if it is not a string. A query that returns no rows throws.
        /// </summary>
        private SqlValidationStatus GetSqlValidationStatus(string commandText)
        {
            if (string.IsNullOrEmpty(commandText))
            {
                throw new ArgumentNullException("commandText");
            }

            return DatabaseHandler.Execute(() =>
            {
                using (var validateCmd = this.DatabaseHandler.CreateCommand(commandText))
                using (var reader = validateCmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        int statusCodeValue = (int)reader[0];
                        if (statusCodeValue != (int)SqlStatusCode.Valid && statusCodeValue != (int)SqlStatusCode.AlreadyInstalled && statusCodeValue != (int)SqlStatusCode.Invalid)
                        {
                            throw new ArgumentNullException("Validating query did not return a valid status code, this number should be either -1, 0 or 1. There query was:\n\r" + commandText);
                        }
                        var statusString = reader.FieldCount > 1 ? reader[1] as string : null;
                        ConsoleOutput.Instance.WriteLineDebug("Script validation: {0} - {1}", statusCodeValue, statusString ?? "");
                        return new SqlValidationStatus
                        {
                            StatusCode = (SqlStatusCode)statusCodeValue,
                            StatusString = statusString
                        };
                    }
                    else
                    {
                        throw new ArgumentNullException("Validating query did not return any rows. There query was:\n\r" + commandText);
                    }
                }
            }, false);
        }

        #endregion
    }
}
