using System.Collections.Generic;
using System.Linq;
using ZalteVik.Locations;

namespace ZalteVik.Common
{
    public class Executor
    {
        private IDictionary<UpdateType, IUpdateExecuter> _executors;

        public Executor(IDictionary<UpdateType, IUpdateExecuter> executors)
        {
            _executors = executors;
        }

        public int ProcessedFiles { get; set; }

        /// <summary>
        /// Depth-first walk. A location with updates runs them and then still descends; an
        /// updateable location with none stops here.
        /// </summary>
        public virtual void Execute(ILocation location)
        {
            var location1 = location as IUpdateableLocation;

            if (location1 != null)
            {
                if (location1.Updates.Any())
                {
                    // The count accumulates across every Execute call on this instance and is
                    // never reset here.
                    ProcessedFiles += location1.Updates.Count();

                    // Throws KeyNotFoundException if no executor was registered for this update
                    // type.
                    IUpdateExecuter e = _executors[location1.Type];
                    e.Execute(location1.Updates);
                }
                else
                {
                    ConsoleOutput.Instance.WriteLineDebug("Found location {0} with {1} files of type {2}", location1.Location, location1.Updates.Count(), location1.Type);
                    return;
                }

            }

            foreach (var nextItem in location.NextItems)
            {
                Execute(nextItem);
            }
        }
    }
}
