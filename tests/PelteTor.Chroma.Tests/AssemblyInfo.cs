using Xunit;

// The root folder is process-wide: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]
