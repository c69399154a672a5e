/*
 * Returns the given files rearranged into some order.
 */
using System.Collections.Generic;

namespace ZalteVik.Locations
{
    public interface IFileSorter
    {
        IEnumerable<IFileInfo> Sort(IEnumerable<IFileInfo> files);
    }
}
