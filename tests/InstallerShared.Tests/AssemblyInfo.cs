using Xunit;

// The tests share process-wide state (environment variables, the registry, certificate stores, the
// stand-ins' state folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
