// The parts keep their state in static fields and machine folders: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
