// Tests share the process environment, the current language and the culture, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
