/*
 * Computes simulation readiness from a project database on a thread-pool task. It uses one
 * read-only transaction and reads a row at a time. The scan checks zones for missing or terrain
 * center nodes, stops for terrain structure, and passenger demand for a pair that is reachable. It
 * returns these flags together, with the first one true when there are no stops.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using MicroscopicSimulation;
using MicroscopicSimulation.HighPerformance;
using StaticMultimodal.GravityGPT;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    // Evaluate database readiness with bounded memory; Z values and metadata are parsed one row at a time.
    internal static Task<SimulationReadiness> ReadSimulationReadinessAsync(string path, CancellationToken token = default) => Task.Run(async () =>
    {
        using var db = OpenConnection(path, SqliteOpenMode.ReadOnly);
        await db.OpenAsync(token);
        // A single transaction gives the zone, stop and demand queries one consistent view.
        using var transaction = db.BeginTransaction();
        bool terrain = false, none = false, hasStops = false, demand = false, reachablePair = false;
        using var zoneCommand = db.CreateCommand();
        zoneCommand.Transaction = transaction;
        zoneCommand.CommandText = "SELECT value_kind FROM collection_catalog WHERE name='zones'";
        // Zones are scanned only when the catalogue lists them as an array collection.
        if ((string?)await zoneCommand.ExecuteScalarAsync(token) == "array")
        {
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"SELECT * FROM {QuoteIdentifier("zones")}";
            using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                token.ThrowIfCancellationRequested();
                JsonObject row = JsonNode.Parse(reader.GetString(0))!.AsObject();
                JsonNode? center = row.TryGetPropertyValue("centerNode", out JsonNode? raw) ? raw : row["properties"]?["centerNode"];
                // A zone without a center node sets `none`, while `terrain` accumulates over all
                // zones and stays true once any center is a terrain id.
                if (center is null) none = true; else terrain |= IsTerrainId(center);
                if ((terrain || none) && demand) break;
            }
        }
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {QuoteIdentifier("stops")}";
            using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                // The stop scan reads every stop, so terrain from any stop is detected, not just
                // the first one.
                hasStops = true;
                terrain |= IsTerrainStructure(JsonNode.Parse(reader.GetString(0))!);
            }
        }
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT {EntityJsonExpression(db, "", true)} FROM {QuoteIdentifier("passengerDemand")}";
            using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                token.ThrowIfCancellationRequested();
                demand = true;
                // Demand rows are parsed one at a time, and the scan stops at the first row whose
                // pairs contain a reachable pair.
                if (!reachablePair && PairFacts(JsonSerializer.Deserialize<JsonElement>(reader.GetString(0)).GetProperty("pairs"), token).Reachable)
                {
                    reachablePair = true;
                    break;
                }
            }
        }
        // The first argument is true when the stop table yielded no rows.
        return new SimulationReadiness(!hasStops, terrain, none, demand, reachablePair);
    });
}
