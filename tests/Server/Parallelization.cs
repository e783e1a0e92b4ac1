// The server keeps its configuration, data layer, logging and temp path in process-wide state
// (ServerConf, Datalayer, log4net, TempPath), so the tests of this assembly run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
