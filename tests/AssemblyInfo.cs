using Xunit;

// The TV stand-in listens on fixed ports and the debug folder is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
