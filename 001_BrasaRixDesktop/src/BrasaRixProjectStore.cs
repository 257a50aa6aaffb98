/*
 * Part of a static store over a per-project SQLite database and its sources folder. It holds
 * process-wide caches, gates, collection maps and schema text that the rest of the class shares.
 * It also builds railway reference files from regional OpenStreetMap PBF extracts:
 * PrepareAutomaticRailwayReferenceAsync finds or downloads the extract, hashes it, writes the
 * reference to a temporary file and renames it after its own SHA-256, and
 * OpenAutomaticRailwayReferenceAsync later requires that hash and checks it again.
 * AutomaticRailwayModes and AutomaticRailwayDirections turn OSM railway tags into train, tram and
 * metro modes and travel directions. ReadAutomaticTransitModelAsync reads part of the model inside
 * one transaction and stops if the stored project id or revision differs from the caller's
 * identity.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Brotli = System.IO.Compression.BrotliStream;

namespace BrasaRix.Desktop;
internal static partial class BrasaRixProjectStore
{
    private static readonly SemaphoreSlim BuildingPreparation = new(1);
    /// <summary>
    /// Expired entries are swept on a five-minute scan, so an expired id can stay in memory until
    /// the next scan or access.
    /// </summary>
    private static readonly MemoryCache EditingIds = new(new MemoryCacheOptions { ExpirationScanFrequency = TimeSpan.FromMinutes(5) });
    // A map collection is inline (one JSON array in project_fields) only while it has no table of
    // its own among the model collections.
    private static string[] InlineMapCollections => new[] { "nodes", "links", "zones", "facilities", "transit_routes", "line_segments", "museq_units" }.Where(name => !ModelCollections.ContainsKey(name)).ToArray();
    internal const string TransportModelPackageFormat = "evteria_transport_model_package";
    internal const int TransportModelPackageVersion = 1;
    internal const string TransportModelDefinitionVersion = "transit-routes-1";
    internal const string TransportModelOsmObservationStorage = "sparse-2";
    internal const string DatabaseFileName = "project.sqlite";
    internal const int SchemaVersion = 3;
    internal const int MaximumViewportFeatures = 100000;
    private const int MaximumOrderedSearchScanRows = 100000;

    /// <summary>
    /// Maps each model collection to the JSON shape it is read as, "array" or "object".
    /// ReadAutomaticTransitModelAsync passes this value to ReadCollectionAsync, and indexing with a
    /// name not listed here throws KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ModelCollections = new Dictionary<string, string>
    {
        ["nodes"] = "array",
        ["links"] = "array",
        ["zones"] = "array",
        ["facilities"] = "array",
        ["ltyps"] = "object",
        ["parks"] = "object",
        ["policies"] = "object",
        ["odmxs"] = "object",
        ["transit_routes"] = "array",
        ["line_segments"] = "array",
        ["stops"] = "array",
        ["buildings"] = "array",
        ["signals"] = "array",
        ["turns"] = "array",
        ["restrictions"] = "array",
        ["museq_units"] = "array",
        ["users"] = "object",
        ["tpros"] = "object",
        ["tsys"] = "object",
        ["modes"] = "object"
    };

    /// <summary>
    /// The ordinal comparer makes collection-name lookups case-sensitive.
    /// </summary>
    private static readonly IReadOnlySet<string> RenderingMetadataCollections =
        new HashSet<string>(StringComparer.Ordinal) { "nodes", "links", "zones", "facilities" };
    /// <summary>
    /// Entries are held weakly per connection, so one lives only as long as its SqliteConnection is
    /// reachable and needs no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteConnection, PhysicalFormat> ConnectionFormats = new();
    /// <summary>
    /// Entries are held weakly per command in the same way, so a binding disappears with its
    /// SqliteCommand.
    /// </summary>
    private static readonly ConditionalWeakTable<SqliteCommand, StructuredInsertBinding> StructuredInsertBindings = new();
    /// <summary>
    /// With SizeLimit set, MemoryCache requires every added entry to declare a Size, and the total
    /// is capped at 1024*1024*1024 = 1,073,741,824 size units.
    /// </summary>
    private static readonly MemoryCache FeatureTiles = new(new MemoryCacheOptions { SizeLimit = 1024 * 1024 * 1024L, ExpirationScanFrequency = TimeSpan.FromMinutes(1) });
    /// <summary>
    /// Sixteen independent single-slot semaphores, each admitting one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim[] FeatureTileGates = Enumerable.Range(0, 16).Select(_ => new SemaphoreSlim(1)).ToArray();
    private static readonly string[] EditableMapCollections = new[] { "nodes", "links", "zones", "facilities", "stops", "transit_routes", "line_segments", "buildings" };
    private static readonly string[] CollaborationStudyTables = new[]
    {
        "ms_nodes","ms_links","ms_link_types","ms_zones","ms_conversion_rates","ms_centroid_connectors",
        "ms_parking_fee_types","ms_facility_pricing","ms_production_fee_types","ms_production_ranges",
        "ms_production_pricing","ms_attraction_fee_types","ms_attraction_ranges","ms_odmxs",
        "ms_transit_routes","ms_transit_line_segments","ms_activity_series","ms_facility_production_curves",
        "ms_unit_postprocessors","ms_od_access_attributes","ms_access_coefficients","ms_argument_histories",
        "ms_cost_calibrations","ms_trip_elasticities","ms_route_set_size_limits","ms_trip_response_options",
        "ms_link_forecasts","ms_car_occupancy","ms_simulation_parameters","ms_data_fusion_options",
        "ms_route_recordings","ms_use_cases","ms_facility_production_options","ms_sif_geometry","ms_sif_systems",
        "ms_lane_inventory","ms_lane_scenarios","ms_lane_sensor_events","ms_lane_controllers","ms_lane_option_links",
        "ms_lane_option_approaches","ms_lane_option_turns","ms_lane_option_options","ms_lane_option_stages",
        "ms_lane_option_service_plans","ms_lane_option_headways","ms_lane_option_offsets","ms_freight_commodities",
        "ms_freight_distribution_channels","ms_freight_shipping_modes","ms_freight_distribution_centers",
        "ms_freight_supply_chains","ms_freight_supply_continental","ms_freight_supply_types","ms_freight_margins",
        "ms_stock_exchange","ms_freight_nodes","ms_freight_vehicle_routes","ms_airports","ms_airport_nodes",
        "ms_freight_links","ms_airport_terminals","ms_airport_enplanement","ms_airport_ground_access",
        "ms_airport_cargo","ms_airport_ltyps","ms_freight_facilities","ms_freight_parking_fee_types",
        "ms_freight_facility_pricing","ms_commodity_links","ms_commercial_links","ms_commercial_facilities",
        "ms_freight_forecasts","ms_freight_ltyps"
    };

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script again leaves existing tables and
    /// rows untouched. The config table holds at most one row because its key must equal 1, and
    /// pending and deleted rows are unique per collection and entity pair.
    /// </summary>
    private const string CollaborationSchema = """
CREATE TABLE IF NOT EXISTS ms_collaboration_config(
  singleton INTEGER PRIMARY KEY CHECK(singleton=1), account TEXT NOT NULL,
  owner TEXT NOT NULL, suppressed INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS ms_collaboration_pending(
  collection TEXT NOT NULL, entity TEXT NOT NULL, before_json TEXT,
  after_json TEXT, PRIMARY KEY(collection,entity));
CREATE TABLE IF NOT EXISTS ms_collaboration_outbox(
  id TEXT PRIMARY KEY, author TEXT NOT NULL, created TEXT NOT NULL,
  changes TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ms_collaboration_history(
  sequence INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE,
  author TEXT NOT NULL, created TEXT NOT NULL, registered TEXT NOT NULL,
  outcome TEXT NOT NULL, reason TEXT, changes TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ms_collaboration_deleted(
  collection TEXT NOT NULL, entity TEXT NOT NULL,
  PRIMARY KEY(collection,entity));
CREATE TABLE IF NOT EXISTS ms_collaboration_files(path TEXT PRIMARY KEY,stamp TEXT NOT NULL,hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ms_collaboration_file_commits(id TEXT PRIMARY KEY);
""";
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RegionalPbfDownloads = new();
    /// <summary>
    /// One shared client whose 30-minute timeout covers each whole request, which leaves room for
    /// large regional extracts.
    /// </summary>
    private static readonly HttpClient RegionalPbfClient = new() { Timeout = TimeSpan.FromMinutes(30) };
    private static readonly string[] DemandTags = ["H", "S", "W", "O", "RC", "RA", "RT", "T", "PF", "F"];
    private const int RegionalExtractVersion = 9;
    private const string TransitRoadOrdinalPrefix = "@link-ordinal:";

    /// <summary>
    /// Returns the reference file for a hash, rewound to offset 0. The caller owns the stream and
    /// must dispose it.
    /// </summary>
    internal static async Task<FileStream> OpenAutomaticRailwayReferenceAsync(string projectPath, string hash, CancellationToken token)
    {
        // Only exactly 64 lowercase hex characters pass, which matches the names written by
        // PrepareAutomaticRailwayReferenceAsync and keeps separators or ".." out of the path built
        // below.
        if (hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c)))
        {
            throw new InvalidDataException("A lowercase railway reference SHA-256 is required.");
        }

        string path = Path.Combine(ResolveProjectDirectory(projectPath), "sources", "transit", "rail-reference", hash + ".json");
        // Opening throws when no reference with this hash exists in the project.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous);
        try
        {
            // The limit is 256 MiB (268,435,456 bytes), the same one applied when the file was
            // written.
            if (stream.Length > 256L * 1024 * 1024)
            {
                throw new InvalidDataException("Railway reference exceeds the import budget.");
            }

            // Hashing the whole file confirms its content still matches its name. Reading moves
            // the position to the end, which is why the stream is rewound afterwards.
            if (Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant() != hash)
            {
                throw new InvalidDataException("Railway reference identity changed.");
            }

            stream.Position = 0;
            return stream;
        }
        catch
        {
            // The caller never receives the stream on failure, so it is disposed here before the
            // exception is rethrown.
            await stream.DisposeAsync();
            throw;
        }
    }

    internal static async Task<object> PrepareAutomaticRailwayReferenceAsync(string projectPath, string region, string localSourcePath, IProgress<BrasaRixProjectWriteProgress> progress, CancellationToken token)
    {
        string project = ResolveProjectDirectory(projectPath);
        RegionalPbfSource definition = RegionalPbfSources.ForRegion(region);
        string sharedDirectory = SharedRegionalPbfDirectory(project, definition.CacheName);
        // With no local path, the extract is expected in the shared cache directory as
        // "<CacheName>-latest.osm.pbf".
        string source = localSourcePath == null
            ? Path.Combine(sharedDirectory, definition.CacheName + "-latest.osm.pbf")
            : Path.GetFullPath(localSourcePath);
        if (localSourcePath != null)
        {
            // A local file must pass the region's known-name check and must exist with an .osm.pbf
            // extension; otherwise this throws before any work.
            RegionalPbfSources.ValidateKnownFileName(definition, source);
            if (!File.Exists(source) || !source.EndsWith(".osm.pbf", StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("The selected local OSM PBF source is unavailable.", source);
            }
        }

        // Only the cache path can reach the download, because a missing local file has already
        // thrown.
        if (!File.Exists(source))
        {
            Directory.CreateDirectory(sharedDirectory);
            await DownloadRegionalPbfAsync(definition.Url, source, progress, token);
        }

        // The stream stays open until the method returns. FileShare.Read lets others read the
        // source but not write or delete it while the reference is built from it.
        using var lease = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        string sourceHash = Convert.ToHexString(await SHA256.HashDataAsync(lease, token)).ToLowerInvariant();
        string directory = Path.Combine(project, "sources", "transit", "rail-reference");
        Directory.CreateDirectory(directory);
        // A GUID in "N" format (32 hex characters) gives concurrent preparations distinct
        // temporary files in the same directory.
        string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The writer runs on the thread pool. Its Item1 and Item2 are reported below as the
            // node and link counts.
            var counts = await Task.Run(() => WriteAutomaticRailwayReference(source, sourceHash, temporary, progress, token), token);
            if (new FileInfo(temporary).Length > 256L * 1024 * 1024)
            {
                throw new InvalidDataException("Railway reference exceeds the import budget.");
            }

            string hash;
            await using (FileStream input = File.OpenRead(temporary))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token)).ToLowerInvariant();
            }

            // The final name is the hash of the written bytes, so identical output lands on one
            // file. A later run that produces the same bytes just discards its temporary copy.
            string target = Path.Combine(directory, hash + ".json");
            if (File.Exists(target))
            {
                File.Delete(temporary);
            }
            else
            {
                File.Move(temporary, target);
            }

            return new
            {
                schema = "brasarix.rail-reference/1",
                sha256 = hash,
                sourceSha256 = sourceHash,
                sourceUrl = definition.Url,
                region,
                nodes = counts.Item1,
                links = counts.Item2,
                path = Path.GetRelativePath(project, target),
                url = "/brasarix/rail-reference?projectPath=" + Uri.EscapeDataString(project) + "&sha256=" + hash
            };
        }
        finally
        {
            // Removes the temporary file when writing, the size check or hashing fails. After a
            // successful move it no longer exists, so nothing is deleted.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Yard and spur services and industrial, military or tourism usage yield no modes. Otherwise
    /// the railway tag picks a default mode, and the train, tram and subway keys add or remove
    /// modes. For example, railway=rail with tram=yes gives ["train","tram"], and metro is dropped
    /// because it lacks both the default and an explicit permission.
    /// </summary>
    internal static string[] AutomaticRailwayModes(IReadOnlyDictionary<string, string> tags, bool mappedTramService = false)
    {
        bool excluded = tags.GetValueOrDefault("service") is "yard" or "spur";
        if (!excluded)
        {
            excluded = tags.GetValueOrDefault("usage") is "industrial" or "military" or "tourism";
        }

        if (excluded)
        {
            return Array.Empty<string>();
        }

        // Only rail, tram, light_rail and subway produce a default mode, and light_rail maps to
        // tram. Any other railway value returns empty below.
        string defaultMode = tags.GetValueOrDefault("railway") switch
        {
            "rail" => "train",
            "tram" or "light_rail" => "tram",
            "subway" => "metro",
            _ => null
        };
        if (defaultMode == null)
        {
            return Array.Empty<string>();
        }

        // With access=no the default mode is no longer implied, and a mode survives only with an
        // explicit yes, designated or permissive value.
        if (tags.GetValueOrDefault("access") == "no")
        {
            // A tram on a highway tagged psv=yes or psv=designated still counts when the caller
            // reports mapped tram service, even without a tram tag. For example, railway=tram,
            // access=no, highway=primary, psv=designated gives ["tram"].
            bool reservedTram = mappedTramService && defaultMode == "tram" && tags.ContainsKey("highway")
                && tags.GetValueOrDefault("psv") is "yes" or "designated";
            return new[] { "train", "tram", "metro" }.Where(mode =>
            {
                // The metro mode is read from the subway key, matching the railway=subway default.
                string value = tags.GetValueOrDefault(mode == "metro" ? "subway" : mode);
                return value is "yes" or "designated" or "permissive" || (mode == "tram" && value == null && reservedTram);
            }).ToArray();
        }

        return new[] { "train", "tram", "metro" }.Where(mode =>
        {
            string value = tags.GetValueOrDefault(mode == "metro" ? "subway" : mode);
            // The default mode is kept unless its own key says "no"; other modes need an explicit
            // permission. For example, railway=subway with subway=no gives an empty array.
            return value != "no" && (mode == defaultMode || value is "yes" or "designated" or "permissive");
        }).ToArray();
    }

    internal static bool IsAutomaticReferenceRailway(IReadOnlyDictionary<string, string> tags)
    {
        return AutomaticRailwayModes(tags).Length != 0;
    }

    /// <summary>
    /// Returns (forward, backward). The oneway:railway tag takes precedence over oneway, and
    /// matching ignores case. For example, oneway=-1 gives (false, true), while "no", an absent tag
    /// or any unknown value gives (true, true).
    /// </summary>
    internal static (bool, bool) AutomaticRailwayDirections(IReadOnlyDictionary<string, string> tags)
    {
        string oneway = tags.GetValueOrDefault("oneway:railway") ?? tags.GetValueOrDefault("oneway");
        return oneway?.ToLowerInvariant() switch
        {
            "yes" or "true" or "1" => (true, false),
            "-1" or "reverse" => (false, true),
            _ => (true, true)
        };
    }

    internal static Task<BrasaRixProjectSnapshot> ReadAutomaticTransitSourceAsync(BrasaRixProjectIdentity p, CancellationToken token)
    {
        // Reads only the network and zone collections, leaving out transit routes and line
        // segments.
        return ReadAutomaticTransitSourceAsync(p, token, false);
    }

    internal static async Task<BrasaRixProjectSnapshot> ReadAutomaticTransitSourceAsync(BrasaRixProjectIdentity p, CancellationToken token, bool includeTransit)
    {
        JsonObject model = await ReadAutomaticTransitModelAsync(p, token, includeTransit, true);
        // The model is serialized into a JsonElement so the snapshot carries the project identity
        // values together with a read-only copy of the model.
        return new BrasaRixProjectSnapshot(p.ProjectDirectory, p.DatabasePath, p.ProjectId, p.Name, p.Revision, JsonSerializer.SerializeToElement(model));
    }

    internal static async Task<JsonObject> ReadAutomaticTransitModelAsync(BrasaRixProjectIdentity p, CancellationToken token, bool includeTransit, bool includeNetwork = true)
    {
        using SqliteConnection db = OpenConnection(p.DatabasePath, SqliteOpenMode.ReadOnly);
        await db.OpenAsync(token);
        using SqliteTransaction tx = db.BeginTransaction();
        using (SqliteCommand command = db.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
            using SqliteDataReader reader = command.ExecuteReader();
            // A missing state row, a different project id or a newer revision all abort before any
            // collection is read.
            if (!reader.Read() || reader.GetString(0) != p.ProjectId || reader.GetInt64(1) != p.Revision)
            {
                throw new InvalidOperationException("Project changed before passenger preparation.");
            }
        }

        var model = new JsonObject();
        // Setting includeNetwork to false leaves out nodes and links but still reads zones and
        // link types.
        string[] baseCollections = includeNetwork ? new[] { "nodes", "links", "zones", "ltyps" } : new[] { "zones", "ltyps" };
        string[] transitCollections = includeTransit ? new[] { "transit_routes", "line_segments" } : Array.Empty<string>();
        foreach (string collection in baseCollections.Concat(transitCollections))
        {
            model[collection] = await ReadCollectionAsync(db, collection, ModelCollections[collection], token, tx);
        }

        using (SqliteCommand command = db.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
            // Without an infos row, ExecuteScalar returns null and the model gets an empty object.
            model["infos"] = JsonNode.Parse(command.ExecuteScalar()?.ToString() ?? "{}");
        }

        using (SqliteCommand command = db.CreateCommand())
        {
            command.Transaction = tx;
            string entityJson = EntityJsonExpression(db, "", true);
            // The pairs and matrix members are removed from each matrix's JSON, so only its other
            // fields are loaded. Rows come in ordinal order and are keyed by element_id, so a
            // repeated id would overwrite the earlier entry.
            command.CommandText = "SELECT element_id,json_remove(" + entityJson + ",'$.pairs','$.matrix') FROM odmxs ORDER BY ordinal";
            using SqliteDataReader reader = command.ExecuteReader();
            var matrices = new JsonObject();
            while (reader.Read())
            {
                // Cancellation is checked once per matrix row, so a long table can be abandoned
                // partway through.
                token.ThrowIfCancellationRequested();
                matrices[reader.GetString(0)] = JsonNode.Parse(reader.GetString(1));
            }

            model["odmxs"] = matrices;
        }

        return model;
    }
}
