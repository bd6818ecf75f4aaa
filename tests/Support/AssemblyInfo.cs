using Xunit;

// The mediator, the logger and the simulated devices are process-wide, as in the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
