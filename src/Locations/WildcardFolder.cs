/*
 * Represents a * segment. Each subdirectory of the current directory is passed to the builder with
 * the remaining segments, producing one next item per subdirectory.
 */
using System.Collections.Generic;

namespace ZalteVik.Locations
{
    public class WildcardFolder : ILocation
    {
        private IDirectoryInfo _directoryInfo;
        private LocationBuilder _locationBuilder;

        public WildcardFolder(IDirectoryInfo directoryInfo, LocationBuilder locationBuilder)
        {
            _directoryInfo = directoryInfo;
            _locationBuilder = locationBuilder;
        }

        public IEnumerable<ILocation> NextItems
        {
            get
            {
                // This is lazy and rebuilt on each enumeration. A directory with no subdirectories
                // yields nothing, and no error is raised, unlike in StaticFolder.
                foreach (var directory in _directoryInfo.GetDirectories())
                {
                    yield return _locationBuilder.GetNextLocation(directory, RemainingParts);
                }
            }
        }

        public string[] RemainingParts { get; set; }

        public string Location
        {
            get { return _directoryInfo.Location; }
        }
    }
}
