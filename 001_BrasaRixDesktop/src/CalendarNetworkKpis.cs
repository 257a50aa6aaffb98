/*
 * Builds and caches per-day road network indicators for a saved calendar run. ReadAsync resolves
 * the project, checks the arguments and locks the run's folder before running the blocking Read on
 * a worker thread. Read returns network-kpis.json when its source key still matches; otherwise it
 * opens the project database read-only and loads link data into CalendarNetworkPerformance. It
 * then computes indicators for each stored day whose metadata lack them, and writes the result
 * back as the new cache.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using BrasaRix.Calendar;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Companion network-performance cache.</summary>
internal static class CalendarNetworkKpis {
  /// <summary>
  /// One gate per calendar folder, created on first use and kept afterwards; concurrent reads of
  /// the same run queue here so only one rebuilds and writes the cache file at a time.
  /// </summary>
  private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

  internal static async Task<JsonElement> ReadAsync(string path, JsonElement args) {
    BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
    SimulationStudies.Check(project, JsonSerializer.SerializeToNode(args)!.AsObject());
    string folder = CalendarFiles.Folder(project.ProjectDirectory, args.GetProperty("runId").GetString()!);
    SemaphoreSlim gate = Gates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
    await gate.WaitAsync();
    try { return await Task.Run(() => Read(project.DatabasePath, folder, project.ProjectId, project.Revision)); }
    finally { gate.Release(); }
  }

  private static JsonElement Read(string database, string folder, string project, long revision) {
    CalendarManifest manifest = CalendarFiles.Read<CalendarManifest>(Path.Combine(folder, "manifest.json"));
    // A folder saved for a different project or revision is rejected before any cache or database
    // is touched.
    if (manifest.ProjectId != project || manifest.Revision != revision)
      throw new InvalidOperationException("The saved calendar belongs to another project revision.");
    FileInfo archive = new(CalendarResultArchive.StoragePath(CalendarResultArchive.DayPath(folder, -1)));
    // The key starts with a format marker of 1. A new manifest fingerprint, or a day -1 archive
    // with a different length or write time, makes the cached file stale.
    string source = $"1|{manifest.Fingerprint}|{archive.Length}|{archive.LastWriteTimeUtc.Ticks}";
    string path = Path.Combine(folder, "network-kpis.json");
    if (File.Exists(path)) {
      // The read is capped at 256L << 20 = 268,435,456 bytes.
      JsonElement cached = ResultBlob.Read(path, 256L << 20);
      if (cached.GetProperty("source").GetString() == source) return cached;
    }
    using SimulationActivity activity = SimulationActivity.Begin("Loading daily network indicators");
    using SqliteConnection db = BrasaRixProjectStore.OpenConnection(database,
                               SqliteOpenMode.ReadOnly);
    db.Open();
    using SqliteCommand select = db.CreateCommand();
    select.CommandText = "SELECT period_hours FROM ms_assignment_runs WHERE run_id=$run";
    select.Parameters.AddWithValue("$run", manifest.Scenario.SourceRunId);
    object? period = select.ExecuteScalar();
    // When the source run has no row in ms_assignment_runs, the period falls back to the
    // empty-source reader in the database's directory. Blocking on it ties up only the worker
    // thread that Task.Run supplied.
    double hours = period is null
      ? CalendarEmptySource.ReadAsync(Path.GetDirectoryName(database)!, revision).GetAwaiter().GetResult().PeriodHours
      : Convert.ToDouble(period);
    CalendarNetworkPerformance indicators = new(db, manifest.Scenario.SourceRunId, hours);
    CalendarSummary[] summaries = CalendarFiles.Read<CalendarSummary[]>(Path.Combine(folder, "series.json"));
    List<JsonObject> days = [];
    // Starting at -1 yields summaries.Length + 1 entries: day -1 plus one per series summary.
    for (int day = -1; day < summaries.Length; day++) {
      CalendarResultArchive.Day stored = CalendarArcHistory.ReadDay(CalendarResultArchive.DayPath(folder, day));
      // Days that already store networkPerformance are reused as saved; the others are computed
      // from their arcs.
      JsonElement totals = stored.Metadata.TryGetProperty("networkPerformance", out _)
        ? stored.Metadata
        : indicators.Enrich(stored.Metadata, stored.Arcs);
      days.Add(new JsonObject { ["day"] = day,
        ["summary"] = JsonNode.Parse(totals.GetProperty("summary").GetRawText())!,
        ["networkPerformance"] = JsonNode.Parse(totals.GetProperty("networkPerformance").GetRawText())! });
    }
    JsonElement result = JsonSerializer.SerializeToElement(new { source, days });
    ResultBlob.Write(path, result);
    activity.Complete("Daily network indicators ready");
    return result;
  }
}

/// <summary>
/// Holds per-link length in km, free-flow seconds and capacity, and turns a day's arc flows into
/// road indicators over the reporting period.
/// </summary>
internal sealed class CalendarNetworkPerformance {
  private readonly double hours;
  private readonly Dictionary<int, (double? km, double? seconds, double? capacity)> roads = [];

  internal CalendarNetworkPerformance(SqliteConnection db, string source, double periodHours) {
    hours = periodHours;
    if (!double.IsFinite(hours) || hours <= 0)
      throw new InvalidDataException("Invalid daily reporting period.");
    using SqliteCommand links = db.CreateCommand();
    links.CommandText = "SELECT ordinal,leng,sped,capa FROM links";
    using (SqliteDataReader reader = links.ExecuteReader()) while (reader.Read()) {
      double? length = Positive(reader, 1), speed = Positive(reader, 2);
      // Length is divided by 1000 to give km, and 3.6 * length / speed gives seconds when speed is
      // in km/h: 1000 m at 60 km/h gives 60 s. A null length or speed leaves the time null. A
      // repeated ordinal makes Dictionary.Add throw.
      roads.Add(reader.GetInt32(0), (length / 1000, speed is null ? null : 3.6 * length / speed,
        Positive(reader, 3)));
    }
    // If the arc KPI table is absent, the speed-derived times stand.
    links.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_assignment_arc_kpis'";
    if (links.ExecuteScalar() is null) return;
    links.CommandText = "SELECT link_ordinal,metrics_json FROM ms_assignment_arc_kpis WHERE run_id=$run";
    links.Parameters.AddWithValue("$run", source);
    using SqliteDataReader conventional = links.ExecuteReader();
    while (conventional.Read()) {
      int ordinal = conventional.GetInt32(0);
      if (!roads.TryGetValue(ordinal, out var row)) continue;
      using JsonDocument json = JsonDocument.Parse(conventional.GetString(1));
      // referenceSeconds replaces the derived time only when it is finite and non-negative, so
      // zero is accepted here although Positive would reject it.
      if (json.RootElement.TryGetProperty("referenceSeconds", out JsonElement free) &&
          free.TryGetDouble(out double seconds) && double.IsFinite(seconds) && seconds >= 0)
        roads[ordinal] = (row.km, seconds, row.capacity);
    }
  }

  internal JsonElement Enrich(JsonElement metadata, IReadOnlyList<CalendarArc> arcs) {
    JsonElement summary = metadata.GetProperty("summary");
    RoadKpiSummary.Arc[] closed = arcs.Select(arc => {
      roads.TryGetValue(arc.Ordinal, out var row);
      // An ordinal with no link row yields the default tuple, so its time, km and capacity are all
      // null.
      double? free = row.seconds is null ? null : row.seconds.Value * arc.TimeFactor;
      // Closed arcs and unknown capacity give a null capacity, and `cap > 0` is then false, so the
      // flow-to-capacity ratio is null.
      double? cap = arc.Closed || row.capacity is null ? null : row.capacity.Value * arc.CapacityFactor;
      // Hours are flow * period * seconds / 3600; a flow of 100 over 2 hours at 180 s gives 10.
      // Zero flow short-circuits to 0, so a null time throws only when the arc carries flow. An
      // unknown km or free time leaves distance or delay null.
      return new RoadKpiSummary.Arc(arc.Flow, arc.TimeSeconds, free, row.km, cap > 0 ? arc.Flow / cap : null,
        arc.Flow == 0 ? 0 : arc.Flow * hours
          * (arc.TimeSeconds ?? throw new InvalidDataException("A closed daily road carries flow.")) / 3600,
        arc.Flow == 0 ? 0 : arc.Flow * hours * row.km,
        arc.Flow == 0 ? 0 : arc.Flow * hours * (arc.TimeSeconds - free) / 3600);
    }).ToArray();
    double served = summary.GetProperty("served").GetDouble();
    double unserved = summary.GetProperty("unserved").GetDouble();
    double intrazonal = summary.GetProperty("intrazonal").GetDouble();
    double demand = summary.GetProperty("demand").GetDouble();
    if (summary.TryGetProperty("modal", out JsonElement modal) && modal.ValueKind == JsonValueKind.Object) {
      // In mixed results the road flow columns describe only the road vehicle layer. Keep
      // them as physical road flows and derive served/demand from that layer.
      demand = modal.GetProperty("roadVehicles").GetDouble();
      served = demand;
      unserved = 0;
      intrazonal = 0;
    }
    // The metadata are copied into a mutable node; the output keeps every original property and
    // gains networkPerformance.
    JsonObject output = JsonNode.Parse(metadata.GetRawText())!.AsObject();
    JsonObject performance = JsonSerializer.SerializeToNode(RoadKpiSummary.Compute(closed, served,
      unserved, intrazonal, demand, hours,
      "Saved daily road flows and costs over the representative period.", true))!.AsObject();
    // The modal check is repeated because performance exists only after Compute.
    if (summary.TryGetProperty("modal", out JsonElement mixed) && mixed.ValueKind == JsonValueKind.Object) {
      // Road output costs and travel times describe only roadVehicles, so suppress
      // demand-share and per-user means in mixed studies.
      performance["demandAvailable"] = false;
      performance["metricAvailability"] = new JsonObject { ["meanMinutesPerServedUser"] = false,
        ["meanDelayMinutesPerServedUser"] = false, ["servedDemandShare"] = false,
        ["demandAccountingResidual"] = false };
    }
    output["networkPerformance"] = performance;
    return JsonSerializer.SerializeToElement(output);
  }

  /// <summary>
  /// Returns null for database nulls and for non-finite, zero or negative values.
  /// </summary>
  private static double? Positive(SqliteDataReader reader, int i) =>
    reader.IsDBNull(i) || !double.IsFinite(reader.GetDouble(i)) || reader.GetDouble(i) <= 0 ? null : reader.GetDouble(i);
}
