/*
 * Orders files by name with the default, culture-sensitive string comparison.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalteVik.Locations
{
    public class AlphabeticalSorter : IFileSorter
    {
        public IEnumerable<IFileInfo> Sort(IEnumerable<IFileInfo> files)
        {
            return files.OrderBy(f => f.Name);
        }
    }
}
