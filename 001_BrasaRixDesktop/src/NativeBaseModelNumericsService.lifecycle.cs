/*
 * Dispatches native base-model commands and drives each session's lifecycle. Capability and
 * transit-stop inspection need no session, "begin" creates one, and every other command finds its
 * session by nonce and checks the project path. State moves from staging to running via Start,
 * then to completed, failed or cancelled; skims require staging and demand requires completed.
 * Start runs the compute delegate on a pool task between two project identity checks. AbortAsync
 * cancels, waits for the task, drops any unpublished matrix run, unregisters the session and
 * clears its arrays. SessionsGate guards the global dictionaries and browser version, and each
 * Session.Gate guards that session's state.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class NativeBaseModelNumericsService
{
    internal static bool IsQualifiedBrowserVersion(string version) =>
        version == QualifiedBrowserVersion || version == QualifiedBrowserVersion156;

    /// <summary>
    /// The same version may be set again at any time; a different one is refused while any session
    /// exists.
    /// </summary>
    internal static void ConfigureBrowserVersion(string version)
    {
        lock (SessionsGate)
        {
            if (Sessions.Count != 0 && browserVersion != version)
                throw new InvalidOperationException("The browser numerical profile cannot change during an active session.");
            browserVersion = version;
        }
    }

    /// <summary>
    /// Reports availability from the configured browser version under SessionsGate, so it never
    /// reads a version that is being replaced.
    /// </summary>
    internal static object Availability
    {
        get
        {
            lock (SessionsGate)
                return new
                {
                    available = IsQualifiedBrowserVersion(browserVersion),
                    reason = "brasarix.native-base-model-numerics/1",
                    browserVersion,
                    osArchitecture = "v8-llvm-libc",
                    consentRequired = true
                };
        }
    }

    /// <summary>
    /// The six commands DispatchAsync accepts; any other command is rejected before its arguments
    /// are read.
    /// </summary>
    internal static bool Handles(string command) => command is "native_base_model_capability" or
        "native_base_model_skims" or "native_base_model_demand" or "native_base_model_status" or
        "native_base_model_result" or "native_base_model_abort";

    static readonly object SessionsGate = new();
    /// <summary>
    /// BeginAsync admits a new session only when this is empty, so it holds at most one.
    /// </summary>
    static readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Nonces of aborted sessions, so they cannot begin again. ReleasedOrder keeps the same ids in
    /// release order, so the set can be trimmed to the 64 most recent.
    /// </summary>
    static readonly HashSet<string> Released = new(StringComparer.Ordinal);
    static readonly Queue<string> ReleasedOrder = new();
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    static string browserVersion = "";

    internal static bool HasActiveOperations
    {
        get { lock (SessionsGate) return Sessions.Count > 0; }
    }

    /// <summary>
    /// Routes one command. Session-free commands return first; everything else needs a valid nonce
    /// for a registered session. When projectPath is supplied, it must resolve to the session's
    /// project, compared case-insensitively.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        if (!Handles(command)) throw new InvalidDataException("Unknown native base-model command.");
        // The limit applies to the raw JSON text's UTF-8 length, before any field is read.
        if (Encoding.UTF8.GetByteCount(args.GetRawText()) > MaximumArgumentBytes)
            throw new InvalidDataException("Native base-model arguments exceed 1 MiB UTF-8.");
        if (command == "native_base_model_capability") return Json(new
        {
            ok = true,
            available = IsQualifiedBrowserVersion(browserVersion),
            contract = "brasarix.native-base-model-numerics/1",
            browserVersion,
            transportArchitecture = "v8-llvm-libc",
            operation = "BaseModelNumerics_GPT",
            projectMetadataOnly = true,
            consentRequired = true,
            maximumArgumentBytes = MaximumArgumentBytes,
            maximumResultBytes = MaximumResultBytes,
            cancellable = true,
            sessionScoped = true,
            apply = "existing-matrix-begin-complete-and-guided-save",
            operations = new[] { "native_base_model_skims", "native_base_model_demand", "native_base_model_status", "native_base_model_result", "native_base_model_abort" }
        });
        if (command == "native_base_model_skims" && Text(args, "action") == "transit-stops")
        {
            return await InspectTransitStopsAsync(args);
        }
        if (command == "native_base_model_skims" && Text(args, "action") == "begin") return await BeginAsync(args);
        string id = SessionId(args);
        // Aborting a nonce that is not registered succeeds idempotently, reporting whether it was
        // released earlier or never started.
        if (command == "native_base_model_abort")
        {
            lock (SessionsGate)
                if (!Sessions.ContainsKey(id))
                    return Json(new { ok = true, sessionId = id, state = Released.Contains(id) ? "already_released" : "not_started", idempotent = true });
        }
        var session = Find(id);
        if (args.TryGetProperty("projectPath", out var path) &&
            !string.Equals(Path.GetFullPath(path.GetString()!), session.Project, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Native session belongs to a different project.");
        if (command == "native_base_model_abort")
        {
            // With releaseCompleted, the session must be completed, and the matrix catalog must
            // list its run with the same project id, revision and zone count. Clearing MatrixRun
            // then stops AbortAsync from deleting the published run. Disposing blocks other
            // commands during the check and is reset if the check fails.
            if (args.TryGetProperty("releaseCompleted", out var release) && release.GetBoolean())
            {
                lock (session.Gate)
                {
                    RequireState(session, "completed");
                    if (session.MatrixRun is null) throw new InvalidOperationException("A completed matrix run is required for release.");
                    session.Disposing = true;
                }
                try
                {
                    var catalog = await MatrixStore.CatalogAsync(session.Project);
                    if (!catalog.Runs.Any(run => run.RunId == session.MatrixRun && run.ProjectId == session.ProjectId &&
                        run.SourceRevision == session.Revision && run.ZoneCount == session.Zones.Length))
                        throw new InvalidOperationException("Native release requires independently confirmed matrix publication.");
                    session.MatrixRun = null;
                }
                catch
                {
                    lock (session.Gate) session.Disposing = false;
                    throw;
                }
            }
            await AbortAsync(session);
            return Json(new { ok = true, sessionId = id, state = "aborted" });
        }
        if (command == "native_base_model_skims")
        {
            var action = Text(args, "action");
            if (action == "append") return AppendInput(session, args);
            if (action != "complete") throw new InvalidDataException("Unknown native skim action.");
            lock (session.Gate)
            {
                RequireState(session, "staging");
                // "complete" requires every staged array to be filled to its end: transit stops,
                // arcs, and then either access origins and candidates, or every mode's anchors.
                if (session.TransitStopOffset != session.TransitStops.Length || session.ArcOffset != session.ArcCount ||
                    (session.AccessFromCandidates
                    ? session.AccessOriginOffset != session.Zones.Length || session.AccessCandidateOffset != session.AccessCandidateCount
                    : session.AnchorOffsets.Any(count => count != session.Zones.Length)))
                    throw new InvalidDataException("Native graph/anchor input is incomplete.");
                return Start(session, "skims", () => ComputeSkims(session));
            }
        }
        if (command == "native_base_model_demand")
        {
            lock (session.Gate)
            {
                RequireState(session, "completed");
                // Minutes is assigned only at the end of a successful ComputeSkims, so its length
                // shows that skims exist for every mode.
                if (session.Minutes.Length != session.Modes.Length)
                    throw new InvalidOperationException("Native skims are not ready.");
                // Clone gives the background task its own copy of the arguments, detached from the
                // caller's document.
                var input = args.Clone();
                return Start(session, "demand", () => ComputeDemand(session, input));
            }
        }
        lock (session.Gate)
        {
            // Status and result calls must name the current job; each Start issues a new JobId.
            if (Text(args, "jobId") != session.JobId) throw new InvalidOperationException("Native result belongs to another job.");
            if (command == "native_base_model_status")
                return Json(new
                {
                    ok = true,
                    sessionId = session.Id,
                    jobId = session.JobId,
                    state = session.State,
                    phase = session.Phase,
                    error = session.Error,
                    completedModes = Volatile.Read(ref session.CompletedModes),
                    phaseUnitsDone = Volatile.Read(ref session.CompletedOrigins),
                    phaseUnitsTotal = Volatile.Read(ref session.TotalOrigins),
                    matrixRecordsStored = Interlocked.Read(ref session.StoredRecords),
                    resultRecords = session.State == "completed" ? session.Result.Count : 0,
                    timings = session.State == "completed" ? new
                    {
                        accessSeconds = session.AccessSeconds,
                        routeSeconds = session.RouteSeconds,
                        numericalSeconds = session.NumericalSeconds,
                        matrixAppendSeconds = session.MatrixAppendSeconds
                    } : null,
                    runtime = Runtime()
                });
            // Pages completed results from offset. The size starts at 2048 bytes and each record
            // adds its raw UTF-8 length plus 1. A page stops at 1024 records or
            // MaximumResultBytes. For example, three 200,000-byte records give 202,049, then
            // 402,050, and the third would make 602,051, so the page holds two and nextOffset is
            // offset + 2. A record larger than the page minus the headroom throws.
            RequireState(session, "completed");
            int offset = args.GetProperty("offset").GetInt32();
            if (offset < 0 || offset > session.Result.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            var page = new List<JsonElement>();
            int bytes = 2048;
            int next = offset;
            while (next < session.Result.Count && page.Count < 1024)
            {
                var element = session.Result[next];
                int elementBytes = Encoding.UTF8.GetByteCount(element.GetRawText()) + 1;
                if (elementBytes > MaximumResultBytes - 2048)
                    throw new InvalidDataException("Native result record exceeds the bounded page size.");
                if (bytes + elementBytes > MaximumResultBytes) break;
                page.Add(element);
                bytes += elementBytes;
                next++;
            }
            return Json(new { ok = true, sessionId = session.Id, jobId = session.JobId, records = page, nextOffset = next, completed = next == session.Result.Count });
        }
    }

    /// <summary>
    /// Called under session.Gate. It resets progress counters and timings, issues a new JobId with
    /// an empty Result, reports the activity, and starts compute on a pool task. Any failure there
    /// aborts the bound matrix run, empties Result, and records failed or cancelled with the
    /// message. The caller receives the job id at once.
    /// </summary>
    static JsonElement Start(Session session, string phase, Action compute)
    {
        if (session.Disposing || session.Cancellation.IsCancellationRequested) throw new OperationCanceledException();
        session.State = "running";
        session.Phase = phase;
        session.Error = null;
        session.CompletedOrigins = 0;
        session.TotalOrigins = 0;
        session.AccessSeconds = 0; session.RouteSeconds = 0; session.NumericalSeconds = 0;
        session.MatrixAppendSeconds = 0;
        session.JobId = Guid.NewGuid().ToString("N");
        session.Result = new List<JsonElement>();
        string activityId = "base-model:" + session.JobId;
        StudioActivityStatus.Report(activityId, "Calcolo del modello di base", phase, false);
        session.Work = Task.Run(async () =>
        {
            try
            {
                // Checking the identity before and after compute makes a project revised during
                // the computation fail the job instead of completing it.
                await VerifyIdentity(session);
                session.Cancellation.Token.ThrowIfCancellationRequested();
                compute();
                session.Cancellation.Token.ThrowIfCancellationRequested();
                await VerifyIdentity(session);
                lock (session.Gate) session.State = "completed";
                StudioActivityStatus.Finish(activityId, "Completato", false, true);
            }
            catch (Exception error)
            {
                bool cancelled = session.Cancellation.IsCancellationRequested || error is OperationCanceledException;
                // A failure to abort the matrix run is combined with the original error, and the
                // session still ends as failed or cancelled.
                try { if (session.MatrixRun is not null) await MatrixStore.AbortAsync(session.Project, session.MatrixRun); }
                catch (Exception failure) { error = new AggregateException(error, failure); }
                lock (session.Gate)
                {
                    session.Result = new();
                    session.State = cancelled ? "cancelled" : "failed";
                    session.Error = error.Message;
                }
                StudioActivityStatus.Finish(activityId, cancelled ? "Annullato" : error.Message, !cancelled, true);
            }
        });
        return Json(new { ok = true, sessionId = session.Id, jobId = session.JobId, state = "running", phase });
    }

    /// <summary>
    /// When access is candidate-based, it first fills Anchors from the candidates. It then builds
    /// one zones² minutes array per mode: transit is loaded from the pinned source, and other modes
    /// go through ComputeMode. Minutes is published only after every mode succeeds. It then adds a
    /// summary record and, when requested, one access record per zone.
    /// </summary>
    static void ComputeSkims(Session session)
    {
        if (session.AccessFromCandidates)
        {
            var accessWatch = Stopwatch.StartNew();
            ComputeAccess(session);
            session.AccessSeconds = accessWatch.Elapsed.TotalSeconds;
        }
        var watch = Stopwatch.StartNew();
        int zones = session.Zones.Length;
        var minutes = new double[session.Modes.Length][];
        var unavailable = new long[session.Modes.Length];
        var unconnected = new int[session.Modes.Length];
        for (int m = 0; m < session.Modes.Length; m++)
        {
            session.Cancellation.Token.ThrowIfCancellationRequested();
            if (session.Modes[m] == "transit")
            {
                var transit = session.TransitSource!.Value;
                // Transit gets whatever the admitted budget leaves after the input, skim and graph
                // estimates.
                long transitBudget = checked(session.Budget - session.InputBytes - session.SkimBytes - session.GraphBytes);
                var localAccess = session.TransitWalkingAccess
                    ? BuildTransitWalkingAccess(session, transitBudget) : null;
                var loaded = TransitBaseModelSkims.Load(Text(transit, "sourcePath"), Text(transit, "sha256"),
                    session.Zones, session.Cancellation.Token,
                    checked(transitBudget - (localAccess?.Length ?? 0) * 256L), localAccess,
                    session.TransitWalkingAccess ? session.TransitAccessLimitMinutes : null);
                // With exportReference, the walking access is kept for ComputeDemand and charged
                // at 256 bytes per entry to InputBytes, which shrinks every later budget.
                if (transit.TryGetProperty("exportReference", out var requestedReference) &&
                    requestedReference.ValueKind == JsonValueKind.True)
                {
                    session.ReferenceAccess = localAccess;
                    session.InputBytes = checked(session.InputBytes + (localAccess?.Length ?? 0) * 256L);
                }
                minutes[m] = loaded.Minutes;
                unconnected[m] = loaded.UnconnectedZones; unavailable[m] = 0;
                for (int i = 0; i < minutes[m].Length; i++)
                {
                    // Diagonal cells satisfy i % (zones + 1) == 0; with 3 zones they are 0, 4 and
                    // 8. A finite diagonal is raised to the intrazonal minimum. Any value above
                    // MaxTripMinutes becomes infinite and is counted as unavailable.
                    if (i % (zones + 1) == 0 && double.IsFinite(minutes[m][i]))minutes[m][i] = Math.Max(session.IntrazonalMinutes, minutes[m][i]);
                    if (minutes[m][i] > session.MaxTripMinutes) minutes[m][i] = double.PositiveInfinity;
                    if (!double.IsFinite(minutes[m][i])) unavailable[m]++;
                }
                session.TransitProvenance = loaded.Provenance;
            }
            else minutes[m] = ComputeMode(session, m, out unavailable[m], out unconnected[m]);
            Interlocked.Increment(ref session.CompletedModes);
        }
        session.Minutes = minutes;
        session.RouteSeconds = watch.Elapsed.TotalSeconds;
        session.Result.Add(Json(new
        {
            type = "skims",
            zones,
            modeIds = session.Modes,
            unavailablePairs = unavailable,
            unconnectedZones = unconnected,
            nativeBytes = session.SkimBytes,
            transitProvenance = session.TransitProvenance,
            runtime = Runtime()
        }));
        // Each zone record lists, per mode, [node, forward, backward] or null for an unanchored
        // zone.
        if (session.PublishAnchors)
            for (int zone = 0; zone < zones; zone++)
            {
                int index = zone;
                session.Result.Add(Json(new
                {
                    type = "zone-access",
                    rowIndex = zone,
                    id = session.Zones[zone],
                    values = session.Anchors
                        .Select(mode => mode[index] is { } anchor ? new[] { anchor.Node, anchor.Forward, anchor.Backward } : null).ToArray()
                }));
            }
    }

    /// <summary>
    /// Slices the flat candidate array by the per-(mode, origin) counts, in the order AppendInput
    /// enforced. It builds one request for each zone with an access origin and solves them on the
    /// walking-cost graph. A result becomes an anchor only when the larger of its forward and
    /// backward minutes fits that mode's limit. For example, with a limit of 10, forward 6 and
    /// backward 12 give no anchor.
    /// </summary>
    static void ComputeAccess(Session session)
    {
        int zones = session.Zones.Length;
        var originsByMode = new int[session.Modes.Length][][];
        int cursor = 0;
        for (int mode = 0; mode < session.Modes.Length; mode++)
        {
            originsByMode[mode] = new int[zones][];
            for (int origin = 0; origin < zones; origin++)
            {
                session.Cancellation.Token.ThrowIfCancellationRequested();
                int count = session.AccessCandidateCounts[mode * zones + origin];
                originsByMode[mode][origin] = session.AccessCandidateNodes.AsSpan(cursor, count).ToArray();
                cursor += count;
            }
        }
        // The counts must consume exactly every staged candidate.
        if (cursor != session.AccessCandidateCount) throw new InvalidDataException("Native access candidate coverage differs.");
        var requests = new BaseModelNumerics_GPT.AccessRequest_GPT[zones];
        for (int origin = 0; origin < zones; origin++)
            if (session.AccessOrigins[origin] is { } connector)
            {
                var candidates = new int[session.Modes.Length][];
                for (int mode = 0; mode < candidates.Length; mode++) candidates[mode] = originsByMode[mode][origin];
                requests[origin] = new(connector.Node, connector.ConnectorMinutes, candidates);
            }
        var graph = new BaseModelNumerics_GPT.DirectedGraph_GPT(session.NodeCount, session.Tails, session.Heads, session.WalkingCosts);
        var access = BaseModelNumerics_GPT.ZoneAccessBatch_GPT.Compute_GPT(
            graph, requests, session.Modes.Length,
                session.AccessLimitMinutes,
            new() { MaxWorkers_GPT = session.MaxWorkers,
                    WorkspaceAndOutputBudgetBytes_GPT = checked(session.Budget - session.InputBytes - session.SkimBytes - session.GraphBytes) },
            session.Cancellation.Token);
        for (int mode = 0; mode < session.Modes.Length; mode++)
            for (int origin = 0; origin < zones; origin++)
        {
            var current = access[mode][origin];
            session.Anchors[mode][origin] = current is not null && Math.Max(current.ForwardMinutes, current.BackwardMinutes) <= session.AccessLimitsMinutes[mode]
                ? new Anchor(current.Node, current.ForwardMinutes, current.BackwardMinutes) : null;
        }
    }

    /// <summary>
    /// Fills a zones² matrix for one road mode. Every cell starts infinite and zones² start
    /// unavailable. One batch search runs between the anchored zones, capped at MaxTripMinutes * 60
    /// seconds, and each finite pair adds access minutes, the intrazonal floor and the car access
    /// time. For example, 600 s of network time with forward 3 and backward 2 gives 10 + 3 + 2 = 15
    /// minutes, or 19 for car with 4 access minutes, kept only if it fits MaxTripMinutes.
    /// </summary>
    static double[] ComputeMode(Session session, int mode, out long unavailable, out int unconnected)
    {
        int zones = session.Zones.Length;
        var result = new double[checked(zones * zones)];
        Array.Fill(result, double.PositiveInfinity);
        var anchors = session.Anchors[mode];
        var reachable = Enumerable.Range(0, zones).Where(index => anchors[index].HasValue).ToArray();
        unconnected = zones - reachable.Length;
        unavailable = checked((long)zones * zones);
        // With no anchored zone every pair stays infinite and unavailable.
        if (reachable.Length == 0) return result;
        var nodes = reachable.Select(index => anchors[index]!.Value.Node).ToArray();
        var graph = new BaseModelNumerics_GPT.DirectedGraph_GPT(session.NodeCount, session.Tails, session.Heads, session.Costs[mode]);
        long searchBudget = checked(session.Budget - session.InputBytes - session.SkimBytes - session.GraphBytes);
        var seconds = BaseModelNumerics_GPT.ZoneTimeBatch_GPT.Compute_GPT(graph, nodes, nodes,
                new() { RadiusSeconds_GPT = session.MaxTripMinutes * 60, MaxWorkers_GPT = session.MaxWorkers,
                        WorkspaceAndOutputBudgetBytes_GPT = searchBudget }, session.Cancellation.Token)
            .Seconds_GPT.Span;
        for (int a = 0; a < reachable.Length; a++)
        {
            session.Cancellation.Token.ThrowIfCancellationRequested();
            int origin = reachable[a];
            var originAccess = anchors[origin]!.Value;
            for (int b = 0; b < reachable.Length; b++)
            {
                int destination = reachable[b];
                var destinationAccess = anchors[destination]!.Value;
                // The search result is indexed by positions in reachable, not by zone indices.
                double network = seconds[a * reachable.Length + b];
                if (!double.IsFinite(network)) continue;
                double value = Math.Max(origin == destination ? session.IntrazonalMinutes : 0,
                    network / 60 + originAccess.Forward + destinationAccess.Backward);
                if ((session.Modes[mode] == "car")) value += session.CarAccessMinutes;
                if (value <= session.MaxTripMinutes)
                {
                    result[origin * zones + destination] = value;
                    unavailable -= 1;
                }
            }
        }
        return result;
    }

    static async Task VerifyIdentity(Session session)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(session.Project, session.Cancellation.Token);
        if (identity.ProjectId != session.ProjectId || identity.Revision != session.Revision)
            throw new InvalidOperationException("The native numerical source project or revision changed.");
    }

    /// <summary>
    /// Sets Disposing and cancels under the gate, so no new job can start, then waits for the
    /// running task. The matrix run is deleted unless release cleared it. The session is then
    /// unregistered, its nonce is recorded, and its arrays are dropped, leaving it cancelled.
    /// </summary>
    static async Task AbortAsync(Session session)
    {
        Task? work;
        lock (session.Gate) { session.Disposing = true; session.Cancellation.Cancel(); work = session.Work; }
        if (work is not null) await work;
        if (session.MatrixRun is not null) await MatrixStore.AbortAsync(session.Project, session.MatrixRun);
        lock (SessionsGate)
        {
            Sessions.Remove(session.Id);
            // Only the 64 most recent nonces are remembered; older ones drop out of the set.
            if (Released.Add(session.Id))
            {
                ReleasedOrder.Enqueue(session.Id);
                while (ReleasedOrder.Count > 64) Released.Remove(ReleasedOrder.Dequeue());
            }
        }
        lock (session.Gate)
        {
            session.Tails = Array.Empty<int>(); session.Heads = Array.Empty<int>(); session.Costs = Array.Empty<double[]>();
            session.Anchors = Array.Empty<Anchor?[]>(); session.Minutes = Array.Empty<double[]>(); session.Result = new();
            session.AccessCandidateNodes = Array.Empty<int>(); session.AccessCandidateCounts = Array.Empty<int>();
            session.WalkingCosts = Array.Empty<double>(); session.AccessOrigins = Array.Empty<AccessOrigin?>();
            session.State = "cancelled";
        }
    }

    /// <summary>
    /// Aborts a snapshot of the sessions taken under the lock, one after another.
    /// </summary>
    internal static async Task AbortAllAsync()
    {
        Session[] retained;
        lock (SessionsGate) retained = Sessions.Values.ToArray();
        foreach (var session in retained) await AbortAsync(session);
    }

    static Session Find(string id)
    {
        lock (SessionsGate)
            return Sessions.TryGetValue(id, out var session) ? session : throw new InvalidOperationException("Unknown native numerical session.");
    }

    /// <summary>
    /// Disposing counts as being in no state, so a release in progress blocks every other
    /// state-gated action.
    /// </summary>
    static void RequireState(Session session, string state)
    {
        if (session.Disposing || session.State != state)
            throw new InvalidOperationException("Native numerical session is not " + state + ".");
    }

    static object Runtime() => new { contract = "BaseModelNumerics_GPT", algorithm = "indexed_heap", browserVersion, architecture = "v8-llvm-libc", gravityModel = "ordered_origin_constrained_gravity", gravityAlgorithmVersion = 1, safeFallback = "existing_guided_workflow" };

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, JsonOptions);

    static string Text(JsonElement args, string name) => MatrixNativeCommands.Required(args, name);

    /// <summary>
    /// The nonce must be 32 lowercase hex digits exactly as Guid formats "N". The round-trip
    /// comparison rejects uppercase input that would otherwise parse.
    /// </summary>
    static string SessionId(JsonElement args)
    {
        string value = Text(args, "sessionId");
        if (value.Length != 32 || !Guid.TryParseExact(value, "N", out var parsed) || parsed.ToString("N") != value)
            throw new InvalidDataException("Native session requires a client-owned lowercase 32-hex nonce.");
        return value;
    }

    /// <summary>
    /// Pages the stops of a walking-network transit source before a session exists, so the client
    /// can send matching stop anchors and the stop count. The project identity is checked, no
    /// session may be active, and inspection uses at most 256 MiB and the adaptive plan. Pages hold
    /// up to 512 stops within MaximumResultBytes, and the digest is returned lowercased.
    /// </summary>
    static async Task<JsonElement> InspectTransitStopsAsync(JsonElement args)
    {
        string project = AutomaticZoningService.ValidateProjectPath(Text(args, "projectPath"));
        var identity = await BrasaRixProjectStore.InspectAsync(project);
        if (identity.ProjectId != Text(args, "expectedProjectId") ||
            identity.Revision != args.GetProperty("expectedRevision").GetInt64())
            throw new InvalidOperationException("The transit source project changed before inspection.");
        var source = args.GetProperty("transitSource");
        if (Text(source, "accessMode") != "walking-network") throw new InvalidDataException("Stop inspection requires walking-network access.");
        lock (SessionsGate) if (Sessions.Count != 0)
                throw new InvalidOperationException("Stop inspection cannot overlap a numerical session.");
        long budget = Math.Min(args.GetProperty("workspaceBudgetBytes").GetInt64(), 256L * 1024 * 1024);
        long cap = MatrixStore.AdaptiveMemoryPlan(project, 1, 1, null).WorkingBytes;
        var stops = TransitBaseModelSkims.InspectStops(Text(source, "sourcePath"), Text(source, "sha256"), Math.Min(budget, cap));
        int offset = args.GetProperty("offset").GetInt32();
        if (offset < 0 || offset > stops.Length) throw new InvalidDataException("Invalid transit stop page offset.");
        var result = new List<JsonElement>(); int bytes = 2048, next = offset;
        for (; next < stops.Length && result.Count < 512; next++)
        {
            var stop = stops[next];
            var element = Json(new { index = next, id = stop.Id, lon = stop.Lon, lat = stop.Lat });
            int size = Encoding.UTF8.GetByteCount(element.GetRawText());
            if (size > MaximumResultBytes - 2048)
                throw new InvalidDataException("Transit stop identifier exceeds the page budget.");
            if (bytes + size > MaximumResultBytes) break;
            result.Add(element); bytes += size;
        }
        return Json(new { ok = true, stops = result, nextOffset = next, completed = next == stops.Length,
            stopCount = stops.Length, sha256 = Text(source, "sha256").ToLowerInvariant() });
    }

    /// <summary>
    /// Builds transit walking access from the walk mode's costs and anchors; BeginAsync has already
    /// required walk whenever walking-network access is used.
    /// </summary>
    static StaticMultimodal.Equilibrium_GPT.TransitAccess_GPT[] BuildTransitWalkingAccess(Session session, long budget)
    {
        int walking = Array.IndexOf(session.Modes, "walk");
        var graph = new BaseModelNumerics_GPT.DirectedGraph_GPT(session.NodeCount, session.Tails, session.Heads, session.Costs[walking]);
        var anchors = session.Anchors[walking].Select(anchor => anchor is { } value ? new TransitBaseModelSkims.WalkingAnchor(value.Node, value.Forward, value.Backward) : null).ToArray();
        return TransitBaseModelSkims.BuildWalkingAccess(graph, session.Zones, anchors,
            session.TransitStops, session.TransitStopAnchors, session.TransitAccessLimitMinutes, budget,
            session.MaxWorkers, session.Cancellation.Token);
    }

    /// <summary>
    /// Mutable state shared by the dispatcher and the background task. Progress counters are read
    /// with Volatile or Interlocked by status calls, while state transitions happen under Gate.
    /// </summary>
    sealed class Session
    {
        public string Id = "", Project = "", ProjectId = "", State = "staging", Phase = "input", JobId = "";
        public string? Error;
        public string[] Zones = Array.Empty<string>(), Modes = Array.Empty<string>();
        public int[] Tails = Array.Empty<int>(), Heads = Array.Empty<int>(), AnchorOffsets = Array.Empty<int>();
        public double[][] Costs = Array.Empty<double[]>(), Minutes = Array.Empty<double[]>();
        public Anchor?[][] Anchors = Array.Empty<Anchor?[]>();
        public List<JsonElement> Result = new();
        public JsonElement? TransitSource, TransitProvenance;
        public StaticMultimodal.Equilibrium_GPT.TransitAccess_GPT[]? ReferenceAccess;
        public TransitBaseModelSkims.Stop[] TransitStops = Array.Empty<TransitBaseModelSkims.Stop>();
        public TransitBaseModelSkims.WalkingAnchor[] TransitStopAnchors = Array.Empty<TransitBaseModelSkims.WalkingAnchor>();
        public bool TransitWalkingAccess; public int TransitStopOffset;
        public double TransitAccessLimitMinutes;
        public double[] AccessLimitsMinutes = Array.Empty<double>();
        public int LastCandidateMode = -1, LastCandidateOrigin = -1, LastCandidateNode = -1;
        public int[] AccessCandidateNodes = Array.Empty<int>(), AccessCandidateCounts = Array.Empty<int>();
        public double[] WalkingCosts = Array.Empty<double>();
        public AccessOrigin?[] AccessOrigins = Array.Empty<AccessOrigin?>();
        public long Revision, Budget, InputBytes, SkimBytes, GraphBytes, StoredRecords;
        public int NodeCount, ArcCount, MaxWorkers, ArcOffset, Sequence, CompletedModes,
            CompletedOrigins, TotalOrigins;
        public double AccessSeconds, RouteSeconds, NumericalSeconds, MatrixAppendSeconds;
        public double MaxTripMinutes, IntrazonalMinutes, CarAccessMinutes;
        public bool AccessFromCandidates, PublishAnchors, CentralStarted, Disposing;
        public double AccessLimitMinutes;
        public int AccessCandidateCount, AccessCandidateOffset, AccessOriginOffset;
        public readonly CancellationTokenSource Cancellation = new();
        public readonly object Gate = new();
        public Task? Work;
        public string? MatrixRun;
    }

    /// <summary>
    /// A zone's network node, plus the minutes that ComputeMode adds when the zone is the origin
    /// (Forward) or the destination (Backward).
    /// </summary>
    readonly record struct Anchor(int Node, double Forward, double Backward);
    readonly record struct AccessOrigin(int Node, double ConnectorMinutes);
}
