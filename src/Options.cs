/*
 * Describes the command-line arguments, which the CommandLine library parses through the Option
 * attribute on each property. Every value, including flags and numbers, is kept as a string with a
 * string default and is converted where it is used; Debug, for instance, goes through
 * Boolean.Parse in Program. ActionType is the one value parsed here: it turns the Action text into
 * UpdateType flags on first read, and LocationBuilder tests those flags with HasFlag.
 */
using System;
using CommandLine;
using CommandLine.Text;
using ZalteVik.Common;

namespace ZalteVik
{
    public class Options
    {
        /// <summary>
        /// LocationBuilder splits this value on backslashes only; .., * and ** segments become
        /// parent, wildcard and recursive wildcard locations.
        /// </summary>
        [Option('p', "pattern", Required = true, HelpText = "Search pattern for input files to actions, can be relative as '..\\..\\*\\tools\\epiupdates' or absolute like 'C:\\EPiServer\\epiupdates'. Files with extension sql, config or xml will be executed(given an action that permits it). Files should be named as the assembly version it was introduced in. The pattern can also be a path to a single file.")]
        public string LocationPattern { get; set; }

        [Option('s', "sitepath", Required = true, HelpText = "Location of site and configuration files", Default = "")]
        public string SitePath { get; set; }

        [Option('n', "configname", Required = false, HelpText = "Name of the root configuration file to apply config transformations to", Default = "web.config")]
        public string ConfigName { get; set; }

        [Option('c', "connectionstringname", Required = false, HelpText = "Name of connection string to be able to connect to a database when running sql scripts", Default = "")]
        public string ConnectionStringName { get; set; }

        [Option('b', "connectionstring", Required = false, HelpText = "Connection string to be able to connect to a database when running sql scripts", Default = "")]
        public string ConnectionString { get; set; }

        [Option('e', "providername", Required = false, HelpText = "ProviderName to be able to connect to a database when running sql scripts", Default = "System.Data.SqlClient")]
        public string ProviderName { get; set; }

        /// <summary>
        /// This is kept as text like every other option here, so the default 30 is a string.
        /// </summary>
        [Option('m', "commandtimeout", Required = false, HelpText = "The wait time before terminating the attempt to execute a command", Default = "30")]
        public string CommandTimeout { get; set; }

        [Option("attachdebug", Required = false, HelpText = "Help to attach debugger before the application started", Default = "false")]
        public string AttachDebugging { get; set; }

        [Option('a', "action", Required = false, HelpText = "Defines which action that should be performed. Valid options are: 'sql' to run only sql scripts, 'config' to run only config transformations or 'sql,config' to run both sql and config", Default = "sql,config")]
        public string Action { get; set; }


        [Option('v', "validation", Required = false, HelpText = "Defines if validation before execution of action is required (currently only sql scripts supports this by a prefix in the file)", Default = "true")]
        public string Validation { get; set; }

        [Option('f', "forceaction", Required = false, HelpText = "If an app setting of name 'ZalteVikAllowedActions' is found in the configuration file it may limit allowed actions, this setting can force an action even if not allowed.", Default = "false")]
        public string ForceAction { get; set; }

        [Option('t', "transaction", Required = false, HelpText = "Create a sql transaction, by default is true", Default = "true")]
        public string Transaction { get; set; }

        [Option('o', "order", Required = false, HelpText = "Specifies which sorting that should be used for files, default is sort by version. Supported values are 'version' or 'alphabetical'", Default = "version")]
        public string SortOrder { get; set; }

        [Option('d', "Debug", Required = false, HelpText = "Echo message to output console", Default = "false")]
        public string Debug { get; set; }

        /// <summary>
        /// Null until ActionType is first read or set; after that it holds the resolved value.
        /// </summary>
        private UpdateType? _updateType;

        public UpdateType ActionType
        {
            get 
            {
                // Action is parsed only once, so changing Action after the first read does not
                // change ActionType.
                if (!_updateType.HasValue)
                {
                    _updateType = ResolveType(Action);
                }

                return _updateType.Value;
            }
            // Setting ActionType directly bypasses Action entirely, because the getter parses only
            // while _updateType is empty.
            internal set { _updateType = value; }
        }

        private UpdateType ResolveType(string action)
        {
            UpdateType type;
            // Parsing ignores case and accepts comma-separated names, which are OR-ed together, so
            // sql,config yields both flags. A null or unknown name fails and raises the
            // ArgumentException below.
            if (!Enum.TryParse(action, true, out type))
            {
                throw new ArgumentException("Allowed actions are 'sql', 'config' or 'sql,config'");
            }

            return type;
        }
    }
}
