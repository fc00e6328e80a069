// The parts keep process-wide state (crypto keys, settings): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
