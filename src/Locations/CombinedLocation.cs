/*
 * Groups several child locations under one location string. Any RemainingParts assignment is
 * forwarded to every child, so they all continue from the same remaining segments.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalteVik.Locations
{
    public class CombinedLocation : ILocation
    {
        private string[] _remainingParts;

        public CombinedLocation(IEnumerable<ILocation> locations, string location)
        {
            // A null child list becomes empty, so the setter's loop never meets null.
            NextItems = locations ?? Enumerable.Empty<ILocation>();
            Location = location;
        }

        public string[] RemainingParts
        {
            get
            {
                return _remainingParts;
            }
            set
            {
                _remainingParts = value;
                foreach (var item in NextItems)
                {
                    item.RemainingParts = value;
                }
            }
        }

        public IEnumerable<ILocation> NextItems { get; private set; }

        public string Location { get; set; }
    }
}
