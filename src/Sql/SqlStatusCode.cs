namespace ZalteVik.Sql
{
    /// <summary>
    /// The first column a validation query returns: whether the script runs, is skipped or stops
    /// the run.
    /// </summary>
    public enum SqlStatusCode
    {
        Invalid = -1,
        AlreadyInstalled = 0,
        Valid = 1
    }
}
