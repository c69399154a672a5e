using System.Collections.Generic;

namespace ZalteVik.Locations
{
    /// <summary>
    /// One step of a parsed pattern; RemainingParts holds the segments still to resolve.
    /// </summary>
    public interface ILocation
    {
        IEnumerable<ILocation> NextItems { get; }

        string[] RemainingParts { get; set; }

        string Location { get; }
    }
}
