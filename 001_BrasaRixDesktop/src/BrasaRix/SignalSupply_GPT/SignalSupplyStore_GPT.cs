/*
 * Keeps a static signal-supply plan as a JSON file in a project folder and identifies it by a
 * lowercase SHA-256 of its re-serialized form. Read_GPT loads and validates the plan and computes
 * that hash. The Require methods compare the hash with one held by the caller or stamped on an
 * assignment run, so stale edits and stale results are rejected. Save_GPT takes an exclusive lock
 * file and opens a SQLite transaction. It checks the project's identity, revision and expected
 * hash, validates the plan against the links, nodes and turns tables, then stores a hash-named
 * copy and replaces the live file.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SignalAssignment_GPT;

namespace BrasaRix.SignalSupply_GPT;

internal static class SignalSupplyStore_GPT {
    internal const string FileName_GPT = "static-signal-supply.json";

    /// <summary>
    /// A blank id gets a synthetic identity built from the ordinal and the escaped endpoints. For
    /// example, ordinal 7 with tail "A B" and head "C" gives anonymous-road:7:A%20B:C.
    /// ValidateNetwork_GPT compares this form with the plan's LinkId values.
    /// </summary>
    internal static string RoadIdentity_GPT(string? id, int ordinal, string tail, string head) =>
        string.IsNullOrWhiteSpace(id) ? $"anonymous-road:{ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{Uri.EscapeDataString(tail)}:{Uri.EscapeDataString(head)}" : id;

    internal static SignalSnapshot_GPT Read_GPT(string path) {
        string file = Path.Combine(path, FileName_GPT);
        // A missing file yields an empty default plan, but a file whose JSON deserializes to null
        // is an error.
        var plan = File.Exists(file)
            ? System.Text.Json.JsonSerializer.Deserialize<SignalPlan_GPT>(File.ReadAllText(file), SignalSettings_GPT.Json_GPT)
              ?? throw new InvalidDataException("Empty signal supply configuration.")
            : new SignalPlan_GPT();
        SignalSettings_GPT.Validate_GPT(plan);
        // The hash covers the plan re-serialized with the shared options, not the raw file text,
        // so it equals the hash Save_GPT computes for the same plan whatever the file's
        // formatting.
        return new SignalSnapshot_GPT(plan, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(plan, SignalSettings_GPT.Json_GPT)))).ToLowerInvariant());
    }

    /// <summary>
    /// Opens the lock file with no sharing and retries every 50 ms while the open fails with the
    /// filtered error codes. After about five seconds the filter stops matching and the IOException
    /// propagates. The caller keeps the lock by holding the returned stream and releases it by
    /// disposing the stream.
    /// </summary>
    internal static FileStream Lock_GPT(string path) {
        var timer = Stopwatch.StartNew();
        while (true) {
            try {
                return new FileStream(Path.Combine(path, "static-signal-supply.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            } catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33 && timer.Elapsed.TotalSeconds < 5) {
                Thread.Sleep(50);
            }
        }
    }

    internal static void RequireCurrent_GPT(string path, string hash) {
        if (Read_GPT(path).Hash != hash) throw new InvalidOperationException("Signal supply changed. Reload the settings and rerun assignment.");
    }

    /// <summary>
    /// Passes a run only if its stored metadata has a signalSupply hash equal to the current file's
    /// hash. If the method table, the row or the stamp is absent, the run counts as historical and
    /// passes only while the plan has no intersections.
    /// </summary>
    internal static void RequireRunCurrent_GPT(SqliteConnection db, SqliteTransaction tx, string path, string runId) {
        var snapshot = Read_GPT(path);
        using var check = db.CreateCommand();
        check.Transaction = tx;
        check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_assignment_method_GPT'";
        if (check.ExecuteScalar() is not null) {
            check.CommandText = "SELECT metadata_json FROM ms_assignment_method_GPT WHERE run_id=$run";
            check.Parameters.AddWithValue("$run", runId);
            if (check.ExecuteScalar() is string json) {
                using var metadata = System.Text.Json.JsonDocument.Parse(json);
                if (metadata.RootElement.TryGetProperty("signalSupply", out var stamp)) {
                    if (stamp.GetProperty("hash").GetString() != snapshot.Hash)
                        throw new InvalidOperationException("Signal supply changed since this assignment; rerun before using current-network results.");
                    return;
                }
            }
        }
        if (snapshot.Plan.Intersections.Length != 0)
            throw new InvalidOperationException("This historical assignment predates the configured signal supply.");
    }

    /// <summary>
    /// Checks the plan against the caller's transaction. Each node must exist. Each approach link,
    /// found by ordinal, must keep its identity, end at the junction (head), and have positive
    /// capacity and speed and a null or positive lane count.
    /// </summary>
    internal static void ValidateNetwork_GPT(SqliteConnection db, SqliteTransaction tx, SignalPlan_GPT plan) {
        SignalSettings_GPT.Validate_GPT(plan);
        using var road = db.CreateCommand();
        road.Transaction = tx;
        road.CommandText = "SELECT element_id,head,capa,sped,nlan,tail FROM links WHERE ordinal=$ordinal";
        var ordinal = road.Parameters.Add("$ordinal", SqliteType.Integer);
        using var node = db.CreateCommand();
        node.Transaction = tx;
        // Comparing as text lets integer or text element_id values match the string NodeId.
        node.CommandText = "SELECT 1 FROM nodes WHERE CAST(element_id AS TEXT)=$node";
        var id = node.Parameters.Add("$node", SqliteType.Text);
        var turns = new List<BrasaRix.Transport.RoadTurnRule>();
        // Turn rules are only read when some approach has lane groups, because only movements
        // consult them.
        if (plan.Intersections.Any(j => j.Approaches.Any(a => a.LaneGroups is not null))) {
            using var read = db.CreateCommand();
            read.Transaction = tx;
            read.CommandText = "SELECT json FROM turns";
            using var reader = read.ExecuteReader();
            while (reader.Read()) {
                using var document = System.Text.Json.JsonDocument.Parse(reader.GetString(0));
                // A row may hold the rule at its top level or under a properties object.
                var root = document.RootElement.TryGetProperty("properties", out var properties) ? properties : document.RootElement;
                turns.Add(new(root.GetProperty("from").ToString(), root.GetProperty("via").ToString(), root.GetProperty("to").ToString(), root.GetProperty("delay").GetDouble()));
            }
        }
        var prohibitions = new BrasaRix.Transport.RoadTurnRules(turns);
        foreach (var junction in plan.Intersections) {
            id.Value = junction.NodeId;
            if (node.ExecuteScalar() is null) throw new InvalidDataException($"Unknown signal node: {junction.NodeId}");
            foreach (var approach in junction.Approaches) {
                ordinal.Value = approach.LinkOrdinal;
                using var value = road.ExecuteReader();
                if (!value.Read() || RoadIdentity_GPT(value.IsDBNull(0) ? null : value.GetString(0), approach.LinkOrdinal, value.GetString(5), value.GetString(1)) != approach.LinkId || value.GetString(1) != junction.NodeId ||
                    value.GetDouble(2) <= 0 || value.GetDouble(3) <= 0 || (!value.IsDBNull(4) && value.GetInt32(4) <= 0))
                    throw new InvalidDataException($"Signal approach {approach.LinkId} no longer matches an incoming road at {junction.NodeId}.");
                if (approach.LaneGroups is null) continue;
                int lanes = value.IsDBNull(4) ? 1 : value.GetInt32(4);
                string from = value.GetString(5);
                // The sorted lane ids of all groups must equal 1..lanes, where a null lane count
                // means one lane. With 3 lanes, {1,2} and {3} pass, {1} and {1,2,3} fail on the
                // duplicate 1, and {1,2} alone fails on the missing 3.
                if (!approach.LaneGroups.SelectMany(static group => group.LaneIds).Order().SequenceEqual(Enumerable.Range(1, lanes)))
                    throw new InvalidDataException("Lane groups must partition every physical incoming lane exactly once.");
                foreach (var group in approach.LaneGroups)
                foreach (var movement in group.Movements) {
                    using var outgoing = db.CreateCommand();
                    outgoing.Transaction = tx;
                    outgoing.CommandText = "SELECT element_id,tail,head,capa,sped,nlan FROM links WHERE ordinal=$ordinal";
                    outgoing.Parameters.AddWithValue("$ordinal", movement.LinkOrdinal);
                    using var read = outgoing.ExecuteReader();
                    // This query orders its columns differently from the approach query, and the
                    // movement link must start at the junction (tail equals NodeId).
                    if (!read.Read() || RoadIdentity_GPT(read.IsDBNull(0) ? null : read.GetString(0), movement.LinkOrdinal, read.GetString(1), read.GetString(2)) != movement.LinkId || read.GetString(1) != junction.NodeId ||
                        read.GetDouble(3) <= 0 || read.GetDouble(4) <= 0 || (!read.IsDBNull(5) && read.GetInt32(5) <= 0))
                        throw new InvalidDataException($"Lane-group movement does not match an outgoing road: {movement.LinkId}");
                    string to = read.GetString(2);
                    // A negative delay marks the from-junction-to turn as prohibited.
                    if (prohibitions.Delay(from, junction.NodeId, to) < 0)
                        throw new InvalidDataException("Lane-group movement includes an existing prohibited turn.");
                }
            }
        }
    }

    /// <summary>
    /// The steps run in order: lock, then the project_state identity and revision check, then
    /// RequireCurrent_GPT, then network validation. All of them finish before anything is written,
    /// so a concurrent change or a stale plan aborts the save without touching files.
    /// </summary>
    internal static SignalSnapshot_GPT Save_GPT(string path, string identity, long revision, string expectedHash, SignalPlan_GPT plan) {
        using var _ = Lock_GPT(path);
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = Path.Combine(path, "project.sqlite"), Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        db.Open();
        using var tx = db.BeginTransaction();
        using (var command = db.CreateCommand()) {
            command.Transaction = tx; command.CommandText = "SELECT project_id,revision FROM project_state LIMIT 1";
            using var reader = command.ExecuteReader();
            if (!reader.Read() || reader.GetString(0) != identity || reader.GetInt64(1) != revision)
                throw new InvalidOperationException("Project changed before signal settings were saved.");
        }
        RequireCurrent_GPT(path, expectedHash);
        ValidateNetwork_GPT(db, tx, plan);
        var json = System.Text.Json.JsonSerializer.Serialize(plan, SignalSettings_GPT.Json_GPT);
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        var versions = Path.Combine(path, "static-signal-versions");
        Directory.CreateDirectory(versions);
        // Version copies are named by hash, so saving an identical plan again keeps the existing
        // copy.
        var version = Path.Combine(versions, hash + ".json");
        if (!File.Exists(version)) File.WriteAllText(version, json);
        var file = Path.Combine(path, FileName_GPT);
        // The plan is written to a unique temp file and then moved over the live file, so Read_GPT
        // sees the whole old or new plan. The finally block deletes the temp file if the move did
        // not happen.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, json);
            File.Move(temp, file, overwrite: true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
        // The commit is reached only after the file has been replaced. An earlier exception
        // disposes the transaction uncommitted.
        tx.Commit();
        return new SignalSnapshot_GPT(plan, hash);
    }
}
