/*
 * The product keeps its configuration, state, history and licence in one machine-wide data folder,
 * so tests that run the engine or the service must not run at the same time.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
