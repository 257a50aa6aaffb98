using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Journey archives a transit run publishes beside its result: an SQLite file with one "journeys"
/// row per origin, destination, class and path (served, access, transfer, egress, waiting and
/// onboard seconds). The result names the file in a receipt (journeyTimeDetails for schedule runs,
/// journeyDetails for frequency runs) with the run's input hash and the file's SHA-256.
/// </summary>
internal static class TransitJourneyOd_GPT
{
    internal static SqliteConnection OpenArchive(string folder, string inputSha256, JsonElement receipt, string expectedFile)
    {
        // The receipt must name the expected file of this very input, so an archive left by
        // another run is never read.
        if (receipt.GetProperty("file").GetString() != expectedFile ||
            !string.Equals(receipt.GetProperty("inputSha256").GetString(), inputSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The journey archive belongs to another simulation input.");
        string path = Path.Combine(folder, expectedFile);
        if (receipt.TryGetProperty("sha256", out var expected))
        {
            using var stream = File.OpenRead(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The journey archive changed after publication.");
        }
        var connection = BrasaRixProjectStore.OpenConnection(path, SqliteOpenMode.ReadOnly);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The journeys of one origin-destination pair, optionally of one class, largest first, at
    /// most 500.
    /// </summary>
    internal static Task<JsonObject> ReadAsync(string folder, JsonElement report, JsonObject args) => Task.Run(() =>
    {
        bool schedule = report.TryGetProperty("journeyTimeDetails", out var receipt) && receipt.ValueKind == JsonValueKind.Object;
        if (!schedule && !(report.TryGetProperty("journeyDetails", out receipt) && receipt.ValueKind == JsonValueKind.Object))
            throw new InvalidDataException("This result has no journey details.");
        using var database = OpenArchive(folder, report.GetProperty("inputSha256").GetString()!, receipt,
            schedule ? "schedule-journey-times.sqlite" : "frequency-journeys.sqlite");
        string? userClass = args["userClass"]?.GetValue<string>();
        using var query = database.CreateCommand();
        query.CommandText = "SELECT served,access,transfer,egress,waiting,onboard FROM journeys WHERE origin=$o AND destination=$d"
            + (userClass is null ? "" : " AND user_class=$u") + " ORDER BY served DESC LIMIT 500";
        query.Parameters.AddWithValue("$o", schedule ? args["origin"]!.ToString() : args["origin"]!.GetValue<int>());
        query.Parameters.AddWithValue("$d", schedule ? args["destination"]!.ToString() : args["destination"]!.GetValue<int>());
        if (userClass is not null) query.Parameters.AddWithValue("$u", userClass);
        var journeys = new JsonArray();
        using var values = query.ExecuteReader();
        while (values.Read())
            journeys.Add(new JsonObject
            {
                ["served"] = values.GetDouble(0), ["accessSeconds"] = values.GetDouble(1), ["transferSeconds"] = values.GetDouble(2),
                ["egressSeconds"] = values.GetDouble(3), ["waitingSeconds"] = values.GetDouble(4), ["onboardSeconds"] = values.GetDouble(5)
            });
        return new JsonObject { ["origin"] = args["origin"]?.DeepClone(), ["destination"] = args["destination"]?.DeepClone(), ["userClass"] = userClass, ["journeys"] = journeys };
    });
}
