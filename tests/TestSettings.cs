using Xunit;

// The server keeps its configuration, datalayer and log repository in static state, so the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
