using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ProjectReplacePagerBudgetTests
{
    /// <summary>
    /// The steps share one connection and depend on their order, because each check compares
    /// cache_size with the value the previous step left. The expected values are "-131072", then
    /// "-32768" after the rollback.
    /// </summary>
    internal static async Task RunAsync(string parentPath)
    {
        // With 4 GiB physical memory, 8 GiB commit and 1 GiB retention, the result is expected to
        // equal 131072 KiB, the highest allowance any case here returns.
        Check(ProjectReplacePagerBudget.CalculateCacheKiB(
            4294967296L, 8589934592L, 1073741824L) == 131072, "Ordinary headroom reaches the finite cap.");
        Check(ProjectReplacePagerBudget.CalculateCacheKiB(
            1073741824L, 8589934592L, 1073741824L) == 32768, "Physical headroom limits the allowance.");
        // Commit minus retention is 1 GiB minus 768 MiB, which is 256 MiB. The expected allowance
        // drops to 8192 KiB even though physical memory is 8 GiB.
        Check(ProjectReplacePagerBudget.CalculateCacheKiB(
            8589934592L, 1073741824L, 805306368L) == 8192, "Process headroom limits the allowance.");
        Check(ProjectReplacePagerBudget.CalculateCacheKiB(long.MaxValue, long.MaxValue, 0L) == 131072,
            "Large metrics cannot overflow.");
        // Each tuple has a zero, negative or tiny metric, or a retention at least as large as the
        // commit. Every one must yield 0, which callers treat as keeping the default cache size.
        foreach (var (physical, commit, retention) in new[] {
            (0L, 1073741824L, 0L), (-1L, 1073741824L, 0L),
            (1073741824L, 0L, 0L), (1073741824L, -1L, 0L),
            (1073741824L, 1073741824L, -1L), (1073741824L, 1073741824L, 1073741824L),
            (1073741824L, 1073741824L, long.MaxValue), (67108864L, 1073741824L, 0L),
            (1L, 1L, 0L),
        })
        {
            Check(ProjectReplacePagerBudget.CalculateCacheKiB(physical, commit, retention) == 0,
                "Unknown or low headroom must retain the default.");
        }
        Check(ProjectReplacePagerBudget.CalculateCacheKiB(67141632L, 1073741824L, 0L) == 2049,
            "The low-memory boundary is exact.");

        var snapshot = await BrasaRixProjectStore.CreateAsync(Path.Combine(parentPath,
                "pager-budget-" + Guid.NewGuid().ToString("N")), "pager-budget", "Pager budget",
            global::System.Text.Json.JsonSerializer.SerializeToElement(new Box<string>("preserved")));
        await using var connection = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath);
        await connection.OpenAsync();
        var initial = await SettingsAsync(connection);
        // A budget of 0 means unknown and must leave cache_size as the store opened it.
        await ProjectReplacePagerBudget.ApplyAsync(connection, null, 0);
        Check(await ReadAsync(connection, "cache_size") == initial["cache_size"],
            "Unknown budget must be a no-op.");

        await ProjectReplacePagerBudget.ApplyAsync(connection, null, 131072);
        var settings = await SettingsAsync(connection);
        // SQLite reads a negative cache_size as a size in KiB rather than a page count.
        Check(settings["cache_size"] == "-131072", "Apply the KiB allowance to this connection.");
        foreach (var name in new[] { "synchronous", "journal_mode", "foreign_keys",
            "wal_autocheckpoint", "temp_store" })
            Check(settings[name] == initial[name], $"Preserve {name}.");
        Check(long.Parse(initial["cache_spill"]) > 0L && long.Parse(settings["cache_spill"]) > 0L,
            "Spilling stays enabled; its derived threshold may change.");
        // The values -1, 2048 and 131073 each fall outside the accepted range. ApplyAsync must
        // throw before touching the connection, so the earlier "-131072" survives.
        foreach (var invalid in new[] { -1, 2048, 131073 })
        {
            var failed = false;
            try { await ProjectReplacePagerBudget.ApplyAsync(connection, null, invalid); }
            catch (ArgumentOutOfRangeException) { failed = true; }
            Check(failed && await ReadAsync(connection, "cache_size") == "-131072",
                "Invalid budgets cannot change the connection.");
        }

        using (var transaction = connection.BeginTransaction())
        {
            await ProjectReplacePagerBudget.ApplyAsync(connection, transaction, 32768);
            using var command = connection.CreateCommand();
            // The read enlists in the same transaction, as Microsoft.Data.Sqlite requires for
            // commands on a connection with an active transaction.
            command.Transaction = transaction;
            command.CommandText = "PRAGMA cache_size;";
            Check(Convert.ToInt32(await command.ExecuteScalarAsync(),
                CultureInfo.InvariantCulture) == -32768,
                "The replacement command must enlist in its active transaction.");
            await transaction.RollbackAsync();
        }

        using (var cancellation = new CancellationTokenSource())
        {
            // The token is canceled before the call, so ApplyAsync must give up without changing
            // the allowance.
            cancellation.Cancel();
            var canceled = false;
            try
            {
                await ProjectReplacePagerBudget.ApplyAsync(connection, null, 65536,
                    cancellation.Token);
            }
            catch (OperationCanceledException) { canceled = true; }
            Check(canceled && await ReadAsync(connection, "cache_size") == "-32768",
                "Cancellation must not apply a new allowance.");
        }

        // A second connection to the same file reports the initial value. This shows the setting
        // lives only in the first connection.
        await using var probe = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath);
        await probe.OpenAsync();
        Check(await ReadAsync(probe, "cache_size") == initial["cache_size"],
            "The allowance is not persisted or applied to other connections.");
        Console.WriteLine("Project replacement pager budget checks passed.");
    }

    private static async Task<Dictionary<string, string>> SettingsAsync(SqliteConnection connection)
    {
        var values = new Dictionary<string, string>();
        foreach (var name in new[] { "cache_size", "synchronous", "journal_mode",
            "foreign_keys", "wal_autocheckpoint", "temp_store", "cache_spill" })
            values[name] = await ReadAsync(connection, name);
        return values;
    }

    private static async Task<string> ReadAsync(SqliteConnection connection, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA " + name + ";";
        // A null scalar becomes an empty string so comparisons never see null.
        return Convert.ToString(await command.ExecuteScalarAsync(),
            CultureInfo.InvariantCulture) ?? "";
    }

    private static void Check(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
