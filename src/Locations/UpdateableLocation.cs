/*
 * Holds the update files of one type for one directory and ends a location chain, since it has no
 * next items. Updates lists the directory's files for its type, ordered by the given sorter.
 */
using System.Collections.Generic;
using System.Linq;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    public class UpdateableLocation : IUpdateableLocation
    {
        private IDirectoryInfo _directoryInfo;
        private IEnumerable<IFileInfo> _files;
        private IFileSorter _sorter;

        public UpdateableLocation(UpdateType type, IDirectoryInfo directoryInfo, IFileSorter sorter)
        {
            Type = type;

            _directoryInfo = directoryInfo;
            _sorter = sorter;
        }

        public UpdateType Type { get; private set; }

        public virtual IEnumerable<IFileInfo> Updates
        {
            get 
            {

                // Files are read and sorted on first access only and cached in _files, so this
                // instance does not see later changes on disk.
                if(_files == null)
                {
                    // The Sql type takes *.sql files; any other type takes *.config files together
                    // with *.xml files.
                    _files = this.Type == UpdateType.Sql ?
                        _directoryInfo.GetFiles("*.sql").ToList() :
                        _directoryInfo.GetFiles("*.config").Union(_directoryInfo.GetFiles("*.xml")).ToList(); // Union is there to removed duplicates
                    
                    _files = _sorter.Sort(_files).ToList();
                }

                return _files;
            }
        }


        public string[] RemainingParts { get; set; }

        public IEnumerable<ILocation> NextItems
        {
            get { return Enumerable.Empty<ILocation>(); }
        }

        public string Location
        {
            get { return _directoryInfo.Location; }
        }
    }
}
