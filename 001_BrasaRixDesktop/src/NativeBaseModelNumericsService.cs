/*
 * Stages and runs one session-scoped native demand computation for a project. BeginAsync checks
 * the project identity, the mode list, the transit source and a byte-budget estimate, then
 * registers the single Session and allocates its arrays. AppendInput fills those arrays from
 * sequenced JSON chunks, keeping a separate contiguous offset for each chunk kind. ComputeDemand
 * runs after the skims exist: it builds demand inputs from JSON, streams per-origin records into a
 * matrix run in buffered batches, and queues result records on the session for paging. Small
 * validators turn malformed JSON numbers and identifiers into InvalidDataException.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class NativeBaseModelNumericsService
{
    /// <summary>
    /// Bounds the UTF-8 size of any command's raw arguments, and is also the smallest memory budget
    /// BeginAsync will admit.
    /// </summary>
    internal const int MaximumArgumentBytes = 1_048_576;
    /// <summary>
    /// Upper bound in bytes for one result page or one transit stop page; both page builders
    /// reserve 2048 bytes of it for the envelope.
    /// </summary>
    const int MaximumResultBytes = 524_288;
    /// <summary>
    /// The browser versions accepted by IsQualifiedBrowserVersion; BeginAsync refuses to open a
    /// session under any other configured version.
    /// </summary>
    internal const string QualifiedBrowserVersion = "154.0.4258.62";
    internal const string QualifiedBrowserVersion156 = "156.0.4314.58";
    /// <summary>
    /// Runs inside the background task that Start launches for the "demand" phase, after
    /// ComputeSkims has filled session.Minutes. A central call binds the session to a validated
    /// matrix run and streams every origin row into it. A later non-central (sensitivity) call only
    /// produces result records, and requires a central call to have run first. For a central call
    /// whose transit source sets exportReference to true, daily transit flows are also accumulated
    /// and written as a transit reference.
    /// </summary>
    static void ComputeDemand(Session session, JsonElement args)
    {
        var watch = Stopwatch.StartNew();
        var token = session.Cancellation.Token;
        bool central = args.GetProperty("central").GetBoolean();
        // Minutes and the layer blocks are positional, so modes must arrive in exactly the
        // prepared ordinal order. For example, prepared ["walk","car"] rejects a request ordered
        // ["car","walk"].
        var modes = args.GetProperty("modes").EnumerateArray().Select(mode =>
            new BaseModelNumerics_GPT.DemandMode_GPT(Text(mode, "id"), SignedFinite(mode, "betaTime"), SignedFinite(mode, "asc")))
            .ToArray();
        if (!modes.Select(mode => mode.Id).SequenceEqual(session.Modes, StringComparer.Ordinal))
            throw new InvalidDataException("Native demand mode order differs from prepared skims.");
        // Each purpose needs one nonnegative generation and one attraction value per zone, in
        // session zone order. Any impedance name other than the two mapped below is rejected.
        var purposes = args.GetProperty("purposes").EnumerateArray().Select(purpose =>
        {
            var id = Text(purpose, "id");
            double betaFlow = SignedFinite(purpose, "betaFlow"), betaCost = SignedFinite(purpose, "betaCost");
            bool includeIntra = purpose.GetProperty("includeIntrazonal").GetBoolean();
            var generation = Numbers(purpose.GetProperty("generation"), session.Zones.Length);
            var attraction = Numbers(purpose.GetProperty("attraction"), session.Zones.Length);
            var impedance = Text(purpose, "impedance") switch
            {
                "minimum_time" => BaseModelNumerics_GPT.DemandImpedance_GPT.MinimumTime,
                "logsum" => BaseModelNumerics_GPT.DemandImpedance_GPT.Logsum,
                _ => throw new InvalidDataException("Unsupported native demand impedance."),
            };
            return new BaseModelNumerics_GPT.DemandPurpose_GPT(id, betaFlow, betaCost, includeIntra,
                generation, attraction, impedance);
        }).ToArray();
        // Purpose ids prefix the layer ids, so they must be unique; an empty purpose list is
        // rejected as well.
        if (purposes.Length == 0 || purposes.Select(purpose => purpose.Id).Distinct(StringComparer.Ordinal).Count() != purposes.Length)
            throw new InvalidDataException("Native demand purpose identifiers must be nonempty and unique.");
        var input = new BaseModelNumerics_GPT.DemandInput_GPT(session.Zones, modes, purposes, session.Minutes,
            args.GetProperty("omitZeroFlows").GetBoolean());
        // Each purpose owns modes.Length + 1 consecutive layers: its total first, then one per
        // mode in mode order. For example, purpose "work" with modes walk and transit gives
        // work_model, work_model_mode_walk, work_model_mode_transit.
        var layerIds = purposes.SelectMany(purpose =>
            new[] { purpose.Id + "_model" }.Concat(modes.Select(mode => purpose.Id + "_model_mode_" + mode.Id))).ToArray();
        if (central)
        {
            // The central run can be bound only once per session, so a second central call cannot
            // append duplicate rows to the same matrix run.
            if (session.CentralStarted)
                throw new InvalidOperationException("Native central demand cannot be appended twice.");
            string runId = Text(args, "runId");
            // The run id is checked against project id, revision, zones and layer ids before
            // MatrixRun is set. From then on Flush appends to it, and a failure or abort deletes
            // it.
            MatrixStore.ValidateNativeDemandRunAsync(session.Project, runId, session.ProjectId, session.Revision,
                session.Zones, layerIds, token).GetAwaiter().GetResult();
            session.MatrixRun = runId;
            session.CentralStarted = true;
        }
        else if (!session.CentralStarted)
            throw new InvalidOperationException("Native sensitivity requires the completed central computation.");
        else if (args.TryGetProperty("runId", out var sensitivityRun) && sensitivityRun.ValueKind != JsonValueKind.Null &&
            sensitivityRun.GetString() != session.MatrixRun)
            throw new InvalidDataException("Sensitivity references a foreign matrix run.");
        // Rich transit applies only to central calls whose pinned source asks for exportReference;
        // it needs an extra array of zones² doubles.
        bool richTransit = central && session.TransitSource is { } transit &&
            transit.TryGetProperty("exportReference", out var export) && export.ValueKind == JsonValueKind.True;
        int transitIndex = Array.IndexOf(session.Modes, "transit");
        // The check charges 128 bytes per zone pair on top of the staged input, skim and graph
        // estimates. For example, 1000 zones add 128,000,000 bytes.
        long demandBudgetInputLong = richTransit ? checked((long)session.Zones.Length * session.Zones.Length * 128) : 0;
        if (richTransit && demandBudgetInputLong + session.InputBytes + session.SkimBytes + session.GraphBytes > session.Budget)
            throw new InvalidDataException("Fixed-cost reference assignment exceeds the native memory budget.");
        // Indexed origin * zones + destination, the same layout as each skim.
        var transitDaily = richTransit ? new double[checked(session.Zones.Length * session.Zones.Length)] : null;
        var rows = new List<NativeDemandOrigin>();
        int bufferedBytes = 0;
        long bufferedRecords = 0;

        // Sends the buffered packed rows to the matrix run and resets the buffer. Elapsed append
        // time is added to MatrixAppendSeconds in a finally block, so it is counted even when the
        // append fails. StoredRecords grows only after a successful append. An empty buffer
        // returns at once, without a cancellation check.
        void Flush()
        {
            if (rows.Count == 0) return;
            token.ThrowIfCancellationRequested();
            var flush = Stopwatch.StartNew();
            try
            {
                MatrixStore.AppendNativeOriginsAsync(session.Project, session.MatrixRun!, rows, token)
                    .GetAwaiter().GetResult();
            }
            finally { session.MatrixAppendSeconds += flush.Elapsed.TotalSeconds; }
            Interlocked.Add(ref session.StoredRecords, bufferedRecords);
            rows.Clear();
            bufferedBytes = 0;
            bufferedRecords = 0;
        }

        long retainedDemandBytes16 = transitDaily is null ? 0L : checked((long)transitDaily.Length * sizeof(double));
        // What the demand numerics may use: the admitted budget minus staged input, the retained
        // transit array and a fixed 16 MiB reserve.
        long demandComputeBudget = checked(session.Budget - session.InputBytes - retainedDemandBytes16 - 16_777_216L);
        // Progress counts origins across all purposes, and the callback below reports purposeIndex
        // * zones + completed. For example, with 3 purposes and 100 zones the total is 300, and
        // purpose 2 with 40 origins done reports 240.
        Volatile.Write(ref session.TotalOrigins, checked(purposes.Length * session.Zones.Length));
        var results = BaseModelNumerics_GPT.DemandNumerics_GPT.Compute_GPT(input,
            new BaseModelNumerics_GPT.DemandComputeOptions_GPT(session.MaxWorkers, demandComputeBudget,
                BaseModelNumerics_GPT.MathProfile_GPT.BrowserQualified),
            central ? row =>
            {
                // Within a purpose's block of modes.Length + 1 layers, position 0 is the total and
                // position i + 1 is mode i. For example, with modes walk and transit (transitIndex
                // 1) the block size is 3, so layer 5 gives 5 % 3 = 2, the transit layer of purpose
                // 1. Only routed cells with a real destination are summed, across all purposes.
                if (transitDaily is not null)
                    foreach (var record in row.Records)
                        if (record.LayerIndex % (modes.Length + 1) == transitIndex + 1 &&
                            record.Destination >= 0 && record.State == BaseModelNumerics_GPT.DemandCellState_GPT.Routed)
                            transitDaily[record.Origin * session.Zones.Length + record.Destination] += record.Value;
                var packed = MatrixStore.PackNativeDemandOrigin(row, session.Zones.Length, modes.Length + 1,
                    layerIds, token);
                int packedBytes = packed.Sum(value => value.Payload.Length);
                // The buffer is flushed before a row would push its payload past 4 MiB. A single
                // row larger than that is still buffered alone and written on the next flush.
                if (bufferedBytes + packedBytes > 4_194_304) Flush();
                rows.AddRange(packed);
                bufferedBytes += packedBytes;
                bufferedRecords += row.Records.Count;
            } : null, token,
            (purposeIndex, completedWithinPurpose) =>
                Volatile.Write(ref session.CompletedOrigins,
                    checked(purposeIndex * session.Zones.Length + completedWithinPurpose)));
        // Writes whatever rows remain after the last callback; sensitivity calls never buffer any.
        if (central) Flush();
        for (int index = 0; index < results.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var result = results[index];
            // Each purpose yields one summary record, then accessibility and unserved-origin
            // values in slices of up to 512, each tagged with the offset of its first value. For
            // example, 1300 zones give slices at offsets 0, 512 and 1024, the last holding 276
            // values.
            session.Result.Add(Json(new { type = "purpose", purposeIndex = index, purposeId = result.Id, generatedTotal = result.GeneratedTotal, distributedTotal = result.DistributedTotal, unservedTotal = result.UnservedTotal, massBalanceError = result.MassBalanceError, modeTotals = result.ModeTotals, modalDistributedTotal = result.ModalDistributedTotal, modalMassBalanceError = result.ModalMassBalanceError, hasImpedanceSource = result.HasImpedanceSource, modeHasImpedanceSource = result.ModeHasImpedanceSource }));
            for (int offset = 0; offset < result.Accessibility.Length; offset += 512)
                session.Result.Add(Json(new { type = "accessibility", purposeIndex = index, offset, values = result.Accessibility.AsSpan(offset, Math.Min(512, result.Accessibility.Length - offset)).ToArray() }));
            for (int offset = 0; offset < result.UnservedOrigins.Length; offset += 512)
                session.Result.Add(Json(new { type = "unservedOrigins", purposeIndex = index, offset, values = result.UnservedOrigins.AsSpan(offset, Math.Min(512, result.UnservedOrigins.Length - offset)).ToArray() }));
        }
        if (transitDaily is not null)
        {
            token.ThrowIfCancellationRequested();
            // Written after every purpose's records, using the walking access that ComputeSkims
            // kept in ReferenceAccess and the daily flows summed above.
            string referenceId = NativeTransitDemandReference.Write(session.Project, session.ProjectId,
                session.Revision, session.MatrixRun!, session.TransitSource!.Value, session.Zones,
                session.ReferenceAccess, transitDaily, token);
            session.Result.Add(Json(new
            {
                type = "transit-reference",
                referenceId,
                matrixStatus = "assignment-completed-matrix-publication-required"
            }));
        }
        // Numerical time excludes matrix append time and is clamped at zero.
        session.NumericalSeconds = Math.Max(0, watch.Elapsed.TotalSeconds - session.MatrixAppendSeconds);
    }

    /// <summary>
    /// Requires a JSON array with exactly count entries, each finite and nonnegative.
    /// </summary>
    static double[] Numbers(JsonElement rows, int count)
    {
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() != count)
            throw new InvalidDataException("Native demand scalar arrays differ from ordered zone count.");
        return rows.EnumerateArray().Select(Nonnegative).ToArray();
    }

    /// <summary>
    /// Unlike Nonnegative, this accepts negative values, which the beta and ASC coefficients need,
    /// but still rejects non-numbers and non-finite values.
    /// </summary>
    static double SignedFinite(JsonElement args, string name)
    {
        var value = args.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double parsed) || !double.IsFinite(parsed))
            throw new InvalidDataException(name + " must be finite.");
        return parsed;
    }

    /// <summary>
    /// Opens a staging session. It checks that the project still has the expected id and revision,
    /// validates modes and the transit source, and estimates memory for inputs, skims, graph and
    /// one routing workspace against the admitted budget. Arrays are allocated and the session
    /// registered under SessionsGate. The response gives the client the budget and worker count for
    /// the chunks it will send next.
    /// </summary>
    static async Task<JsonElement> BeginAsync(JsonElement args)
    {
        string project = AutomaticZoningService.ValidateProjectPath(Text(args, "projectPath"));
        string sessionId = SessionId(args);
        var identity = await BrasaRixProjectStore.InspectAsync(project);
        string expectedId = Text(args, "expectedProjectId");
        long expectedRevision = args.GetProperty("expectedRevision").GetInt64();
        if (identity.ProjectId != expectedId || identity.Revision != expectedRevision)
            throw new InvalidOperationException("The native demand source project changed before staging.");
        int nodeCount = PositiveInt(args, "nodeCount"), arcCount = PositiveInt(args, "arcCount");
        var zones = Strings(args.GetProperty("zoneIds"));
        var modes = Strings(args.GetProperty("modeIds"));
        // Only the four named modes are accepted, and Strings has already required them to be
        // unique.
        if (modes.Length > 16 || modes.Any(mode => mode is not "walk" and not "bike" and not "car" and not "transit"))
            throw new InvalidDataException("Native OSM demand requires explicit supported modes.");
        if (args.TryGetProperty("transitSource", out var transit) &&
            transit.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            throw new InvalidDataException("Transit source must be an object.");
        bool hasTransit = modes.Contains("transit", StringComparer.Ordinal);
        var transitSource = args.TryGetProperty("transitSource", out var transitRequest) &&
            transitRequest.ValueKind == JsonValueKind.Object ? transitRequest.Clone() : (JsonElement?)null;
        // The transit mode and an object-valued transitSource must appear together; either one
        // without the other is rejected.
        if (hasTransit != transitSource.HasValue)
            throw new InvalidDataException("Transit mode requires exactly one pinned frequency source.");
        string sourcePath = "";
        string sourceDigest = "";
        if (transitSource is { } sourceElement)
        {
            sourcePath = Text(sourceElement, "sourcePath");
            sourceDigest = Text(sourceElement, "sha256");
            // The source must be a fully qualified path, paired with a 64-character hexadecimal
            // SHA-256 digest.
            if (!Path.IsPathFullyQualified(sourcePath) || sourceDigest.Length != 64 ||
                !sourceDigest.All(Uri.IsHexDigit))
                throw new InvalidDataException("Transit source requires an absolute path and SHA256 digest.");
        }
        // Walking-network access builds transit access over the walking graph, so the walk mode
        // must also be staged. An absent accessMode or "prepared" skips stop inspection.
        bool walkingAccess = transitSource is { } accessSource
            && accessSource.TryGetProperty("accessMode", out var accessKind) &&
            accessKind.GetString() == "walking-network";
        if (transitSource is { } accessModeSource && accessModeSource.TryGetProperty("accessMode", out var accessMode) &&
            accessMode.GetString() is not ("prepared" or "walking-network"))
            throw new InvalidDataException("Unknown transit access mode.");
        if (walkingAccess && !modes.Contains("walk", StringComparer.Ordinal))
            throw new InvalidDataException("Walking-network transit access requires the walking mode.");
        // Stops are read with at most 256 MiB of budget. Their count must match the client's
        // transitStopCount so that the transitStops chunks line up with stop indices.
        var transitStops = !walkingAccess
            ? Array.Empty<TransitBaseModelSkims.Stop>()
            : TransitBaseModelSkims.InspectStops(Text(transitSource!.Value, "sourcePath"),
                Text(transitSource.Value, "sha256"), Math.Min(args.GetProperty("workspaceBudgetBytes").GetInt64(),
                    (long)256 * 1024 * 1024));
        if (walkingAccess && args.GetProperty("transitStopCount").GetInt32() != transitStops.Length)
            throw new InvalidDataException("Transit stop metadata count changed.");
        double maxAccess = walkingAccess ? Finite(transitSource!.Value, "maxAccessMinutes", true) : 0;
        long budget = args.GetProperty("workspaceBudgetBytes").GetInt64();
        long adaptive = MatrixStore.AdaptiveMemoryPlan(project, zones.Length, checked(modes.Length + 1),
            null).WorkingBytes;
        // Admitted budget = min(client budget, adaptive plan, 2 GiB); it must be at least 1 MiB.
        long admitted = Math.Min(budget, Math.Min(adaptive, 2L * 1024 * 1024 * 1024));
        if (admitted < MaximumArgumentBytes)
            throw new InvalidDataException("Native demand memory budget is too small.");
        long matrixBytes = checked((long)zones.Length * zones.Length);
        // Each skim is one managed array of zones² doubles, so the pair count must fit
        // Array.MaxLength.
        if (matrixBytes > Array.MaxLength)
            throw new InvalidDataException("Native skim array exceeds the managed-array limit.");
        // Input estimate: 8 bytes per arc for tail and head, one double per mode per arc, four
        // doubles per mode per zone, plus 64 KiB. For example, 10,000 arcs, 2 modes and 100 zones
        // give 80,000 + 160,000 + 6,400 + 65,536 = 311,936 bytes.
        long inputBytes = checked((8L * arcCount) + ((long)sizeof(double) * modes.Length * arcCount) +
            ((long)sizeof(double) * 4 * modes.Length * zones.Length) + 65_536);
        bool explicitAccess = args.TryGetProperty("accessFromCandidates", out var accessFlag) && accessFlag.GetBoolean();
        int candidateCount = explicitAccess ? args.GetProperty("accessCandidateCount").GetInt32() : 0;
        if (candidateCount < 0 || candidateCount > Array.MaxLength)
            throw new InvalidDataException("Native access candidate count exceeds the managed-array limit.");
        // Candidate-based access adds walking arc costs, candidate nodes, and per-mode-per-zone
        // and per-zone overheads.
        if (explicitAccess) inputBytes = checked(inputBytes + (8L * arcCount) + (8L * candidateCount) +
            (96L * modes.Length * zones.Length) + (96L * zones.Length));
        // Each inspected stop is charged 128 bytes plus 2 bytes per identifier character.
        foreach (var stop in transitStops) inputBytes = checked(inputBytes + 128L + 2L * stop.Id.Length);
        long skimBytes = checked((long)modes.Length * matrixBytes * sizeof(double));
        long graphBytes = checked(384L * arcCount + 160L * nodeCount + 65_536);
        // One routing workspace: a zones² double matrix plus 32 bytes per node, or 64 with
        // candidate access.
        long workspaceBytes = checked(matrixBytes * sizeof(double) +
            (explicitAccess ? 64L : 32L) * nodeCount + 8L * zones.Length + 65_536);
        if (checked(inputBytes + skimBytes + graphBytes + workspaceBytes) > admitted)
            throw new InvalidDataException("Native demand budget cannot hold the ordered graph, modal skims and one routing workspace.");
        // Without an accessLimitsMinutes list, every mode gets the common access limit, or zero
        // when access is not candidate-based.
        var session = new Session { Id = sessionId, Project = project, ProjectId = expectedId,
            Revision = expectedRevision, TransitSource = transitSource, TransitStops = transitStops,
            TransitWalkingAccess = walkingAccess, TransitAccessLimitMinutes = maxAccess,
            TransitStopAnchors = new TransitBaseModelSkims.WalkingAnchor[transitStops.Length],
            NodeCount = nodeCount, ArcCount = arcCount, Zones = zones, Modes = modes, Budget = admitted,
            InputBytes = inputBytes, SkimBytes = skimBytes, GraphBytes = graphBytes,
            PublishAnchors = args.TryGetProperty("publishAnchors", out var publish) && publish.ValueKind == JsonValueKind.True,
            AccessFromCandidates = explicitAccess, AccessCandidateCount = candidateCount,
            AccessLimitMinutes = explicitAccess ? Finite(args, "accessLimitMinutes") : 0,
            AccessLimitsMinutes = args.TryGetProperty("accessLimitsMinutes", out var limits)
                ? limits.EnumerateArray().Select(value => value.GetDouble()).ToArray()
                : Enumerable.Repeat(explicitAccess ? Finite(args, "accessLimitMinutes") : 0, modes.Length).ToArray(),
            MaxWorkers = Math.Min(PositiveInt(args, "maxWorkers"), Math.Max(1, Environment.ProcessorCount)),
            MaxTripMinutes = Finite(args, "maxTripMinutes", true), IntrazonalMinutes = Finite(args, "intrazonalMinutes"),
            CarAccessMinutes = Finite(args, "carAccessMinutes") };
        // Per-mode limits must be finite, nonnegative and no larger than the common limit. Without
        // candidate access the common limit is 0, so any supplied list must be all zeros.
        if (session.AccessLimitsMinutes.Length != modes.Length || session.AccessLimitsMinutes.Any(value =>
            !double.IsFinite(value) || value < 0 || value > session.AccessLimitMinutes))
            throw new InvalidDataException("Access limits must match the mode order and fit the common search budget.");
        // The version, single-session and nonce-reuse checks all happen before the large arrays
        // are allocated, and under the same lock as registration.
        lock (SessionsGate)
        {
            if (!IsQualifiedBrowserVersion(browserVersion))
                throw new InvalidOperationException("This browser version has no qualified native numerical profile.");
            if (Sessions.Count != 0)
                throw new InvalidOperationException("A native base-model session already owns the computation budget.");
            if (Released.Contains(sessionId))
                throw new InvalidOperationException("A released native session nonce cannot be reused.");
            session.Tails = new int[arcCount];
            session.Heads = new int[arcCount];
            session.Costs = modes.Select(_ => new double[arcCount]).ToArray();
            session.Anchors = modes.Select(_ => new Anchor?[zones.Length]).ToArray();
            session.AnchorOffsets = new int[modes.Length];
            if (explicitAccess)
            {
                session.WalkingCosts = new double[arcCount];
                session.AccessOrigins = new AccessOrigin?[zones.Length];
                session.AccessCandidateNodes = new int[candidateCount];
                session.AccessCandidateCounts = new int[checked(modes.Length * zones.Length)];
            }
            Sessions.Add(session.Id, session);
        }
        return Json(new
        {
            ok = true, sessionId = session.Id, maximumArgumentBytes = MaximumArgumentBytes,
            budgetBytes = admitted, maximumWorkers = session.MaxWorkers
        });
    }

    /// <summary>
    /// Accepts one staging chunk under the session gate. Sequence numbers are shared across all
    /// chunk kinds and must rise by exactly one. Each kind has its own offset, and every chunk must
    /// start where the previous one of that kind ended. Any exception marks the session failed, so
    /// later appends and "complete" are refused until the session is aborted.
    /// </summary>
    static JsonElement AppendInput(Session session, JsonElement args)
    {
        lock (session.Gate)
        {
            RequireState(session, "staging");
            try
            {
                if (args.GetProperty("sequence").GetInt32() != session.Sequence)
                    throw new InvalidDataException("Native numerical chunks must arrive exactly once in sequence.");
                var rows = args.GetProperty("rows");
                // A chunk holds between 1 and 16,000 rows; the offset checks below also stop a
                // chunk from running past the end of its array.
                if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() is < 1 or > 16_000)
                    throw new InvalidDataException("Native numerical chunks require 1 to 16000 rows.");
                int offset = args.GetProperty("offset").GetInt32();
                string kind = Text(args, "kind");
                if (kind == "arcs")
                {
                    if (offset != session.ArcOffset || rows.GetArrayLength() > (session.ArcCount - offset))
                        throw new InvalidDataException("Native graph chunk coverage differs.");
                    foreach (var row in rows.EnumerateArray())
                    {
                        session.Cancellation.Token.ThrowIfCancellationRequested();
                        // Arc row layout: [tail, head, walking cost if access is candidate-based,
                        // then one cost per mode]. A null cost becomes +infinity, so the arc is
                        // unusable for that mode.
                        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != session.Modes.Length + (session.AccessFromCandidates ? 3 : 2))
                            throw new InvalidDataException("Native graph row arity differs.");
                        var values = row.EnumerateArray();
                        values.MoveNext();
                        int tail = values.Current.GetInt32();
                        values.MoveNext();
                        int head = values.Current.GetInt32();
                        if ((uint)tail >= session.NodeCount || (uint)head >= session.NodeCount)
                            throw new InvalidDataException("Native graph endpoint is out of range.");
                        session.Tails[offset] = tail;
                        session.Heads[offset] = head;
                        if (session.AccessFromCandidates)
                        {
                            values.MoveNext();
                            session.WalkingCosts[offset] = values.Current.ValueKind == JsonValueKind.Null
                                ? double.PositiveInfinity : Nonnegative(values.Current);
                        }
                        for (int mode = 0; mode < session.Modes.Length; mode++)
                        {
                            values.MoveNext();
                            // The transit column must be null because transit minutes come from
                            // the pinned source, not from road arcs.
                            if (session.Modes[mode] == "transit" && values.Current.ValueKind != JsonValueKind.Null)
                                throw new InvalidDataException("Transit costs must come from the pinned frequency supply, not road arcs.");
                            session.Costs[mode][offset] = values.Current.ValueKind == JsonValueKind.Null
                                ? double.PositiveInfinity : Nonnegative(values.Current);
                        }
                        offset++;
                    }
                    session.ArcOffset = offset;
                }
                else if (kind == "anchors")
                {
                    if (session.AccessFromCandidates)
                        throw new InvalidDataException("Direct anchors cannot replace staged access candidates.");
                    int mode = args.GetProperty("modeIndex").GetInt32();
                    if ((uint)mode >= session.Modes.Length || offset != session.AnchorOffsets[mode] ||
                        rows.GetArrayLength() > (session.Zones.Length - offset))
                        throw new InvalidDataException("Native anchor chunk coverage differs.");
                    foreach (var row in rows.EnumerateArray())
                    {
                        session.Cancellation.Token.ThrowIfCancellationRequested();
                        // A null row leaves the zone unanchored, so it is unconnected for that
                        // mode; this is the only row form accepted for the transit mode.
                        if (row.ValueKind == JsonValueKind.Null) { session.Anchors[mode][offset++] = null; continue; }
                        if (session.Modes[mode] == "transit")
                            throw new InvalidDataException("Transit access belongs to the pinned supply.");
                        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 3)
                            throw new InvalidDataException("Native anchor row arity differs.");
                        var values = row.EnumerateArray();
                        values.MoveNext();
                        int node = values.Current.GetInt32();
                        values.MoveNext();
                        double forward = Nonnegative(values.Current);
                        values.MoveNext();
                        double backward = Nonnegative(values.Current);
                        if ((uint)node >= session.NodeCount)
                            throw new InvalidDataException("Native anchor node is out of range.");
                        // Row layout [node, forward, backward]. ComputeMode adds Forward at the
                        // origin zone and Backward at the destination zone.
                        session.Anchors[mode][offset++] = new Anchor(node, forward, backward);
                    }
                    session.AnchorOffsets[mode] = offset;
                }
                else if (kind == "transitStops")
                {
                    if (!session.TransitWalkingAccess || offset != session.TransitStopOffset ||
                        rows.GetArrayLength() > session.TransitStops.Length - offset)
                        throw new InvalidDataException("Transit stop anchor coverage differs.");
                    foreach (var row in rows.EnumerateArray())
                    {
                        session.Cancellation.Token.ThrowIfCancellationRequested();
                        // Row layout [stop index, node or null, forward, backward]. The index must
                        // equal the running offset. A null node leaves that stop's anchor slot as
                        // allocated.
                        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 4 ||
                            row[0].GetInt32() != offset) throw new InvalidDataException("Transit stop anchors require exact ordered indices.");
                        double forward = Nonnegative(row[2]), backward = Nonnegative(row[3]);
                        if (row[1].ValueKind != JsonValueKind.Null)
                        {
                            int node = row[1].GetInt32();
                            if ((uint)node >= session.NodeCount) throw new InvalidDataException("Transit stop node is out of range.");
                            session.TransitStopAnchors[offset] = new(node, forward, backward);
                        }
                        offset++;
                    }
                    session.TransitStopOffset = offset;
                }
                else if (kind == "accessOrigins")
                {
                    if (!session.AccessFromCandidates || offset != session.AccessOriginOffset || rows.GetArrayLength() > session.Zones.Length - offset)
                        throw new InvalidDataException("Native access-origin coverage differs.");
                    foreach (var row in rows.EnumerateArray())
                    {
                        session.Cancellation.Token.ThrowIfCancellationRequested();
                        if (row.ValueKind == JsonValueKind.Null) { session.AccessOrigins[offset++] = null; continue; }
                        // Row layout [node, connector minutes].
                        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 2) throw new InvalidDataException("Native access-origin arity differs.");
                        var values = row.EnumerateArray(); values.MoveNext();
                        int node = values.Current.GetInt32(); values.MoveNext();
                        double connector = Nonnegative(values.Current);
                        if ((uint)node >= session.NodeCount) throw new InvalidDataException("Native access-origin node is out of range.");
                        session.AccessOrigins[offset++] = new(node, connector);
                    }
                    session.AccessOriginOffset = offset;
                }
                else if (kind == "accessCandidates")
                {
                    if (!session.AccessFromCandidates || offset != session.AccessCandidateOffset || rows.GetArrayLength() > session.AccessCandidateCount - offset)
                        throw new InvalidDataException("Native access-candidate coverage differs.");
                    foreach (var row in rows.EnumerateArray())
                    {
                        session.Cancellation.Token.ThrowIfCancellationRequested();
                        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 3) throw new InvalidDataException("Native access-candidate arity differs.");
                        var values = row.EnumerateArray(); values.MoveNext(); int mode = values.Current.GetInt32();
                        values.MoveNext(); int origin = values.Current.GetInt32(); values.MoveNext(); int node = values.Current.GetInt32();
                        if ((uint)mode >= session.Modes.Length || (uint)origin >= session.Zones.Length || (uint)node >= session.NodeCount)
                            throw new InvalidDataException("Native access-candidate index is out of range.");
                        if (session.Modes[mode] == "transit") throw new InvalidDataException("Transit access belongs to the pinned supply.");
                        // Candidates must strictly increase by (mode, origin, node), which rules
                        // out duplicates and lets ComputeAccess slice the flat node array by the
                        // per-pair counts. For example, after (0,2,7), another (0,2,7) is rejected
                        // and (0,3,1) is accepted.
                        if (mode < session.LastCandidateMode || (mode == session.LastCandidateMode &&
                            (origin < session.LastCandidateOrigin || (origin == session.LastCandidateOrigin && node <= session.LastCandidateNode))))
                            throw new InvalidDataException("Native access candidates must be unique and ordered by mode, origin and node.");
                        session.AccessCandidateNodes[offset++] = node;
                        session.AccessCandidateCounts[mode * session.Zones.Length + origin]++;
                        session.LastCandidateMode = mode; session.LastCandidateOrigin = origin; session.LastCandidateNode = node;
                    }
                    session.AccessCandidateOffset = offset;
                }
                else throw new InvalidDataException("Unknown native numerical chunk kind.");
                // Advances only after the whole chunk has been accepted.
                session.Sequence++;
                return Json(new { ok = true, sessionId = session.Id, nextSequence = session.Sequence });
            }
            catch
            {
                session.State = "failed";
                session.Error = "Native input staging failed; abort this session before retrying.";
                throw;
            }
        }
    }

    /// <summary>
    /// Non-string entries become empty strings, so they fail the nonempty check together with real
    /// empty strings.
    /// </summary>
    static string[] Strings(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0)
            throw new InvalidDataException("Nonempty ordered identifiers required.");
        var values = array.EnumerateArray().Select(value =>
            value.ValueKind == JsonValueKind.String ? value.GetString()! : "").ToArray();
        if (values.Any(string.IsNullOrEmpty) || values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new InvalidDataException("Ordered identifiers must be nonempty and unique.");
        return values;
    }

    static int PositiveInt(JsonElement args, string name)
    {
        int value = args.GetProperty(name).GetInt32();
        if (value <= 0) throw new InvalidDataException(name + " must be positive.");
        return value;
    }

    /// <summary>
    /// Always requires a finite nonnegative value; positive additionally rejects zero.
    /// </summary>
    static double Finite(JsonElement args, string name, bool positive = false)
    {
        double value = Nonnegative(args.GetProperty(name));
        if (positive && !(value > 0)) throw new InvalidDataException(name + " must be positive.");
        return value;
    }

    static double Nonnegative(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double parsed) ||
            !double.IsFinite(parsed) || parsed < 0) throw new InvalidDataException("Finite nonnegative numerical input required.");
        return parsed;
    }
}
