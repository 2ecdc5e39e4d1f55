using Xunit;

// The libraries keep static state (the log, the AES key, ZipClass.isSkip, the restore events,
// the device notification), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
