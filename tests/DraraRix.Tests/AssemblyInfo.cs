// The tests share one PostgreSQL database: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
