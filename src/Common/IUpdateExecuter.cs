using System.Collections.Generic;
using ZalteVik.Locations;

namespace ZalteVik.Common
{
    /// <summary>
    /// Applies one type of update files, in the order given.
    /// </summary>
    public interface IUpdateExecuter
    {
        void Execute(IEnumerable<IFileInfo> files);
    }
}
