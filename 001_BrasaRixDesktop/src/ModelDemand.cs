/*
 * Builds a read-only, revision-checked picture of assignment demand from a project's SQLite file,
 * then streams per-cell origin-destination flows for the chosen components. Load reads the project
 * identity, the ordered zones, the temporal profiles, the users and the matrix metadata inside one
 * transaction. It marks each matrix with a unit, a total and either a demandError or an
 * assignmentReady flag, then turns each user into a Component or a diagnostic message. StreamAsync
 * reloads that snapshot at an expected revision and walks each component's cells through
 * StreamMatrix (native row or cell tables) or ReadInline (dense or pair JSON), scaling by the
 * multiplier and checking the streamed sum against the recorded total. Numeric checks go through
 * shared helpers that reject non-finite or negative values with InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using TransportData;

namespace BrasaRix.Desktop;

/// <summary>
/// Reads assignment demand exclusively from model-editor documents and
/// canonical native matrix tables.
/// </summary>
internal static class ModelDemand
{
    /// <summary>
    /// Runs on a worker thread with its own connection and transaction, both disposed once Load
    /// returns; the Snapshot holds only parsed JSON and plain values, so it stays usable
    /// afterwards.
    /// </summary>
    internal static Task<Snapshot> LoadAsync(string projectPath,
        long? expectedRevision = null) =>
        Task.Run(() =>
        {
            using var db = Open(projectPath);
            // The transaction makes every later SELECT see one database state, so the revision,
            // zones, matrices and native layers all agree with each other.
            using var tx = db.BeginTransaction();
            return Load(db, tx, expectedRevision);
        });

    internal static Snapshot Load(SqliteConnection db, SqliteTransaction tx,
        long? expectedRevision = null)
    {
        string project;
        long revision;
        using (var cmd = Command(db, tx,
            "SELECT project_id,revision FROM project_state LIMIT 1"))
        using (var r = cmd.ExecuteReader())
        {
            // Only the first project_state row is used; an empty table throws instead of producing
            // a snapshot with no identity.
            if (!r.Read())
                throw new InvalidDataException(
                    "The demand project identity is missing.");
            project = r.GetString(0);
            revision = r.GetInt64(1);
        }

        // A null expected revision skips this check; otherwise a revision stored since the caller
        // last looked aborts the read instead of mixing old and new data.
        if (expectedRevision is not null &&
            revision != expectedRevision.Value)
            throw new InvalidOperationException(
                "The project changed before demand was read.");

        // The ordinal order set here is the axis order that ReadInline applies to dense matrices.
        var zones = new List<string>();
        using (var cmd = Command(db, tx,
            "SELECT element_id FROM zones ORDER BY ordinal"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) zones.Add(r.GetString(0));
        // Duplicate zone ids would make dense axes and pair lookups ambiguous, so they stop the
        // whole load.
        if (zones.Distinct(StringComparer.Ordinal).Count() != zones.Count)
            throw new InvalidDataException(
                "Demand zone identifiers are not unique.");

        var profiles = ReadCollection(db, tx, "tpros");
        var users = ReadCollection(db, tx, "users");
        // Keyed by element_id; json_remove drops the pairs and matrix cell payloads, so only
        // metadata stays in memory, and cells are re-read by id only when they are summed or
        // streamed.
        var matrices = new JsonObject();
        using (var cmd = Command(db, tx,
            "SELECT element_id," +
            $"json_remove({NamedJson(db, tx, "odmxs")},'$.pairs','$.matrix') " +
            "FROM odmxs ORDER BY ordinal"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                matrices[r.GetString(0)] =
                    JsonNode.Parse(r.GetString(1));

        // Native layers retain their canonical envelopes on disk. Summaries
        // join in bounded SQLite batches; no complete cell tensors enter
        // editor memory merely to validate assignment demand.
        foreach (var (mid, node) in matrices.ToArray())
        {
            // AsObject requires each stored matrix document to be a JSON object; the id is written
            // back so consumers of Snapshot.Matrices can read it from the node itself.
            var obj = node!.AsObject();
            obj["id"] = mid;
            if (obj["nativeMatrix"] is JsonObject native)
            {
                // Text returns an empty string when runId or layerId is absent, which then matches
                // no layer and falls into the error branch below.
                using var sc = Command(db, tx,
                    "SELECT l.unit,l.total,l.missing_cells,l.unavailable_cells," +
                    "r.project_id,r.state " +
                    "FROM ms_matrix_layers l " +
                    "JOIN ms_matrix_runs r USING(run_id) " +
                    "WHERE l.run_id=$run AND l.layer_id=$layer",
                    ("$run", Text(native, "runId")),
                    ("$layer", Text(native, "layerId")));
                using var sr = sc.ExecuteReader();
                // The layer counts only if its run exists, belongs to this project and is
                // published; continue also skips the assignmentReady assignment, leaving that flag
                // absent on such matrices.
                if (!sr.Read() || sr.GetString(4) != project ||
                    sr.GetString(5) != "published")
                {
                    obj["demandError"] =
                        "The matrix publication is missing or belongs to another project.";
                    continue;
                }

                // Published layer figures replace whatever unit or total the editor document
                // carried.
                obj["unit"] = sr.GetString(0);
                obj["total"] = sr.GetDouble(1);
                obj["missingCells"] = sr.GetInt64(2);
                obj["unavailableCells"] = sr.GetInt64(3);
            }
            else
            {
                // Unit falls back from the explicit unit to model.period and then to
                // vehicles/hour; for example, a matrix with no unit and period "veh/h" becomes
                // "veh/h", which IsHourly accepts.
                obj["unit"] = obj["unit"]?.DeepClone() ??
                    obj["model"]?["period"]?.DeepClone() ??
                    JsonValue.Create("vehicles/hour");
                // The full stored document is fetched again because the metadata copy above had
                // its cells removed.
                using var cmd = Command(db, tx,
                    "SELECT json FROM odmxs WHERE element_id=$id",
                    ("$id", mid));
                var inline = JsonNode.Parse(
                    (string)cmd.ExecuteScalar()!)!.AsObject();
                var flow = 0.0;
                try
                {
                    // Every positive cell is added with overflow checking; a failure of one of the
                    // listed exception types becomes that matrix's demandError, while other
                    // exception types abort the whole Load.
                    ReadInline(inline, zones.ToArray(), (_, _, q) =>
                        flow = CheckedSum(flow, q));
                    obj["total"] = flow;
                }
                catch (Exception ex) when (
                    ex is InvalidDataException or InvalidOperationException or
                        JsonException or FormatException)
                {
                    obj["demandError"] = ex.Message;
                }
            }

            // Inline matrices have no missingCells entry, which counts as zero here, so only the
            // error and the unit decide their readiness.
            obj["assignmentReady"] = obj["demandError"] is null &&
                IsHourly(Text(obj, "unit")) &&
                (obj["missingCells"]?.GetValue<long>() ?? 0) == 0;
        }

        // Users that fail are collected in blocked under their id with the message, so one bad
        // user never stops the load.
        var ready = new List<Component>();
        var blocked = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, node) in users)
        {
            try
            {
                ready.Add(ReadComponent(id, node!.AsObject(), matrices,
                    profiles));
            }
            catch (Exception ex) when (
                ex is InvalidDataException or InvalidOperationException or
                    JsonException or FormatException)
            {
                blocked[id] = ex.Message;
            }
        }

        return new(project, revision, zones.ToArray(), matrices, profiles,
            users, ready, blocked);
    }

    /// <summary>
    /// Checks a user's references and numbers without looking at matrix readiness; it returns
    /// nothing and throws InvalidDataException at the first problem, the value of time being
    /// checked first.
    /// </summary>
    internal static void ValidateAssociation(JsonObject user,
        JsonObject matrices, JsonObject profiles)
    {
        ValueOfTimeEuroPerHour(user);

        var odmx = Reference(user, "odmx");
        var tpro = Reference(user, "tpro");
        if (matrices[odmx] is not JsonObject)
            throw new InvalidDataException(
                "The demand component references an unknown matrix.");
        if (profiles[tpro] is not JsonObject profile)
            throw new InvalidDataException(
                "The demand component references an unknown temporal profile.");
        ValidateProfile(profile);

        // The transport system only has to be a nonblank scalar; it is not looked up anywhere.
        Reference(user, "tsys");
        // Number also looks under the attr sub-object, and both keys default to 1 when absent.
        if (Number(user, "dmul", 1) < 0 || Number(user, "pceu", 1) <= 0)
            throw new InvalidDataException(
                "Demand multipliers must be nonnegative and passenger-car equivalents positive.");
        if (Number(user, "personsPerCar", 1) < 1)
            throw new InvalidDataException(
                "Persons per car must be at least one.");
    }

    /// <summary>
    /// monetary_vot comes from route_choice (or its attr) and defaults to 10 when either is absent;
    /// zero or negative values throw, and non-finite ones already throw inside Number.
    /// </summary>
    internal static double ValueOfTimeEuroPerHour(JsonObject user)
    {
        var value = user["route_choice"] is JsonObject rc
            ? Number(rc, "monetary_vot", 10.0)
            : 10.0;
        if (!double.IsFinite(value) || value <= 0)
            throw new InvalidDataException(
                "Check the demand values.");
        return value;
    }

    /// <summary>
    /// Stricter than ValidateAssociation: the matrix must also carry no demandError, an hourly unit
    /// and zero missing cells. HourlyRate is total times dmul; for example a total of 1200 with
    /// dmul 0.5 gives 600. personsPerCar is not checked here.
    /// </summary>
    internal static Component ReadComponent(string id, JsonObject user,
        JsonObject matrices, JsonObject profiles)
    {
        var odmx = Reference(user, "odmx");
        var tpro = Reference(user, "tpro");
        if (matrices[odmx] is not JsonObject matrix)
            throw new InvalidDataException(
                "The demand component references an unknown matrix.");
        if (profiles[tpro] is not JsonObject profile)
            throw new InvalidDataException(
                "The demand component references an unknown temporal profile.");
        ValidateProfile(profile);
        // A matrix that failed during Load blocks every user referencing it and passes its message
        // on.
        if (matrix["demandError"] is { } matrixError)
            throw new InvalidDataException(matrixError.ToString());
        if (!IsHourly(Text(matrix, "unit")))
            throw new InvalidDataException(
                "Prepare an hourly vehicle matrix in Matrix Editor before assignment.");
        if ((matrix["missingCells"]?.GetValue<long>() ?? 0) != 0)
            throw new InvalidDataException(
                "The demand matrix has missing cells.");

        var multiplier = Number(user, "dmul", 1);
        var pceu = Number(user, "pceu", 1);
        if (multiplier < 0 || pceu <= 0)
            throw new InvalidDataException(
                "Demand multipliers must be nonnegative and passenger-car equivalents positive.");

        var system = Reference(user, "tsys");
        // The profile is deep-cloned so the Component does not share a node with
        // Snapshot.Profiles, and the name falls back to the id.
        return new(id, Text(user, "name", id), odmx, tpro, system, multiplier,
            pceu, (JsonObject)profile.DeepClone(),
            CheckedProduct(Number(matrix, "total", 0), multiplier));
    }

    /// <summary>
    /// Revalidate one demand component and stream its native artifact. The
    /// chunks are portable assignment demand, not group-level simulation
    /// artifacts nested here purely for convenience.
    /// </summary>
    internal static async Task<Snapshot> StreamAsync(string projectPath,
        long expectedRevision, IReadOnlyList<string> componentIds,
        Action<Component, string, string, double> add,
        CancellationToken token = default)
    {
        // An empty or duplicated id list is rejected before the database is opened.
        ArgumentNullException.ThrowIfNull(add);
        if (componentIds.Count == 0 ||
            componentIds.Distinct(StringComparer.Ordinal).Count() !=
                componentIds.Count)
            throw new InvalidDataException(
                "Choose distinct prepared demand components.");
        return await Task.Run(() =>
        {
            using var db = Open(projectPath);
            using var tx = db.BeginTransaction();
            // Reloading at the caller's revision throws InvalidOperationException if the project
            // changed since the components were chosen.
            var snapshot = Load(db, tx, expectedRevision);
            foreach (var id in componentIds)
            {
                token.ThrowIfCancellationRequested();
                // For an id that Load blocked, the stored diagnostic becomes the exception
                // message; an id that Load never saw gets the generic message.
                var component = snapshot.Components.SingleOrDefault(
                    c => c.Id == id) ??
                    throw new InvalidDataException(
                        snapshot.Diagnostics.GetValueOrDefault(id) ??
                        "Unknown demand component.");
                // A zero multiplier streams nothing and skips the conservation check.
                if (component.Multiplier == 0)
                    continue;
                var sum = 0.0;
                StreamMatrix(db, tx, snapshot, component.MatrixId,
                    (o, d, q) =>
                    {
                        // Each cell is scaled and summed, but only positive flows reach the
                        // caller. The tolerance is 1e-8 times max(1, HourlyRate); a rate of 600
                        // allows a drift of 6e-6.
                        var flow = CheckedProduct(q, component.Multiplier);
                        sum = CheckedSum(sum, flow);
                        if (flow > 0)
                            add(component, o, d, flow);
                    }, token);
                if (Math.Abs(sum - component.HourlyRate) >
                    1e-8 * Math.Max(1, component.HourlyRate))
                    throw new InvalidDataException(
                        "Streamed component demand does not conserve its matrix total.");
            }
            return snapshot;
        }, token);
    }

    /// <summary>Browse rows or decoded blocks in bounded batches. The caller
    /// receives positive cells in deterministic native order.</summary>
    internal static void StreamMatrix(SqliteConnection db, SqliteTransaction tx,
        Snapshot snapshot, string matrixId, Action<string, string, double> add,
        CancellationToken token = default)
    {
        // An id missing from Matrices reads as null and throws, as does a matrix that Load marked
        // with demandError.
        if (snapshot.Matrices[matrixId] is not JsonObject matrix)
            throw new InvalidDataException("Unknown demand matrix.");
        if (matrix["demandError"] is { } e)
            throw new InvalidDataException(e.ToString());
        // Inline matrices return here, so the total comparison at the end of this method covers
        // native layers only; StreamAsync still compares inline results with HourlyRate.
        if (matrix["nativeMatrix"] is not JsonObject native)
        {
            using var cmd = Command(db, tx,
                "SELECT json FROM odmxs WHERE element_id=$id",
                ("$id", matrixId));
            ReadInline(JsonNode.Parse((string)cmd.ExecuteScalar()!)!.AsObject(),
                snapshot.ZoneIds, add);
            return;
        }

        var run = Text(native, "runId");
        var layer = Text(native, "layerId");
        int n;
        int version;
        // The run must still be published; zone_count sets the axis length and storage_version
        // picks the decoding path below.
        using (var cmd = Command(db, tx,
            "SELECT zone_count,storage_version " +
            "FROM ms_matrix_runs WHERE run_id=$run AND state='published'",
            ("$run", run)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidDataException(
                "The matrix is not published.");
            n = r.GetInt32(0); version = r.GetInt32(1);
        }

        var axes = new List<string>();
        using (var cmd = Command(db, tx,
            "SELECT ordinal,zone_id FROM ms_matrix_axes WHERE run_id=$run " +
            "ORDER BY ordinal", ("$run", run)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                // Ordinals must run 0, 1, 2 without gaps, so the list index equals the stored axis
                // ordinal.
                if (r.GetInt32(0) != axes.Count)
                    throw new InvalidDataException(
                        "Matrix axes are incomplete.");
                axes.Add(r.GetString(1));
            }

        // The axes must hold n distinct ids, all known to the model; they may be a subset or a
        // reordering of the model zones, since cells are reported by zone id.
        if (axes.Count != n || axes.Distinct().Count() != n ||
            axes.Any(id => !snapshot.ZoneIds.Contains(
                id, StringComparer.Ordinal)))
            throw new InvalidDataException(
                "The matrix zone axes do not match the current model.");
        using (var cmd = Command(db, tx,
            "SELECT implicit_status,missing_cells FROM ms_matrix_layers " +
            "WHERE run_id=$run AND layer_id=$layer",
            ("$run", run), ("$layer", layer)))
        using (var r = cmd.ExecuteReader())
            if (!r.Read() || r.GetString(0) != "zero" ||
                r.GetInt64(1) != 0)
                throw new InvalidDataException(
                    "Demand requires complete matrices with implicit zero cells.");

        var sum = 0.0;
        // The uint cast sends negative indexes out of range, so -1 becomes 4294967295 and fails
        // the check. Zero cells still add to the sum but are not forwarded.
        void Positive(int o, int d, double q)
        {
            if ((uint)o >= n || (uint)d >= n)
                throw new InvalidDataException(
                    "Matrix coordinates exceed its axes.");
            CheckFlow(q);
            sum = CheckedSum(sum, q);
            if (q > 0)
                add(axes[o], axes[d], q);
        }

        // Row storage holds one sealed row per origin in origin order; each row's length, decoded
        // content and stored cell count are checked before its cells are read.
        if (version is 2 or 3)
        {
            using var cmd = Command(db, tx,
                "SELECT origin,sealed,stored,length(payload),payload " +
                "FROM ms_matrix_rows WHERE run_id=$run AND " +
                "layer_id=$layer ORDER BY origin",
                ("$run", run), ("$layer", layer));
            using var r = cmd.ExecuteReader();
            for (var o = 0; o < n; o++)
            {
                token.ThrowIfCancellationRequested();
                // The reader must give exactly origin o on loop pass o with sealed equal to 1; a
                // skipped or repeated origin throws.
                if (!r.Read() || r.GetInt32(0) != o ||
                    r.GetInt32(1) != 1)
                    throw new InvalidDataException(
                        "Published matrix origin is incomplete.");
                MatrixRowEnvelope.CheckStoredLength(r.GetInt64(3), n,
                    version);
                var row = MatrixRowEnvelope.DecodeForValidation((byte[])
                    r.GetValue(4), n, version, token);
                if (MatrixRowCodec.Validate(row, n).Stored !=
                    r.GetInt32(2))
                    throw new InvalidDataException(
                        "Matrix origin cell count is invalid.");
                for (var d = 0; d < n; d++)
                {
                    var cell = MatrixRowCodec.ReadCell(row, d);
                    // Unavailable cells are skipped, missing ones throw, and cells whose Value is
                    // null contribute nothing.
                    if (cell.Status == "unavailable") continue;
                    if (cell.Status == "missing")
                        throw new InvalidDataException(
                            "Demand has missing cells.");
                    if (cell.Value is { } q)
                        Positive(o, d, q);
                }
            }
            // A complete stream must consume every origin exactly once; a
            // result set with extra rows or an omitted origin loop is invalid.
            if (r.Read()) throw new InvalidDataException(
                "The matrix has extra origins.");
        }
        else if (version == 1)
        {
            // Version 1 keeps sparse cells, so an absent cell is an implicit zero and origins are
            // not required to be complete; the destination>=0 filter limits the query to rows with
            // a nonnegative destination.
            using var cmd = Command(db, tx,
                "SELECT origin,destination,value,status FROM ms_matrix_cells " +
                "WHERE run_id=$run AND layer_id=$layer AND destination>=0 " +
                "ORDER BY origin,destination", ("$run", run),
                ("$layer", layer));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                token.ThrowIfCancellationRequested();
                // Status rules match the row format: unavailable is skipped, missing throws, and a
                // NULL value contributes nothing.
                if (r.GetString(3) == "unavailable") continue;
                if (r.GetString(3) == "missing")
                    throw new InvalidDataException(
                        "Demand has missing cells.");
                if (!r.IsDBNull(2))
                    Positive(r.GetInt32(0), r.GetInt32(1), r.GetDouble(2));
            }
        }
        else throw new InvalidDataException(
            "Unsupported native matrix storage version.");
        // The tolerance here scales with the streamed sum; for example a sum of 2e6 allows a
        // difference of 0.02 from the recorded total.
        if (Math.Abs(sum - Number(matrix, "total", 0)) >
            1e-8 * Math.Max(1, sum))
            throw new InvalidDataException(
                "The matrix cells do not conserve the published total.");
    }

    /// <summary>Stream a dense or sparse editor artifact. Unlike ODMatrix.FromJson,
    /// this method performs O(area + active OD pairs) work and memory.</summary>
    internal static void ReadInline(JsonObject matrix, string[] zones,
        Action<string, string, double> add)
    {
        // The hash set serves pair lookups only; dense cells are addressed by position in the zone
        // array.
        var index = zones.ToHashSet(StringComparer.Ordinal);
        // A dense "matrix" array wins over "pairs" when both are present.
        if (matrix["matrix"] is JsonArray dense)
        {
            // Row and column counts must both equal the zone count; every cell must be a finite
            // nonnegative number, and zero cells are checked but not forwarded.
            if (dense.Count != zones.Length)
                throw new InvalidDataException(
                    "Dense matrix axes differ from project zones.");
            for (var o = 0; o < dense.Count; o++)
            {
                if (dense[o] is not JsonArray row || row.Count != zones.Length)
                    throw new InvalidDataException(
                        "Dense matrix dimensions are invalid.");
                for (var d = 0; d < row.Count; d++)
                {
                    var q = ValueNumber(row[d]); CheckFlow(q);
                    if (q > 0) add(zones[o], zones[d], q);
                }
            }
            return;
        }

        if (matrix["pairs"] is JsonArray pairs)
        {
            foreach (var item in pairs)
            {
                // A null entry or a non-object entry throws; the references may be strings or
                // numbers, compared as text.
                var pair = item?.AsObject() ??
                    throw new InvalidDataException("Invalid OD pair.");
                var o = Reference(pair, "orig");
                var d = Reference(pair, "dest");
                if (!index.Contains(o) || !index.Contains(d))
                    throw new InvalidDataException(
                        "An OD pair references an unknown zone.");
                // The NaN fallback makes a missing flow throw inside Number. Repeated pairs are
                // forwarded separately, so the caller sees each of their flows.
                var q = Number(pair, "flow", double.NaN);
                CheckFlow(q);
                if (q > 0) add(o, d, q);
            }
            return;
        }

        throw new InvalidDataException(
            "The matrix has neither native data, dense cells nor OD pairs.");
    }

    /// <summary>
    /// Parses the profile and discards the arrays, so it throws on exactly the same inputs as
    /// ReadProfile.
    /// </summary>
    internal static void ValidateProfile(JsonObject profile) =>
        ReadProfile(profile);

    /// <summary>Integrate a normalized profile exactly over a relative window.
    /// Times are seconds after midnight; natural overnight wrap is the caller's
    /// responsibility and appears as two simulation-day windows.</summary>
    internal static double Integral(JsonObject profile, double fromSeconds,
        double toSeconds)
    {
        // The profile is parsed before the empty-window check, so an invalid profile throws even
        // for a window of zero length; a reversed or empty window then yields 0.
        if (!double.IsFinite(fromSeconds) || !double.IsFinite(toSeconds))
            throw new InvalidDataException(
                "Profile integration bounds must be finite.");
        var (ends, values) = ReadProfile(profile);
        if (toSeconds <= fromSeconds) return 0;
        // The parsed times and values go to the TimeProfile unchanged, and a non-finite integral
        // throws.
        var curve = new TransportNetwork.TimeProfile();
        curve.end_time.AddRange(ends); curve.end_value.AddRange(values);
        var integral = curve.GetIntegralValue(fromSeconds, toSeconds, false,
            true);
        if (!double.IsFinite(integral))
            throw new InvalidDataException(
                "Profile integration overflowed.");
        return integral;
    }

    private static (double[] Ends, double[] Values) ReadProfile(
        JsonObject profile)
    {
        // Both arrays must exist, be nonempty and have equal length, because times and values pair
        // by index.
        if (profile["end_time"] is not JsonArray ends ||
            profile["end_value"] is not JsonArray values ||
            ends.Count == 0 || ends.Count != values.Count)
            throw new InvalidDataException(
                "A temporal profile requires matching nonempty end_time and end_value arrays.");
        var t = new double[ends.Count];
        var v = new double[ends.Count];
        for (var i = 0; i < ends.Count; i++)
        {
            var text = ends[i]?.ToString() ?? "";
            // Accepts h:mm or hh:mm with optional seconds, using the invariant culture; "24:00"
            // and "24:00:00" are mapped to one full day (86400 s) by the special case that
            // follows.
            var parsed = TimeSpan.TryParseExact(text,
                ["h\\:mm", "hh\\:mm", "h\\:mm\\:ss", "hh\\:mm\\:ss"],
                CultureInfo.InvariantCulture, out var clock);
            if (text is "24:00" or "24:00:00")
            {
                parsed = true;
                clock = TimeSpan.FromDays(1);
            }
            // Times must lie within 0 to 86400 seconds and rise strictly; ["06:00", "09:30"] gives
            // [21600, 34200], while a repeated time throws.
            if (!parsed || clock.TotalSeconds < 0 ||
                clock.TotalSeconds > 86400 ||
                (i > 0 && clock.TotalSeconds <= t[i - 1]))
                throw new InvalidDataException(
                    "Temporal profile times must be increasing times within the model day.");
            t[i] = clock.TotalSeconds;
            // Each value must be a JSON number that is finite and nonnegative.
            v[i] = ValueNumber(values[i]); CheckFlow(v[i]);
        }
        return (t, v);
    }

    /// <summary>
    /// Exact, case-sensitive matches, so "Vehicles/Hour" is not counted as hourly.
    /// </summary>
    internal static bool IsHourly(string unit) =>
        unit is "vehicles/hour" or "vehicle/hour" or "veh/h" or
            "vehicles_per_hour" or "hourly_vehicle_trips";

    internal static bool IsDaily(string unit) =>
        unit is "daily_person_trips" or "person/day" or "people/day" or
            "persons/day";

    /// <summary>
    /// Looks up the key directly, then under attr. A missing key uses the fallback, a non-number
    /// throws, and a non-finite result (including a NaN fallback) throws.
    /// </summary>
    internal static double Number(JsonObject obj, string key, double fallback = 0)
    {
        var n = obj[key] ?? obj["attr"]?[key];
        var value = n is null ? fallback : ValueNumber(n);
        if (!double.IsFinite(value))
            throw new InvalidDataException(
                "Demand numbers must be finite.");
        return value;
    }

    /// <summary>
    /// A missing or null node gives the fallback; any other node is turned into its ToString text.
    /// </summary>
    internal static string Text(JsonObject obj, string key,
        string fallback = "") =>
        obj[key]?.ToString() ?? fallback;

    /// <summary>
    /// The value must be a string or a number and not blank; a number is returned as its text, so
    /// 17 becomes "17".
    /// </summary>
    internal static string Reference(JsonObject obj, string key)
    {
        if (obj[key] is not JsonValue v ||
            v.GetValueKind() is not (JsonValueKind.String or JsonValueKind.Number) ||
            string.IsNullOrWhiteSpace(v.ToString()))
            throw new InvalidDataException(
                "A scalar model reference is required.");
        return v.ToString();
    }

    /// <summary>
    /// A numeric string such as "5" is rejected; only JSON number tokens pass.
    /// </summary>
    private static double ValueNumber(JsonNode? node)
    {
        if (node is null || node.GetValueKind() != JsonValueKind.Number)
            throw new InvalidDataException(
                "Demand values must be numbers.");
        return node.Deserialize<double>();
    }

    /// <summary>
    /// Overflow surfaces as infinity and throws; for example 1e308 times 10 fails the check.
    /// </summary>
    internal static double CheckedProduct(double a, double b)
    {
        var p = a * b; CheckFlow(p); return p;
    }

    /// <summary>
    /// A sum must also stay finite and nonnegative, so a running total that overflows throws at the
    /// cell that pushes it over.
    /// </summary>
    private static double CheckedSum(double a, double b)
    {
        var s = a + b; CheckFlow(s); return s;
    }

    private static void CheckFlow(double n)
    {
        if (!double.IsFinite(n) || n < 0)
            throw new InvalidDataException(
                "Demand flow and temporal multipliers must be finite and nonnegative.");
    }

    /// <summary>
    /// Rows are keyed by element_id in ordinal order; setting the indexer again replaces the value,
    /// so a repeated element_id keeps the last row.
    /// </summary>
    private static JsonObject ReadCollection(SqliteConnection db,
        SqliteTransaction tx, string name)
    {
        var result = new JsonObject();
        using var c = Command(db, tx,
            $"SELECT element_id,{NamedJson(db, tx, name)} FROM {name} ORDER BY ordinal");
        using var rd = c.ExecuteReader();
        while (rd.Read())
            result[rd.GetString(0)] = JsonNode.Parse(rd.GetString(1));
        return result;
    }

    private static string NamedJson(SqliteConnection db, SqliteTransaction tx,
        string table)
    {
        using var c = Command(db, tx, $"PRAGMA table_info({table})");
        using var r = c.ExecuteReader();
        while (r.Read())
            if (r.GetString(1) == "name")
                return
                    "CASE WHEN name IS NULL THEN json ELSE " +
                    "json_set(json,'$.name',name) END";
        return "json";
    }

    /// <summary>
    /// Read-only with pooling disabled, so disposing the connection closes the file; the database
    /// is always project.sqlite inside the given folder.
    /// </summary>
    internal static SqliteConnection Open(string project)
    {
        SQLitePCL.Batteries_V2.Init();
        var b = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Path.GetFullPath(project),
                "project.sqlite"),
            Mode = SqliteOpenMode.ReadOnly, Pooling = false
        };
        var db = new SqliteConnection(b.ToString());
        db.Open();
        return db;
    }

    internal static SqliteCommand Command(SqliteConnection db,
        SqliteTransaction tx, string sql, params (string, object)[] values)
    {
        // Every SELECT participates in the caller's transaction for a
        // mutually consistent project/editor/native-management snapshot.
        var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        // Parameters are bound by name, and the caller owns and disposes the returned command.
        foreach (var (k, v) in values)
            c.Parameters.AddWithValue(k, v);
        return c;
    }

    /// <summary>
    /// HourlyRate is the matrix total times Multiplier, and Profile is a private clone of the
    /// referenced profile.
    /// </summary>
    internal sealed record Component(string Id, string Name,
        string MatrixId, string ProfileId, string TransportSystem,
        double Multiplier, double Pceu, JsonObject Profile,
        double HourlyRate);

    /// <summary>
    /// Matrices carries the Load annotations, Users holds raw documents, and Diagnostics maps each
    /// blocked user id to its message.
    /// </summary>
    internal sealed record Snapshot(string ProjectId, long Revision,
        string[] ZoneIds, JsonObject Matrices, JsonObject Profiles,
        JsonObject Users, IReadOnlyList<Component> Components,
        IReadOnlyDictionary<string, string> Diagnostics);
}
