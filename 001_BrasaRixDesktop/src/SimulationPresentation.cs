/*
 * Validates, stores and reads per-project, per-scope display settings for simulation views in the
 * project's SQLite database, and forwards simulation status messages to the activity reporter.
 * DispatchAsync first compares the caller's expected project id and revision with the store, then
 * either reports a message or opens the database read-only for reads and read-write for saves.
 * Saves pass the incoming state through Validate, which rejects unknown keys and out-of-range
 * values and returns a separate JsonObject copy. The row's version column gives optimistic
 * concurrency. Reads return the stored version and state, or a default state with version 0 when
 * no table or row exists.
 */
global using System;
global using System.Collections.Generic;
global using System.Globalization;
global using System.IO;
global using System.Linq;
global using System.Text.Json;
global using System.Text.Json.Nodes;
global using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
static class SimulationPresentation
{
    /// <summary>
    /// Allow-list of per-layer property names: Validate rejects any other key inside a layer, and
    /// the ordinal comparer means case must match exactly.
    /// </summary>
    static readonly HashSet<string> Properties = new(StringComparer.Ordinal){"visible","opacity","pickable","widthScale","widthMinPixels","widthMaxPixels","widthUnits","lineWidthScale","lineWidthMinPixels","lineWidthMaxPixels","lineWidthUnits","radiusScale","radiusMinPixels","radiusMaxPixels","radiusUnits","pointRadiusScale","pointRadiusMinPixels","pointRadiusMaxPixels","pointRadiusUnits","sizeScale","sizeMinPixels","sizeMaxPixels","sizeUnits","stroked","filled","billboard","getWidth","getLineWidth","getRadius","getPointRadius","getSize","getColor","getFillColor","getLineColor","outlineWidth","outlineColor","fontFamily","fontWeight","getTextAnchor","getAlignmentBaseline","getPixelOffset"};
    /// <summary>
    /// Saves with a directionGap above this are rejected, and stored values above it are clamped to
    /// it on read.
    /// </summary>
    const double MaximumDirectionGap = 20;
    internal static bool Handles(string command)=>command is "simulation_presentation_read" or "simulation_presentation_save" or "simulation_ui_message";
    /// <summary>
    /// Every failure throws InvalidDataException with the same message, and the raw JSON text may
    /// be at most 32768 characters. For example, {"layers":{"flows":{"opacity":0.5}}} passes, while
    /// an opacity of 2 fails because opacity is capped at 1.
    /// </summary>
    internal static JsonObject Validate(JsonElement state)
    {
        if (state.ValueKind != JsonValueKind.Object || state.GetRawText().Length > 32768) throw new InvalidDataException("Check the simulation parameters.");
        foreach (var property in state.EnumerateObject())
        {
            if (property.Name == "directionGap")
            {
                // Accepts a finite number from 0 to 20 inclusive, so 20 passes and 25 or -1
                // throws.
                if (!property.Value.TryGetDouble(out var n) || !double.IsFinite(n) || n < 0 || n > MaximumDirectionGap) throw new InvalidDataException("Check the simulation parameters.");
                continue;
            }
            // Only the JSON kind is checked here, so any number or string passes with no range
            // limit.
            if (property.Name == "directionGapZoom") { if (property.Value.ValueKind is not (JsonValueKind.Number or JsonValueKind.String)) throw new InvalidDataException("Check the simulation parameters."); continue; }
            if (property.Name == "flowOutline") { if (property.Value.ValueKind is not (JsonValueKind.Number or JsonValueKind.String)) throw new InvalidDataException("Check the simulation parameters."); continue; }
            if (property.Name == "transitDisplay")
            {
                if (property.Value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Check the simulation parameters.");
                foreach (var display in property.Value.EnumerateObject())
                {
                    // Each display key has its own type and range check, and an unknown key falls
                    // to the default arm and fails. For example, stopScale 0.2 fails the 0.25
                    // minimum, and flowScale 20 passes.
                    var valid = display.Name switch
                    {
                        "baseNetwork" or "stopMagnify" or "nodes" or "stops" or "flows" or "centroids" or "zoneLabels" or "magnify" => display.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                        "stopScale" => display.Value.ValueKind == JsonValueKind.Number && display.Value.TryGetDouble(out var scale) && double.IsFinite(scale) && scale is >= .25 and <= 5,
                        "flowScale" => display.Value.ValueKind == JsonValueKind.Number && display.Value.TryGetDouble(out var scale) && double.IsFinite(scale) && scale is >= .5 and <= 20,
                        "colorMaximum" => display.Value.ValueKind == JsonValueKind.Number && display.Value.TryGetDouble(out var scale) && double.IsFinite(scale) && scale > 0 && scale <= 1_000_000_000,
                        "colorMode" => display.Value.ValueKind == JsonValueKind.String && display.Value.GetString() is "flow" or "line" or "uniform",
                        "palette" => display.Value.ValueKind == JsonValueKind.String && display.Value.GetString() is "blue-red" or "traffic",
                        _ => false
                    };
                    if(!valid) throw new InvalidDataException("Check the simulation parameters.");
                }
                continue;
            }
            // Allows at most 500 entries, each a string of at most 512 characters.
            if(property.Name=="monitoredElements"){if(property.Value.ValueKind!=JsonValueKind.Array||property.Value.GetArrayLength()>500||property.Value.EnumerateArray().Any(v=>v.ValueKind!=JsonValueKind.String||v.GetString()!.Length>512))throw new InvalidDataException("Check the simulation parameters.");continue;}
            if (property.Name == "schemaVersion") { if (property.Value.ValueKind != JsonValueKind.Number) throw new InvalidDataException("Check the simulation parameters."); continue; }
            if (property.Name is "includeWalking" or "includeBicycle") { if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("Check the simulation parameters."); continue; }
            // Any top-level name not handled above reaches this check, so only "layers" holding an
            // object of at most 64 entries passes, and every other unknown key throws.
            if (property.Name != "layers" || property.Value.ValueKind != JsonValueKind.Object || property.Value.EnumerateObject().Count() > 64) throw new InvalidDataException("Check the simulation parameters.");
            foreach (var layer in property.Value.EnumerateObject())
            {
                // Layer names must be 1 to 120 characters of letters, digits, '-' or '_'.
                // char.IsLetterOrDigit also admits non-ASCII letters and digits.
                if (layer.Name.Length is < 1 or > 120 || !layer.Name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') || layer.Value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Check the simulation parameters.");
                foreach (var value in layer.Value.EnumerateObject())
                {
                    if (!Properties.Contains(value.Name)) throw new InvalidDataException("Check the simulation parameters.");
                    // The branches are tried in order, and any allowed name not matched earlier is
                    // treated as a number: 0 to 1 for opacity, 0 to 100000 otherwise. For example,
                    // widthScale 150000 fails and getWidth 3 passes. Colors take 3 or 4 channels,
                    // each 0 to 255.
                    var valid = value.Name is "visible" or "pickable" or "stroked" or "filled" or "billboard" ? value.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                        : value.Name is "getColor" or "getFillColor" or "getLineColor" or "outlineColor" ? value.Value.ValueKind == JsonValueKind.Array && value.Value.GetArrayLength() is 3 or 4 && value.Value.EnumerateArray().All(v => IsNumberInRange(v, 0, 255))
                        : value.Name == "getPixelOffset" ? value.Value.ValueKind == JsonValueKind.Array && value.Value.GetArrayLength() == 2 && value.Value.EnumerateArray().All(v => IsNumberInRange(v, -10000, 10000))
                        : value.Name.EndsWith("Units", StringComparison.Ordinal) ? value.Value.ValueKind == JsonValueKind.String && value.Value.GetString() is "pixels" or "meters" or "common"
                        : value.Name is "fontFamily" or "fontWeight" ? value.Value.ValueKind == JsonValueKind.String && value.Value.GetString()!.Length is > 0 and <= 120
                        : value.Name == "getTextAnchor" ? value.Value.ValueKind == JsonValueKind.String && value.Value.GetString() is "start" or "middle" or "end"
                        : value.Name == "getAlignmentBaseline" ? value.Value.ValueKind == JsonValueKind.String && value.Value.GetString() is "top" or "center" or "bottom"
                        : IsNumberInRange(value.Value, 0, value.Name == "opacity" ? 1 : 100000);
                    if (!valid) throw new InvalidDataException("Check the simulation parameters.");
                }
            }
        }
        // Re-parses the raw text so the caller gets a mutable JsonObject independent of the
        // incoming JsonElement.
        return JsonNode.Parse(state.GetRawText())!.AsObject();
    }
    /// <summary>
    /// args must contain expectedProjectId and expectedRevision, because GetProperty throws when
    /// either is absent. A mismatch with the stored identity throws before any database work.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(path); if (args.GetProperty("expectedProjectId").GetString() != identity.ProjectId || args.GetProperty("expectedRevision").GetInt64() != identity.Revision) throw new InvalidOperationException(StudioLocalization.Text("The project changed. Refresh the subnetworks."));
        if (command == "simulation_ui_message")
        {
            // The same per-project key is passed to Report and Finish, so both calls refer to one
            // operation.
            var operation = "simulation-ui:" + identity.ProjectId;
            var message = args.GetProperty("message").GetString() ?? ""; if (message.Length > 1000) throw new InvalidDataException("Check the simulation parameters.");
            StudioActivityStatus.Report(operation, "Simulation", message);
            // A missing or false "running" finishes the operation as not failed, while true leaves
            // it open. GetBoolean throws if "running" is present but not a boolean.
            if (!args.TryGetProperty("running", out var running) || !running.GetBoolean()) StudioActivityStatus.Finish(operation, message, failed: false);
            return JsonSerializer.SerializeToElement(new { ok = true });
        }
        // scope is limited to five values and forms part of the table's primary key together with
        // the project id.
        var scope=args.GetProperty("scope").GetString();if(scope is not("static" or "dynamic" or "micro" or "frequency" or "schedule"))throw new InvalidDataException("Check the simulation parameters.");
        using var connection=BrasaRixProjectStore.OpenConnection(identity.DatabasePath,command=="simulation_presentation_save"?SqliteOpenMode.ReadWrite:SqliteOpenMode.ReadOnly);
        connection.Open();
        // When the table is absent, a read returns the default state without creating anything,
        // since its connection is read-only. A save creates the table and continues.
        using(var check=connection.CreateCommand()){check.CommandText="SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_simulation_presentation'";if(check.ExecuteScalar()==null)
        {
            if(command=="simulation_presentation_read")return JsonSerializer.SerializeToElement(new{version=0,state=new{schemaVersion=4,includeWalking=true,includeBicycle=false,layers=new{}}});
            using var create=connection.CreateCommand();create.CommandText="CREATE TABLE IF NOT EXISTS ms_simulation_presentation(project_id TEXT NOT NULL,scope TEXT NOT NULL,version INTEGER NOT NULL,json TEXT NOT NULL,PRIMARY KEY(project_id,scope))";create.ExecuteNonQuery();
        }}
        // Version 0 means a first save: INSERT OR IGNORE writes version 1, and if a row already
        // exists it is ignored, so zero rows are affected and the call throws. Any other version
        // updates the row only when the stored version still equals it. For example, client
        // version 3 against stored 3 becomes 4, but against stored 4 it affects zero rows and
        // throws. After a save, control falls through to read back the new row.
        if(command=="simulation_presentation_save"){var validatedState=Validate(args.GetProperty("state"));var version=args.GetProperty("version").GetInt32();using var save=connection.CreateCommand();save.CommandText=version==0?"INSERT OR IGNORE INTO ms_simulation_presentation VALUES($project,$scope,1,$json)":"UPDATE ms_simulation_presentation SET version=version+1,json=$json WHERE project_id=$project AND scope=$scope AND version=$version";save.Parameters.AddWithValue("$project",identity.ProjectId);save.Parameters.AddWithValue("$scope",scope);save.Parameters.AddWithValue("$json",validatedState.ToJsonString());if(version!=0)save.Parameters.AddWithValue("$version",version);if(save.ExecuteNonQuery()!=1)throw new InvalidOperationException(StudioLocalization.Text("The project changed. Refresh the subnetworks."));}
        using var read=connection.CreateCommand();read.CommandText="SELECT version,json FROM ms_simulation_presentation WHERE project_id=$project AND scope=$scope";read.Parameters.AddWithValue("$project",identity.ProjectId);read.Parameters.AddWithValue("$scope",scope);
        // With no row for this project and scope, the same default state as the missing-table case
        // is returned, with version 0.
        using var reader=read.ExecuteReader();if(!reader.Read())return JsonSerializer.SerializeToElement(new{version=0,state=new{schemaVersion=4,includeWalking=true,includeBicycle=false,layers=new{}}});
        // A stored directionGap above the maximum is returned clamped, for example 35 becomes 20.
        // The stored row itself is not rewritten.
        var state=JsonNode.Parse(reader.GetString(1))!.AsObject();if(state["directionGap"]is JsonValue gap&&gap.TryGetValue<double>(out var value)&&value>MaximumDirectionGap)state["directionGap"]=MaximumDirectionGap;
        return JsonSerializer.SerializeToElement(new{version=reader.GetInt32(0),state});
    }
    /// <summary>
    /// Requires a JSON number that is finite and within the inclusive bounds, which default to 0
    /// and 100000. A string such as "5" fails because of the kind check.
    /// </summary>
    internal static bool IsNumberInRange(JsonElement n,double min=0,double max=100000)=>n.ValueKind==JsonValueKind.Number&&n.TryGetDouble(out var v)&&double.IsFinite(v)&&v>=min&&v<=max;
}
/// <summary>
/// Immutable positional record, so value equality compares all five components.
/// </summary>
sealed record SimulationReadiness(string ProjectId, long Revision, bool DynamicInputsReady, bool MicroscopicInputsReady, bool OsmPreparationRequired);
