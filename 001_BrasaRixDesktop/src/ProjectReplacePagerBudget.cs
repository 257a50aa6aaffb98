using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// A larger SQLite page cache for one whole-project replacement connection, sized from the memory
/// the machine and the process can spare: min(physical, commit - retention) / 32, at most 128 MiB.
/// </summary>
internal static class ProjectReplacePagerBudget
{
    internal const int MinimumKiB = 2049;
    internal const int MaximumKiB = 131072;

    /// <summary>0 means "keep SQLite's default": unknown metrics or 2048 KiB or less of allowance.</summary>
    internal static int CalculateCacheKiB(long physicalAvailableBytes, long commitLimitBytes, long retainedBytes)
    {
        if (physicalAvailableBytes <= 0 || commitLimitBytes <= 0 || retainedBytes < 0 || retainedBytes >= commitLimitBytes) return 0;
        var headroom = Math.Min(physicalAvailableBytes, commitLimitBytes - retainedBytes);
        var kib = Math.Min(headroom / 32 / 1024, MaximumKiB);
        return kib < MinimumKiB ? 0 : (int)kib;
    }

    /// <summary>Sets cache_size on this connection only; 0 leaves it unchanged.</summary>
    internal static async Task ApplyAsync(SqliteConnection connection, SqliteTransaction? transaction, int cacheKiB, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (cacheKiB == 0) return;
        if (cacheKiB is < MinimumKiB or > MaximumKiB) throw new ArgumentOutOfRangeException(nameof(cacheKiB), cacheKiB, "The pager budget must be 0 or between 2049 and 131072 KiB.");
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA cache_size = -" + cacheKiB.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Applies the allowance measured now: free physical memory, the memory limit and this process's working set.</summary>
    internal static Task ConfigureAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken cancellationToken = default)
    {
        var memory = GC.GetGCMemoryInfo();
        using var process = Process.GetCurrentProcess();
        var kib = CalculateCacheKiB(memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes, memory.TotalAvailableMemoryBytes, process.WorkingSet64);
        return ApplyAsync(connection, transaction, kib, cancellationToken);
    }
}

/// <summary>A one-value model object.</summary>
internal sealed record Box<T>(T Value);
