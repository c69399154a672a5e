/*
 * Represents a .. segment. Its single next item is built from the parent of the current directory
 * with the same remaining segments, so ..\.. chains two of these nodes.
 */
using System.Collections.Generic;

namespace ZalteVik.Locations
{
    public class ParentLocation : ILocation
    {
        private IDirectoryInfo _currentDirectory;
        private LocationBuilder _locationBuilder;

        public ParentLocation(IDirectoryInfo currentDirectory, LocationBuilder locationBuilder)
        {
            _currentDirectory = currentDirectory;
            _locationBuilder = locationBuilder;
        }

        public IEnumerable<ILocation> NextItems
        {
            get
            {
                return new[] { _locationBuilder.GetNextLocation(_currentDirectory.Parent, RemainingParts) };
            }
        }

        public string[] RemainingParts { get; set; }

        public string Location
        {
            // Location reports the directory in which the .. was read, not its parent.
            get { return _currentDirectory.Location; }
        }
    }
}
