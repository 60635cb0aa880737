// The hub keeps its settings in one AppConfig instance and its connections in static managers, so its tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
