// The device tests share the current directory (the simulated machine), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
