using Xunit;

// Tests share the per-user registry and the one Windows Forms display: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
