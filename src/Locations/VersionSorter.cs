/*
 * Orders script files by the version number in each file name, using an insertion sort into a
 * list. File names are parsed only when the location pattern does not name an existing file; that
 * check is computed once and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalteVik.Locations
{
    public class VersionSorter : IFileSorter
    {
        private Options _options;
        private FileItemFactory _fileItemFactory;
        private bool? _isFilePath;

        public VersionSorter(Options options, FileItemFactory fileItemFactory)
        {
            _options = options;
            _fileItemFactory = fileItemFactory;
        }

        /// <summary>
        /// Each item goes before the first entry with a strictly greater version, so equal versions
        /// keep their input order. For example, 1.0.sql, 1.10.sql and 1.2.sql sort as 1.0, 1.2,
        /// 1.10, because Version compares each component numerically. A name such as "1" fails
        /// Version.TryParse, which needs at least major and minor parts, and throws.
        /// </summary>
        public virtual IEnumerable<IFileInfo> Sort(IEnumerable<IFileInfo> files)
        {
            var tempList = new List<SortItem>();

            foreach (var fileInfo in files)
            {
                Version realVersion = null;

                if (!IsFilePath && !Version.TryParse(Path.GetFileNameWithoutExtension(fileInfo.Name), out realVersion))
                {
                    throw new ArgumentException("File name must be a valid version number: " + fileInfo.FullName);
                }

                var item = new SortItem() { File = fileInfo, Version = realVersion };

                bool insert = false;

                for (int i = 0; i < tempList.Count; i++)
                {
                    if (item.Version.CompareTo(tempList[i].Version) < 0)
                    {
                        tempList.Insert(i, item);
                        insert = true;
                        break;
                    }
                }

                if (!insert)
                {
                    tempList.Add(item);
                }
            }

            return tempList.Select(s => s.File);
        }

        /// <summary>
        /// Cached after the first read, so later changes to LocationPattern or to the file system
        /// are not seen by this instance.
        /// </summary>
        private bool IsFilePath
        {
            get
            {
                if (!_isFilePath.HasValue)
                {
                    bool isPathRooted = Path.IsPathRooted(_options.LocationPattern);
                    // A relative pattern is resolved against the current working directory, as
                    // LocationBuilder resolves it.
                    string path = isPathRooted ? _options.LocationPattern : Path.Combine(Environment.CurrentDirectory, _options.LocationPattern);
                    _isFilePath = _fileItemFactory.FileExist(path);
                }

                return _isFilePath.Value;
            }
        }

        private class SortItem
        {
            public Version Version { get; set; }
            public IFileInfo File { get; set; }
        }
    }
}
