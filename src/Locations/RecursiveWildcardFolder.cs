/*
 * Searches a folder and every folder below it for matches to the path segments in RemainingParts.
 * NextItems lazily yields the matches found from this folder, then a new instance for each
 * subfolder with the same segments, so a walker such as Executor covers the whole tree. Matches
 * come from LocationBuilder, either for the last segment as a file pattern or for SQL and config
 * file patterns picked by the options' ActionType.
 */
using System.Collections.Generic;
using System.Linq;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    public class RecursiveWildcardFolder : ILocation
    {
        private IDirectoryInfo _directoryInfo;
        private LocationBuilder _locationBuilder;
        private Options _options;

        public RecursiveWildcardFolder(IDirectoryInfo directoryInfo, LocationBuilder locationBuilder, Options options)
        {
            _directoryInfo = directoryInfo;
            _locationBuilder = locationBuilder;
            _options = options;
        }
        
        public IEnumerable<ILocation> NextItems
        {
            get
            {
                foreach (var executableLocation in FindExecutables())
                {
                    yield return executableLocation;
                }

                foreach (var subDirectory in _directoryInfo.GetDirectories())
                {
                    // Subfolders inherit RemainingParts, so each level is tried as the base for
                    // the same segments.
                    yield return new RecursiveWildcardFolder(subDirectory, _locationBuilder, _options) { RemainingParts = RemainingParts };
                }
            }
        }

        /// <summary>
        /// This method finds items that match the 'remaining parts'
        /// </summary>
        private IEnumerable<IUpdateableLocation> FindExecutables()
        {
            var directory = _directoryInfo;
            // All segments but the last are passed to GetDirectories in turn, taking the first
            // match at each step; if one finds nothing, nothing is yielded. For {"a","b","*.sql"}
            // the search moves to a, then a/b, and matches *.sql there.
            if (RemainingParts.Length > 1)
            {
                for (int i = 0; i < RemainingParts.Length - 1; i++)
                {
                    directory = directory.GetDirectories(RemainingParts[i]).FirstOrDefault();
                    if (directory == null)
                    {
                        yield break;
                    }
                }
            }

            // With no segments, every SQL or config file allowed by ActionType in this folder
            // matches.
            if (RemainingParts.Length == 0)
            {
                foreach (var allMatching in GetAllMatching(directory))
                {
                    yield return allMatching;
                }

                yield break;
            }

            // The last segment is tried both as a file pattern and as a folder name; the first
            // matching folder contributes all its allowed files.
            string lastPart = RemainingParts[RemainingParts.Length - 1];
            var fileLocations = _locationBuilder.GetExecutableLocations(lastPart, directory);
            foreach (var fileLocation in fileLocations)
            {
                yield return fileLocation;
            }

            var matchingDirectory = directory.GetDirectories(lastPart).FirstOrDefault();
            if (matchingDirectory != null)
            {
                foreach (var allMatching in GetAllMatching(matchingDirectory))
                {
                    yield return allMatching;
                }
            }
        }

        /// <summary>
        /// Sql selects *.sql; Config selects *.xml then *.config; both flags give all three.
        /// </summary>
        private IEnumerable<IUpdateableLocation> GetAllMatching(IDirectoryInfo directory)
        {
            if (_options.ActionType.HasFlag(UpdateType.Sql))
            {
                var sqlLocations = _locationBuilder.GetExecutableLocations("*.sql", directory);
                foreach (var fileLocation in sqlLocations)
                {
                    yield return fileLocation;
                }
            }

            if (_options.ActionType.HasFlag(UpdateType.Config))
            {
                var xmlLocations = _locationBuilder.GetExecutableLocations("*.xml", directory);
                foreach (var fileLocation in xmlLocations)
                {
                    yield return fileLocation;
                }

                var configLocations = _locationBuilder.GetExecutableLocations("*.config", directory);
                foreach (var fileLocation in configLocations)
                {
                    yield return fileLocation;
                }
            }
        }

        /// <summary>
        /// Must be set before NextItems is enumerated, as FindExecutables reads its Length.
        /// </summary>
        public string[] RemainingParts { get; set; }
        
        public string Location
        {
            get { return _directoryInfo.Location; }
        }
    }
}
