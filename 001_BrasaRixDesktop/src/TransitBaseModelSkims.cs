/*
 * Turns a SHA-256-pinned JSON frequency transit supply into a row-major zone-by-zone matrix of
 * elapsed minutes, with a provenance record and counts of missing pairs. InspectStops streams the
 * file in bounded chunks to collect validated stop coordinates. BuildWalkingAccess turns
 * walking-graph anchors for zones and stops into zone-stop connectors with separate access and
 * egress seconds. Load re-verifies the file and rejects supplies whose rules it would discard. It
 * then builds a frequency graph from either the file's reviewed connectors or the generated ones,
 * solves it at fixed cost, and skims one destination column at a time.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using StaticMultimodal.Equilibrium_GPT;
using BaseModelNumerics_GPT;
namespace BrasaRix.Desktop;
internal static class TransitBaseModelSkims
{
    /// <summary>
    /// Minutes is indexed origin * zoneCount + destination in the caller's zone order, with
    /// +Infinity where no route was found. UnavailablePairs counts cells without a finite time, the
    /// diagonal included. UnconnectedZones counts zones with no finite time to or from any other
    /// zone.
    /// </summary>
    internal sealed record Result(double[] Minutes, JsonElement Provenance, long UnavailablePairs, int UnconnectedZones);
    internal sealed record Stop(string Id, double Lon, double Lat);
    /// <summary>
    /// Node indexes the walking graph. ForwardMinutes is added when leaving the anchored point onto
    /// the graph and BackwardMinutes when arriving at it, as BuildWalkingAccess combines them.
    /// </summary>
    internal sealed record WalkingAnchor(int Node, double ForwardMinutes, double BackwardMinutes);
    /// <summary>
    /// Hashes first and parses second, so only the exact pinned bytes are read for stops. The hash
    /// must be exactly 64 hex digits, in any case.
    /// </summary>
    internal static Stop[] InspectStops(string sourcePath, string expectedSha256,
        long workspaceBudgetBytes = 128L << 20)
    {if (!Path.IsPathFullyQualified(sourcePath) || expectedSha256.Length != 64 || expectedSha256.Any(c => !Uri.IsHexDigit(c)))
        throw new InvalidDataException("Transit source requires an absolute local path and SHA-256.");
        // The source must be 1 byte to 64 MiB, and the budget must be at least 128 KiB, twice the
        // initial buffer.
        using var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > 64L << 20 || workspaceBudgetBytes < 128L << 10)
            throw new InvalidDataException("Transit source inspection exceeds its bounded input or workspace size.");
        // Hashing reads the stream to its end, which is why the position is reset to zero before
        // parsing.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(
                expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Transit source SHA-256 changed; review the supply again.");
        stream.Position = 0;
        // Starts at 64 KiB and doubles only when one unfinished token fills it, up to 1 MiB.
        byte[] buffer = new byte[64 << 10];
        int filled = 0;
        // The reader state carries partial-token progress from one chunk to the next and caps
        // nesting at 64 levels.
        var reader = new JsonReaderState(new() { MaxDepth = 64 });
        List<Stop> stops = [];
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        long workspace = 0;
        // property tracks the last root key, child the last key inside model (depth 2), and
        // stopChild the last key inside a stop object (depth 4).
        string? property = null, child = null, stopChild = null, stopId = null;
        double lon = double.NaN, lat = double.NaN;
        bool insideModel = false, insideStops = false, insideStop = false;
        // These counts let the final check demand exactly one model object, one mode string and
        // one stops array, even if keys repeat.
        int modelCount = 0, stopArrayCount = 0, modeCount = 0;
        string? mode = null;
        while (true)
        {int read = stream.Read(buffer, filled, buffer.Length - filled);
            filled += read;
            bool final = read == 0;
            // The block is marked final only after Read returns 0. Until then the reader stops
            // before an incomplete token instead of failing on it.
            var tokens = new Utf8JsonReader(buffer.AsSpan(0, filled), final, reader);
            while (tokens.Read())
            {int depth = tokens.CurrentDepth;
                JsonTokenType token = tokens.TokenType;
                // A root StartObject is depth 0 and its keys are depth 1, so the model object's
                // own start and end tokens also sit at depth 1.
                if (depth == 1 && token == JsonTokenType.PropertyName) property = tokens.GetString();
                else if (depth == 1 && token == JsonTokenType.StartObject && property == "model")
                {
                    insideModel = true;
                    modelCount++;
                }
                else if (depth == 1 && token == JsonTokenType.EndObject && insideModel) insideModel = false;
                else if (insideModel && depth == 2 && token == JsonTokenType.PropertyName) child = tokens.GetString();
                else if (insideModel && depth == 2 && child == "mode" && token == JsonTokenType.String)
                {
                    mode = tokens.GetString();
                    modeCount++;
                }
                else if (insideModel && depth == 2 && child == "stops" && token == JsonTokenType.StartArray)
                {
                    insideStops = true;
                    stopArrayCount++;
                }
                else if (insideStops && depth == 2 && token == JsonTokenType.EndArray) insideStops = false;
                else if (insideStops && depth == 3 && token == JsonTokenType.StartObject)
                {
                    insideStop = true;
                    stopId = null;
                    lon = lat = double.NaN;
                }
                else if (insideStop && depth == 4 && token == JsonTokenType.PropertyName)
                    stopChild = tokens.GetString();
                else if (insideStop && depth == 4 && stopChild == "id" && token == JsonTokenType.String)
                    stopId = tokens.GetString();
                else if (insideStop && depth == 4 && token == JsonTokenType.Number)
                {
                    if (stopChild == "lon") lon = tokens.GetDouble();
                    else if (stopChild == "lat") lat = tokens.GetDouble();
                }
                else if (insideStop && depth == 3 && token == JsonTokenType.EndObject)
                {
                    // A stop is validated when its object closes. identifiers.Add compares IDs by
                    // ordinal and fails on a repeat, so duplicates are rejected.
                    if (string.IsNullOrWhiteSpace(stopId) || !double.IsFinite(lon) || !double.IsFinite(lat) ||
                        lon is < -180 or > 180 || lat is < -90 or > 90 || !identifiers.Add(stopId))
                        throw new InvalidDataException(
                            "Prepared stops require unique IDs and finite WGS84 longitude/latitude.");
                    // Each stop is charged 512 bytes plus 4 per ID character, so "S12" costs 524.
                    // With the default 128 MiB budget and the 64 KiB buffer counted twice, about
                    // 255 thousand such stops fit.
                    workspace = checked(workspace + 512L + stopId.Length * 4L);
                    if (workspace + buffer.Length * 2L > workspaceBudgetBytes)
                        throw new InvalidDataException(
                            "Transit stop metadata exceeds the admitted inspection budget.");
                    stops.Add(new(stopId, lon, lat));
                    insideStop = false;
                }
                else if (insideStops && !insideStop && depth == 3)
                    throw new InvalidDataException(
                        "Prepared stops require coordinate objects.");
            }
            // BytesConsumed fits in int because the buffer never exceeds 1 MiB. The unconsumed
            // tail is moved to the front so the next read appends to it.
            int consumed = checked((int)tokens.BytesConsumed); reader = tokens.CurrentState;
            filled -= consumed; buffer.AsSpan(consumed, filled).CopyTo(buffer);
            if (final) break;
            // A full buffer after the shift means one token is larger than the buffer. Growing it
            // also keeps the next Read from asking for zero bytes, which would return 0 and be
            // taken as end of file.
            if (filled == buffer.Length)
            {int grown = checked(buffer.Length * 2);
                if (grown > 1 << 20 || workspace + grown * 3L > workspaceBudgetBytes)
                    throw new InvalidDataException(
                        "Transit source token exceeds the bounded inspection buffer.");
                Array.Resize(ref buffer, grown);
            }}
        // Stops inside the array are already validated; this enforces the single frequency model
        // and a nonempty stop list.
        if (modelCount != 1 || modeCount != 1 || mode != "frequency" || stopArrayCount != 1 || stops.Count == 0)
            throw new InvalidDataException("Walking access requires one prepared frequency supply with stops.");
        return [.. stops];
    }
    /// <summary>
    /// Zone and stop anchors may be null, and those entries are skipped. The zoneIds and stops
    /// arrays must line up with zones and stopAnchors position by position.
    /// </summary>
    internal static TransitAccess_GPT[] BuildWalkingAccess(DirectedGraph_GPT graph,
        string[] zoneIds, WalkingAnchor?[] zones, Stop[] stops, WalkingAnchor?[] stopAnchors,
        double maxMinutes, long workspaceBudgetBytes, int maxWorkers,
        CancellationToken cancellation = default)
    {if (zones.Length != zoneIds.Length || stopAnchors.Length != stops.Length ||
            !double.IsFinite(maxMinutes) || maxMinutes <= 0 || workspaceBudgetBytes <= 0 || maxWorkers <= 0)
        throw new InvalidDataException("Walking access requires matching axes and positive bounded controls.");
        // The uint cast rejects negative node numbers as well as numbers past the graph's node
        // count.
        foreach (WalkingAnchor anchor in zones.Concat(stopAnchors).OfType<WalkingAnchor>())
            if ((uint)anchor.Node >= graph.NodeCount_GPT || !double.IsFinite(anchor.ForwardMinutes) ||
                anchor.ForwardMinutes < 0 || !double.IsFinite(anchor.BackwardMinutes) || anchor.BackwardMinutes < 0)
                throw new InvalidDataException(
                    "Walking access anchors require graph nodes and nonnegative directional connector minutes.");
        // stopIndexes maps each position in stopNodes back to its entry in stops and stopAnchors.
        int[] stopIndexes = [.. Enumerable.Range(0, stops.Length).Where(i => stopAnchors[i] is not null)];
        int[] zoneIndexes = [.. Enumerable.Range(0, zones.Length).Where(i => zones[i] is not null)];
        List<TransitAccess_GPT> result = [];
        if (stopIndexes.Length == 0 || zoneIndexes.Length == 0) return [];
        int[] stopNodes = [.. stopIndexes.Select(i => stopAnchors[i]!.Node)];
        // Origins are searched 16 zones at a time against every anchored stop at once.
        for (int offset = 0; offset < zoneIndexes.Length; offset += 16)
        {cancellation.ThrowIfCancellationRequested();
            int[] chunk = [.. zoneIndexes.Skip(offset).Take(16)];
            int[] nodes = [.. chunk.Select(i => zones[i]!.Node)];
            // The budget for each chunk shrinks by 256 bytes per connector already produced, and
            // each of the two searches gets half of what remains.
            long perWorkspace = checked(workspaceBudgetBytes - result.Count * 256L);
            SearchOptions_GPT options = new()
            {RadiusSeconds_GPT = maxMinutes * 60, MaxWorkers_GPT = maxWorkers,
                WorkspaceAndOutputBudgetBytes_GPT = perWorkspace / 2 };
            ZoneTimeResult_GPT originTimes = BaseModelNumerics_GPT.ZoneTimeBatch_GPT.Compute_GPT(graph,
                nodes, stopNodes, options, cancellation);
            // The Incoming search gives times from each stop node back to each zone node, which
            // serve as egress. The Outgoing default above gives zone-to-stop access.
            ZoneTimeResult_GPT egressTimes = BaseModelNumerics_GPT.ZoneTimeBatch_GPT.Compute_GPT(graph,
                nodes, stopNodes, options with {Direction_GPT = SearchDirection_GPT.Incoming}, cancellation);
            for (int zone = 0; zone < chunk.Length; zone++)
                for (int stopPosition = 0; stopPosition < stopIndexes.Length; stopPosition++)
                {WalkingAnchor zoneAnchor = zones[chunk[zone]]!, stopAnchor = stopAnchors[stopIndexes[stopPosition]]!;
                    // Times are laid out one row per chunk zone and one column per stop, so with 3
                    // stops, chunk zone 2 and stop 1 read index 7. Connector minutes are converted
                    // to seconds and added.
                    double accessTime = originTimes.Seconds_GPT.Span[zone * stopIndexes.Length + stopPosition] +
                        (zoneAnchor.ForwardMinutes + stopAnchor.BackwardMinutes) * 60;
                    double egressTime = egressTimes.Seconds_GPT.Span[zone * stopIndexes.Length + stopPosition] +
                        (stopAnchor.ForwardMinutes + zoneAnchor.BackwardMinutes) * 60;
                    // The radius applies to the total including connectors. With maxMinutes 10,
                    // 540 graph seconds plus 1.5 connector minutes gives 630 s, which exceeds 600
                    // s and becomes infinite.
                    if (accessTime > maxMinutes * 60) accessTime = double.PositiveInfinity;
                    if (egressTime > maxMinutes * 60) egressTime = double.PositiveInfinity;
                    // A pair is kept if either direction is finite; the infinite direction stays
                    // in the record, and Load reports it in provenance.
                    if (!double.IsFinite(accessTime) && !double.IsFinite(egressTime)) continue;
                    // Counts 256 bytes per connector plus what the two current searches admitted,
                    // all against the full budget.
                    if (checked((result.Count + 1L) * 256 + originTimes.AdmittedBytes_GPT +
                        egressTimes.AdmittedBytes_GPT) > workspaceBudgetBytes)
                        throw new InvalidDataException(
                            "Walking access connectors exceed the admitted workspace budget.");
                    result.Add(new(zoneIds[chunk[zone]], stops[stopIndexes[stopPosition]].Id,
                        accessTime, egressTime));
                }}
        return [.. result];
    }
    /// <summary>
    /// The steps must run in order: validate inputs, read and hash the file, parse and check the
    /// model, estimate the workspace, build and solve the graph, then skim. Supplying
    /// generatedAccess replaces the file's access list and the zone-axis declaration.
    /// </summary>
    internal static Result Load(string sourcePath, string expectedSha256,
      string[] zoneIds, CancellationToken cancellation = default,
      long workspaceBudgetBytes = 512L << 20,
      TransitAccess_GPT[]? generatedAccess = null, double? maxAccessMinutes = null)
    {cancellation.ThrowIfCancellationRequested();
        if (!Path.IsPathFullyQualified(sourcePath) || string.IsNullOrWhiteSpace(expectedSha256) ||
            expectedSha256.Length != 64 || expectedSha256.Any(c=>!Uri.IsHexDigit(c))) throw new InvalidDataException("Transit source requires an absolute local path and SHA-256.");
        // The order of zoneIds fixes the matrix axis, and IDs are compared by ordinal.
        if (zoneIds.Length == 0 || zoneIds.Any(string.IsNullOrWhiteSpace) ||
            zoneIds.Distinct(StringComparer.Ordinal).Count() != zoneIds.Length)
            throw new InvalidDataException("Transit skim zones must be ordered, nonempty and unique.");
        // 2,000 zones give 4,000,000 pairs, which is 32 MB of doubles.
        long pairs = (long)zoneIds.Length * zoneIds.Length;
        if (pairs > Array.MaxLength || workspaceBudgetBytes <= 0)
            throw new InvalidDataException("Transit skim size exceeds the admitted workspace.");
        using FileStream stream = new(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A first estimate of 12 bytes per source byte plus 8 per pair; the fuller estimate comes
        // after parsing.
        if (stream.Length <= 0 || stream.Length > 64L << 20 ||
            stream.Length * 12 + pairs * 8 > workspaceBudgetBytes)
            throw new InvalidDataException("Transit source exceeds the bounded input or workspace budget.");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // The hash of the bytes actually read is kept and reported as PreviousSourceSha256.
        string actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Transit source SHA-256 changed; review the supply again.");
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        JsonElement model = root.GetProperty("model");
        // The && terms bind tighter than ||, so each optional key is tested on its own.
        // crowdingAlpha must be absent or 0, terminalWalkSeconds absent or null, and transfers
        // absent, null or empty.
        if (model.GetProperty("mode").GetString() != "frequency" ||
            model.TryGetProperty("crowdingAlpha", out var alpha) && alpha.GetDouble() != 0 ||
            model.TryGetProperty("terminalWalkSeconds", out var terminal) && terminal.ValueKind != JsonValueKind.Null ||
            model.TryGetProperty("transfers", out var transfers) && transfers.ValueKind != JsonValueKind.Null && transfers.GetArrayLength() != 0)
            throw new InvalidDataException("Base demand requires fixed-cost frequency supply without discarded schedule/transfer rules.");
        JsonElement provenance = root.GetProperty("provenance");
        if (provenance.GetProperty("waitingAssumption").GetString() != "exponential")
            throw new InvalidDataException("Transit supply must explicitly declare exponential common-line waiting.");
        // serviceDate is optional. A non-string value is checked through its raw text, so an
        // eight-digit number can pass the yyyyMMdd form.
        if (provenance.TryGetProperty("serviceDate", out var serviceDate) &&
            serviceDate.ValueKind != JsonValueKind.Null)
        {string? date = serviceDate.ValueKind == JsonValueKind.String ?
            serviceDate.GetString() : serviceDate.GetRawText();
            if (!DateOnly.TryParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _) && !DateOnly.TryParseExact(date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                throw new InvalidDataException("Invalid transit service date.");
        }
        // Both period bounds are in seconds and are required; the start must be at least 0 and the
        // end strictly after it.
        double periodStart = provenance.GetProperty("periodStart").GetDouble(),
            periodEnd = provenance.GetProperty("periodEnd").GetDouble();
        if (!double.IsFinite(periodStart) || !double.IsFinite(periodEnd) ||
            periodStart < 0 || periodEnd <= periodStart)
            throw new InvalidDataException("Transit frequency supply requires an explicit positive operating period in seconds.");
        // Any weight that is present must equal 1, because the output is elapsed minutes rather
        // than generalized cost.
        if (model.TryGetProperty("users", out var users) && users.ValueKind != JsonValueKind.Null)
            foreach (JsonElement user in users.EnumerateArray())
                foreach (string weight in new[] {"waitingWeight", "ridingWeight", "walkingWeight"})
                    if (user.TryGetProperty(weight, out var value) && value.GetDouble() != 1)
                        throw new InvalidDataException(
                            "Base demand transit skims are elapsed minutes; generalized cost weights must be unity.");
        // This stop ID order is the stop axis handed to the graph builders.
        string[] stopIds = [.. model.GetProperty("stops").EnumerateArray()
            .Select(stop => stop.GetProperty("id").GetString()!)];
        FrequencyPattern_GPT[] patterns = JsonSerializer.Deserialize<FrequencyPattern_GPT[]>(model.GetProperty("patterns"), Options)
            ?? throw new InvalidDataException("Frequency patterns required.");
        TransitAccess_GPT[] access = generatedAccess ??
            JsonSerializer.Deserialize<TransitAccess_GPT[]>(model.GetProperty("access"), Options)
            ?? throw new InvalidDataException("Explicit reviewed zone-stop access required.");
        if (patterns.Any(p => p is null || p.Stops is null || p.RunSeconds is null) || access.Any(a => a is null))
            throw new InvalidDataException("Incomplete transit supply records.");
        // The axis source is picked in order: zoneIds for generated connectors, then root zoneIds,
        // then model zoneIds, then the distinct zones named by connectors. It must have the same
        // set of IDs as zoneIds, in any order.
        string[] declaredAxis =
            generatedAccess is not null ? zoneIds :
            root.TryGetProperty("zoneIds", out var axis) ||
                model.TryGetProperty("zoneIds", out axis)
                ? JsonSerializer.Deserialize<string[]>(axis, Options) ?? throw new InvalidDataException("Transit zone axis required.") :
                [.. access.Select(a => a.Zone).Distinct(StringComparer.Ordinal)];
        if (declaredAxis.Any(string.IsNullOrWhiteSpace) || declaredAxis.Distinct(StringComparer.Ordinal).Count() != declaredAxis.Length
            || !declaredAxis.ToHashSet(StringComparer.Ordinal).SetEquals(zoneIds) || access.Any(a => !declaredAxis.Contains(a.Zone, StringComparer.Ordinal)))
            throw new InvalidDataException("Transit source zones differ from the current base-model zone axis.");
        // Walk links are optional and become an empty array when the key is absent or null.
        TransitWalk_GPT[] walks = model.TryGetProperty("walks", out var walkValue) && walkValue.ValueKind != JsonValueKind.Null
            ? [.. walkValue.EnumerateArray().Select(w => new TransitWalk_GPT(
                w.GetProperty("from").GetString()!, w.GetProperty("to").GetString()!,
                w.GetProperty("seconds").GetDouble()))] : [];
        // Every stop in every pattern counts, so a stop served by two patterns counts twice.
        long stopCount = patterns.Sum(p => (long)p.Stops.Length);
        // Adds 2048 bytes for each stop ID (twice), pattern stop and zone (twice), then 4096 bytes
        // for each pattern stop (three times), connector (twice), walk, stop ID and zone. Checked
        // arithmetic throws on overflow.
        long estimated =checked(stream.Length * 12 + pairs * 8 + ((long)stopIds.Length * 2 + stopCount + (long)zoneIds.Length * 2) * 2048 + (stopCount * 3 + (long)access.Length * 2 + walks.Length + stopIds.Length + zoneIds.Length) * 4096);
        if (estimated > workspaceBudgetBytes) throw new InvalidDataException("Transit graph and skims exceed the admitted workspace budget.");
        cancellation.ThrowIfCancellationRequested();
        // Generated connectors go to the directional builder; connectors from the file go to
        // FrequencyGraph_GPT.
        FrequencyGraphResult_GPT network = generatedAccess is null ?
            FrequencyGraph_GPT.Build_GPT(stopIds, patterns, access, walks,
                model.GetProperty("transferSeconds").GetDouble()) :
            DirectionalFrequencyGraph_GPT.Build_GPT(stopIds, patterns, access, walks,
                model.GetProperty("transferSeconds").GetDouble());
        // Zones that the network does not list are left out of reviewed, and their rows and
        // columns stay infinite.
        Dictionary<string, int> positions = network.Zones.Select((zone, index) => (zone, index))
            .ToDictionary(x => x.zone, x => x.index, StringComparer.Ordinal);
        int[] reviewed = [.. Enumerable.Range(0, zoneIds.Length).Where(index => positions.ContainsKey(zoneIds[index]))];
        int[] origins = [.. reviewed.Select(index => network.Origins[positions[zoneIds[index]]])];
        int[] destinations = [.. reviewed.Select(index => network.Destinations[positions[zoneIds[index]]])];
        // A single class named base-demand is solved with empty demand, so the solution depends on
        // fixed costs only.
        FrequencyTransit_GPT transit = new(network,
            [new("base-demand", 1, 1, 1)]);
        TransitResult_GPT solution = transit.Solve_GPT([], null, null, cancellation);
        if (!solution.Converged) throw new InvalidDataException("Fixed-cost transit supply did not converge.");
        double[] output = new double[checked((int)pairs)];
        Array.Fill(output, double.PositiveInfinity);
        // unavailable starts at every pair and drops by one per finite cell.
        long unavailable = pairs; bool[] touched = new bool[zoneIds.Length];
        for (int d = 0; d < destinations.Length; d++)
        {cancellation.ThrowIfCancellationRequested();
            // Each call returns one value per origin for the single destination, in the order of
            // origins.
            double[] column = transit.Skim_GPT(solution, "base-demand", origins, [destinations[d]]);
            for (int o = 0; o < origins.Length; o++)
            {
                double elapsed = column[o];
                if (double.IsNaN(elapsed) || elapsed < 0) throw new InvalidDataException("Transit skim returned invalid elapsed time.");
                // o and d are positions in reviewed. With 5 zones and reviewed [0, 2, 4], o = 1
                // and d = 2 write index 2 * 5 + 4 = 14. Seconds are divided by 60.
                output[reviewed[o] * zoneIds.Length + reviewed[d]] = elapsed / 60;
                // Diagonal cells do not mark a zone as touched, so a zone that reaches only itself
                // counts as unconnected.
                if (double.IsFinite(elapsed)) { unavailable--; if (o != d) { touched[reviewed[o]] = true; touched[reviewed[d]] = true; } }
            }
        }
        double[] minutes = output;
        string priorSha = actual;
        JsonElement? serviceDateValue = provenance.TryGetProperty(
            "serviceDate", out var serviceDateProperty) ? serviceDateProperty.Clone() : null;
        double periodStartValue = periodStart, periodEndValue = periodEnd;
        // sourceSha256 is copied only when it is a 64-character hex string; otherwise it is
        // recorded as null.
        string? sourceSha256 = provenance.TryGetProperty("sourceSha256", out var sha)
            && sha.ValueKind == JsonValueKind.String &&
            sha.GetString() is {Length: 64} shaText &&
            shaText.All(Uri.IsHexDigit) ? shaText : null;
        // The connector counts include those whose access or egress is infinite, as
        // BuildWalkingAccess can produce.
        return new(minutes, JsonSerializer.SerializeToElement(new
        {PreviousSourceSha256 = priorSha,
            Supply = new { ServiceDate = serviceDateValue, PeriodStartSeconds = periodStartValue,
                PeriodEndSeconds = periodEndValue, sourceSha256 },
            ZoneCount = zoneIds.Length, Units = "minute",
            Engine = "Research.FrequencyGraph_GPT/FrequencyTransit_GPT",
            FixedCost = true,
            WaitingAssumption = "exponential", GeneralizedCostWeights = "unity",
            ConnectorOrigin = generatedAccess is null ? "reviewed-source" : "walking-network",
            MaximumAccessMinutes = maxAccessMinutes, ReviewedConnectors = access.Length,
            UnavailableAccessConnectors = access.Count(a => double.IsPositiveInfinity(a.AccessSeconds)),
            InfeasibleEgressConnectors = access.Count(a => double.IsPositiveInfinity(a.EgressSeconds)),
            AccessPolicyNote = "unavailable walking directions omitted before transit routing",
            AdmittedWorkspaceBytes = estimated, solution.FlowResidual, ConservationError = solution.ConservationError }), unavailable, touched.Count(value=>!value));
    }
    /// <summary>
    /// Web defaults read camelCase JSON names case-insensitively when deserializing patterns,
    /// connectors and zone axes.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
