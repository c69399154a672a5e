/*
 * Runs one deployment from parsed options. It may pause for a debugger, then points the
 * DataDirectory substitution at the site's App_Data folder and checks that the site configuration
 * file exists. Next it narrows the requested actions to those the configuration allows and builds
 * a start location from the location pattern. Last, it hands that location to an executor wired
 * with SQL and config executers. Filtering writes the narrowed set back into options.ActionType,
 * on the same Options instance that ParsePattern and Execute later receive.
 */
using ZalteVik.Common;
using ZalteVik.Locations;
using ZalteVik.Sql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace ZalteVik
{
    public class Deploy
    {
        public const string ZalteVikAllowedActions = "ZalteVikAllowedActions";

        /// <summary>
        /// Returns 1 when no configuration path comes back and 0 otherwise, including when
        /// filtering leaves UpdateType.None. A missing configuration file surfaces as a
        /// ValidationErrorException thrown by ValidateWebConfig.
        /// </summary>
        public int Run(Options options)
        {
            HandleAttachToDebug(options);

            // Set before any database work, since connection strings using |DataDirectory| are
            // resolved against this AppDomain value.
            SetDataDirectory(options);

            var theWebConfigPath = ValidateWebConfig(options);

            if (theWebConfigPath == null)
            {
                return 1;
            }

            var updateType = HandleActionType(options, theWebConfigPath);

            if (updateType == UpdateType.None)
            {
                ConsoleOutput.Instance.WriteLineInfo("Nothing to do, exiting..");

                return 0;
            }

            var startPosition = ParsePattern(options);

            Execute(options, startPosition);
            return 0;
        }

        #region Methods

        /// <summary>
        /// Only the Sql and Config executers are registered. After Execute returns, the Executor's
        /// ProcessedFiles count picks the closing message.
        /// </summary>
        protected virtual void Execute(Options options, ILocation startPosition)
        {
            var updateTypeFactory = new UpdateTypeFactory(options);

            var updateExecuters = new Dictionary<UpdateType, IUpdateExecuter>();

            updateExecuters[UpdateType.Sql] = updateTypeFactory.GetExecutor(UpdateType.Sql);
            updateExecuters[UpdateType.Config] = updateTypeFactory.GetExecutor(UpdateType.Config);

            var executor = new Executor(updateExecuters);
            executor.Execute(startPosition);

            if (executor.ProcessedFiles == 0)
            {
                ConsoleOutput.Instance.WriteLineInfo("Found no files to process");
            }
            else
            {
                ConsoleOutput.Instance.WriteLineDebug("Processed {0} files", executor.ProcessedFiles);
            }
        }

        /// <summary>
        /// Any SortOrder other than "alphabetical", compared case-insensitively, selects version
        /// ordering. One FileItemFactory instance is shared by the sorter and the builder.
        /// </summary>
        protected virtual ILocation ParsePattern(Options options)
        {
            var fileItemFactory = new FileItemFactory();
            IFileSorter sorter;
            if (options.SortOrder.Equals("alphabetical", StringComparison.OrdinalIgnoreCase))
            {
                sorter = new AlphabeticalSorter();
            }
            else
            {
                sorter = new VersionSorter(options, fileItemFactory);
            }

            var builder = new LocationBuilder(fileItemFactory, sorter, options);
            return builder.ParseStartLocation(options.LocationPattern);
        }

        protected virtual string ValidateWebConfig(Options options)
        {
            // Path.Combine returns ConfigName unchanged when it is rooted, so an absolute config
            // name ignores SitePath.
            string theWebConfigPath = Path.Combine(options.SitePath, options.ConfigName);
            if (!File.Exists(theWebConfigPath))
            {
                throw new ValidationErrorException(string.Format("Could not find a configuration file at:  '{0}'", theWebConfigPath));
            }

            return theWebConfigPath;
        }

        /// <summary>
        /// ForceAction must be boolean text, or bool.Parse throws FormatException. When it is false
        /// and the config carries the allowed-actions setting, the request is intersected with that
        /// setting. When the setting is absent, the request passes through unchanged.
        /// </summary>
        protected virtual UpdateType HandleActionType(Options options, string theWebConfigPath)
        {
            if (!bool.Parse(options.ForceAction))
            {
                var webConfigUpdateType = ReadAllowedActionsFromConfig(theWebConfigPath);

                if (webConfigUpdateType.HasValue)
                {
                    options.ActionType = FilterAllowedActions(webConfigUpdateType.Value, options.ActionType);
                }
            }

            return options.ActionType;
        }

        /// <summary>
        /// Intersects flag by flag over every named UpdateType member. For example, a request of
        /// Sql and Config against a setting of Sql yields Sql and logs Config as refused. A
        /// zero-valued member passes both HasFlag tests and adds nothing.
        /// </summary>
        protected virtual UpdateType FilterAllowedActions(UpdateType valueFromWebConfig, UpdateType valueFromCommandArg)
        {
            UpdateType updateType = UpdateType.None;
            var allUpdateTypes = Enum.GetNames(typeof (UpdateType));
            foreach (string updateTypeString in allUpdateTypes)
            {
                UpdateType currentUpdateType = (UpdateType) Enum.Parse(typeof (UpdateType), updateTypeString, true);

                if (valueFromCommandArg.HasFlag(currentUpdateType))
                {
                    if (valueFromWebConfig.HasFlag(currentUpdateType))
                    {
                        updateType |= currentUpdateType;
                    }
                    else
                    {
                        ConsoleOutput.Instance.WriteLineDebug("The action " + updateTypeString + " is not allowed according to configuration setting " + ZalteVikAllowedActions + " found in the site config file. Change the value to enable this action (" + currentUpdateType + ") or use the command line switch -f to ignore this configuration setting.");
                    }
                }
            }

            return updateType;
        }

        protected virtual void SetDataDirectory(Options options)
        {
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(options.SitePath, "App_Data"));
        }

        /// <summary>
        /// Reads the file through an exe-configuration map, so any path can be opened as a
        /// standalone configuration. A missing key returns null. Parsing ignores case and accepts
        /// comma-separated names such as "Sql, Config", which are combined into one value.
        /// Unparsable text throws ArgumentException.
        /// </summary>
        protected virtual UpdateType? ReadAllowedActionsFromConfig(string theWebConfigPath)
        {
            ExeConfigurationFileMap configurationFileMap = new ExeConfigurationFileMap();
            configurationFileMap.ExeConfigFilename = theWebConfigPath;
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(configurationFileMap, ConfigurationUserLevel.None);
            var deployAllowedActions = configuration.AppSettings.Settings[ZalteVikAllowedActions];
            if (deployAllowedActions != null)
            {
                UpdateType updateType;
                if (Enum.TryParse(deployAllowedActions.Value, true, out updateType))
                {
                    return updateType;
                }

                throw new ArgumentException("Failed to parse the update type from config");
            }

            return null;
        }

        /// <summary>
        /// Text that is not a boolean counts as false. When it is true, the failed assertion is
        /// handled by the registered trace listeners.
        /// </summary>
        protected virtual void HandleAttachToDebug(Options options)
        {
            bool attachDebugging;
            bool.TryParse(options.AttachDebugging, out attachDebugging);
            if (attachDebugging)
                Trace.Assert(false, "You can now attach me to debugger");
        }

        #endregion
    }
}
