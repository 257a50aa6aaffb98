/*
 * Inspects a project inside one read-only transaction and reports whether it can be simulated. The
 * first flag needs nodes, links, at least two zones and positive pairs. The second needs links,
 * users and any pairs. The third says whether any matrix is daily person trips. The counting is
 * shared by direct project pairs and by every stored matrix through PairFacts.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrasaRix.Core;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed class SimulationReadinessReader
    {
        public string path;
        public CancellationToken token;

        public SimulationReadinessReader() { }

        internal async Task<SimulationReadiness> ReadAsync()
        {
            var identity = await InspectAsync(path, token);
            using var db = OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly);
            db.Open();
            using var tx = db.BeginTransaction();
            // Checks cancellation before every query.
            object scalar(string sql)
            {
                token.ThrowIfCancellationRequested();
                using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql;
                return c.ExecuteScalar();
            }

            // The LIMIT 2 subquery counts at most two zones, so the zone test costs the same on
            // large tables.
            bool hasNodes = Convert.ToInt64(scalar("SELECT EXISTS(SELECT 1 FROM nodes LIMIT 1)")) != 0,
                hasLinks = Convert.ToInt64(scalar("SELECT EXISTS(SELECT 1 FROM links LIMIT 1)")) != 0,
                existing = hasNodes && hasLinks &&
                           Convert.ToInt64(scalar("SELECT COUNT(*) FROM (SELECT 1 FROM zones LIMIT 2)")) == 2,
                hasUsers = Convert.ToInt64(scalar("SELECT EXISTS(SELECT 1 FROM users LIMIT 1)")) != 0;
            bool directArray = false, hasDirectPairs = false, hasPositiveDirect = false;
            bool hasMatrixPairs = false, hasPositiveMatrix = false, daily = false;
            // When project_fields holds a pairs array, only its positivity counts toward the first
            // flag. For example, an empty direct array with positive matrix pairs still gives
            // false.
            if (scalar("SELECT json FROM project_fields WHERE name='pairs'") is string pairText)
            {
                using var d = JsonDocument.Parse(pairText);
                directArray = d.RootElement.ValueKind == JsonValueKind.Array;
                if (directArray)
                {
                    (hasDirectPairs, hasPositiveDirect) = PairFacts(d.RootElement, token);
                }
            }
            using var odm = db.CreateCommand();
            odm.Transaction = tx;
            odm.CommandText = "SELECT " + EntityJsonExpression(db, "", true) + " FROM odmxs ORDER BY ordinal";
            using var r = odm.ExecuteReader();
            while (r.Read())
            {
                token.ThrowIfCancellationRequested();
                using var document = JsonDocument.Parse(r.GetString(0));
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                // A single matrix whose model period is "daily_person_trips" sets the daily flag.
                // Rows that are not objects are skipped.
                daily |= root.TryGetProperty("model", out var m) &&
                         m.ValueKind == JsonValueKind.Object &&
                         m.TryGetProperty("period", out var p) &&
                         p.ValueKind == JsonValueKind.String &&
                         p.GetString() == "daily_person_trips";
                if (!root.TryGetProperty("pairs", out var pairs) ||
                    pairs.ValueKind != JsonValueKind.Array) continue;
                // Facts are ORed across matrices, so one matrix with pairs or reachable pairs is
                // enough.
                var f = PairFacts(pairs, token);
                hasMatrixPairs |= f.Present; hasPositiveMatrix |= f.Reachable;
            }
            // The state is read in the same transaction, so the project id and revision match the
            // facts gathered above.
            var state = await ReadStateAsync(db, token, tx);
            return new SimulationReadiness(state.ProjectId, state.Revision,
                existing && (directArray ? hasPositiveDirect : hasPositiveMatrix),
                hasLinks && hasUsers && (hasDirectPairs || hasMatrixPairs), daily);
        }
    }
}
