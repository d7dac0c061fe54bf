using Xunit;

// Players share one named turn and the stand-in plays in real time: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
