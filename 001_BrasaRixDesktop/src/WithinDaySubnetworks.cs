using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class WithinDaySubnetworks {
  internal static bool Handles(string command) =>
    command is "within_day_catalog" or "within_day_select" or "within_day_delete" or
      "within_day_rename" or "within_day_save" or "within_day_area_save" or
      "within_day_run" or "within_day_map";

  private static readonly SemaphoreSlim Gate = new(1, 1);

  private static JsonElement Element(JsonNode value) => WithinDayStaticSource.Element(value);
  private static InvalidOperationException Error(string text) => WithinDayStaticSource.Error(text);
  /// <summary>
  /// Only the 32-digit "N" form parses, and the id is normalised to lowercase before any query.
  /// </summary>
  private static string Id(JsonElement value) =>
    Guid.TryParseExact(value.GetString(), "N", out Guid g)
      ? g.ToString("N")
      : throw Error("The selected subnetwork is unavailable.");

  private static void Revision(SqliteConnection db, SqliteTransaction tx, long revision) {
    using SqliteCommand c = db.CreateCommand(); c.Transaction = tx;
    c.CommandText = "SELECT revision FROM project_state LIMIT 1";
    if (Convert.ToInt64(c.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != revision)
      throw Error("The project changed. Refresh the subnetworks.");
  }
  private static JsonObject Read(SqliteConnection db, string project, string id) {
    using SqliteCommand c = db.CreateCommand();
    c.CommandText = "SELECT definition_json FROM ms_within_day_subnetworks WHERE project_id=$project AND id=$id AND deleted=0";
    c.Parameters.AddWithValue("$project", project); c.Parameters.AddWithValue("$id", id);
    return c.ExecuteScalar() is string text ? JsonNode.Parse(text)!.AsObject() : throw Error("The selected subnetwork is unavailable.");
  }
  private static JsonObject? Latest(SqliteConnection db, string id) {
    using SqliteCommand c = db.CreateCommand();
    c.CommandText = "SELECT latest_json FROM ms_within_day_subnetworks WHERE id=$id AND deleted=0";
    c.Parameters.AddWithValue("$id", id);
    return c.ExecuteScalar() is string text ? JsonNode.Parse(text)!.AsObject() : null;
  }
  private static void Version(JsonObject d, JsonElement args) {
    // The caller's version must equal the stored one, so a save based on a stale load is refused.
    if (args.GetProperty("version").GetInt32() != d["version"]!.GetValue<int>())
      throw Error("The subnetwork changed. Reload it before saving.");
  }
  private static void Interval(double start, double end, double maximum) {
    // Adding start and end makes a NaN or infinity in either one fail the finiteness test. Both
    // bounds must be whole minutes, so 3600 to 5400 passes and 3630 fails; start >= end rejects an
    // empty period.
    if (!double.IsFinite(start + end) || start < 0 || start >= end || end > maximum || start % 60 != 0 || end % 60 != 0)
      throw Error("Choose a period within the saved static interval, in whole minutes.");
  }
  private static void WriteJson(string path, JsonNode value) {
    using FileStream stream = File.Create(path);
    using Utf8JsonWriter writer = new(stream);
    value.WriteTo(writer);
  }
  private static void WriteResponse(string path, JsonNode result) {
    using FileStream stream = File.Create(path);
    using Utf8JsonWriter writer = new(stream);
    // The output shape is {"response":{"result":...}}.
    writer.WriteStartObject(); writer.WriteStartObject("response"); writer.WritePropertyName("result");
    result.WriteTo(writer); writer.WriteEndObject(); writer.WriteEndObject();
  }
  private static string Binding(JsonObject d, WithinDayStaticSource.Source s) => Binding(d, s.Key);
  internal static string Binding(JsonObject d, string sourceKey) {
    string json = d.ToJsonString();
    string key = sourceKey;
    // A suffix is added only for whole-source definitions without the "dnl" method, so their hash
    // differs from the same definition and key without it.
    string variation = d["polygon"] is null && d["calculationMethod"]?.ToString() != "dnl" ? ":whole-source-od-v1" : "";
    return WithinDayStaticSource.Hash(System.Text.Encoding.UTF8.GetBytes(json + key + variation));
  }
  private static int[] Members(BrasaRixProjectIdentity project, WithinDayStaticSource.Source source,
    JsonElement polygon) {
    // Without a polygon, every source ordinal is a member, in ascending order.
    return polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
      ? source.Input["sourceOrdinals"]!.AsArray().Select(n => n!.GetValue<int>()).Order().ToArray()
      : CorridorMicrosimulation.SelectPolygon(project, Element(source.Input), polygon).Members;
  }
  private static string Status(BrasaRixProjectIdentity project, JsonObject d, JsonObject? run, WithinDayStaticSource.Source? source) {
    if (run is null) return "not_simulated";
    // A missing source, or a binding hash that no longer matches the definition plus source key,
    // makes the run stale before any file is checked.
    if (source is null || run["binding"]!.GetValue<string>() != Binding(d, source)) return "stale";
    // I/O, format and access errors mark the run as failed, while other exceptions propagate.
    try {
      foreach (string side in new[] { "input", "output" }) {
        JsonNode node = run[side]!;
        string file = TransitSimulationService_GPT.Contained_GPT(
          project.ProjectDirectory, node["path"]!.GetValue<string>());
        // Files over 2,000,000,000 bytes count as failed without being hashed.
        if (new FileInfo(file).Length > 2000000000 ||
            SavedSimulationFiles.Hash(file) != node["sha256"]!.GetValue<string>()) return "failed";
      }
      JsonObject? curves = run["nativeCurves"] as JsonObject;
      if (curves is not null) {
        string file = NativeGltmArchive.Reader.Contained(
          project.ProjectDirectory, curves["path"]!.GetValue<string>());
        if (!File.Exists(file) || !NativeGltmArchive.StoredLengthMatches(
              file, curves["byteLength"]!.GetValue<long>())) return "failed";
      }
    } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) {
      return "failed";
    }
    return "current";
  }

  internal static async Task<JsonElement> DispatchMicroAsync(string path, string command, JsonElement args) {
    JsonObject payload = JsonNode.Parse(args.GetRawText())!.AsObject();
    bool valid = false; JsonObject? d = null;
    try {
      BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
      using SqliteConnection db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
      db.Open(); d = Read(db, project.ProjectId, Id(args.GetProperty("sourceWithinDayId")));
      JsonObject? latest = Latest(db, d["id"]!.ToString()); JsonObject request = new() {
        ["sourceStaticRunId"] = payload["sourceWithinDayStaticRunId"]?.DeepClone() ?? latest?["sourceStaticRunId"]?.DeepClone()
      };
      WithinDayStaticSource.Source? source = await WithinDayStaticSource.Read(project, Element(request));
      // A "current" status implies a latest run exists, which is what lets the following lines
      // dereference latest.
      valid = Status(project, d, latest, source) == "current" &&
        d["version"]!.GetValue<int>() == args.GetProperty("sourceWithinDayVersion").GetInt32() &&
        latest!["sourceStudyId"]!.ToString() == payload["sourceStudyId"]!.ToString() &&
        latest!["sourceExecutionId"]!.ToString() == payload["sourceExecutionId"]!.ToString();
      // Both bounds are inclusive, so a micro interval equal to the Within-day period passes.
      if (valid && command == "subnetwork_save" &&
          (args.GetProperty("startSeconds").GetDouble() < d["startSeconds"]!.GetValue<double>() ||
           args.GetProperty("endSeconds").GetDouble() > d["endSeconds"]!.GetValue<double>()))
        throw Error("Choose a micro interval within the selected Within-day period.");
      if (valid && command == "subnetwork_run") {
        using SqliteCommand c = db.CreateCommand();
        c.CommandText = "SELECT definition_json FROM ms_micro_subnetworks WHERE id=$id AND deleted=0";
        c.Parameters.AddWithValue("$id", args.GetProperty("id").GetString()!);
        JsonNode micro = JsonNode.Parse((string)c.ExecuteScalar()!)!;
        if (micro["startSeconds"]!.GetValue<double>() < d["startSeconds"]!.GetValue<double>() ||
            micro["endSeconds"]!.GetValue<double>() > d["endSeconds"]!.GetValue<double>())
          throw Error("Choose a micro interval within the selected Within-day period.");
      }
    } catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or KeyNotFoundException or SqliteException) {
      // The interval errors thrown above are InvalidOperationException, so they also land here and
      // only mark the request invalid.
      valid = false;
    }
    // Every failed check reaches this line, and the request is still forwarded with the study id
    // replaced.
    if (!valid) payload["sourceStudyId"] = "00000000000000000000000000000000";
    JsonElement result = await MicroscopicSubnetworks.DispatchAsync(path, command, Element(payload));
    if (valid && command == "subnetwork_catalog") {
      JsonObject list = JsonNode.Parse(result.GetRawText())!.AsObject();
      double[] inherited = list["source"]!["clock"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
      double start = d["startSeconds"]!.GetValue<double>(), end = d["endSeconds"]!.GetValue<double>();
      list["source"]!["name"] = d["name"]!.DeepClone();
      // The clock keeps only inherited steps strictly inside the period, then adds the period
      // bounds. For 3600 to 7200 with inherited [0, 1800, 3600, 5400, 7200, 9000], the result is
      // [3600, 5400, 7200], with no duplicated bounds.
      list["source"]!["clock"] = new JsonArray(new[] { start }
        .Concat(inherited.Where(v => v > start && v < end)).Append(end)
        .Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
      return Element(list);
    }
    return result;
  }
}
