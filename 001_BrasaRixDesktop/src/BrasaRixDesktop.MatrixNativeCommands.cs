/*
 * Routes named matrix and model commands, given as JSON arguments, to store and service calls, and
 * returns each result as a JSON element. Handles tells whether a command belongs here.
 * DispatchAsync first forwards model-demand and access-model commands, then requires projectPath
 * and builds an anonymous payload for each matrix command. RunIntegrationServiceAsync reads one
 * JSON request per line from standard input and writes one JSON line per request, turning any
 * exception into an ok=false line so the loop keeps running. The runId returned by matrix_begin is
 * the key that append, complete, abort, window and pairs take.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class MatrixNativeCommands
{
    /// <summary>
    /// The cap applies to the whole raw argument text, measured in UTF-8 bytes, and only to
    /// packed-origin-v1 appends.
    /// </summary>
    internal const int MaximumPackedAppendArgumentBytes = 1_048_576;

    /// <summary>
    /// A name accepted here but not routed by DispatchAsync reaches the default case and throws, so
    /// both lists must be kept in step.
    /// </summary>
    internal static bool Handles(string command)
    {
        return ModelDemandCommands.Handles(command) || command is "matrix_memory_plan" or "matrix_read_source"
            or "matrix_begin" or "matrix_abort"
            or "matrix_pairs" or "matrix_append" or "matrix_window" or "matrix_complete" or "matrix_catalog"
            or "matrix_save_model" or "model_access_save" or "matrix_prepare_margins" or "assignment_demand_preview"
            or "model_access_source";
    }

    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        // These delegations run before projectPath is read, so forwarded commands do not need that
        // argument.
        if (ModelDemandCommands.Handles(command)) return await ModelDemandCommands.DispatchAsync(command, args);
        if (command is "model_access_source" or "model_access_save") return await NativeAccessModelCommands.DispatchAsync(command, args);
        // Read before the switch, so an unknown command without projectPath fails with
        // "projectPath is required." rather than the unsupported-operation error.
        var project = Required(args, "projectPath");
        object payload;
        switch (command)
        {
        case "assignment_demand_preview":
        {
            // Every layer ID must be a JSON string. A JSON null throws InvalidDataException, and a
            // missing layerIds property throws from GetProperty.
            var layerIds = args.GetProperty("layerIds").EnumerateArray()
                .Select(item => item.GetString() ?? throw new InvalidDataException("Matrix layer IDs must be strings."))
                .ToArray();
            var settings = new PeakAssignmentDemand.Settings(
                args.GetProperty("dailyPeakShare").GetDouble(),
                args.GetProperty("personsPerCar").GetDouble(),
                args.GetProperty("periodHours").GetDouble());
            // Progress reports are discarded and no cancellation token is passed.
            var summary = await PeakAssignmentDemand.StreamAsync(project, Required(args, "runId"), layerIds, settings, (_, _, _) => { }, default);
            payload = new { ok = true, summary, settings, note = "Read-only preflight: no traffic assignment or flow layer has been computed." };
            break;
        }
        case "matrix_prepare_margins":
            payload = new { ok = true, margins = await MatrixStore.PrepareMarginsAsync(project, Required(args, "runId")) };
            break;
        case "matrix_read_source":
        {
            // Task.Run moves the load off the calling thread. expectedRevision must fit in a
            // 64-bit integer.
            var snapshot = await Task.Run(() => BrasaRixProjectStore.LoadMatrixDemandSourceAsync(project, args.GetProperty("expectedRevision").GetInt64()));
            payload = new { ok = true, model = snapshot.Model, revision = snapshot.Revision, projectId = snapshot.ProjectId };
            break;
        }
        case "matrix_save_model":
        {
            var model = args.GetProperty("model");
            // Validation runs first, so a model that fails admission is never passed to
            // SaveModelAsync.
            await NativeMatrixModelAdmission.ValidateAsync(project, model);
            var saved = await BrasaRixProjectStore.SaveModelAsync(project, model, args.GetProperty("expectedRevision").GetInt64(), null, default, true, false);
            payload = new { ok = true, revision = saved.Revision };
            break;
        }
        case "matrix_memory_plan":
            payload = new
            {
                ok = true,
                appendEncodings = new[] { "tuple-v1", "packed-origin-v1" },
                backends = NativeBaseModelNumericsService.Availability,
                plan = MatrixStore.AdaptiveMemoryPlan(project, Integer(args, "zoneCount", 1), Integer(args, "layerCount", 16))
            };
            break;
        case "matrix_begin":
            // Clone detaches zones and layers from the request document, which the service loop
            // disposes after dispatch.
            payload = new { ok = true, runId = await MatrixStore.BeginAsync(project, args.GetProperty("expectedRevision").GetInt64(), args.GetProperty("zones").Clone(), args.GetProperty("layers").Clone()) };
            break;
        case "matrix_append":
        {
            string? encoding = null;
            if (args.TryGetProperty("encoding", out var encodingElement))
            {
                // If encoding is absent, null goes to AppendAsync. If present, it must be one of
                // the two strings. A number such as 1, or "tuple-v2", throws ArgumentException.
                if (encodingElement.ValueKind != JsonValueKind.String || encodingElement.GetString() is not ("tuple-v1" or "packed-origin-v1"))
                    throw new ArgumentException("Unsupported matrix append encoding.");
                encoding = encodingElement.GetString();
            }
            // For example, packed raw text of 1,048,577 bytes is rejected, while tuple-v1 input of
            // any size passes this check.
            if (encoding == "packed-origin-v1" && Encoding.UTF8.GetByteCount(args.GetRawText()) > MaximumPackedAppendArgumentBytes)
                throw new ArgumentException("Packed matrix append arguments exceed the 1 MiB UTF-8 limit.");
            await MatrixStore.AppendAsync(project, Required(args, "runId"), args.GetProperty("rows").Clone(), default, encoding);
            // The checkpoint is read from a static property after the append has finished.
            payload = new { ok = true, checkpoint = MatrixStore.LastWriterCheckpoint };
            break;
        }
        case "matrix_complete":
        {
            // The report is cloned only when present; otherwise null is passed.
            JsonElement? report = args.TryGetProperty("report", out var reportElement) ? reportElement.Clone() : null;
            var run = await MatrixStore.CompleteAsync(project, Required(args, "runId"), report);
            payload = new
            {
                ok = true,
                run,
                layers = run.Layers.ToDictionary(
                    layer => layer.Id,
                    layer => new
                    {
                        reference = new { runId = run.RunId, layerId = layer.Id, zoneCount = run.ZoneCount },
                        storedCells = layer.StoredCells,
                        total = layer.Total,
                        unit = layer.Unit,
                        implicitStatus = layer.ImplicitStatus
                    })
            };
            break;
        }
        case "matrix_abort":
            await MatrixStore.AbortAsync(project, Required(args, "runId"));
            payload = new { ok = true };
            break;
        case "matrix_catalog":
            payload = new { ok = true, runs = await MatrixStore.CatalogAsync(project) };
            break;
        // The default window is 36 rows by 20 columns, starting at row 0 and column 0. A JSON null
        // search becomes null.
        case "matrix_window":
            payload = new
            {
                ok = true,
                window = await MatrixStore.WindowAsync(
                    project, Required(args, "runId"), Required(args, "layerId"),
                    Integer(args, "rowStart", 0), Integer(args, "rowCount", 36),
                    Integer(args, "colStart", 0), Integer(args, "colCount", 20),
                    args.TryGetProperty("search", out var search) ? search.GetString() : null)
            };
            break;
        case "matrix_pairs":
            payload = new
            {
                ok = true,
                page = await MatrixStore.PairsAsync(
                    project,
                    Required(args, "runId"),
                    Required(args, "layerId"),
                    Integer(args, "start", 0),
                    Integer(args, "length", 100),
                    args.TryGetProperty("search", out var pairSearch) ? pairSearch.GetString() : null,
                    args.TryGetProperty("sort", out var sortColumn) ? sortColumn.GetString() ?? "origin" : "origin",
                    args.TryGetProperty("descending", out var sortDescending) && sortDescending.GetBoolean())
            };
            break;
        default:
            throw new InvalidDataException("Unsupported matrix operation.");
        }
        // Web defaults give camelCase property names in the output.
        return JsonSerializer.SerializeToElement(payload, JsonOptions);
    }
    /// <summary>
    /// Rejects absent, non-string, empty or whitespace values. For example, a runId of "  " throws
    /// "runId is required."
    /// </summary>
    internal static string Required(JsonElement args, string name) => args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
        ? value.GetString()! : throw new InvalidDataException($"{name} is required.");
    /// <summary>
    /// GetInt32 throws on a non-number or on a value outside int range. There is no range check, so
    /// a negative count is passed through.
    /// </summary>
    private static int Integer(JsonElement args, string name, int fallback) => args.TryGetProperty(name, out var value) ? value.GetInt32() : fallback;
    /// <summary>Runs the application-owned native service for typed shell integrations.</summary>
    internal static async Task RunIntegrationServiceAsync()
    {
        // UTF8Encoding(false) writes no byte-order mark, so the first response line starts with
        // JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        string? line;
        while ((line = await Console.In.ReadLineAsync()) is not null)
        {
            try
            {
                // Each line must hold one complete JSON document. A blank line fails to parse and
                // produces an error line.
                using var request = JsonDocument.Parse(line);
                var result = await DispatchAsync(Required(request.RootElement, "command"), request.RootElement.GetProperty("arguments"));
                Console.WriteLine(result.GetRawText());
            }
            catch (Exception exception)
            {
                // Only the exception message is returned; the type and stack trace are dropped.
                Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = exception.Message }, JsonOptions));
            }
        }
    }

    /// <summary>
    /// A single shared instance is used both for payload serialization and for error lines.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
