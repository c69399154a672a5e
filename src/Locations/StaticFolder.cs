/*
 * Represents a named path segment, resolved again each time NextItems is read. The name is used as
 * a pattern to find matching subdirectories, and on the last segment also matching files, with
 * validation errors when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    public class StaticFolder : ILocation
    {
        private IDirectoryInfo _directoryInfo;
        private LocationBuilder _locationBuilder;

        public StaticFolder(string staticFolder, IDirectoryInfo directoryInfo, LocationBuilder locationBuilder)
        {
            _directoryInfo = directoryInfo;
            _locationBuilder = locationBuilder;
            Name = staticFolder;
        }

        public IEnumerable<ILocation> NextItems
        { 
            get
            {
                // Name is passed to the file system as a search pattern, so a segment such as v*
                // may match several directories.
                var childDirectories = _directoryInfo.GetDirectories(Name);

                var locations = new List<ILocation>();
                foreach (var info in childDirectories)
                {
                    locations.Add(_locationBuilder.GetNextLocation(info, RemainingParts));
                }

                // On the last segment the name may refer to files as well as directories, so both
                // kinds are gathered; the files end up in one CombinedLocation named after the
                // segment.
                if (RemainingParts.Length == 0)
                {
                    var executableLocations = _locationBuilder.GetExecutableLocations(Name, _directoryInfo);

                    // A name containing * that matches nothing is not an error; an empty
                    // CombinedLocation is added instead.
                    if (Name.IndexOf('*') == -1 && locations.Count == 0 && executableLocations.Count() == 0)
                    {
                        throw new ValidationErrorException(string.Format("Could not find either file or directory named '{0}'", Name));
                    }

                    locations.Add(new CombinedLocation(executableLocations, Name));
                }
                else if (locations.Count == 0)
                {
                    // When segments are still to come, at least one directory must match, even for
                    // a name containing *.
                    throw new ValidationErrorException(string.Format("Directory does not exist: '{0}'", Path.Combine(_directoryInfo.Location, Name)));
                }

                return locations;
            }
        }

        public string Name { get; private set; }
        public string[] RemainingParts { get; set; }

        public string Location
        {
            get { return _directoryInfo.Location; }
        }
    }
}
