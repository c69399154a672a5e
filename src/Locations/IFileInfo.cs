/*
 * Abstracts a file by its names and a stream for reading it.
 */
using System.IO;

namespace ZalteVik.Locations
{
    public interface IFileInfo
    {
        string Name { get; }

        string FullName { get; }

        Stream OpenRead();
    }
}
