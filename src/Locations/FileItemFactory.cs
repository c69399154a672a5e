/*
 * Creates wrapped file and directory objects and checks file existence through virtual methods
 * that a subclass can override.
 */
using System.IO;

namespace ZalteVik.Locations
{
    public class FileItemFactory
    {
        public virtual IDirectoryInfo CreateDirectory(string path)
        {
            return new DirectoryInfoWrapper(new DirectoryInfo(path));
        }

        public virtual IFileInfo CreateFile(string path)
        {
            return new FileInfoWrapper(new FileInfo(path));
        }

        public virtual bool FileExist(string path)
        {
            return File.Exists(path);
        }
    }
}
