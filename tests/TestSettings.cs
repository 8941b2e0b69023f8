using Xunit;

// The tests share the machine's registry, named kernel objects and the stand-ins' state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
