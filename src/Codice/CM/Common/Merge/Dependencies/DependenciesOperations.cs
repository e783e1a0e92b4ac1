/*
 * Holds a FIFO queue of merge operations and a separate list of delayed operations.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge.Dependencies
{
    public class DependenciesOperations
    {
        public Queue<Difference> Operations = new Queue<Difference>();
        public IList<Difference> DelayedOperations = new List<Difference>();
    }
}
