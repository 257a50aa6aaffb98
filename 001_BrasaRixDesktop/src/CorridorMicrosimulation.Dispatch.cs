/*
 * Runs the four corridor commands while holding the shared Gate, and releases it on every path.
 * The project id and revision must first match the caller's. The code then picks the loading
 * source, either the requested one or the newest saved one, and selects members from a polygon or
 * from listed road ordinals. It returns at the step the command names: select returns members and
 * features, save stores the area, and prepare returns a fingerprint. A run checks that
 * fingerprint, simulates, writes the input and result under reports/corridor-micro, and publishes
 * them. DefaultSourceId picks the source from the playback manifest, falling back to the automatic
 * assignment.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static partial class CorridorMicrosimulation
{
    /// <summary>
    /// corridor_select, corridor_save, corridor_prepare and corridor_run on the saved within-day
    /// loading: the area is the drawn polygon, or the listed road ordinals without one; a run needs
    /// the fingerprint that prepare returned for the same source, members and revision.
    /// </summary>
    private static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        // The gate is taken before the project is inspected and released in the outer finally,
        // even when a check below throws.
        await Gate.WaitAsync();
        try
        {
            var project = await BrasaRixProjectStore.InspectAsync(path);
            // Both values must match exactly; a missing property throws from GetProperty.
            if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision)
                throw new InvalidOperationException("The project changed. Refresh before working on the corridor.");
            // A sourceId that is absent or not a string falls back to the newest saved loading.
            string sourceId = args.TryGetProperty("sourceId", out JsonElement requested) && requested.ValueKind == JsonValueKind.String
                ? requested.GetString()! : DefaultSourceId(project);
            Source source = ReadSource(project, sourceId);
            try
            {
                // Without a polygon, the listed members are wrapped as a LinkSelection area, so
                // SelectPolygon handles both forms.
                JsonElement area = args.TryGetProperty("polygon", out JsonElement polygon)
                    ? polygon
                    : JsonSerializer.SerializeToElement(new { type = "LinkSelection", members = args.GetProperty("members") });
                var (members, features) = SelectPolygon(project, source.Input.RootElement, area);
                if (command == "corridor_select")
                    return JsonSerializer.SerializeToElement(new { ok = true, sourceId, members, features }, Json);
                if (command == "corridor_save") return SaveArea(project, args, members, area, sourceId);
                // Members are sorted before joining, so the same selection in any order gives the
                // same fingerprint. A change to either source hash, the revision or the member set
                // changes it.
                string fingerprint = Hash(Encoding.UTF8.GetBytes(string.Join('|', source.InputHash, source.OutputHash, project.Revision, string.Join(',', members.Order()))));
                JsonObject plan = ExtractNative(source.Input.RootElement, source.Output.RootElement, members, project.ProjectDirectory);
                plan["sourceRunId"] = sourceId;
                if (command == "corridor_prepare")
                    return JsonSerializer.SerializeToElement(new JsonObject { ["ok"] = true, ["fingerprint"] = fingerprint, ["sourceId"] = sourceId, ["members"] = new JsonArray([.. members.Select(v => (JsonNode)JsonValue.Create(v)!)]), ["boundaryVehicles"] = plan["boundaryVehicles"]?.DeepClone() }, Json);
                // A run needs the fingerprint from prepare; if it is missing or different, the run
                // throws and nothing is simulated.
                if (!args.TryGetProperty("fingerprint", out JsonElement expected) || expected.GetString() != fingerprint)
                    throw new InvalidOperationException("The saved loading or the selection changed. Prepare the corridor again.");
                // Outputs recognised as native archives go to the native simulator; all others use
                // the plain plan simulation.
                JsonObject result = NativeGltmArchive.IsNative(source.Output.RootElement) ? SimulateNative(plan, project.ProjectDirectory) : Simulate(plan);
                // A 32-hex-digit GUID names the report folder, so every run writes a new
                // directory.
                string id = Guid.NewGuid().ToString("N");
                string directory = Path.Combine(project.ProjectDirectory, "reports", "corridor-micro", id);
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "input.json"), plan.ToJsonString(Json));
                File.WriteAllText(Path.Combine(directory, "result.json"), result.ToJsonString(Json));
                // Publishing happens only after both report files are written.
                Publish(project, directory, id, plan, result);
                result["id"] = id;
                return JsonSerializer.SerializeToElement(result, Json);
            }
            finally
            {
                // Both source documents are disposed after every branch, including the early
                // returns for select, save and prepare.
                source.Input.Dispose();
                source.Output.Dispose();
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>The newest saved within-day loading: the last dynamic playback entry, else the automatic assignment's.</summary>
    private static string DefaultSourceId(BrasaRixProjectIdentity project)
    {
        // Manifest entries are scanned from the end, so the last "dynamic" entry wins.
        string catalog = Path.Combine(project.ProjectDirectory, "reports", "simulation-playback", "manifest.json");
        if (File.Exists(catalog))
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(catalog)))
                foreach (JsonElement entry in document.RootElement.GetProperty("entries").EnumerateArray().Reverse())
                    if (entry.GetProperty("kind").GetString() == "dynamic") return entry.GetProperty("id").GetString()!;
        string root = Path.Combine(project.ProjectDirectory, "reports", "automatic-assignment");
        // With no dynamic manifest entry and no latest.json, there is no loading to use.
        if (!File.Exists(Path.Combine(root, "latest.json"))) throw new InvalidDataException("Run a within-day loading before a corridor microsimulation.");
        using JsonDocument latest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "latest.json")));
        string job = latest.RootElement.GetProperty("jobId").GetString()!;
        // The job id must be a plain 32-digit GUID before it becomes a path segment below root.
        if (!Guid.TryParseExact(job, "N", out _)) throw new InvalidDataException("Invalid saved loading identifier.");
        using JsonDocument output = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, job, "gltm.json")));
        return output.RootElement.GetProperty("sourceAssignmentRunId").GetString()!;
    }
}
