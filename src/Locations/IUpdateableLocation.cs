using System.Collections.Generic;
using ZalteVik.Common;

namespace ZalteVik.Locations
{
    /// <summary>
    /// A location holding update files of one type.
    /// </summary>
    public interface IUpdateableLocation : ILocation
    {
        UpdateType Type { get; }

        IEnumerable<IFileInfo> Updates { get; }
    }
}
