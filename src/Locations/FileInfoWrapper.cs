/*
 * Adapts a FileInfo to IFileInfo, passing the name, the full path and read access straight through
 * to the wrapped file.
 */
using System.IO;

namespace ZalteVik.Locations
{
    public class FileInfoWrapper : IFileInfo
    {
        private FileInfo _fileInfo;

        public FileInfoWrapper(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
        }

        public string Name
        {
            get { return _fileInfo.Name; }
        }

        public string FullName
        {
            get { return _fileInfo.FullName; }
        }

        public Stream OpenRead()
        {
            return _fileInfo.OpenRead();
        }
    }
}
