/*
 * Walks a tree of locations depth first and hands each updateable location's files to the executor
 * registered for its update type, adding their count to ProcessedFiles.
 */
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

        public virtual void Execute(ILocation location)
        {
            var updateableLocation = location as IUpdateableLocation;

            if (updateableLocation != null)
            {
                if (updateableLocation.Updates.Any())
                {
                    ProcessedFiles += updateableLocation.Updates.Count();

                    // The dictionary indexer throws KeyNotFoundException when no executor is
                    // registered for this type.
                    _executors[updateableLocation.Type].Execute(updateableLocation.Updates);
                }
                else
                {
                    ConsoleOutput.Instance.WriteLineDebug("Found location {0} with {1} files of type {2}", updateableLocation.Location, updateableLocation.Updates.Count(), updateableLocation.Type);
                    // An updateable location with no files ends the descent here, while one that
                    // ran its files still goes on into its NextItems.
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
