/*
 * Serves the within-day subnetwork commands of a project. Definitions are stored as JSON rows in
 * an SQLite table, each tied to a saved static simulation source and holding the latest dynamic
 * run record. DispatchAsync runs every command under one process-wide gate and checks the caller's
 * expected project id and revision. It also uses a version number on each definition as an
 * optimistic lock on every write. Status compares a stored run's binding hash and artifact hashes
 * with the current definition and source to decide whether results are current. DispatchMicroAsync
 * checks that a within-day source is current before forwarding microscopic subnetwork commands,
 * and narrows the returned clock to the within-day period.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class WithinDaySubnetworks {
  /// <summary>
  /// Matches exactly the eight command names DispatchAsync serves; any other name is rejected there
  /// before the gate is awaited.
  /// </summary>
  internal static bool Handles(string command) =>
    command is "within_day_catalog" or "within_day_select" or "within_day_delete" or
      "within_day_rename" or "within_day_save" or "within_day_area_save" or
      "within_day_run" or "within_day_map";

  /// <summary>
  /// One permit: DispatchAsync calls run one at a time in the process, so the read, check and write
  /// steps of different commands never interleave. DispatchMicroAsync does not take it.
  /// </summary>
  private static readonly SemaphoreSlim Gate = new(1, 1);

  private static JsonElement Element(JsonNode value) => WithinDayStaticSource.Element(value);
  private static InvalidOperationException Error(string text) => WithinDayStaticSource.Error(text);
  /// <summary>
  /// Accepts only the 32-digit "N" GUID form and re-formats it, so an id sent in upper case is
  /// stored and compared in lower case. Any other string, or null, reports the subnetwork as
  /// unavailable.
  /// </summary>
  private static string Id(JsonElement value) =>
    Guid.TryParseExact(value.GetString(), "N", out Guid g)
      ? g.ToString("N")
      : throw Error("The selected subnetwork is unavailable.");

  /// <summary>
  /// Compares the stored project revision with the one the request was checked against, inside the
  /// caller's transaction so the check and the following write see the same state. On a mismatch it
  /// throws, and the uncommitted transaction is discarded when disposed.
  /// </summary>
  private static void Revision(SqliteConnection db, SqliteTransaction tx, long revision) {
    using SqliteCommand c = db.CreateCommand(); c.Transaction = tx;
    c.CommandText = "SELECT revision FROM project_state LIMIT 1";
    if (Convert.ToInt64(c.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != revision)
      throw Error("The project changed. Refresh the subnetworks.");
  }
  /// <summary>
  /// Loads a live definition scoped to this project; a deleted row or an id belonging to another
  /// project throws the same unavailable message.
  /// </summary>
  private static JsonObject Read(SqliteConnection db, string project, string id) {
    using SqliteCommand c = db.CreateCommand();
    c.CommandText = "SELECT definition_json FROM ms_within_day_subnetworks WHERE project_id=$project AND id=$id AND deleted=0";
    c.Parameters.AddWithValue("$project", project); c.Parameters.AddWithValue("$id", id);
    return c.ExecuteScalar() is string text ? JsonNode.Parse(text)!.AsObject() : throw Error("The selected subnetwork is unavailable.");
  }
  /// <summary>
  /// Returns the latest run record, or null when none is stored or the row is deleted. Unlike Read
  /// it does not filter by project, so callers pass ids already obtained through Read.
  /// </summary>
  private static JsonObject? Latest(SqliteConnection db, string id) {
    using SqliteCommand c = db.CreateCommand();
    c.CommandText = "SELECT latest_json FROM ms_within_day_subnetworks WHERE id=$id AND deleted=0";
    c.Parameters.AddWithValue("$id", id);
    return c.ExecuteScalar() is string text ? JsonNode.Parse(text)!.AsObject() : null;
  }
  /// <summary>
  /// Optimistic lock check: the caller must send the version it loaded. For example, a definition
  /// at version 4 rejects a request carrying version 3.
  /// </summary>
  private static void Version(JsonObject d, JsonElement args) {
    if (args.GetProperty("version").GetInt32() != d["version"]!.GetValue<int>())
      throw Error("The subnetwork changed. Reload it before saving.");
  }
  /// <summary>
  /// Both bounds must be whole minutes inside 0 to maximum. With maximum 7200, 0 to 3600 passes, 90
  /// to 3600 fails the 60-second rule, and 3600 to 3600 fails as empty. Testing start + end for
  /// finiteness catches a NaN or infinity in either bound.
  /// </summary>
  private static void Interval(double start, double end, double maximum) {
    if (!double.IsFinite(start + end) || start < 0 || start >= end || end > maximum || start % 60 != 0 || end % 60 != 0)
      throw Error("Choose a period within the saved static interval, in whole minutes.");
  }
  private static void WriteJson(string path, JsonNode value) {
    using FileStream stream = File.Create(path);
    using Utf8JsonWriter writer = new(stream);
    value.WriteTo(writer);
  }
  /// <summary>
  /// Wraps the result as {"response":{"result":...}}.
  /// </summary>
  private static void WriteResponse(string path, JsonNode result) {
    using FileStream stream = File.Create(path);
    using Utf8JsonWriter writer = new(stream);
    writer.WriteStartObject(); writer.WriteStartObject("response"); writer.WritePropertyName("result");
    result.WriteTo(writer); writer.WriteEndObject(); writer.WriteEndObject();
  }
  private static string Binding(JsonObject d, WithinDayStaticSource.Source s) => Binding(d, s.Key);
  /// <summary>
  /// Hashes the definition's full JSON text with the source key, so any change to the definition
  /// (its name or version included) or to the source gives a different binding. A definition
  /// without a polygon and with a method other than dnl, or none, hashes json + key +
  /// ":whole-source-od-v1". One with a polygon or method dnl hashes json + key alone.
  /// </summary>
  internal static string Binding(JsonObject d, string sourceKey) {
    string json = d.ToJsonString();
    string key = sourceKey;
    string variation = d["polygon"] is null && d["calculationMethod"]?.ToString() != "dnl" ? ":whole-source-od-v1" : "";
    return WithinDayStaticSource.Hash(System.Text.Encoding.UTF8.GetBytes(json + key + variation));
  }
  /// <summary>
  /// Without a polygon, every source ordinal is a member, sorted ascending. With one, membership
  /// comes from the polygon selection over the source input.
  /// </summary>
  private static int[] Members(BrasaRixProjectIdentity project, WithinDayStaticSource.Source source,
    JsonElement polygon) {
    return polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
      ? source.Input["sourceOrdinals"]!.AsArray().Select(n => n!.GetValue<int>()).Order().ToArray()
      : CorridorMicrosimulation.SelectPolygon(project, Element(source.Input), polygon).Members;
  }
  /// <summary>
  /// No run record gives not_simulated; a missing source or a binding that no longer matches gives
  /// stale. Otherwise the input and output files must be at most 2,000,000,000 bytes and match
  /// their stored SHA-256, and any curve archive must exist with its stored length, or the result
  /// is failed. A missing input or output file throws from FileInfo.Length, which the IOException
  /// filter turns into failed.
  /// </summary>
  private static string Status(BrasaRixProjectIdentity project, JsonObject d, JsonObject? run, WithinDayStaticSource.Source? source) {
    if (run is null) return "not_simulated";
    if (source is null || run["binding"]!.GetValue<string>() != Binding(d, source)) return "stale";
    try {
      foreach (string side in new[] { "input", "output" }) {
        JsonNode node = run[side]!;
        string file = TransitSimulationService_GPT.Contained_GPT(
          project.ProjectDirectory, node["path"]!.GetValue<string>());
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

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Records an artifact by its path relative to root together with the hash of its content, the
  /// pair Status later re-checks.
  /// </summary>
  private static JsonObject Artifact(string file, string root, string directory) => new() {
    ["path"] = Path.GetRelativePath(root, Path.Combine(directory, file)),
    ["sha256"] = SavedSimulationFiles.Hash(Path.Combine(directory, file))
  };
  /// <summary>
  /// Trims before measuring, so a name of only spaces counts as empty and is rejected; a null name
  /// is treated as empty too.
  /// </summary>
  private static string Name(JsonElement args) {
    string name = args.GetProperty("name").GetString()?.Trim() ?? "";
    if (name.Length is < 1 or > 120 || name.Any(char.IsControl))
      throw Error("Enter a subnetwork name of 1–120 characters.");
    return name;
  }
  /// <summary>
  /// Inserts when previous is null; otherwise it updates only a live row still at version previous.
  /// Zero affected rows, from a concurrent change or a deleted row, throws before Commit, so the
  /// revision check and the write are undone together. The latest run record is replaced only when
  /// latest is given.
  /// </summary>
  private static void Write(SqliteConnection db, BrasaRixProjectIdentity project, JsonObject d, int? previous, string? latest = null) {
    using SqliteTransaction tx = db.BeginTransaction();
    Revision(db, tx, project.Revision);
    using SqliteCommand c = db.CreateCommand(); c.Transaction = tx;
    c.CommandText = previous is null
      ? "INSERT INTO ms_within_day_subnetworks(id,project_id,version,definition_json) VALUES($id,$project,$version,$definition)"
      : "UPDATE ms_within_day_subnetworks SET version=$version,definition_json=$definition" + (latest is null ? "" : ",latest_json=$latest") +
        " WHERE id=$id AND project_id=$project AND deleted=0 AND version=$previous";
    c.Parameters.AddWithValue("$id", d["id"]!.GetValue<string>());
    c.Parameters.AddWithValue("$project", project.ProjectId);
    c.Parameters.AddWithValue("$version", d["version"]!.GetValue<int>());
    c.Parameters.AddWithValue("$definition", d.ToJsonString(Json));
    if (previous is not null) c.Parameters.AddWithValue("$previous", previous.Value);
    if (latest is not null) c.Parameters.AddWithValue("$latest", latest);
    if (c.ExecuteNonQuery() != 1) throw Error("The subnetwork changed. Reload it before saving.");
    tx.Commit();
  }

  /// <summary>
  /// Within-day definitions on a saved static simulation: catalogue, selection, save, rename,
  /// area save and delete, and the run and map of the latest result.
  /// </summary>
  internal static Task<JsonElement> DispatchAsync(string path, string command, JsonElement args) => Task.Run(async () => {
    // The Handles check runs before the gate is awaited, so unknown commands never wait for it.
    if (!Handles(command)) throw Error("The selected subnetwork is unavailable.");
    await Gate.WaitAsync().ConfigureAwait(false);
    try {
      BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
      // The client must echo the project id and revision it last saw; any difference stops every
      // command before the database is opened.
      if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId ||
          args.GetProperty("expectedRevision").GetInt64() != project.Revision)
        throw Error("The project changed. Refresh the subnetworks.");
      using SqliteConnection db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);
      db.Open();
      using (SqliteCommand schema = db.CreateCommand()) {
        // Creates the table on first use. Rows are not removed here: delete sets the deleted flag,
        // and every query filters on it.
        schema.CommandText = """
        CREATE TABLE IF NOT EXISTS ms_within_day_subnetworks(
          id TEXT PRIMARY KEY,project_id TEXT NOT NULL,version INTEGER NOT NULL,
          definition_json TEXT NOT NULL,latest_json TEXT,deleted INTEGER NOT NULL DEFAULT 0);
        """;
        schema.ExecuteNonQuery();
      }
      // Delete and rename are handled before the static source is read, so they still work when no
      // saved static simulation is available.
      if (command is "within_day_delete" or "within_day_rename") {
        JsonObject d = Read(db, project.ProjectId, Id(args.GetProperty("id")));
        Version(d, args);
        if (command == "within_day_rename") {
          int previous = d["version"]!.GetValue<int>();
          // A current run keeps its result: its binding is recomputed for the renamed definition.
          JsonObject? run = Latest(db, d["id"]!.ToString());
          // The check runs before the name and version change, so it uses the binding Status would
          // accept for the stored definition; after the change, the old binding could no longer
          // match.
          bool current = run?["binding"]?.ToString() == Binding(d, run?["sourceKey"]?.ToString() ?? "");
          d["name"] = Name(args); d["version"] = previous + 1;
          if (current) run!["binding"] = Binding(d, run["sourceKey"]!.ToString());
          // The rewritten run record is passed only when it was current; a stale record is left
          // unchanged in the row.
          Write(db, project, d, previous, current ? run!.ToJsonString(Json) : null);
          return Element(d);
        }
        using SqliteTransaction tx = db.BeginTransaction();
        Revision(db, tx, project.Revision);
        using SqliteCommand delete = db.CreateCommand(); delete.Transaction = tx;
        // Sets the deleted flag and also bumps the version, so the row no longer matches any
        // version a client holds.
        delete.CommandText = "UPDATE ms_within_day_subnetworks SET deleted=1,version=version+1 WHERE id=$id AND project_id=$project AND version=$version AND deleted=0";
        delete.Parameters.AddWithValue("$id", d["id"]!.GetValue<string>());
        delete.Parameters.AddWithValue("$project", project.ProjectId);
        delete.Parameters.AddWithValue("$version", d["version"]!.GetValue<int>());
        if (delete.ExecuteNonQuery() != 1) throw Error("The subnetwork changed. Reload it before saving.");
        tx.Commit();
        // Runs only after the commit, so native results are released only for a deletion that took
        // place.
        NativeGltmResults.ReleaseReplaced(project.ProjectDirectory, d["id"]!.ToString(), "");
        return Element(new JsonObject { ["deleted"] = true });
      }
      WithinDayStaticSource.Source? source = null; string? sourceError = null;
      // Source errors of these types are kept as text rather than thrown. The catalog reports them
      // as the reason no source is available, and the other commands fail at the null check
      // further down.
      try { source = await WithinDayStaticSource.Read(project, args); }
      catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or KeyNotFoundException or JsonException) {
        sourceError = ex.Message;
      }
      if (command == "within_day_catalog") {
        JsonArray definitions = [];
        using (SqliteCommand query = db.CreateCommand()) {
          // Reads one row past the display limit of 1000, so a 1001st definition is detected and
          // refused rather than silently cut off.
          query.CommandText = "SELECT definition_json,latest_json FROM ms_within_day_subnetworks WHERE project_id=$project AND deleted=0 ORDER BY id LIMIT 1001";
          query.Parameters.AddWithValue("$project", project.ProjectId);
          using SqliteDataReader rows = query.ExecuteReader();
          while (rows.Read()) {
            if (definitions.Count == 1000) throw Error("The project has too many subnetworks to display.");
            JsonObject d = JsonNode.Parse(rows.GetString(0))!.AsObject();
            JsonObject? run = rows.IsDBNull(1) ? null : JsonNode.Parse(rows.GetString(1))!.AsObject();
            // Status gets the source only when the definition was saved against it; a definition
            // of another static run gets null, so a stored run shows as stale.
            WithinDayStaticSource.Source? owner = source?.Id == d["sourceStaticRunId"]?.ToString() ? source : null;
            d["status"] = Status(project, d, run, owner);
            d["lastRun"] = run;
            definitions.Add(d);
          }
        }
        return Element(new JsonObject {
          ["projectId"] = project.ProjectId, ["revision"] = project.Revision, ["name"] = project.Name,
          ["definitions"] = definitions,
          ["areas"] = source == null ? new JsonArray() : SimulationSubnetworkCatalog.ScopedCatalog(db, project, "dynamic", source.Id),
          ["sources"] = await WithinDayStaticSource.ChoicesAsync(project),
          ["methods"] = WithinDayConfiguration_GPT.Methods(),
          ["source"] = source == null
            ? new JsonObject { ["available"] = false, ["reason"] = sourceError }
            : new JsonObject {
                ["available"] = true, ["key"] = source.Key, ["id"] = source.Id,
                ["periodOriginSeconds"] = source.OriginSeconds, ["periodSeconds"] = source.PeriodSeconds,
                ["features"] = source.Features.DeepClone()
              }
        });
      }
      if (source == null) throw Error("Choose a saved static simulation for the current project revision.");
      // The expected source key is optional; when sent, it must equal the resolved source's key.
      if (args.TryGetProperty("expectedSourceKey", out JsonElement expected) && expected.GetString() != source.Key)
        throw Error("The static source changed. Refresh the subnetworks.");
      if (command is "within_day_select" or "within_day_save" or "within_day_area_save") {
        // A missing polygon leaves the element at its default, which Members treats as the whole
        // source.
        args.TryGetProperty("polygon", out JsonElement polygon);
        int[] members = Members(project, source, polygon);
        if (command == "within_day_select")
          return Element(new JsonObject { ["members"] = JsonSerializer.SerializeToNode(members), ["sourceKey"] = source.Key });
        if (command == "within_day_area_save")
          return SimulationSubnetworkCatalog.ScopedSave(db, project, args, polygon, members, "dynamic", source.Id);
        string name = Name(args);
        double start = args.GetProperty("startSeconds").GetDouble(), end = args.GetProperty("endSeconds").GetDouble();
        Interval(start, end, source.PeriodSeconds);
        // A string id means editing an existing definition, which must be live and at the
        // requested version. A missing or non-string id creates a new definition with a fresh
        // GUID.
        string? id = args.TryGetProperty("id", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.String ? Id(idElement) : null;
        JsonObject? previous = id == null ? null : Read(db, project.ProjectId, id);
        if (previous != null) Version(previous, args);
        // Settings not in the request keep their saved values.
        JsonObject d = previous?.DeepClone().AsObject() ?? new JsonObject();
        d["id"] = id ?? Guid.NewGuid().ToString("N");
        d["name"] = name; d["projectId"] = project.ProjectId; d["sourceRevision"] = project.Revision;
        // New definitions start at version 1; an edit of version 4 saves as 5, and Write requires
        // the row to still be at 4.
        d["version"] = (previous?["version"]?.GetValue<int>() ?? 0) + 1;
        d["polygon"] = polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonNode.Parse(polygon.GetRawText());
        d["wholeNetwork"] = polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        d["members"] = JsonSerializer.SerializeToNode(members);
        d["startSeconds"] = start; d["endSeconds"] = end;
        d["sourceStaticRunId"] = source.Id;
        d["savedUtc"] = DateTime.UtcNow.ToString("O");
        // Status and lastRun are filled in only for replies, so they are removed before the
        // definition is written back to the row.
        d.Remove("status"); d.Remove("lastRun");
        WithinDayConfiguration_GPT.Bind(d, args);
        // Set again after Bind, so the stored source id is the resolved source's, whatever Bind
        // wrote.
        d["sourceStaticRunId"] = source.Id;
        WithinDayDemandComponents.BindSelection(d, args, source);
        SimulationSubnetworkCatalog.BindScopedSelection(db, project, args, polygon, d, "dynamic", source.Id);
        Write(db, project, d, previous?["version"]?.GetValue<int>());
        // The reply reports not_simulated whatever run record the row still holds.
        d["status"] = "not_simulated";
        return Element(d);
      }
      JsonObject selected = Read(db, project.ProjectId, Id(args.GetProperty("id")));
      Version(selected, args);
      // A definition saved against another static run cannot be mapped or run with the current
      // source; a definition without a source id passes.
      if (selected["sourceStaticRunId"]?.ToString() is { } owned && owned != source.Id)
        throw Error("The selected subnetwork is unavailable.");
      JsonObject? latest = Latest(db, selected["id"]!.ToString());
      if (command == "within_day_map") {
        // Maps only current results; stale, failed or never simulated runs get an explanation
        // instead.
        if (Status(project, selected, latest, source) != "current")
          return Element(new JsonObject { ["available"] = false, ["reason"] = StudioLocalization.Text("Simulate the selected subnetwork to update its results.") });
        // Features are limited to source links whose properties.ordinal appears in the run's
        // linkOrdinals.
        JsonObject map = new() {
          ["available"] = true, ["subnetworkId"] = selected["id"]!.DeepClone(), ["sourceRunId"] = latest!["id"]!.DeepClone(),
          ["run"] = latest.DeepClone(), ["summary"] = latest["summary"]?.DeepClone(),
          ["startTimeSeconds"] = source.OriginSeconds,
          ["features"] = new JsonArray(source.Features.Where(f => latest["linkOrdinals"]!.AsArray().Any(o => o!.GetValue<int>() == f!["properties"]?["ordinal"]?.GetValue<int>())).Select(f => f!.DeepClone()).ToArray())
        };
        if (latest["nativeCurves"] is JsonObject descriptor) {
          using JsonDocument input = SavedSimulationFiles.Read(TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, latest["input"]!["path"]!.GetValue<string>()));
          // Registers the curve archive with the run's input document; the returned sampling key
          // is also used to look up centroid metadata.
          JsonObject sampling = NativeGltmResults.Register(project, Element(descriptor), input.RootElement);
          map["nativeCurves"] = true;
          map["nativeSampling"] = sampling;
          map["centroids"] = JsonSerializer.SerializeToNode(NativeGltmResults.RegisteredCentroidMetadata(sampling["key"]!.GetValue<string>()));
        }
        return Element(map);
      }
      // within_day_run
      double startSeconds = selected["startSeconds"]!.GetValue<double>(), endSeconds = selected["endSeconds"]!.GetValue<double>();
      // The stored interval is checked again against the current source, whose period may be
      // shorter than when the definition was saved.
      Interval(startSeconds, endSeconds, source.PeriodSeconds);
      int[] selectedMembers = Members(project, source, selected["polygon"] == null ? default : Element(selected["polygon"]!));
      string method = WithinDayConfiguration_GPT.Method(selected);
      bool coupled = selected["coupledStaticDynamic"]?.GetValue<bool>() == true;
      // Coupled definitions are planned by the coupled planner; the others are prepared by the
      // within-day simulation, which is told whether the method is dnl.
      JsonObject plan = coupled ? CoupledStaticDynamic_GPT.Plan(source, selectedMembers, startSeconds, endSeconds) : await WithinDaySubnetworkSimulation.PrepareAsync(project, source, selectedMembers, startSeconds, endSeconds, method == "dnl");
      plan["calculationMethod"] = method;
      plan["sourceRevision"] = project.Revision;
      // Copies only these optional settings, and only those the definition holds; absent keys stay
      // as the planner left them.
      foreach (string key in new[] { "freeFlowThresholdPercent", "odIntervalMinutes", "assignmentTimeProfile", "physicalLoadingOnly", "componentIds", "coupledStaticDynamic" })
        if (selected[key] is { } value) plan[key] = value.DeepClone();
      string runId = Guid.NewGuid().ToString("N");
      // Each run gets its own directory, named by a new GUID under the subnetwork id, so files of
      // earlier runs are not overwritten.
      string directory = Path.Combine(path, "reports", "within-day-subnetworks", selected["id"]!.GetValue<string>(), runId);
      Directory.CreateDirectory(directory);
      // The coupled run replaces the plan with the worker's last one, so the input is written after it.
      JsonObject result = coupled ? await CoupledStaticDynamic_GPT.Run(project, source, plan, directory, CancellationToken.None) : WithinDaySubnetworkSimulation.RunToArchive(plan, CancellationToken.None, path, Path.Combine(directory, "native-curves.bin"));
      WriteJson(Path.Combine(directory, "input.json"), plan);
      // The files are written before the database update, so the hashes in the run record describe
      // files already on disk.
      DynamicPerformanceStore.SaveState(path, directory, result);
      WriteJson(Path.Combine(directory, "result.json"), result);
      JsonObject summary = result["summary"]!.DeepClone().AsObject();
      summary["calculationMethod"] = method;
      // The binding is taken from the definition as selected. The version condition in the update
      // below keeps a concurrently changed definition from receiving this record.
      var runRecord = new JsonObject {
        ["id"] = runId, ["name"] = selected["name"]!.DeepClone(), ["kind"] = "dynamic",
        ["binding"] = Binding(selected, source), ["sourceKey"] = source.Key,
        ["sourceStaticRunId"] = source.Id,
        ["input"] = Artifact("input.json", path, directory), ["output"] = Artifact("result.json", path, directory),
        ["linkOrdinals"] = plan["sourceOrdinals"]!.DeepClone(),
        ["summary"] = summary, ["completedUtc"] = DateTime.UtcNow.ToString("O"),
        ["indicatorState"] = result["indicatorState"]!.DeepClone()
      };
      if (result["nativeCurves"] is JsonObject curves) runRecord["nativeCurves"] = curves.DeepClone();
      using (SqliteTransaction tx = db.BeginTransaction()) {
        // The revision and version checks run inside the transaction; if either fails, nothing is
        // committed.
        Revision(db, tx, project.Revision);
        using SqliteCommand update = db.CreateCommand(); update.Transaction = tx;
        update.CommandText = "UPDATE ms_within_day_subnetworks SET latest_json=$result WHERE id=$id AND project_id=$project AND version=$version AND deleted=0";
        update.Parameters.AddWithValue("$result", runRecord.ToJsonString(Json));
        update.Parameters.AddWithValue("$id", selected["id"]!.GetValue<string>());
        update.Parameters.AddWithValue("$project", project.ProjectId);
        update.Parameters.AddWithValue("$version", selected["version"]!.GetValue<int>());
        if (update.ExecuteNonQuery() != 1) throw Error("The subnetwork changed during simulation. Reload and simulate again.");
        tx.Commit();
      }
      // The saved loading is also the newest dynamic playback, the corridor's default source.
      CorridorMicrosimulation.Publish(project, directory, runId, plan, result, "dynamic", selected["name"]!.GetValue<string>(), plan["initialization"]?.ToString());
      // Called after the commit, with the new run id.
      NativeGltmResults.ReleaseReplaced(project.ProjectDirectory, selected["id"]!.ToString(), runId);
      return Element(new JsonObject { ["id"] = selected["id"]!.DeepClone(), ["status"] = "current", ["run"] = runRecord });
    } finally { Gate.Release(); }
  });

  /// <summary>
  /// Checks the within-day definition named in the request as a source for a microscopic command,
  /// then forwards the command in every case. Any failed check or caught exception, including the
  /// interval errors thrown here as InvalidOperationException, leaves valid false. The forwarded
  /// payload then carries a fixed sourceStudyId in place of the caller's.
  /// </summary>
  internal static async Task<JsonElement> DispatchMicroAsync(string path, string command, JsonElement args) {
    JsonObject payload = JsonNode.Parse(args.GetRawText())!.AsObject();
    bool valid = false; JsonObject? d = null;
    try {
      BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
      using SqliteConnection db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
      // The connection is read-only; this method never writes the within-day table.
      db.Open(); d = Read(db, project.ProjectId, Id(args.GetProperty("sourceWithinDayId")));
      // The static run id comes from the request when present, otherwise from the latest run
      // record.
      JsonObject? latest = Latest(db, d["id"]!.ToString()); JsonObject request = new() {
        ["sourceStaticRunId"] = payload["sourceWithinDayStaticRunId"]?.DeepClone() ?? latest?["sourceStaticRunId"]?.DeepClone()
      };
      WithinDayStaticSource.Source? source = await WithinDayStaticSource.Read(project, Element(request));
      // valid requires a current run, the caller's version, and study and execution ids equal to
      // those stored on the latest run record.
      valid = Status(project, d, latest, source) == "current" &&
        d["version"]!.GetValue<int>() == args.GetProperty("sourceWithinDayVersion").GetInt32() &&
        latest!["sourceStudyId"]!.ToString() == payload["sourceStudyId"]!.ToString() &&
        latest!["sourceExecutionId"]!.ToString() == payload["sourceExecutionId"]!.ToString();
      // A micro save must lie within the within-day period. For example, with a period of 3600 to
      // 7200, a save from 3000 to 4000 is refused.
      if (valid && command == "subnetwork_save" &&
          (args.GetProperty("startSeconds").GetDouble() < d["startSeconds"]!.GetValue<double>() ||
           args.GetProperty("endSeconds").GetDouble() > d["endSeconds"]!.GetValue<double>()))
        throw Error("Choose a micro interval within the selected Within-day period.");
      // A micro run checks the stored micro definition's interval rather than the request's.
      if (valid && command == "subnetwork_run") {
        using SqliteCommand c = db.CreateCommand();
        c.CommandText = "SELECT definition_json FROM ms_micro_subnetworks WHERE id=$id AND deleted=0";
        c.Parameters.AddWithValue("$id", args.GetProperty("id").GetString()!);
        JsonNode micro = c.ExecuteScalar() is string text
          ? JsonNode.Parse(text)!
          : throw Error("The selected subnetwork is unavailable.");
        if (micro["startSeconds"]!.GetValue<double>() < d["startSeconds"]!.GetValue<double>() ||
            micro["endSeconds"]!.GetValue<double>() > d["endSeconds"]!.GetValue<double>())
          throw Error("Choose a micro interval within the selected Within-day period.");
      }
    } catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or KeyNotFoundException or SqliteException) {
      valid = false;
    }
    if (!valid) payload["sourceStudyId"] = "00000000000000000000000000000000";
    JsonElement result = await MicroscopicSubnetworks.DispatchAsync(path, command, Element(payload));
    // Only a valid catalog reply is adjusted: its source takes the definition's name and a
    // narrowed clock.
    if (valid && command == "subnetwork_catalog") {
      JsonObject list = JsonNode.Parse(result.GetRawText())!.AsObject();
      // With inherited [0, 300, 600, 900] and a period of 300 to 900, the clock becomes [300, 600,
      // 900]: the start, the inner values strictly between the bounds, then the end.
      double[] inherited = list["source"]!["clock"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
      double start = d["startSeconds"]!.GetValue<double>(), end = d["endSeconds"]!.GetValue<double>();
      list["source"]!["name"] = d["name"]!.DeepClone();
      list["source"]!["clock"] = new JsonArray(new[] { start }
        .Concat(inherited.Where(v => v > start && v < end)).Append(end)
        .Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
      return Element(list);
    }
    return result;
  }
}
