/*
 * Keeps an in-memory registry of opened native GLTM result archives, keyed by a hash of project
 * identity and descriptor, and turns them into compressed time windows of cumulative vehicle
 * curves. Register wraps a NativeGltmArchive.Reader in a Session. DispatchAsync and Initial look
 * the session up, build a ResultWindow from road entry and exit curves and terminal admission and
 * arrival curves, and Pack encodes it as JSON metadata plus raw doubles in a base64 GZip payload.
 * Curves throughout are flat double arrays of alternating time and cumulative value, read by
 * Segment and Value. All access to the registry and to each session's lazily built caches goes
 * through the single-slot Gate semaphore, and ReleaseProject and ReleaseReplaced dispose readers
 * that are no longer needed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class NativeGltmResults
{
    /// <summary>
    /// Logs the specific detail through Trace and returns, without throwing, an exception carrying
    /// only the generic localized message, so callers write throw Invalid(...) and the user never
    /// sees the internal detail.
    /// </summary>
    private static InvalidDataException Invalid(string detail)
    {
        Trace.TraceWarning(detail);
        return new InvalidDataException(StudioLocalization.Text("The saved simulation could not be read."));
    }

    /// <summary>
    /// True only when the key is registered, the session matches the project's id, revision and
    /// directory (the directory compared case-insensitively), and its reader reports IsCurrent. The
    /// Gate is taken so the check does not race Register or the release methods.
    /// </summary>
    internal static bool IsRegisteredCurrent(BrasaRixProjectIdentity project, string key)
    {
        Gate.Wait();
        try
        {
            return Sessions.TryGetValue(key, out Session? session)
                && session.Project.ProjectId == project.ProjectId
                && session.Project.Revision == project.Revision
                && session.Reader.IsCurrent
                && string.Equals(session.Project.ProjectDirectory, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            Gate.Release();
        }
    }

    // A new execution supersedes prior sessions of the same definition in the project.
    // Long-lived UI sessions must not retain stale caches of an earlier execution.
    internal static void ReleaseReplaced(string project, string definition, string currentExecution)
    {
        // Disposes and unregisters sessions of the same project directory whose descriptor path,
        // with backslashes turned into slashes, lies under this definition's report folder but
        // outside the current execution's subfolder. With definition d and execution e2, a session
        // at reports/within-day-subnetworks/d/e1/... is released and one at .../d/e2/... is kept.
        string staticRoot = "reports/within-day-subnetworks/" + definition + "/";
        Gate.Wait();
        try
        {
            // Iterates over a snapshot array because entries are removed from the dictionary
            // inside the loop.
            foreach (KeyValuePair<string, Session> item in Sessions.ToArray())
                if (string.Equals(item.Value.Project.ProjectDirectory, project, StringComparison.OrdinalIgnoreCase)
                    && item.Value.Reader.Descriptor.TryGetProperty("path", out JsonElement path)
                    && path.GetString()!.Replace('\\', '/') is string route
                    && route.StartsWith(staticRoot, StringComparison.Ordinal)
                    && !route.StartsWith(staticRoot + currentExecution + "/", StringComparison.Ordinal))
                {
                    item.Value.Dispose();
                    Sessions.Remove(item.Key);
                }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Uses the session's cached sink roads as the active set, so the zones match the arrival
    /// curves that Window produces; an unknown key throws KeyNotFoundException from the indexer.
    /// </summary>
    internal static object RegisteredCentroidMetadata(string key)
    {
        Gate.Wait();
        try
        {
            Session session = Sessions[key];
            EnsureSinks(session);
            // Collects road ids, not node ids: CentroidMetadata matches this set against road ids
            // and then adds each matching road's head node.
            HashSet<string> activeZones = session.SinkRoads.Values
                .SelectMany(static road => road).Select(static road => road.GetProperty("id").GetString()!)
                .ToHashSet(StringComparer.Ordinal);
            return DynamicCentroidProjection.WithZoneIds(session.Project,
                CentroidMetadata(session.Reader.Descriptor, session.Input, activeZones));
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns every network node with a [lon, lat] position, and as zones the nodes that act as
    /// terminals: sources from SourceTerminals plus the head nodes of active sink roads. When
    /// activeSinkRoads is null it is derived from the descriptor's routing turns by a different
    /// test than EnsureSinks uses.
    /// </summary>
    internal static object CentroidMetadata(JsonElement descriptor, JsonElement input, IReadOnlySet<string>? activeSinkRoads = null)
    {
        // Accepts input with the network nested under a network property or as the network itself;
        // Window applies the same rule.
        JsonElement net = input.TryGetProperty("network", out JsonElement wrapped) ? wrapped : input;
        var nodes = net.GetProperty("nodes").EnumerateArray()
            .Select(n => new { id = n.GetProperty("id").GetString()!,
                position = new[] { n.GetProperty("lon").GetDouble(), n.GetProperty("lat").GetDouble() } }).ToArray();
        JsonElement[] curves = descriptor.GetProperty("curves").EnumerateArray().ToArray();
        HashSet<string> ids = SourceTerminals(descriptor, input, curves);
        // ToDictionary throws if two roads share an id.
        var roads = descriptor.GetProperty("roads").EnumerateArray().ToDictionary(a => a.GetProperty("id").GetString()!);
        // A turn marks its incoming road as a sink when that road's exit curve has a positive
        // lastValue and any change offers the empty arc id with a positive share; the empty arc is
        // treated as the sink choice here, in EnsureSinks and in Arrivals.
        activeSinkRoads ??= descriptor.GetProperty("routing").GetProperty("turns").EnumerateArray()
            .Where(t => curves[roads[t.GetProperty("incoming").GetString()!].GetProperty("exit").GetInt32()]
                .GetProperty("lastValue").GetDouble() > 0
                && t.GetProperty("changes").EnumerateArray().Any(c => c.GetProperty("choices").EnumerateArray()
                    .Any(v => v.GetProperty("arc").GetString() == "" && v.GetProperty("share").GetDouble() > 0)))
            .Select(t => t.GetProperty("incoming").GetString()!).ToHashSet(StringComparer.Ordinal);
        foreach (JsonElement road in descriptor.GetProperty("roads").EnumerateArray())
            if (activeSinkRoads.Contains(road.GetProperty("id").GetString()!))
                ids.Add(road.GetProperty("head").GetString()!);
        // Zones keep the order of the nodes array, and only ids that exist as network nodes can
        // become zones.
        return new
        {
            positionAvailable = true,
            zoneIdAvailable = true,
            source = "native-physical-admissions-and-sink-curves",
            measurement = "cumulative-vehicles",
            nodes,
            zones = nodes.Where(n => ids.Contains(n.id)).Select(n => new
            {
                zoneId = n.id,
                definitionName = n.id,
                position = n.position,
                zoneType = "internal",
                repeatedTripKeys = Array.Empty<string>()
            })
        };
    }

    /// <summary>
    /// Source terminals are origins whose admissions or departures curve ends above zero, plus
    /// every origin and destination under visits and every node with a static terminal rate. Each
    /// origin stores integer indexes into the curves array.
    /// </summary>
    private static HashSet<string> SourceTerminals(JsonElement descriptor, JsonElement input, JsonElement[]? curves = null)
    {
        curves ??= descriptor.GetProperty("curves").EnumerateArray().ToArray();
        HashSet<string> ids = descriptor.GetProperty("origins").EnumerateArray()
            .Where(o => curves[o.GetProperty("admissions").GetInt32()].GetProperty("lastValue").GetDouble() > 0
                || curves[o.GetProperty("departures").GetInt32()].GetProperty("lastValue").GetDouble() > 0)
            .Select(o => o.GetProperty("node").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        if (input.TryGetProperty("visits", out JsonElement visits))
            foreach (JsonElement visit in visits.EnumerateArray())
            {
                ids.Add(visit.GetProperty("origin").GetString()!);
                ids.Add(visit.GetProperty("destination").GetString()!);
            }
        if (input.TryGetProperty("staticTerminalRates", out JsonElement rates))
            foreach (JsonElement rate in rates.EnumerateArray())
                ids.Add(rate.GetProperty("node").GetString()!);
        return ids;
    }

    internal static JsonObject Register(BrasaRixProjectIdentity project, JsonElement descriptor, JsonElement input)
    {
        Gate.Wait();
        try
        {
            // The key hashes directory, project id, revision and the full descriptor text, so
            // registering the same archive again for the same revision yields the same key, while
            // a changed revision or descriptor yields a new one.
            string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                project.ProjectDirectory + "\n" + project.ProjectId + "\n" + project.Revision + "\n" + descriptor.GetRawText())))
                .ToLowerInvariant();
            // An existing session is reused rather than replaced, so its reader and lazy caches
            // survive repeat registrations.
            if (!Sessions.ContainsKey(key))
            {
                var session = new Session(project, descriptor, input);
                Sessions.Add(key, session);
            }
            // The caller gets back the key it must later pass as samplingKey, and the horizon read
            // directly from the descriptor.
            return new JsonObject { ["key"] = key, ["start"] = descriptor.GetProperty("startSeconds").GetDouble(), ["end"] = descriptor.GetProperty("endSeconds").GetDouble() };
        }
        finally { Gate.Release(); }
    }

    internal static void ReleaseProject(string project)
    {
        Gate.Wait();
        try
        {
            // The matches are copied with ToArray before removal so the dictionary is not modified
            // while it is enumerated.
            foreach (var item in Sessions.Where(item => string.Equals(item.Value.Project.ProjectDirectory, project,
                StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                item.Value.Dispose();
                Sessions.Remove(item.Key);
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Checks the caller's expected project id and revision against the project on disk before
    /// taking the Gate, then checks that the session belongs to that same project. The
    /// gltm_native_history command returns full-horizon curves for up to 1,000 link ids; any other
    /// command returns a playback window around time.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
        if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId
            || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
            throw new InvalidOperationException(StudioLocalization.Text("The source project changed. Refresh Results Studio before continuing."));
        await Gate.WaitAsync();
        try
        {
            string key = args.GetProperty("samplingKey").GetString()!;
            if (!Sessions.TryGetValue(key, out Session? session)
                || session.Project.ProjectId != project.ProjectId
                || session.Project.Revision != project.Revision
                || !string.Equals(session.Project.ProjectDirectory, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw Invalid("The native GLTM result is no longer registered.");
            // The window is built on a pool thread but awaited inside the try, so the Gate stays
            // held until it finishes and a session's lazy caches are never built twice at once.
            return await Task.Run(() =>
            {
                if (command == "gltm_native_history")
                {
                    HashSet<string> ids = args.GetProperty("linkIds").EnumerateArray()
                        .Select(static v => v.GetString()!).ToHashSet(StringComparer.Ordinal);
                    // The limit applies after duplicates collapse in the set.
                    if (ids.Count > 1_000) throw Invalid("Too many native GLTM histories requested.");
                    return Pack(Window(session, session.Reader.Start, session.Reader.End,
                        ids,
                        args.TryGetProperty("node", out JsonElement host) && host.ValueKind == JsonValueKind.String
                            ? host.GetString()!
                            : null,
                        true));
                }
                double time = args.GetProperty("time").GetDouble();
                // NaN and infinities are rejected explicitly because every comparison with NaN is
                // false and would slip past the range test.
                if (!double.IsFinite(time) || time < session.Reader.Start || time > session.Reader.End) throw Invalid("Native GLTM time is outside the saved horizon.");
                // The playback window runs from 15 seconds before to 120 seconds after time,
                // clipped to the horizon: on a 0 to 3600 horizon, time 600 gives 585 to 720 and
                // time 5 gives 0 to 125.
                return Pack(Window(session, Math.Max(session.Reader.Start, time - 15), Math.Min(session.Reader.End, time + 120), null, null, false));
            });
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Builds the same playback window as DispatchAsync but without identity or range checks; an
    /// unknown key throws KeyNotFoundException.
    /// </summary>
    internal static JsonElement Initial(string path, string key, double time)
    {
        Gate.Wait();
        try
        {
            Session session = Sessions[key];
            return Pack(Window(session, Math.Max(session.Reader.Start, time - 15), Math.Min(session.Reader.End, time + 120), null, null, false));
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns, for each road id, the vehicles that entered between start and end as the difference
    /// of the entry curve at the two times; entry values 40 and 95 give 55. Unlike DispatchAsync,
    /// only the project directory is matched against the session.
    /// </summary>
    internal static Dictionary<string, double> ReportEntryVolumes(string path, string key, double start, double end)
    {
        Gate.Wait();
        try
        {
            if (!Sessions.TryGetValue(key, out Session? session)
                || !string.Equals(session.Project.ProjectDirectory, path, StringComparison.OrdinalIgnoreCase))
                throw Invalid("The native result is no longer registered.");
            NativeGltmArchive.Reader reader = session.Reader;
            if (start < reader.Start || end > reader.End || end < start) throw Invalid("Invalid report interval.");
            return reader.Roads.ToDictionary(
                road => road.GetProperty("id").GetString()!,
                road =>
                {
                    NativeGltmArchive.Curve entry = reader.Entry(road.GetProperty("linkIndex").GetInt32());
                    return entry.Value(end) - entry.Value(start);
                },
                StringComparer.Ordinal);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Single-permit semaphore guarding Sessions and the lazily filled fields of every Session;
    /// both blocking Wait and async WaitAsync are used on it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Web defaults apply to both the inner metadata and the outer envelope.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Owns one opened archive reader; the three non-readonly fields stay null until EnsureSinks
    /// and Window fill them while the Gate is held.
    /// </summary>
    private sealed class Session(BrasaRixProjectIdentity project, JsonElement descriptor,
        JsonElement input) : IDisposable
    {
        internal readonly BrasaRixProjectIdentity Project = project;
        internal readonly NativeGltmArchive.Reader Reader = new(descriptor, project.ProjectDirectory);
        /// <summary>
        /// Cloned so the element stays valid after the caller's JsonDocument is disposed.
        /// </summary>
        internal readonly JsonElement Input = input.Clone();
        /// <summary>
        /// Sink roads grouped by head node id.
        /// </summary>
        internal Dictionary<string, JsonElement[]> SinkRoads = null!;
        internal HashSet<string> TerminalIds = null!;
        internal NativeGltmVehicles Vehicles = null!;
        public void Dispose() { Reader.Dispose(); }
    }

    /// <summary>
    /// The GZip stream holds a 4-byte length in machine byte order, the UTF-8 metadata JSON, zero
    /// padding so the doubles start on an 8-byte boundary, then each road's entry, exit and stops
    /// doubles in road order, then each terminal's admitted and arrived doubles. The metadata
    /// records every array's length so a reader can split the raw block.
    /// </summary>
    private static JsonElement Pack(ResultWindow value)
    {
        var metadata = new { role = "brasarix.gltm-native-window/1", value.start, value.end, nativeResolution = true,
            value.history,
            vehicles = value.vehicles,
            roads = value.roads.Select(r => new { r.id, r.linkIndex, r.finalExit, r.freeTime, r.lengthMetres,
                entryLength = r.entry.Length, exitLength = r.exit.Length, stopsLength = r.stops.Length }),
            terminals = value.terminals.Select(t => new { t.node, t.id, t.position, t.kind, t.zoneIds,
                admittedLength = t.admitted.Length, arrivedLength = t.arrived.Length }) };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(metadata, Options);
        using var decoded = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after this block disposes the GZip stream, which
        // writes the final compressed bytes.
        using (var compressed = new GZipStream(decoded, CompressionLevel.Fastest, leaveOpen: true))
        {
            compressed.Write(BitConverter.GetBytes(json.Length));
            compressed.Write(json);
            // Pads 4 + length up to a multiple of 8: a 13-byte JSON gives 17 and 7 zero bytes,
            // while a 12-byte JSON gives 16 and no padding thanks to the outer modulo.
            int padding = (8 - (4 + json.Length) % 8) % 8;
            compressed.Write(new byte[padding]);
            // Write-only GZip compresses as bytes arrive, so there is no second native payload buffer.
            foreach (RoadWindow road in value.roads)
            {
                compressed.Write(MemoryMarshal.AsBytes(road.entry.AsSpan()));
                compressed.Write(MemoryMarshal.AsBytes(road.exit.AsSpan()));
                compressed.Write(MemoryMarshal.AsBytes(road.stops.AsSpan()));
            }
            foreach (TerminalWindow terminal in value.terminals)
            {
                compressed.Write(MemoryMarshal.AsBytes(terminal.admitted.AsSpan()));
                compressed.Write(MemoryMarshal.AsBytes(terminal.arrived.AsSpan()));
            }
        }
        // GetBuffer can be longer than the written data, so only decoded.Length bytes are encoded.
        return JsonSerializer.SerializeToElement(new { encoding = "brasarix.gltm-native-window/2",
            base64 = Convert.ToBase64String(decoded.GetBuffer(), 0, checked((int)decoded.Length)) }, Options);
    }

    /// <summary>
    /// entry and exit are time and cumulative-count pairs; stops holds start and end times of flat
    /// stretches of the exit curve.
    /// </summary>
    private sealed record RoadWindow(string id, int linkIndex, double[] entry, double[] exit, double[] stops,
        double finalExit, double freeTime, double lengthMetres);
    private sealed record TerminalWindow(string node, string id, double[] position, string kind, string[] zoneIds,
        double[] admitted, double[] arrived);
    private sealed record ResultWindow(double start, double end, RoadWindow[] roads, TerminalWindow[] terminals,
        bool history, NativeGltmVehicles.Vehicle[]? vehicles);

    /// <summary>
    /// With ids null every road is included. Each road's entry and exit windows are widened
    /// backward to when the vehicles exiting at start entered, and the exit window forward to when
    /// vehicles entered by end have left, both clamped to the archive horizon.
    /// </summary>
    private static ResultWindow Window(Session s, double start, double end, HashSet<string>? ids, string? node, bool history)
    {
        NativeGltmArchive.Reader requested = s.Reader;
        RoadWindow[] roads = requested.Roads.Where(a => ids is null || ids.Contains(a.GetProperty("id").GetString()!))
            .Select(a =>
        {
            int link = a.GetProperty("linkIndex").GetInt32();
            NativeGltmArchive.Curve entry = requested.Entry(link), exit = requested.Exit(link);
            // Maps the exit count at start back onto the entry curve; a non-finite result makes
            // the window fall back to the archive start, and boundaryStart never exceeds start.
            double cloneTime = entry.Inverse(exit.Value(start));
            double finalTime = exit.Inverse(entry.Value(end));
            double boundaryStart = double.IsFinite(cloneTime) ? Math.Min(start, Math.Max(requested.Start, cloneTime)) : requested.Start;
            // The exit window ends no earlier than end and no later than the archive end, using
            // the archive end when finalTime is not finite.
            double[] exitUnion = exit.Window(boundaryStart,
                double.IsFinite(finalTime) ? Math.Max(end, Math.Min(requested.End, finalTime)) : requested.End);
            var stops = new List<double>();
            // A stop is a segment whose two values are equal, and touching stops merge: exitUnion
            // [0,5, 10,5, 20,5, 30,8] gives stops [0, 20]. The bound Length - 2 keeps index i + 3
            // in range.
            for (int i = 0; i < exitUnion.Length - 2; i += 2) if (exitUnion[i + 1] == exitUnion[i + 3])
                {
                    if (stops.Count > 0 && stops[^1] == exitUnion[i]) stops[^1] = exitUnion[i + 2];
                    else { stops.Add(exitUnion[i]); stops.Add(exitUnion[i + 2]); }
                }
            // The entry window ends at end, while the exit window uses the widened range.
            return new RoadWindow(a.GetProperty("id").GetString()!, link, entry.Window(boundaryStart, end),
                exitUnion,
                stops.ToArray(), exit.CountAt(exit.Count - 1),
                a.GetProperty("freeRunningTimeSeconds").GetDouble(), a.GetProperty("numericalLengthMetres").GetDouble());
        }).ToArray();
        JsonElement network = s.Input.TryGetProperty("network", out JsonElement wrapped) ? wrapped : s.Input;
        Dictionary<string, double[]> nodes = network.GetProperty("nodes").EnumerateArray()
            .ToDictionary(n => n.GetProperty("id").GetString()!,
                n => new[] { n.GetProperty("lon").GetDouble(), n.GetProperty("lat").GetDouble() });
        Dictionary<string, JsonElement> originByNode = requested.Origins.ToDictionary(n => n.GetProperty("node").GetString()!);
        EnsureSinks(s);
        // Cached per session: source terminals plus every head node that has a sink road.
        s.TerminalIds ??= SourceTerminals(requested.Descriptor, s.Input).Concat(s.SinkRoads.Keys).ToHashSet(StringComparer.Ordinal);
        // History requests return terminals only when no link ids were given or a node was named,
        // and a node narrows the result to that one id; playback windows return every terminal.
        TerminalWindow[] terminals = s.TerminalIds.Where(id => (!history || ids!.Count == 0 || node is not null) && (node is null || id == node)).Select(id =>
        {
            // A node without an origin gets a flat zero admissions curve spanning the whole
            // archive horizon, and an id missing from the network gets a null position.
            return new TerminalWindow(id, id, nodes.GetValueOrDefault(id)!, "internal", [],
                 originByNode.TryGetValue(id, out JsonElement origin) ? requested.Curves[origin.GetProperty("admissions").GetInt32()].Window(start, end) : [requested.Start, 0, requested.End, 0],
                  Arrivals(s, id, start, end));
        }).ToArray();
        // Vehicles are sent only for playback windows; one NativeGltmVehicles instance is created
        // per session and reused.
        return new(start, end, roads, terminals, history, history ? null : (s.Vehicles ??= new(requested)).Window(start, end));
    }

    /// <summary>
    /// Runs once per session: keeps roads whose exit count at the last index is positive and whose
    /// exit curve rises during a turn period giving the empty arc a positive share, each period
    /// lasting until the next turn time or the archive end, then groups them by head node.
    /// </summary>
    private static void EnsureSinks(Session s)
    {
        if (s.SinkRoads is not null) return;
        NativeGltmArchive.Reader requested = s.Reader;
        s.SinkRoads = requested.Roads.Where(a =>
        {
            NativeGltmArchive.Curve exit = requested.Exit(a.GetProperty("linkIndex").GetInt32());
            if (exit.CountAt(exit.Count - 1) <= 0) return false;
            JsonElement[] turns = requested.Turns[a.GetProperty("id").GetString()!];
            for (int i = 0; i < turns.Length; i++) if (turns[i].GetProperty("choices").EnumerateArray().Any(c => c.GetProperty("arc").GetString() == "" && c.GetProperty("share").GetDouble() > 0))
                {
                    double t0 = turns[i].GetProperty("time").GetDouble();
                    double t1 = i + 1 < turns.Length ? turns[i + 1].GetProperty("time").GetDouble() : requested.End;
                    if (exit.Value(t1) > exit.Value(t0)) return true;
                }
            return false;
        }).GroupBy(a => a.GetProperty("head").GetString()!).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Weights each sink road's exit-curve increases by the empty arc's share to get cumulative
    /// departures at node, then adds the roads with Sum; a node with no sink roads yields a flat
    /// zero curve.
    /// </summary>
    private static double[] Arrivals(Session s, string node, double start, double end)
    {
        NativeGltmArchive.Reader requested = s.Reader;
        var rows = new List<double[]>();
        foreach (JsonElement road in s.SinkRoads.GetValueOrDefault(node, []))
        {
            string roadId = road.GetProperty("id").GetString()!;
            JsonElement[] turns = requested.Turns[roadId];
            NativeGltmArchive.Curve exit = requested.Exit(road.GetProperty("linkIndex").GetInt32());
            double[] raw = exit.Window(start, end);
            // Breakpoints are the exit window times and turn times strictly inside the interval,
            // plus start and end, sorted and deduplicated, so each step sees a single share.
            double[] times = Enumerable.Range(0, raw.Length / 2).Select(k => raw[2 * k])
                .Concat(turns.Select(c => c.GetProperty("time").GetDouble()))
                .Where(t => t > start && t < end).Append(start).Append(end).Distinct().Order().ToArray();
            var row = new double[times.Length * 2]; double value = 0;
            // Sets the value at start: each turn period is capped at start and adds its exit
            // increase times the empty-arc share, while periods beginning at or after start give
            // t1 <= t0 and are skipped. A period 0 to 100 with share 0.25, start 60 and exit
            // rising from 10 to 30 adds 5.
            for (int i = 0; i < turns.Length; i++)
            {
                double t0 = turns[i].GetProperty("time").GetDouble();
                double t1 = Math.Min(start, i + 1 < turns.Length ? turns[i + 1].GetProperty("time").GetDouble() : requested.End);
                if (t1 > t0)
                {
                    double share = turns[i].GetProperty("choices").EnumerateArray().Where(c => c.GetProperty("arc").GetString() == "")
                        .Sum(c => c.GetProperty("share").GetDouble());
                    value += (exit.Value(t1) - exit.Value(t0)) * share;
                }
            }
            for (int i = 0; i < times.Length; i++)
            {
                // Each step adds the exit increase between consecutive breakpoints times the
                // empty-arc share that Reader.Choices returns for the step's start.
                if (i > 0) value += (exit.Value(times[i]) - exit.Value(times[i - 1]))
                    * NativeGltmArchive.Reader.Choices(turns, times[i - 1]).Where(c => c.GetProperty("arc").GetString() == "").Sum(c => c.GetProperty("share").GetDouble());
                row[2 * i] = times[i]; row[2 * i + 1] = value;
            }
            rows.Add(row);
        }
        return Sum(rows, start, end);
    }

    /// <summary>
    /// Adds curves by evaluating every input at the union of their breakpoint times; no rows gives
    /// a flat zero curve, and one row is returned as the same array.
    /// </summary>
    internal static double[] Sum(IReadOnlyList<double[]> rows, double start, double end)
    {
        if (rows.Count == 0) return [start, 0, end, 0];
        if (rows.Count == 1) return rows[0];
        double[] times = rows.SelectMany(row => Enumerable.Range(0, row.Length / 2).Select(a => row[2 * a])).Distinct().Order().ToArray();
        var sum = new double[times.Length * 2];
        for (int i = 0; i < times.Length; ++i)
        {
            sum[2 * i] = times[i];
            // Rows [0,0, 10,10] and [0,0, 5,2, 10,2] give times 0, 5 and 10 with sums 0, 7 and 12.
            sum[2 * i + 1] = rows.Sum(row => Value(row, times[i]));
        }
        return sum;
    }

    /// <summary>
    /// Binary search for the last point whose time is at or below t, clamped to the second-to-last
    /// point so a following point always exists; times must ascend and at least two points are
    /// needed. For [0,0, 10,4, 20,10], t 15 and t 25 both give 1.
    /// </summary>
    internal static int Segment(double[] p, double t)
    {
        int low = 0;
        int high = p.Length / 2 - 1;
        while (low < high)
        {
            // Rounding mid up lets low = mid always make progress, so the loop ends.
            int mid = low + (high - low + 1) / 2;
            if (p[2 * mid] <= t) low = mid;
            else high = mid - 1;
        }
        return Math.Min(p.Length / 2 - 2, low);
    }

    /// <summary>
    /// Linear interpolation held constant outside the first and last points; for [0,0, 10,4, 20,10]
    /// at t 15 the segment is 1, giving 4 + 5/10 × 6 = 7.
    /// </summary>
    internal static double Value(double[] p, double t)
    {
        if (t <= p[0]) return p[1];
        if (t >= p[^2]) return p[^1];
        int i = 2 * Segment(p, t);
        return p[i + 1] + (t - p[i]) / (p[i + 2] - p[i]) * (p[i + 3] - p[i + 1]);
    }

    /// <summary>
    /// Returns the points from the segment containing start through the point after the segment
    /// containing end; for [0,0, 10,4, 20,10] with start 5 and end 15, indices 0 to 6 select the
    /// whole array.
    /// </summary>
    internal static double[] Slice(double[] p, double start, double end)
    {
        int first = 2 * Segment(p, start);
        int last = 2 * (Segment(p, end) + 2);
        return p[first..Math.Min(p.Length, last)];
    }
}
