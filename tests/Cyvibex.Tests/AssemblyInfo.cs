using Xunit;

// The app keeps its state in statics (the engine stand-in's scene, Settings, the lesson list), as Unity
// scripts do, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
