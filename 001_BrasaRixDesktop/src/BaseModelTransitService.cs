/*
 * Prepares public transport sources for a saved project and handles three commands: cancel a run,
 * build a road reference, or produce a transit report. Each prepare call validates its arguments
 * and the caller's expected project identity, then claims a process-wide slot keyed by project
 * path and run id. That slot holds a 30-minute cancellation source, which the cancel command
 * triggers. The transit path either reuses a frozen edition or runs an external worker that writes
 * report.json. It then verifies the declared archive by its SHA-256 path and hash, optionally adds
 * a rail reference, re-checks that the project was not saved meanwhile, and rewrites the annotated
 * report.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static class BaseModelTransitService
{
    /// <summary>
    /// Keys are Path.Combine(projectPath, runId) compared case-insensitively, and each value is
    /// that run's timeout source. Entries are removed in DispatchAsync's finally block, before the
    /// source is disposed at the end of that method.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Running = new(StringComparer.OrdinalIgnoreCase);

    internal static bool HasActiveOperations => !Running.IsEmpty;
    /// <summary>
    /// Must list the same command names that DispatchAsync accepts, or a routed command would reach
    /// the unknown-command exception.
    /// </summary>
    internal static bool Handles(string command) => command is "prepare_base_model_transit" or "prepare_base_model_transit_road_reference" or "cancel_base_model_transit";
    /// <summary>
    /// projectPath is required and validated for every command, including cancel.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement arguments, IProgress<BrasaRixProjectWriteProgress>? progress = null)
    {
        var projectPath = AutomaticZoningService.ValidateProjectPath(Required(arguments, "projectPath"));
        if (command == "cancel_base_model_transit")
        {
            var cancelRunId = AutomaticZoningService.ValidateRunId(Required(arguments, "runId"));
            // The key must be built exactly as lockKey is below, or a cancel would never find the
            // running entry.
            var cancelled = Running.TryGetValue(Path.Combine(projectPath, cancelRunId), out var cancellation);
            // A run that finishes between lookup and Cancel has a disposed source, so the response
            // reports cancelled as false; applied is true in every case.
            if (cancelled) try { cancellation!.Cancel(); } catch (ObjectDisposedException) { cancelled = false; }
            return JsonSerializer.SerializeToElement(new { applied = true, runId = cancelRunId, cancelled });
        }
        if (command is not ("prepare_base_model_transit" or "prepare_base_model_transit_road_reference")) throw new InvalidDataException("Unknown Base Model transit command.");
        var country = Required(arguments, "country");
        // Exactly two ASCII capitals: "BR" passes, while "br" or "BRA" is rejected.
        if (!Regex.IsMatch(country, "^[A-Z]{2}$")) throw new InvalidDataException("country must be a two-letter uppercase code.");
        if (!arguments.TryGetProperty("geometry", out var geometry)) throw new InvalidDataException("Study-area geometry is required.");
        ValidateGeometry(geometry);
        // An absent or JSON-null serviceDate defaults to today's local date; a present non-string
        // value fails in Required.
        var serviceDate = arguments.TryGetProperty("serviceDate", out var date) && date.ValueKind != JsonValueKind.Null ? Required(arguments, "serviceDate") : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Parsing is exact, so a value with single-digit month or day, or with a time part, is
        // rejected.
        if (!DateOnly.TryParseExact(serviceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new InvalidDataException("serviceDate must be an ISO calendar date (yyyy-MM-dd).");

        // This snapshot is compared with the caller's expectations now and with the saved project
        // again before any result is returned.
        var before = await BrasaRixProjectStore.InspectAsync(projectPath);
        ValidateIdentity(arguments, before);
        // Without a caller-supplied id, a fresh one is "transit-" followed by 32 hex digits.
        var runId = arguments.TryGetProperty("runId", out var id) && id.ValueKind != JsonValueKind.Null ? AutomaticZoningService.ValidateRunId(Required(arguments, "runId")) : "transit-" + Guid.NewGuid().ToString("N");
        var lockKey = Path.Combine(projectPath, runId);
        // This source serves both as the 30-minute limit and as the handle that the cancel command
        // triggers through Running.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        // A duplicate run throws before the try block, so its finally never removes the entry
        // owned by the run already in progress.
        if (!Running.TryAdd(lockKey, timeout)) throw new InvalidOperationException("This transit preparation is already running.");
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // Computed for both commands, but the directory is created only on the transit path.
            var log = AutomaticZoningService.Contained(projectPath, Path.Combine(projectPath, "reports", "base-model-transit", runId));
            if (command == "prepare_base_model_transit_road_reference")
            {
                var region = Required(arguments, "region");
                var localNetworkPath = arguments.TryGetProperty("localPbfSourcePath", out var localNetworkValue) && localNetworkValue.ValueKind == JsonValueKind.String ? localNetworkValue.GetString() : null;
                // corridors and existingWayIds must be present, because JsonElement.GetProperty
                // throws when they are missing; additionalPbfSources is passed only when supplied.
                var roadReport = await BrasaRixProjectStore.PrepareAutomaticTransitRoadReferenceAsync(projectPath, region, localNetworkPath, arguments.GetProperty("corridors"), arguments.GetProperty("existingWayIds"), progress, timeout.Token, arguments.TryGetProperty("additionalPbfSources", out var additional) ? additional : null);
                // Throws instead of returning the road report if the project was saved while it
                // was being built.
                await RecheckIdentityAsync(before);
                return JsonSerializer.SerializeToElement(new { ok = true, report = roadReport });
            }
            // An existing run directory means the run id was used before, so even a finished run
            // id cannot be reused.
            if (Directory.Exists(log)) throw new InvalidOperationException("Transit run identifiers cannot overwrite existing evidence.");
            Directory.CreateDirectory(log);
            var request = Path.Combine(log, "request.json");
            var output = Path.Combine(log, "report.json");
            // Looks first above the project directory, then above the configured working
            // directory.
            var catalog = FindCatalog(projectPath, ProjectWorkingDirectory.Read(null));
            // The hash is lowercase hex so it can be compared directly with the catalogueSha256
            // recorded by a frozen edition.
            var catalogSha256 = catalog is null ? null : Convert.ToHexString(await SHA256.HashDataAsync(new MemoryStream(await File.ReadAllBytesAsync(catalog, timeout.Token)))).ToLowerInvariant();
            if (catalog is not null) progress?.Report(new("transit-catalogue", "Reading transit catalogue: " + catalog, null, null, stopwatch.Elapsed.TotalSeconds));
            // serviceDate is forwarded only when the caller gave a string; otherwise the frozen
            // edition may supply its own date instead of the default.
            var existing = await FrozenBaseModelTransit.TryPrepareAsync(projectPath, country, geometry, arguments.TryGetProperty("serviceDate", out var service) && service.ValueKind == JsonValueKind.String ? service.GetString() : null, timeout.Token);
            if (existing is not null)
            {
                // A frozen edition's service date replaces the requested or defaulted date for the
                // rest of the run.
                serviceDate = existing["serviceDate"]!.GetValue<string>();
                // A mismatch only counts when a catalogue was found; with no catalogue, the frozen
                // edition is accepted as it is.
                if (catalogSha256 is not null && catalogSha256 != existing["catalogueSha256"]?.GetValue<string>()) throw new InvalidDataException("The catalogue differs from the frozen transit edition.");
            }
            // request.json is written even when a frozen edition is reused, so each run directory
            // keeps the inputs it was prepared from.
            await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new { projectPath, catalogPath = catalog, catalogueSha256 = catalogSha256, country, geometry, serviceDate, runId, workspacePath = ApplicationDownloads.Folder("Transit"), projectId = before.ProjectId, sourceRevision = before.Revision }), timeout.Token);
            progress?.Report(new("transit-sources", "Preparing public transport sources", null, null, stopwatch.Elapsed.TotalSeconds));
            // With neither a catalogue nor a frozen edition, the result is still ok but
            // unavailable, and it is stored as the run's report.
            if (catalog is null && existing is null)
            {
                var incompleteReport = new { ok = true, available = false, runId, reportPath = output, serviceDate, error = new { code = "source_catalogue_missing" }, warnings = new[] { "No TransitSources/catalog.json was found beside the project or configured workspace. Public transport remains incomplete." } };
                await File.WriteAllTextAsync(output, JsonSerializer.Serialize(incompleteReport), timeout.Token);
                await RecheckIdentityAsync(before);
                return JsonSerializer.SerializeToElement(incompleteReport);
            }
            JsonObject report;
            if (existing is not null) report = existing;
            else
            {
                var root = EvteRiaRootLocator.Find(Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"));
                // The worker reads request.json and must write its result to report.json inside
                // the run directory.
                var startInfo = GuidedConstructionWorker.Resolve("transit", root).StartInfo(log, "--request", request, "--output", output);
                using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start automatic transit preparation.");
                // On cancel or timeout, the registration kills the worker so WaitForExitAsync can
                // end.
                using var whenCancelled = timeout.Token.Register(() => Stop(process));
                // Both pipes are drained concurrently so a full stdout or stderr buffer cannot
                // stall the worker. Only stdout feeds progress; stderr is kept for error messages.
                var stdoutTask = CaptureAsync(process.StandardOutput, progress, stopwatch);
                var stderrTask = CaptureAsync(process.StandardError, null, stopwatch);
                try { await process.WaitForExitAsync(timeout.Token); }
                finally
                {
                    // If the wait was cancelled, the worker may still be running, so it is killed
                    // and both readers finish before the method leaves.
                    Stop(process);
                    await Task.WhenAll(stdoutTask, stderrTask);
                }
                // Turns a timeout that coincided with a normal exit into the cancelled result
                // rather than trusting the output.
                timeout.Token.ThrowIfCancellationRequested();
                // The report is capped at 8 × 1024 × 1024 = 8,388,608 bytes; a missing or larger
                // file fails with the retained stderr text.
                if (!File.Exists(output) || new FileInfo(output).Length > 8 * 1024 * 1024) throw new InvalidDataException("Transit preparation produced no bounded report: " + await stderrTask);
                var parsed = JsonNode.Parse(await File.ReadAllTextAsync(output, timeout.Token)) as JsonObject ?? throw new InvalidDataException("Transit preparation returned an invalid report.");
                report = parsed;
                // Success needs both exit code 0 and "ok": true. The message prefers the report's
                // own error object and falls back to stderr.
                if (process.ExitCode != 0 || report["ok"]?.GetValue<bool>() != true) throw new InvalidDataException("Transit preparation failed: " + (report["error"]?.ToJsonString() ?? await stderrTask));
            }
            // available must be a JSON boolean; a missing value, a string or a number fails rather
            // than being treated as false.
            if (report["available"] is not JsonValue availableValue || !availableValue.TryGetValue<bool>(out var available)) throw new InvalidDataException("Transit report must state source availability explicitly.");
            if (available)
            {
                // A missing hash becomes "", which ArchivePath rejects.
                var archiveSha = report["sha256"]?.GetValue<string>() ?? "";
                var archiveFile = ArchivePath(projectPath, archiveSha);
                // The worker's declared path must resolve to the content-addressed file, so the
                // report cannot point at another location.
                if (report["archivePath"]?.GetValue<string>() is not string declared || !Path.GetFullPath(declared).Equals(archiveFile, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Transit archive must use its project-contained SHA-256 path.");
                // Opening checks the size cap and the content hash; the stream stays open for the
                // rail check.
                await using var file = await OpenArchiveAsync(projectPath, archiveSha, timeout.Token);
                // The hash needs no escaping because ArchivePath has already restricted it to 64
                // lowercase hex digits.
                report["archiveUrl"] = "/brasarix/base-model-transit?projectPath=" + Uri.EscapeDataString(projectPath) + "&sha256=" + archiveSha;
                // region becomes required only when a rail reference is requested and the archive
                // actually contains rail routes.
                if (arguments.TryGetProperty("prepareRailReference", out var prepareRail) && prepareRail.ValueKind == JsonValueKind.True && HasRailServices(file))
                {
                    var region = Required(arguments, "region");
                    var localNetworkPath = arguments.TryGetProperty("localPbfSourcePath", out var localNetworkValue) && localNetworkValue.ValueKind == JsonValueKind.String ? localNetworkValue.GetString() : null;
                    report["railReference"] = JsonSerializer.SerializeToNode(await BrasaRixProjectStore.PrepareAutomaticRailwayReferenceAsync(projectPath, region, localNetworkPath, progress, timeout.Token));
                }
            }
            else
            {
                // An unavailable report keeps no archive fields, so consumers cannot follow a path
                // that was never verified.
                report.Remove("archivePath");
                report.Remove("archiveUrl");
                report.Remove("sha256");
            }
            // The last identity check happens before the report is annotated and stored, so a
            // concurrent save yields an exception instead of a report.
            await RecheckIdentityAsync(before);
            // These values overwrite whatever the worker or frozen edition wrote, so the stored
            // report reflects this run.
            report["runId"] = runId; report["reportPath"] = output; report["projectId"] = before.ProjectId; report["sourceRevision"] = before.Revision;
            // Without a catalogue, the frozen edition's own catalogueSha256 is kept.
            report["serviceDate"] = serviceDate; report["catalogPath"] = catalog; report["catalogueSha256"] = catalogSha256 ?? report["catalogueSha256"]?.GetValue<string>();
            if (report["sources"] is JsonArray readySources) foreach (var readySource in readySources.OfType<JsonObject>()) progress?.Report(new("transit-source-ready", "Transit source ready: " + (readySource["publisher"]?.ToString() ?? readySource["sourceId"]?.ToString()), null, null, stopwatch.Elapsed.TotalSeconds));
            if (report["summary"] is JsonObject summary) progress?.Report(new("transit-summary", $"Prepared {summary["routes"]} transit lines, {summary["journeys"]} journeys and {summary["stops"]} source stops", null, null, stopwatch.Elapsed.TotalSeconds));
            progress?.Report(new("transit-sources-ready", available ? "Public transport sources ready for import" : "Public transport source coverage is incomplete", null, null, stopwatch.Elapsed.TotalSeconds));
            // Rewrites report.json with the annotations so the stored evidence matches the
            // returned result.
            await File.WriteAllTextAsync(output, report.ToJsonString(), timeout.Token);
            return JsonSerializer.SerializeToElement(report);
        }
        catch (OperationCanceledException) { return JsonSerializer.SerializeToElement(new { ok = false, cancelled = true, runId, error = new { code = "base_model_transit_cancelled", message = "Transit preparation was cancelled or exceeded its time limit." } }); }
        finally { Running.TryRemove(lockKey, out _); }
    }

    /// <summary>
    /// Walks from each start directory up to the filesystem root, and the first
    /// TransitSources/catalog.json wins. Project ancestors are searched before those of the working
    /// directory. With a project at C:\a\b\p and a working directory C:\a\w, it checks C:\a\b\p,
    /// C:\a\b, C:\a and C:\, then C:\a\w, skipping the already visited C:\a and C:\.
    /// </summary>
    internal static string? FindCatalog(string? projectPath, string? workingDirectory)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var start in new[] { projectPath, workingDirectory })
        {
            if (start is null) continue;
            var directory = new DirectoryInfo(Path.GetFullPath(start));
            // The loop ends when Parent returns null at the root.
            for (; directory is not null; directory = directory.Parent!)
            {
                if (!visited.Add(directory.FullName)) continue;
                var candidate = Path.Combine(directory.FullName, "TransitSources", "catalog.json");
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true on the first route in routes.txt whose GTFS route_type is 2 or in the 100–199
    /// range. For example, 2 or 109 match and 3 does not; rows with a missing or non-integer type
    /// are skipped.
    /// </summary>
    private static bool HasRailServices(Stream source)
    {
        source.Position = 0;
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        var routesEntry = archive.GetEntry("routes.txt") ?? throw new InvalidDataException("Prepared GTFS routes are missing.");
        using var routes = new global::Microsoft.VisualBasic.FileIO.TextFieldParser(routesEntry.Open());
        routes.SetDelimiters(",");
        routes.HasFieldsEnclosedInQuotes = true;
        var header = routes.ReadFields() ?? throw new InvalidDataException("Prepared GTFS route header is missing.");
        var typeIndex = Array.IndexOf(header, "route_type");
        if (typeIndex < 0) throw new InvalidDataException("Prepared GTFS route types are missing.");
        while (!routes.EndOfData)
        {
            var fields = routes.ReadFields();
            if (fields is null || fields.Length <= typeIndex || !int.TryParse(fields[typeIndex], out var type)) continue;
            if (type is 2 or >= 100 and < 200) return true;
        }
        return false;
    }

    /// <summary>
    /// Archives are content-addressed as sources/transit/automatic/&lt;sha256&gt;.zip. Only exactly
    /// 64 lowercase hex digits are accepted, so an uppercase hash from a report is rejected.
    /// </summary>
    internal static string ArchivePath(string projectPath, string sha256)
    {
        if (!Regex.IsMatch(sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("A lowercase SHA-256 archive identifier is required.");
        return AutomaticZoningService.Contained(projectPath, Path.Combine(projectPath, "sources", "transit", "automatic", sha256 + ".zip"));
    }

    /// <summary>
    /// The caller owns the returned stream, positioned at 0. On any failure the stream is disposed
    /// before the exception propagates.
    /// </summary>
    internal static async Task<FileStream> OpenArchiveAsync(string projectPath, string sha256, CancellationToken token = default)
    {
        projectPath = AutomaticZoningService.ValidateProjectPath(projectPath);
        var file = new FileStream(ArchivePath(projectPath, sha256), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        try
        {
            // The cap is 512 × 1024 × 1024 bytes and is checked before hashing the whole file.
            if (file.Length > 512L * 1024 * 1024) throw new InvalidDataException("Transit archive exceeds the bounded import size.");
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Transit archive SHA-256 does not match its identifier.");
            file.Position = 0;
            return file;
        }
        catch { await file.DisposeAsync(); throw; }
    }

    /// <summary>
    /// expectedRevision may be a JSON number or a string of decimal digits. Because
    /// NumberStyles.None is used, "42" matches revision 42, but "+42" or " 42" does not.
    /// </summary>
    internal static void ValidateIdentity(JsonElement arguments, BrasaRixProjectIdentity project)
    {
        var match = Required(arguments, "expectedProjectId") == project.ProjectId && arguments.TryGetProperty("expectedRevision", out var revision) &&
            ((revision.ValueKind == JsonValueKind.Number && revision.TryGetInt64(out var n) && n == project.Revision) || (revision.ValueKind == JsonValueKind.String && long.TryParse(revision.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n == project.Revision));
        if (!match) throw new InvalidDataException("The saved project identity or revision changed before transit preparation.");
    }

    /// <summary>
    /// Re-reads the same project directory and throws if either the id or the revision differs from
    /// the snapshot.
    /// </summary>
    private static async Task RecheckIdentityAsync(BrasaRixProjectIdentity before)
    {
        var after = await BrasaRixProjectStore.InspectAsync(before.ProjectDirectory);
        if (before.ProjectId != after.ProjectId || before.Revision != after.Revision) throw new InvalidDataException("The saved project changed during transit preparation; prepared sources were not imported.");
    }

    /// <summary>
    /// The 32 MiB bound counts characters of the raw JSON text. A MultiPolygon's elements are each
    /// checked as a Polygon.
    /// </summary>
    internal static void ValidateGeometry(JsonElement geometry)
    {
        if (geometry.ValueKind != JsonValueKind.Object || !geometry.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || !geometry.TryGetProperty("coordinates", out var coordinates) || coordinates.ValueKind != JsonValueKind.Array || coordinates.GetArrayLength() == 0 || geometry.GetRawText().Length > 32 * 1024 * 1024)
            throw new InvalidDataException("A bounded GeoJSON Polygon or MultiPolygon geometry is required.");
        if (type.GetString() == "Polygon") ValidatePolygon(coordinates);
        else if (type.GetString() == "MultiPolygon") foreach (var polygon in coordinates.EnumerateArray()) ValidatePolygon(polygon);
        else throw new InvalidDataException("Study-area geometry must be Polygon or MultiPolygon.");
    }

    /// <summary>
    /// Every ring needs at least four positions, each starting with a finite longitude in [-180,
    /// 180] and latitude in [-90, 90]. Extra elements such as altitude are ignored. The first and
    /// last positions must be equal, so four distinct corners fail but five with the first repeated
    /// pass.
    /// </summary>
    private static void ValidatePolygon(JsonElement polygon)
    {
        if (polygon.ValueKind != JsonValueKind.Array || polygon.GetArrayLength() == 0) throw new InvalidDataException("Polygon rings are required.");
        foreach (var ring in polygon.EnumerateArray())
        {
            if (ring.ValueKind != JsonValueKind.Array || ring.GetArrayLength() < 4) throw new InvalidDataException("Polygon rings require at least four closed coordinates.");
            (double X, double Y)? first = null, last = null;
            foreach (var point in ring.EnumerateArray())
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() < 2 || point[0].ValueKind != JsonValueKind.Number || point[1].ValueKind != JsonValueKind.Number || !point[0].TryGetDouble(out var longitude) || !point[1].TryGetDouble(out var latitude) || !double.IsFinite(longitude) || !double.IsFinite(latitude) || longitude is < -180 or > 180 || latitude is < -90 or > 90)
                    throw new InvalidDataException("Study-area coordinates must be finite WGS84 longitude/latitude.");
                first ??= (longitude, latitude); last = (longitude, latitude);
            }
            if (first != last) throw new InvalidDataException("Study-area polygon rings must be closed.");
        }
    }

    private static void Stop(Process process)
    {
        // Kill(true) also ends child processes the worker started.
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { } // Process exited between HasExited and Kill.
        catch (System.ComponentModel.Win32Exception error) { Trace.TraceError("Cannot terminate transit preparation: {0}", error.Message); }
    }

    /// <summary>
    /// Keeps about the first 16,000 characters of output, cutting the line that crosses the limit,
    /// and returns them once the stream ends. Lines of 64,000 characters or fewer are tried as
    /// JSON. An object such as {"phase":"gtfs","message":"Merging"} reports phase gtfs with that
    /// message, and the phase is used as the message when none is given.
    /// </summary>
    private static async Task<string> CaptureAsync(StreamReader reader, IProgress<BrasaRixProjectWriteProgress>? progress, Stopwatch watch)
    {
        var retained = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            if (retained.Length < 16000) retained.AppendLine(line[..Math.Min(line.Length, 16000 - retained.Length)]);
            if (progress is null || line.Length > 64000) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("phase", out var phase) && phase.ValueKind == JsonValueKind.String)
                    progress.Report(new(phase.GetString()!, document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString()! : phase.GetString()!, null, null, watch.Elapsed.TotalSeconds));
            }
            catch (JsonException) { }
        }
        return retained.ToString();
    }

    /// <summary>
    /// Rejects a missing property, a non-string value and an empty or whitespace-only string with
    /// the same message.
    /// </summary>
    private static string Required(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())) throw new InvalidDataException(name + " is required.");
        return item.GetString()!;
    }
}
