/*
 * Turns published daily car-person demand matrices into hourly vehicle matrices in the Matrix
 * Store, then rewrites the project's demand users to point at them. PrepareAutomaticAsync checks
 * that the current snapshot qualifies and builds an argument object for DispatchAsync.
 * DispatchAsync reloads the snapshot, confirms the project identity and hands off to
 * PrepareRoadAsync. That method validates the assumptions and then either returns a preview or,
 * when apply is true, opens a Matrix Store run, streams each source's origin rows scaled by one
 * factor, completes the run and saves a model that references the new layers. A failure before the
 * run completes aborts it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Road demand preparation. Native demand rows stream to the Matrix Store;
/// the Demand record contains small summaries and native matrix references, never matrix cells.</summary>
internal static class ModelDemandRoadPreparation
{
    /// <summary>
    /// Returns the given revision unchanged when preparation is skipped; otherwise returns the
    /// revision committed by the dispatched preparation.
    /// </summary>
    internal static async Task<long> PrepareAutomaticAsync(string project, long revision)
    {
        ModelDemand.Snapshot current = await ModelDemand.LoadAsync(project, revision);
        // Skips silently when there is more than one user, any user key other than "1", or any
        // component with a positive hourly rate, so nothing is written in those cases.
        if (current.Users.Count > 1 ||
            current.Users.Any(pair => pair.Key != "1") ||
            current.Components.Any(component => component.HourlyRate > 0.0))
            return revision;

        // Picks every car matrix with a daily unit and a native matrix reference; only these are
        // sent as sources.
        string[] ids = current.Matrices.Where(pair => pair.Value is JsonObject matrix &&
                IsCarMatrix(matrix) &&
                ModelDemand.IsDaily(ModelDemand.Text(matrix, "unit", "")) &&
                matrix["nativeMatrix"] is not null)
            .Select(pair => pair.Key).ToArray();
        if (ids.Length == 0) return revision;
        // Peak share and persons per car come from the project's assignment settings, while the
        // period is fixed at 3 hours below.
        AutomaticAssignmentJobs_GPT.Settings_GPT settings =
            AutomaticModelConfiguration.ReadAssignmentSettings(project);
        JsonElement response = await DispatchAsync(JsonSerializer.SerializeToElement(new
        {
            projectPath = project,
            expectedProjectId = current.ProjectId,
            expectedRevision = revision,
            sourceMatrixIds = ids,
            dailyPeakShare = settings.DailyPeakShare,
            personsPerCar = settings.PersonsPerCar,
            periodHours = 3,
            apply = true
        }));
        // GetProperty throws KeyNotFoundException if the acknowledgement lacks committedRevision,
        // and GetInt64 throws if it is not a number.
        return response.GetProperty("committedRevision").GetInt64();
    }

    private static bool IsCarMatrix(JsonObject matrix)
    {
        // Reads the top-level "mode" and falls back to the nested model.mode; a missing mode
        // compares unequal, so the matrix is not treated as car.
        string? mode = matrix["mode"]?.ToString() ?? matrix["model"]?["mode"]?.ToString();
        return string.Equals(mode, "car", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Task.Run moves the work, which includes synchronous SQLite calls and waits, off the caller's
    /// thread.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(JsonElement args) => Task.Run(() => DispatchCoreAsync(args));

    private static async Task<JsonElement> DispatchCoreAsync(JsonElement args)
    {
        string project = Required(args, "projectPath"), identity = Required(args, "expectedProjectId");
        long revision = args.GetProperty("expectedRevision").GetInt64();
        ModelDemand.Snapshot snapshot = await ModelDemand.LoadAsync(project, revision);
        // Guards against the project file having been replaced by a different project since the
        // caller read its identity.
        if (snapshot.ProjectId != identity)
            throw new InvalidOperationException("The Demand project changed. Reload it before editing.");

        return await PrepareRoadAsync(project, identity, revision, snapshot, args);
    }

    /// <summary>
    /// A missing key throws from GetProperty, and a null or empty string throws
    /// InvalidDataException.
    /// </summary>
    private static string Required(JsonElement args, string key)
    {
        string? value = args.GetProperty(key).GetString();
        return value is { Length: > 0 } ? value : throw new InvalidDataException("A Demand identifier is required.");
    }

    /// <summary>
    /// Rejects NaN and infinities so that the range checks in PrepareRoadAsync compare real
    /// numbers.
    /// </summary>
    private static double Finite(JsonElement args, string key)
    {
        double value = args.GetProperty(key).GetDouble();
        return double.IsFinite(value) ? value : throw new InvalidDataException("Demand values must be finite.");
    }

    private static async Task<JsonElement> PrepareRoadAsync(
        string project, string identity, long revision,
        ModelDemand.Snapshot snapshot, JsonElement args)
    {
        // Null entries are not filtered here; the IsNullOrWhiteSpace check in the validation below
        // rejects them.
        string[] ids = args.GetProperty("sourceMatrixIds").EnumerateArray().Select(n => n.GetString()).ToArray()!;
        if (snapshot.ZoneIds.Length == 0)
            throw new InvalidDataException("Create project zones before preparing road demand.");
        double share = Finite(args, "dailyPeakShare"), occupancy = Finite(args, "personsPerCar"),
               hours = Finite(args, "periodHours");
        // Allowed ranges are 1 to 32 distinct ids (compared by ordinal), share in (0, 1],
        // occupancy in [1, 20], and a period of exactly 2 or 3 hours.
        if (ids.Length is < 1 or > 32 || ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length ||
            share is <= 0 or > 1 || occupancy < 1 || occupancy > 20 || hours is not (2 or 3))
            throw new InvalidDataException("Invalid road-demand preparation assumptions.");
        // A null matrix entry becomes "Unknown source matrix"; sources keeps the same order as
        // ids, which later loops index in parallel.
        var sources = ids.Select(id => snapshot.Matrices[id]?.AsObject() ??
            throw new InvalidDataException("Unknown source matrix.")).ToArray();
        // Each source must be daily, carry no demandError, have zero missing cells, hold a native
        // reference and be a car matrix.
        if (sources.Any(m => !ModelDemand.IsDaily(ModelDemand.Text(m, "unit", "")) ||
            m["demandError"] is not null || (m["missingCells"]?.GetValue<long>() ?? 0) != 0 ||
            m["nativeMatrix"] is null || !IsCarMatrix(m)))
            throw new InvalidDataException("Choose complete published daily car-person matrices.");
        // Existing users must be at most one, keyed "1", using odmx "1", with dmul and pceu of 1
        // (absent values count as 1) and tsys CAR; any component with a nonzero hourly rate also
        // blocks.
        if (snapshot.Users.Count > 1 ||
            snapshot.Components.Any(c => c.HourlyRate != 0) ||
            snapshot.Users.Any(p => p.Key != "1" ||
                p.Value?["odmx"]?.ToString() != "1" ||
                ModelDemand.Number(p.Value!.AsObject(), "dmul", 1) != 1 ||
                ModelDemand.Number(p.Value.AsObject(), "pceu", 1) != 1 ||
                !string.Equals(p.Value["tsys"]?.ToString(), "CAR", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Existing demand users must be reviewed in Users before automatic preparation.");
        // With one existing user, its matrix "1" must be an empty placeholder: an absent row
        // parses as {}, and an object holding only an empty "pairs" array also passes.
        if (snapshot.Users.Count == 1)
        {
            using SqliteConnection originDb = ModelDemand.Open(project);
            using SqliteTransaction originTx = originDb.BeginTransaction();
            using SqliteCommand originCommand = ModelDemand.Command(originDb, originTx,
                "SELECT json FROM odmxs WHERE element_id='1'");
            JsonObject originMatrix = JsonNode.Parse((string?)originCommand.ExecuteScalar() ?? "{}")!.AsObject();
            if (originMatrix.Count != 0 &&
                !(originMatrix.Count == 1 && originMatrix["pairs"] is JsonArray { Count: 0 }))
                throw new InvalidOperationException("The original matrix is not an unused placeholder.");
        }

        // Example: share 0.1, 1.25 persons per car and 2 hours give 0.1 / 1.25 / 2 = 0.04, so a
        // daily total of 10000 persons becomes 400 vehicles per hour.
        double factor = share / occupancy / hours;
        // Array.IndexOf finds the matching source because ids were checked to be distinct.
        var results = ids.Select(id => new
        {
            id,
            hourlyTotal = ModelDemand.CheckedProduct(ModelDemand.Number(sources[Array.IndexOf(ids, id)], "total", 0), factor)
        }).ToArray();
        // Without apply, or with apply false, only the preview totals are returned and nothing is
        // written; a non-boolean apply makes GetBoolean throw.
        if (!args.TryGetProperty("apply", out JsonElement apply) || !apply.GetBoolean())
            return JsonSerializer.SerializeToElement(new
            {
                preview = true, projectId = identity, revision, committed = false,
                factor, originTotals = results, totalHourly = results.Sum(r => r.hourlyTotal)
            });

        // Each source gets a fresh layer id, which later also becomes the key of its new odmx
        // entry.
        string[] layerIds = ids.Select(_ => "road_" + Guid.NewGuid().ToString("N")).ToArray();
        var axes = snapshot.ZoneIds.Select(id => new { id, label = id }).ToArray();
        var layers = layerIds.Select((id, i) => new
        {
            layerId = id,
            name = ModelDemand.Text(sources[i], "name", ids[i]) + " · veh/h",
            units = "vehicles/hour", metric = "demand", diagonal = "zero"
        }).ToArray();
        // The run is tied to this revision and identity; from here it must be completed or
        // aborted, and the published flag tracks which applies.
        string run = await MatrixStore.BeginAsync(project, revision, JsonSerializer.SerializeToElement(axes),
            JsonSerializer.SerializeToElement(layers),
            CancellationToken.None, identity);
        bool published = false;
        try
        {
            // Maps zone ids to target axis positions; source runs may order zones differently, so
            // cells are remapped by zone id.
            var ordinals = snapshot.ZoneIds.Select((id, index) => new { id, index })
                .ToDictionary(p => p.id, p => p.index, StringComparer.Ordinal);
            var totals = new Dictionary<string, double>();
            var provenance = new JsonObject();
            // Each source uses its own connection and transaction for reading its native rows.
            for (int k = 0; k < ids.Length; k++)
            {
                using SqliteConnection db = ModelDemand.Open(project);
                using SqliteTransaction tx = db.BeginTransaction();
                JsonObject source = sources[k]["nativeMatrix"]!.AsObject();
                string sourceRun = ModelDemand.Text(source, "runId", ""), sourceLayer = ModelDemand.Text(source, "layerId", "");
                using SqliteCommand axisCommand = ModelDemand.Command(db, tx,
                    "SELECT zone_id FROM ms_matrix_axes WHERE run_id=$run ORDER BY ordinal",
                    ("$run", sourceRun));
                var sourceAxes = new List<string>();
                using (SqliteDataReader xr = axisCommand.ExecuteReader())
                    while (xr.Read()) sourceAxes.Add(xr.GetString(0));
                var sourceOrdinals = sourceAxes.Select((id, ordinal) => new { id, ordinal })
                    .ToDictionary(p => p.id, p => p.ordinal, StringComparer.Ordinal);
                using SqliteCommand versionCommand = ModelDemand.Command(db, tx,
                    "SELECT storage_version FROM ms_matrix_runs WHERE run_id=$run AND state='published'",
                    ("$run", sourceRun));
                // The storage version selects which row format SourceDiagonalRow reads.
                int version = Convert.ToInt32(versionCommand.ExecuteScalar());
                // pending and bytes batch encoded rows between appends to the store.
                var pending = new List<NativeDemandOrigin>(); long bytes = 0;
                double original = 0, total = 0;
                string? currentOrigin = null; byte[]? currentRow = null;
                // Builds a fresh target row and copies into it the source origin's cells marked
                // unavailable, remapped to target ordinals; it returns the blank row when the
                // source reports no unavailable cells or the origin is not on the source axes.
                byte[] SourceDiagonalRow(string origin)
                {
                    byte[] row = MatrixRowCodec.Create(axes.Length);
                    if ((sources[k]["unavailableCells"]?.GetValue<long>() ?? 0) == 0 ||
                        !sourceOrdinals.TryGetValue(origin, out int sourceOrigin)) return row;
                    // Versions 2 and 3 keep whole sealed row payloads, whose stored length is
                    // checked and which are decoded and validated before any cell is read.
                    if (version is 2 or 3)
                    {
                        using SqliteCommand diagonal = ModelDemand.Command(db, tx,
                            "SELECT length(payload),payload FROM ms_matrix_rows WHERE run_id=$run AND " +
                            "layer_id=$layer AND origin=$origin AND sealed=1",
                            ("$run", sourceRun), ("$layer", sourceLayer), ("$origin", sourceOrigin));
                        using SqliteDataReader reader = diagonal.ExecuteReader();
                        // A published origin with no sealed row is treated as corrupt rather than
                        // as empty.
                        if (!reader.Read()) throw new InvalidDataException("Published matrix origin is incomplete.");
                        MatrixRowEnvelope.CheckStoredLength(reader.GetInt64(0), sourceAxes.Count, version);
                        byte[] sourceRow = MatrixRowEnvelope.DecodeForValidation(
                            (byte[])reader.GetValue(1), sourceAxes.Count, version);
                        MatrixRowCodec.Validate(sourceRow, sourceAxes.Count);
                        for (int i = 0; i < sourceAxes.Count; i++)
                            if (MatrixRowCodec.ReadCell(sourceRow, i).Status == "unavailable")
                                MatrixRowCodec.SetCell(row, ordinals[sourceAxes[i]], null, "unavailable");
                    }
                    else if (version == 1)
                    {
                        using SqliteCommand unavailable = ModelDemand.Command(db, tx,
                            "SELECT destination FROM ms_matrix_cells WHERE run_id=$run AND layer_id=$layer AND " +
                            "origin=$origin AND destination>=0 AND status='unavailable'",
                            ("$run", sourceRun), ("$layer", sourceLayer), ("$origin", sourceOrigin));
                        using SqliteDataReader reader = unavailable.ExecuteReader();
                        // Version 1 stores one row per cell; each destination is an index into the
                        // source axes.
                        while (reader.Read())
                            MatrixRowCodec.SetCell(row, ordinals[sourceAxes[reader.GetInt32(0)]], null, "unavailable");
                    }
                    else throw new InvalidDataException("Unsupported native matrix storage version.");
                    return row;
                }
                void Emit(string origin, byte[] row)
                {
                    // Flushes before the buffer would pass 4 MiB (4L << 20 = 4194304 bytes); a
                    // single larger row is still added to an empty buffer. The wait is synchronous
                    // because this local function is not async.
                    if (pending.Count > 0 && bytes + row.Length > 4L << 20)
                    {
                        MatrixStore.AppendNativeOriginsAsync(project, run, pending).GetAwaiter().GetResult();
                        pending.Clear();
                        bytes = 0;
                    }
                    pending.Add(new NativeDemandOrigin(layerIds[k], ordinals[origin], row));
                    bytes += row.Length;
                }
                // StreamMatrix must deliver cells grouped by origin; returning to an origin that
                // was already emitted throws instead of writing that origin twice.
                var emitted = new HashSet<string>(StringComparer.Ordinal);
                ModelDemand.StreamMatrix(db, tx, snapshot, ids[k], (origin, destination, q) =>
                {
                    // An origin change closes the previous row and seeds the next one with its
                    // unavailable cells.
                    if (origin != currentOrigin)
                    {
                        if (currentRow is not null) Emit(currentOrigin!, currentRow);
                        if (!emitted.Add(origin)) throw new InvalidDataException("Native demand origins are not ordered.");
                        currentOrigin = origin;
                        currentRow = SourceDiagonalRow(origin);
                    }
                    // The unscaled sum feeds the conservation check below, while total accumulates
                    // the scaled values and is checked for overflow on every cell.
                    original += q;
                    double value = ModelDemand.CheckedProduct(q, factor);
                    total += value;
                    if (!double.IsFinite(total)) throw new InvalidDataException("The prepared demand total overflowed.");
                    // A streamed cell overwrites any seeded status for the same destination, and a
                    // zero value is stored with status "zero" instead of "value".
                    MatrixRowCodec.SetCell(currentRow!, ordinals[destination], value, value == 0 ? "zero" : "value");
                });
                if (currentRow is not null) Emit(currentOrigin!, currentRow);
                // Zones that had no streamed cells still get a seeded row, so each layer has one
                // row per zone.
                foreach (string origin in snapshot.ZoneIds.Where(id => !emitted.Contains(id)))
                    Emit(origin, SourceDiagonalRow(origin));
                if (pending.Count > 0) await MatrixStore.AppendNativeOriginsAsync(project, run, pending);
                // The tolerance is relative with a floor of 1: an original of 5000000 allows 0.05,
                // and an original of 0.3 allows 1e-8.
                if (Math.Abs(original - ModelDemand.Number(sources[k], "total", 0)) >
                    Math.Max(1, original) * 1e-8)
                    throw new InvalidDataException("The source cells do not conserve their published matrix total.");
                totals[layerIds[k]] = total;
                provenance[layerIds[k]] = new JsonObject
                {
                    ["operation"] = "demand_model_prepare_road", ["sourceMatrixId"] = ids[k],
                    ["sourceNativeMatrix"] = sources[k]["nativeMatrix"]!.DeepClone(),
                    ["sourceRevision"] = revision, ["dailyPeakShare"] = share,
                    ["personsPerCar"] = occupancy, ["periodHours"] = hours,
                    ["factor"] = factor
                };
            }
            // Once the run completes, published is set so that later failures no longer abort a
            // run the store has already published.
            MatrixStoreRun complete = await MatrixStore.CompleteAsync(project, run,
                JsonSerializer.SerializeToElement(new { totals, provenance }));
            published = true;

            // Reloads and rechecks the identity and revision so that a save made by someone else
            // meanwhile is rejected instead of overwritten.
            BrasaRixProjectSnapshot project0 = await BrasaRixProjectStore.LoadAsync(project);
            if (project0.ProjectId != identity || project0.Revision != revision)
                throw new InvalidOperationException("The Demand project changed. Reload it before editing.");
            JsonElement model = project0.Model;
            var m = JsonNode.Parse(model.GetRawText())!.AsObject();
            m["odmxs"] ??= new JsonObject();
            m["tpros"] ??= new JsonObject();
            // One time profile is shared by all new users; it pairs end times with the values 0, 1
            // and 0, ending at 10:00 for 3 hours or at 09:00 for 2 hours.
            string time = "road_" + Guid.NewGuid().ToString("N");
            m["tpros"]![time] = new JsonObject {
                ["name"] = "07:00–" + (hours == 3 ? "10:00" : "09:00"),
                ["end_time"] = new JsonArray("07:00:00", hours == 3 ? "10:00:00" : "09:00:00", "24:00:00"),
                ["end_value"] = new JsonArray((JsonNode)0, (JsonNode)1, (JsonNode)0)
            };
            // The users collection is replaced as a whole by the entries built in this loop.
            var users = new JsonObject();
            for (int k = 0; k < ids.Length; k++)
            {
                // The zoneCount of each new odmx entry comes from the completed run.
                m["odmxs"]![layerIds[k]] = new JsonObject
                {
                    ["name"] = layers[k].name, ["unit"] = "vehicles/hour",
                    ["total"] = totals[layerIds[k]],
                    ["nativeMatrix"] = new JsonObject {
                        ["runId"] = run, ["layerId"] = layerIds[k], ["zoneCount"] = complete.ZoneCount },
                    ["preparation"] = provenance[layerIds[k]]!.DeepClone()
                };
                // Cloning the existing user "1" carries over its other settings; an empty object
                // is used when there is none.
                var user = snapshot.Users["1"]?.DeepClone().AsObject() ?? new JsonObject();
                user["name"] = ModelDemand.Text(sources[k], "name", ids[k]);
                user["odmx"] = layerIds[k]; user["tpro"] = time;
                user["tsys"] = "CAR"; user["dmul"] = 1; user["pceu"] = 1;
                user["route_choice"] ??= new JsonObject();
                // The value of time is computed after the other fields are set on the user.
                user["route_choice"]!["monetary_vot"] = ModelDemand.ValueOfTimeEuroPerHour(user);
                // The first source reuses key "1" when one user existed; the others use their
                // layer ids. For example, three sources with an existing user give the keys "1",
                // layer 2 and layer 3.
                users[k == 0 && snapshot.Users.Count == 1 ? "1" : layerIds[k]] = user;
            }
            m["users"] = users;
            var byLayer = new JsonObject();
            foreach (string layerId in layerIds) byLayer[layerId] = m["odmxs"]![layerId]!.DeepClone();
            // Only the new odmx entries are validated, against the model's zones and links, before
            // saving.
            await NativeMatrixModelAdmission.ValidateAsync(project, JsonSerializer.SerializeToElement(
                new { zones = m["zones"], links = m["links"], odmxs = byLayer }));
            // The save is made against the expected revision, and its new revision is acknowledged
            // below.
            BrasaRixProjectSnapshot saved = await BrasaRixProjectStore.SaveModelAsync(
                project, JsonSerializer.SerializeToElement(m), revision);
            return await ModelDemandCommands.AcknowledgeAsync(identity, saved.Revision, () => ModelDemand.LoadAsync(project));
        }
        catch
        {
            // After completion the run is kept; before it, the run is aborted and the original
            // exception is rethrown unchanged.
            if (!published)
                await MatrixStore.AbortAsync(project, run);
            throw;
        }
    }
}
