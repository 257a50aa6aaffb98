namespace BrasaRix.Desktop;

/// <summary>Projection mémoire et disque du dépôt matriciel après une génération candidate.</summary>
internal sealed record MatrixStoreMemoryPlan(
    long AvailableMemoryBytes,
    long WorkingBytes,
    int OriginBlockCount,
    int AppendCellCount,
    long EstimatedDiskBytes,
    long AvailableDiskBytes,
    long SqliteWriterCacheBytes,
    long CombinedWorkingBytes);
