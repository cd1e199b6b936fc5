using Xunit;

// ByteWriteStream.Instance, ByteReadStream.Instance and StreamFile's root path are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
