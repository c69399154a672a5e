/*
 * Turns a backslash-separated path pattern into a chain of ILocation nodes. ParseStartLocation
 * picks the start directory and strips the root, and GetNextLocation then consumes one segment at
 * a time. Each node it creates keeps the rest of the segments in RemainingParts and calls back
 * into this builder when its NextItems are read. When no segments remain, the result is a
 * CombinedLocation of UpdateableLocations for the action types enabled in Options; a final
 * StaticFolder segment is matched to files through GetExecutableLocations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    public class LocationBuilder
    {
        private FileItemFactory _fileItemFactory;
        private IFileSorter _sorter;
        private Options _options;

        public LocationBuilder(FileItemFactory fileItemFactory, IFileSorter sorter, Options options)
        {
            _fileItemFactory = fileItemFactory;
            _sorter = sorter;
            _options = options;
        }

        public virtual ILocation ParseStartLocation(string pattern)
        {
            var isRooted = Path.IsPathRooted(pattern);
            // A rooted pattern starts from its own root, and anything else starts from the
            // process's current directory.
            var startDirectory = isRooted ? _fileItemFactory.CreateDirectory(Path.GetPathRoot(pattern)) : _fileItemFactory.CreateDirectory(Environment.CurrentDirectory);

            // Only backslashes separate segments here. For example, C:\a\*\b gives C:, a, *, b,
            // and ..\tools gives .., tools. A null or empty pattern gives no segments, so the
            // start directory itself becomes the updateable location.
            var remainingPattern = string.IsNullOrEmpty(pattern) ? 
                new string[] { } : 
                pattern.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            // A UNC path such as \\server\share\a splits into server, share, a; both server and
            // share belong to the root, so two parts are skipped, while another rooted path skips
            // the parts of its root: C: for C:\a, none for \a, whose root is only a separator.
            var remainingParts = IsUncPath(pattern) ?
                remainingPattern.Skip(2).ToArray() :
                isRooted ?
                    remainingPattern.Skip(Path.GetPathRoot(pattern).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length).ToArray() :
                    remainingPattern;

            return GetNextLocation(startDirectory, remainingParts);
        }

        public virtual ILocation GetNextLocation(IDirectoryInfo directoryInfo, string[] remainingPart)
        {
            if (remainingPart == null || remainingPart.Length == 0)
                return GenerateUpdateableLocation(directoryInfo);

            var folder = remainingPart[0];

            ILocation location = null;
            // For example, with the segments a, *, b, the segment a becomes a StaticFolder
            // carrying *, b; reading its NextItems later consumes * in the same way.
            switch (folder)
            {
                case "..":
                    location = new ParentLocation(directoryInfo, this);
                    break;
                case "*":
                    location = new WildcardFolder(directoryInfo, this);
                    break;
                case "**":

                    // Only the segments after ** are checked, so * may appear before it, and a
                    // later plain name such as tools is still allowed.
                    ValidateNoMoreWildCardFolders(remainingPart.Skip(1).ToArray());

                    location = new RecursiveWildcardFolder(directoryInfo, this, _options);
                    break;
                default:
                    // Should be a specific directory
                    location = new StaticFolder(folder, directoryInfo, this);
                    break;
            }

            location.RemainingParts = remainingPart.Skip(1).ToArray();
            return location;
        }

        private void ValidateNoMoreWildCardFolders(string[] remainingParts)
        {
            if (remainingParts.Any(p => p.Equals("*") || p.Equals("**")))
            {
                throw new ValidationErrorException("It is not allowed to have any more wildcard folders after a recursive wildcard ('**') folder");
            }
        }

        public virtual ILocation GenerateUpdateableLocation(IDirectoryInfo directoryInfo)
        {
            var locations = new List<ILocation>();

            // Each enabled flag adds one UpdateableLocation for this directory: two for
            // sql,config, one for sql or config alone, and none if neither flag is set.
            if (_options.ActionType.HasFlag(UpdateType.Config))
            {
                locations.Add(new UpdateableLocation(UpdateType.Config, directoryInfo, _sorter));
            }
            if (_options.ActionType.HasFlag(UpdateType.Sql))
            {
                locations.Add(new UpdateableLocation(UpdateType.Sql, directoryInfo, _sorter));
            }

            return new CombinedLocation(locations, directoryInfo.Location);
        }


        public virtual IEnumerable<IUpdateableLocation> GetExecutableLocations(string fileName, IDirectoryInfo directoryInfo)
        {
            // Ok, this is messy. we want to sort all files in the FileLocations collection
            var locations = new List<FileLocation>();

            // fileName is used as a search pattern, so it may match one file or many. Files are
            // sorted before they are split by type, so each type keeps the sorter's order.
            foreach(var file in _sorter.Sort(directoryInfo.GetFiles(fileName)))
            {
                var extension = Path.GetExtension(file.Name);

                // Extensions are compared ignoring case, and .sql is tested first. Files with any
                // other extension, or whose action type is not enabled, are left out.
                if(ShouldRunSql(extension))
                {
                    locations.Add(new FileLocation(UpdateType.Sql, file));
                }
                else if (ShouldRunConfig(extension))
                {
                    locations.Add(new FileLocation(UpdateType.Config, file));
                }
            }

            return locations;
        }


        private bool ShouldRunSql(string extension)
        {
            return ".sql".Equals(extension, StringComparison.OrdinalIgnoreCase) && _options.ActionType.HasFlag(UpdateType.Sql);
        }

        private bool ShouldRunConfig(string extension)
        {
            return (".config".Equals(extension, StringComparison.OrdinalIgnoreCase) || 
				".xml".Equals(extension, StringComparison.OrdinalIgnoreCase))
				&& _options.ActionType.HasFlag(UpdateType.Config);
        }

        private bool IsUncPath(string path)
        {
            if(string.IsNullOrEmpty(path))
                return false;

            try
            {
                // Uri rejects a relative path such as ..\a with UriFormatException, which is
                // caught and treated as not UNC; \\server\share\a parses with IsUnc true.
                return new Uri(path).IsUnc;
            }
            catch (UriFormatException)
            {
            }

            return false;
        }
    }
}
