/*
 * Adapts a System.IO DirectoryInfo to IDirectoryInfo so the location classes can walk directories
 * and list files through an interface. Every child directory, parent or file it hands out is
 * wrapped again, in DirectoryInfoWrapper or FileInfoWrapper.
 */
using System.Collections.Generic;
using System.IO;

namespace ZalteVik.Locations
{
    public class DirectoryInfoWrapper : IDirectoryInfo
    {
        private DirectoryInfo _directoryInfo;

        public DirectoryInfoWrapper(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
            // Name is copied once here and can be reassigned later; it is not read back from the
            // wrapped directory.
            Name = directoryInfo.Name;
        }

        public IDirectoryInfo Parent
        {
            get { return new DirectoryInfoWrapper(_directoryInfo.Parent); }
        }

        public IEnumerable<IDirectoryInfo> GetDirectories()
        {
            // Enumeration is lazy: directories are read and wrapped only as the caller iterates,
            // and each new iteration queries the file system again.
            foreach (var directory in _directoryInfo.EnumerateDirectories())
            {
                yield return new DirectoryInfoWrapper(directory);
            }
        }

        public IEnumerable<IDirectoryInfo> GetDirectories(string searchPattern)
        {
            foreach (var directory in _directoryInfo.EnumerateDirectories(searchPattern))
            {
                yield return new DirectoryInfoWrapper(directory);
            }
        }

        public IEnumerable<IFileInfo> GetFiles(string searchPattern)
        {
            foreach(var file in _directoryInfo.EnumerateFiles(searchPattern))
            {
                yield return new FileInfoWrapper(file);
            }
        }

        public string Location
        {
            get { return _directoryInfo.FullName; }
        }

        public string Name { get; set; }
    }
}
