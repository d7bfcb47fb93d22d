// The tests change process-wide app settings and environment variables, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
