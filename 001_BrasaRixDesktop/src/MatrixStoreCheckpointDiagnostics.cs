namespace BrasaRix.Desktop;

/// <summary>Résultat d'un <c>PRAGMA wal_checkpoint(PASSIVE)</c> demandé par un lot.</summary>
internal sealed record MatrixStoreCheckpointDiagnostics(
    long RecordsSincePreviousCheckpoint,
    long EstimatedWalBytes,
    int ResultCode,
    int LogFrames,
    int CheckpointedFrames,
    double ElapsedMilliseconds);
