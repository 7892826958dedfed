using Xunit;

// The stand-in engine and the play-to registry are one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
