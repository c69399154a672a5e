/*
 * Abstracts a folder: its location, its parent, its subfolders (all or matching a pattern) and
 * files matching a pattern.
 */
using System.Collections.Generic;

namespace ZalteVik.Locations
{
    public interface IDirectoryInfo
    {
        IDirectoryInfo Parent { get; }

        IEnumerable<IDirectoryInfo> GetDirectories();

        IEnumerable<IDirectoryInfo> GetDirectories(string searchPattern);

        IEnumerable<IFileInfo> GetFiles(string searchPattern);

        string Location { get; }
    }
}
