using Xunit;

// Form1 and MIN keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
