using System;

namespace ZalteVik.Common
{
    /// <summary>
    /// The actions a run can perform; "sql,config" parses into both flags.
    /// </summary>
    [Flags]
    public enum UpdateType
    {
        None = 0,
        Sql = 1,
        Config = 2
    }
}
