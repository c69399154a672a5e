/*
 * Wraps one file as an updateable location of a fixed update type: the file is its only update, it
 * has no child locations, and its location is the file's full name.
 */
using System.Collections.Generic;
using System.Linq;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    public class FileLocation : IUpdateableLocation, ILocation
    {
        private UpdateType _type;
        private IFileInfo _file;

        public FileLocation(UpdateType type, IFileInfo file)
        {
            _type = type;
            _file = file;
        }

        public UpdateType Type
        {
            get { return _type; }
        }

        public IEnumerable<IFileInfo> Updates
        {
            get { return new[] { _file }; }
        }

        public string[] RemainingParts { get; set; }

        public IEnumerable<ILocation> NextItems
        {
            get { return Enumerable.Empty<ILocation>(); }
        }

        public string Location
        {
            get { return _file.FullName; }
            // Assignments are ignored.
            set { }
        }
    }
}
