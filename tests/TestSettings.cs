using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;
using Xunit.Abstractions;

// The server keeps its configuration, datalayer and log repository in static state, so the test
// classes run one after another, and always in the same order: collections by name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.CollectionsByName", "Tests")]

namespace Tests
{
    public class CollectionsByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }
}
