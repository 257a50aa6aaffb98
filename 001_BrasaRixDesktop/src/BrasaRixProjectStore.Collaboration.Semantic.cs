/*
 * Keeps SQLite tables whose names pass SharedTableName in step with collaborators, prepares a
 * cached OSM extract for a project's study area, and records link-type deck reclassifications. For
 * tracked tables, triggers write row changes into ms_collaboration_pending as JSON before/after
 * pairs. ApplySharedTableRow and ReadSharedTableRow go the other way: they find a row from a
 * change's "table/<name>" collection and JSON key array. SaveLinkGroupsAsync and the regional PBF
 * methods work on project files and the project database, and each database change runs inside one
 * transaction that either commits in full or not at all.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Installs or refreshes change-tracking triggers for each shared table in the given
    /// transaction. When baseline is true, rows already present in a newly tracked table are not
    /// queued; otherwise each existing row is queued as an insert.
    /// </summary>
    private static void InstallSharedTableTracking(SqliteConnection db, SqliteTransaction tx, bool baseline)
    {
        // Stores each tracked table's last described schema as JSON, so triggers are rebuilt only
        // when that description changes.
        ExecuteCollaboration(db, tx, "CREATE TABLE IF NOT EXISTS ms_collaboration_schemas(name TEXT PRIMARY KEY,definition TEXT NOT NULL)");
        var tables = new List<string>();
        // The LIKE only narrows the candidates and SharedTableName makes the final choice. Names
        // are collected and the reader is closed before the loop runs DDL on the same connection.
        using (var command = db.CreateCommand()) { command.Transaction = tx; command.CommandText = "SELECT name FROM sqlite_schema WHERE type='table' AND name LIKE 'ms_%'"; using var reader = command.ExecuteReader(); while (reader.Read()) if (SharedTableName(reader.GetString(0))) tables.Add(reader.GetString(0)); }
        foreach (var table in tables)
        {
            var schema = DescribeSharedTable(db, tx, table);
            var keys = SharedKeyColumns(schema);
            // Builds the entity key expression from the key columns in order. For key columns id
            // and seq with prefix "new", it gives json_array(new.<id>,new.<seq>) with quoted
            // names. An empty prefix yields bare column names for a SELECT over the table itself.
            string Key(string prefix) => "json_array(" + string.Join(',', keys.Select(key => (prefix.Length > 0 ? prefix + "." : "") + QuoteIdentifier(key["name"]!.ToString()))) + ")";
            // A table with no key columns gets no triggers and no stored schema, so its changes
            // are never queued.
            if (keys.Length == 0) continue;
            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "SELECT definition FROM ms_collaboration_schemas WHERE name=$name";
            command.Parameters.AddWithValue("$name", table);
            var known = command.ExecuteScalar() as string;
            // Compares the exact serialized JSON text, so any difference in the described schema
            // rebuilds the triggers.
            if (known == schema.ToJsonString())
                continue;
            // Column names are checked before they reach generated trigger SQL. One bad name
            // throws, and the whole transaction is abandoned.
            foreach (var column in schema["columns"]!.AsArray())
                if (!System.Text.RegularExpressions.Regex.IsMatch(column!["name"]!.ToString(), @"\A[A-Za-z_][A-Za-z0-9_]*\z"))
                    throw new InvalidDataException("Unsupported shared column name.");

            ExecuteCollaboration(db, tx, "INSERT INTO ms_collaboration_schemas VALUES($name,$definition) ON CONFLICT(name) DO UPDATE SET definition=excluded.definition",
                ("$name", table), ("$definition", schema.ToJsonString()));
            // Each table gets one AFTER trigger per operation. INSERT records NULL as the before
            // image, DELETE records NULL as the after image and takes its key from the old row.
            foreach (var operation in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                var trigger = QuoteIdentifier("ms_collaboration_track_" + table + "_" + operation);
                var before = operation == "INSERT" ? "NULL" : SharedRowExpression(schema, "old");
                var after = operation == "DELETE" ? "NULL" : SharedRowExpression(schema, "new");
                var key = Key(operation == "DELETE" ? "old" : "new");
                // The trigger fires only while ms_collaboration_config's suppressed flag is 0, so
                // setting it to nonzero stops recording. On a repeated key, the first before_json
                // is kept and only after_json is replaced. For example, an insert then two updates
                // leave one entry with before NULL and the latest row as after.
                ExecuteCollaboration(db, tx, $@"DROP TRIGGER IF EXISTS {trigger};
CREATE TRIGGER {trigger} AFTER {operation} ON {QuoteIdentifier(table)}
WHEN (SELECT suppressed FROM ms_collaboration_config WHERE singleton=1)=0
BEGIN
  INSERT INTO ms_collaboration_pending VALUES('table/{table}',{key},{before},{after})
  ON CONFLICT(collection,entity) DO UPDATE SET after_json=excluded.after_json;
END;");
            }

            // Runs only the first time a table is tracked and only when not a baseline, queuing
            // every current row with a NULL before image. The WHERE 1 is needed because SQLite's
            // INSERT ... SELECT upsert needs a WHERE clause to tell ON CONFLICT apart from a
            // join's ON.
            if (known == null && !baseline)
                ExecuteCollaboration(db, tx, $@"INSERT INTO ms_collaboration_pending SELECT 'table/{table}',{Key("")},NULL,{SharedRowExpression(schema, "")}
FROM {QuoteIdentifier(table)} WHERE 1
ON CONFLICT(collection,entity) DO UPDATE SET after_json=excluded.after_json;");
        }
    }

    /// <summary>
    /// Converts a JSON value into a SQLite parameter. Null becomes DBNull, and an object with
    /// "$bytes" becomes the byte array decoded from its hex text. A string stays a string, 3
    /// becomes 3L, 2.5 becomes 2.5, and true/false become 1L/0L. Arrays and other objects throw.
    /// </summary>
    private static object SharedSqlValue(JsonNode? value)
    {
        if (value is null) return DBNull.Value;
        if (value is JsonObject { } typed && typed["$bytes"] is { } bytes) return Convert.FromHexString(bytes.ToString());
        // Reparsing through JsonDocument gives one ValueKind check for every kind of JsonNode.
        using var document = JsonDocument.Parse(value.ToJsonString());
        var element = document.RootElement;
        return element.ValueKind switch { JsonValueKind.String => element.GetString()!, JsonValueKind.Number => element.TryGetInt64(out var integer) ? (object)integer : element.GetDouble(), JsonValueKind.True => 1L, JsonValueKind.False => 0L, _ => throw new InvalidDataException("Unsupported shared SQL value.") };
    }
    /// <summary>
    /// Applies one incoming change to a shared table. It validates the schema sent with the change
    /// and creates the table if it is absent. It then deletes the keyed row, or merges the change
    /// into it and upserts the result.
    /// </summary>
    private static void ApplySharedTableRow(SqliteConnection db, SqliteTransaction tx, JsonObject change)
    {
        // Strips the six-character "table/" prefix from the collection name, so the collection
        // must be at least six characters long.
        var table = change["collection"]!.ToString()[6..];
        if (!SharedTableName(table)) throw new InvalidDataException("Unknown synchronized table.");
        var schema = change["schema"]?.AsObject() ?? throw new InvalidDataException("A shared table schema is required.");
        if (schema["name"]?.ToString() != table) throw new InvalidDataException("Shared table identity mismatch.");
        var columns = schema["columns"]!.AsArray().OfType<JsonObject>().ToArray();
        // Accepts 1 to 128 columns.
        if (columns.Length is < 1 or > 128) throw new InvalidDataException("Unsupported shared table schema.");
        var keys = SharedKeyColumns(schema);
        if (keys.Length == 0) throw new InvalidDataException("Shared records require stable keys.");
        var definitions = new List<string>();
        foreach (var column in columns)
        {
            var name = column["name"]!.ToString();
            var type = column["type"]!.ToString().ToUpperInvariant();
            // Names and types are placed directly into CREATE TABLE text, so only plain
            // identifiers and the six listed type names pass.
            if (!Regex.IsMatch(name, @"\A[A-Za-z_][A-Za-z0-9_]*\z")
                || type is not ("TEXT" or "INTEGER" or "REAL" or "BLOB" or "NUMERIC" or "ANY"))
                throw new InvalidDataException("Unsupported shared table column.");
            var definition = QuoteIdentifier(name) + " " + type + (column["required"]!.GetValue<bool>() ? " NOT NULL" : "");
            if (column["default"] is { } defaultValue)
            {
                var text = defaultValue.ToString();
                // Allows NULL, the three CURRENT_ keywords, a signed decimal such as -3.5, or a
                // single-quoted literal with doubled quotes such as 'it''s'. Forms such as 1e5 or
                // expressions are rejected.
                if (!Regex.IsMatch(text, @"\A(?:NULL|CURRENT_TIMESTAMP|CURRENT_DATE|CURRENT_TIME|-?[0-9]+(?:\.[0-9]+)?|'(?:[^']|'')*')\z", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Unsupported shared column default.");
                definition += " DEFAULT " + text;
            }
            definitions.Add(definition);
        }
        definitions.Add("PRIMARY KEY(" + string.Join(',', keys.Select(key => QuoteIdentifier(key["name"]!.ToString()))) + ")");
        // IF NOT EXISTS leaves an existing table's definition as it is, even when the incoming
        // schema differs.
        ExecuteCollaboration(db, tx, "CREATE TABLE IF NOT EXISTS " + QuoteIdentifier(table) + "(" + string.Join(',', definitions) + ")");
        // The entity is a JSON array text holding one value per key column, in key order.
        var entityValues = JsonNode.Parse(change["entity"]!.ToString())!.AsArray();
        if (entityValues.Count != keys.Length) throw new InvalidDataException("Shared record key mismatch.");
        var keyClause = string.Join(" AND ", keys.Select((key, index) => QuoteIdentifier(key["name"]!.ToString()) + "=$key" + index));
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT " + SharedRowExpression(schema, "") + " FROM " + QuoteIdentifier(table) + " WHERE " + keyClause;
        for (var index = 0; index < keys.Length; index++) command.Parameters.AddWithValue("$key" + index, SharedSqlValue(entityValues[index]));
        // Holds the stored row as JSON text, or null when no row has this key.
        var current = command.ExecuteScalar() as string;
        // A deletion removes the row by key, using the $key parameters already bound. It ignores
        // before/after, and does nothing if the row is absent.
        if (change["deleted"]?.GetValue<bool>() == true) { command.CommandText = "DELETE FROM " + QuoteIdentifier(table) + " WHERE " + keyClause; command.ExecuteNonQuery(); return; }
        // Merges the local row with the change's before-to-after edit. AsObject throws if the
        // merge does not produce a JSON object.
        var merged = MergeCollaborationValue(current is null ? null : JsonNode.Parse(current), change["before"], change["after"])!.AsObject();
        // The merged row must still carry the key from the entity array, so a merge can never move
        // data to another key.
        for (var index = 0; index < keys.Length; index++) if (!JsonNode.DeepEquals(merged[keys[index]["name"]!.ToString()], entityValues[index])) throw new InvalidDataException("Shared record identity changed.");
        var names = columns.Select(column => column["name"]!.ToString()).ToArray();
        var keyNames = keys.Select(key => key["name"]!.ToString()).ToHashSet(StringComparer.Ordinal);
        // Key columns are excluded from the update list. If every column is a key, the upsert
        // becomes DO NOTHING.
        var updates = names.Where(name => !keyNames.Contains(name)).Select(name => QuoteIdentifier(name) + "=excluded." + QuoteIdentifier(name)).ToArray();
        command.Parameters.Clear();
        command.CommandText = "INSERT INTO " + QuoteIdentifier(table) + "(" + string.Join(',', names.Select(QuoteIdentifier)) + ") VALUES(" + string.Join(',', names.Select((_, index) => "$value" + index)) + ") ON CONFLICT(" + string.Join(',', keyNames.Select(QuoteIdentifier)) + ") " + (updates.Length == 0 ? "DO NOTHING" : "DO UPDATE SET " + string.Join(',', updates));
        // Binds $value0.. in schema column order. A column missing from the merged object binds as
        // NULL.
        for (var index = 0; index < names.Length; index++) command.Parameters.AddWithValue("$value" + index, SharedSqlValue(merged[names[index]]));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the stored row for a change's key as JSON, or null when absent. It uses the same
    /// lookup as ApplySharedTableRow but without its schema checks.
    /// </summary>
    private static JsonNode? ReadSharedTableRow(SqliteConnection db, SqliteTransaction tx, JsonObject change)
    {
        var table = change["collection"]!.ToString()[6..];
        if (!SharedTableName(table)) throw new InvalidDataException("Unknown synchronized table.");
        var schema = change["schema"]!.AsObject();
        var keys = SharedKeyColumns(schema);
        var values = JsonNode.Parse(change["entity"]!.ToString())!.AsArray();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT " + SharedRowExpression(schema, "") + " FROM " + QuoteIdentifier(table) + " WHERE " + string.Join(" AND ", keys.Select((key, index) => QuoteIdentifier(key["name"]!.ToString()) + "=$key" + index));
        for (var index = 0; index < keys.Length; index++) command.Parameters.AddWithValue("$key" + index, SharedSqlValue(values[index]));
        var found = command.ExecuteScalar() as string;
        return found is null ? null : JsonNode.Parse(found);
    }
    /// <summary>
    /// Moves link types between decks under optimistic concurrency. The stored revision must equal
    /// expectedRevision, and each link type's current deck must equal the change's "previous"
    /// value. Any throw leaves the transaction uncommitted, so nothing is written.
    /// </summary>
    internal static async Task<BrasaRixProjectIdentity> SaveLinkGroupsAsync(string projectPath, long expectedRevision, JsonElement changes, JsonElement residentialDeck, CancellationToken cancellationToken = default)
    {
        // Allows at most 10,000 changes. GetProperty also throws if residentialDeck has no "id".
        if (changes.ValueKind != JsonValueKind.Array || changes.GetArrayLength() > 10_000 || residentialDeck.GetProperty("id").GetString() != "links_residential")
            throw new InvalidDataException("Invalid link classification migration.");
        var directory = ResolveProjectDirectory(projectPath);
        var database = Path.Combine(directory, DatabaseFileName);
        await using var connection = OpenConnection(database, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var state = await ReadStateAsync(connection, cancellationToken, transaction);
        if (state.Revision != expectedRevision) throw new InvalidOperationException("The project changed; regenerate the classification preview.");
        foreach (var change in changes.EnumerateArray())
        {
            var id = change.GetProperty("type").GetString()!;
            var group = change.GetProperty("deck");
            if (group.ValueKind != JsonValueKind.String || group.GetString() is not ("links_residential" or "links_other" or "links_rail" or "links_bike"))
                throw new InvalidDataException("Unsupported classification target.");
            var target = await ReadMutationTargetAsync(connection, transaction, "ltyps", id, cancellationToken) ?? throw new InvalidDataException("The link type is missing.");
            var properties = JsonNode.Parse(target.Json)!.AsObject();
            // Rejects the batch if the stored deck no longer matches the deck the preview was made
            // from.
            if (!JsonNode.DeepEquals(properties["deck"], JsonNode.Parse(change.GetProperty("previous").GetRawText()))) throw new InvalidOperationException("The link classification changed.");
            properties["deck"] = group.GetString();
            using var document = JsonDocument.Parse(properties.ToJsonString());
            var mutation = new PendingEntityMutation("upsert", "ltyps", id, document.RootElement);
            await UpsertMutationTargetAsync(connection, transaction, mutation, target, cancellationToken, false);
        }
        // The drop is part of the same transaction, so it takes effect only if the migration
        // commits.
        await ExecuteNonQueryAsync(connection, transaction, "DROP TABLE IF EXISTS ltyps_search;", cancellationToken);
        foreach (var id in new[] { "decks", "infos" })
        {
            using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT json FROM project_fields WHERE name=$name";
            read.Parameters.AddWithValue("$name", id);
            var fields = JsonNode.Parse(await read.ExecuteScalarAsync(cancellationToken) as string ?? "{}")!.AsObject();
            // ??= keeps an existing links_residential deck and only adds the supplied one when
            // none is stored.
            if (id == "decks") fields["links_residential"] ??= JsonNode.Parse(residentialDeck.GetRawText());
            else fields["link_group_version"] = "residential-2";
            using var write = connection.CreateCommand();
            write.Transaction = transaction;
            // A new field gets the next ordinal after the current maximum. With an empty table,
            // COALESCE gives -1 and the ordinal is 0.
            write.CommandText = """
INSERT INTO project_fields(name,ordinal,json) VALUES($name,(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),$json)
ON CONFLICT(name) DO UPDATE SET json=excluded.json;
""";
            write.Parameters.AddWithValue("$name", id);
            write.Parameters.AddWithValue("$json", fields.ToJsonString());
            await write.ExecuteNonQueryAsync(cancellationToken);
        }
        // checked makes a revision at long.MaxValue throw rather than wrap.
        var revision = checked(state.Revision + 1L);
        using var publish = connection.CreateCommand();
        publish.Transaction = transaction;
        // Bumps the revision and writes a journal entry stamped with the same revision and UTC
        // time in one command.
        publish.CommandText = "UPDATE project_state SET revision=$revision,updated_utc=$now WHERE singleton=1; INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,'classify_link_groups',$now);";
        publish.Parameters.AddWithValue("$revision", revision);
        publish.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        await publish.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new BrasaRixProjectIdentity(directory, database, state.ProjectId, state.Name, revision);
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is four alternatives: waterway river or canal,
    /// natural=water, any "water" tag, or railway=rail. For example, {"railway":"tram"} is false.
    /// </summary>
    private static bool IsZoningSeparator(IReadOnlyDictionary<string, string> tags) => tags.TryGetValue("waterway", out var waterway) && waterway is "river" or "canal" || tags.TryGetValue("natural", out var natural) && natural == "water" || tags.ContainsKey("water") || tags.TryGetValue("railway", out var railway) && railway == "rail";
    /// <summary>
    /// Ensures the shared regional PBF exists and extracts the study area into a project cache. It
    /// returns a summary object with cached=true when the stamp still matches.
    /// </summary>
    internal static async Task<object> PrepareRegionalPbfStudyAreaAsync(string projectPath, string region, JsonElement geometry, string? localSourcePath, bool updateSharedSource = false, IProgress<BrasaRixProjectWriteProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var directory = ResolveProjectDirectory(projectPath);
        var source = RegionalPbfSources.ForRegion(region);
        var slug = source.CacheName;
        var area = ApplicationDownloads.Folder("OSM");
        Directory.CreateDirectory(area);
        // The PBF lives in the shared Downloads/OSM folder, so all projects for a region use one
        // file.
        var destination = Path.Combine(area, slug + "-latest.osm.pbf");
        var cacheKey = RegionalCacheKey(slug, geometry);
        var cacheDirectory = Path.Combine(directory, "cache", "regional-pbf");
        var cacheFile = Path.Combine(cacheDirectory, "study-area-osm.json");
        var stamp = Path.Combine(cacheDirectory, "study-area.state.json");
        // A forced update or an absent file needs a source. An existing local file is moved in
        // over any current one, even on an update. Otherwise a non-update throws and an update
        // downloads.
        if (updateSharedSource || !File.Exists(destination))
        {
            if (!string.IsNullOrWhiteSpace(localSourcePath) && File.Exists(localSourcePath))
                File.Move(localSourcePath, destination, true);
            else if (!updateSharedSource)
                throw new FileNotFoundException("The selected South American Geofabrik PBF is missing. Refresh PBF to download it into Downloads/OSM.", destination);
            else await DownloadRegionalPbfAsync(source.Url, destination, progress, cancellationToken);
        }
        var sourceFile = new FileInfo(destination);
        var sourceName = sourceFile.Name;
        var sourceSize = sourceFile.Length;
        // Size plus round-trip UTC write time act as the source fingerprint checked against the
        // stamp.
        var sourceTimestamp = sourceFile.LastWriteTimeUtc.ToString("O");
        // The cache is reused only when the key from slug and geometry, size and timestamp all
        // match. Any read or parse error falls through to regeneration.
        if (File.Exists(cacheFile) && File.Exists(stamp))
        {
            try
            {
                using var cached = JsonDocument.Parse(File.ReadAllText(stamp));
                if (cached.RootElement.GetProperty("key").GetString() == cacheKey && cached.RootElement.GetProperty("sourceSize").GetInt64() == sourceSize && cached.RootElement.GetProperty("sourceTimestamp").GetString() == sourceTimestamp)
                    return new { schemaVersion = 1, sourcePath = new FileInfo(destination).FullName, sourceName, sourceSize, sourceTimestamp, dataUrl = RegionalExtractUrl(directory), geofabrikUrl = source.Url, cached = true, counts = cached.RootElement.GetProperty("counts").Clone(), formatVersion = 11 };
            }
            catch { /* Regenerate from the current immutable source. */ }
        }
        var search = LocalTransitOsmPbfReader.ParseStudyAreaSearchOnly(destination, geometry, cancellationToken);
        // The written extract is capped at 40,000 roads and 20,000 stops. The returned and stamped
        // counts report the uncapped totals.
        var links = search.Roads.Take(40000).ToArray();
        var stops = search.Stops.Take(20000).ToArray();
        var captured = search.Captured;
        var separatorsPath = Path.Combine(cacheDirectory, "study-area-separators.tmp");
        Directory.CreateDirectory(cacheDirectory);
        await using (var separators = File.Create(separatorsPath))
        await using (var writer = new Utf8JsonWriter(separators))
        {
            writer.WriteStartArray();
            foreach (var separator in search.Separators)
                JsonSerializer.Serialize(writer, separator);
            writer.WriteEndArray();
        }
        // The extract is written to a .tmp file first, so the existing cache file stays in place
        // until the new one is complete.
        var pending = Path.Combine(cacheDirectory, "study-area-osm.tmp");
        await using (var stream = File.Create(pending))
        await using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // This extract schema number 11 matches the formatVersion 11 in the returned summary.
            // The summary's own schemaVersion is 1.
            writer.WriteNumber("schemaVersion", 11);
            writer.WriteString("sourceName", sourceName);
            writer.WriteNumber("sourceSize", sourceSize);
            writer.WriteString("sourceTimestamp", sourceTimestamp);
            writer.WriteString("cacheKey", cacheKey);
            writer.WriteString("diagnostics", search.Diagnostics.Count == 0 ? "No roads were rejected" : string.Join("; ", search.Diagnostics));
            writer.WriteBoolean("complete", captured.Complete);
            writer.WritePropertyName("border");
            writer.WriteRawValue(PreparedBorderJson(geometry));
            writer.WritePropertyName("stops");
            writer.WriteStartArray();
            // Stop ids come from the array position, such as stopsearch0 and stopsearch1, so they
            // change if the parse order changes.
            for (var index = 0; index < stops.Length; index++) { var stop = stops[index]; writer.WriteStartObject(); writer.WriteString("id", "stopsearch" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)); writer.WriteNumber("latitude", stop.Position.Lat); writer.WriteNumber("longitude", stop.Position.Lon); writer.WriteEndObject(); }
            writer.WriteEndArray();
            writer.WritePropertyName("links");
            writer.WriteStartArray();
            // Only each road's first and last points are written, so every road must have at least
            // one point.
            for (var index = 0; index < links.Length; index++) { var road = links[index]; writer.WriteStartObject(); writer.WriteString("id", "roadsearch" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)); writer.WriteNumber("firstLatitude", road.Points[0].Lat); writer.WriteNumber("firstLongitude", road.Points[0].Lon); writer.WriteNumber("secondLatitude", road.Points[^1].Lat); writer.WriteNumber("secondLongitude", road.Points[^1].Lon); writer.WriteEndObject(); }
            writer.WriteEndArray();
            // These collections are written empty, matching the zero counts in the stamp.
            writer.WritePropertyName("decks");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WritePropertyName("layers");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WritePropertyName("infos");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WritePropertyName("ltyps");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        if (File.Exists(cacheFile)) File.Delete(cacheFile);
        File.Move(pending, cacheFile);
        var counts = new { stops = search.Stops.Count, links = search.Roads.Count, decks = 0, layers = 0, infos = 0, ltypes = 0 };
        // The stamp is written last, after the new cache file is in place.
        File.WriteAllText(stamp, JsonSerializer.Serialize(new { key = cacheKey, sourceSize, sourceTimestamp, counts, complete = captured.Complete }));
        return new { schemaVersion = 1, sourcePath = new FileInfo(destination).FullName, sourceName, sourceSize, sourceTimestamp, dataUrl = RegionalExtractUrl(directory), geofabrikUrl = source.Url, cached = false, counts, formatVersion = 11 };
    }
    /// <summary>
    /// The project directory is URL-escaped into the query string that OpenRegionalPbfExtract's
    /// caller resolves.
    /// </summary>
    private static string RegionalExtractUrl(string projectDirectory) => "/brasarix/regional-pbf-extract?projectPath=" + Uri.EscapeDataString(projectDirectory);
    /// <summary>
    /// Opens the cached extract read-only with shared reads and a 1 MB sequential buffer. The
    /// caller owns and disposes the stream.
    /// </summary>
    internal static Stream OpenRegionalPbfExtract(string projectPath)
    {
        var directory = ResolveProjectDirectory(projectPath);
        var path = Path.Combine(directory, "cache", "regional-pbf", "study-area-osm.json");
        if (!File.Exists(path)) throw new FileNotFoundException("The regional OSM extract is unavailable.", path);
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024, FileOptions.SequentialScan);
    }
    /// <summary>
    /// Reports the shared PBF's path and URL, whether it exists, its size (0 when absent), and its
    /// UTC modified time or null.
    /// </summary>
    internal static (string Path, string Url, bool Cached, long Bytes, DateTime? Modified) RegionalPbfSourceStatus(string projectPath, string region)
    {
        var directory = ResolveProjectDirectory(projectPath);
        var source = RegionalPbfSources.ForRegion(region);
        var slug = source.CacheName;
        var destination = Path.Combine(SharedRegionalPbfDirectory(directory, slug), slug + "-latest.osm.pbf");
        var file = new FileInfo(destination);
        return (destination, source.Url, file.Exists, file.Exists ? file.Length : 0L,
            file.Exists ? file.LastWriteTimeUtc : null);
    }
    /// <summary>
    /// Both parameters are ignored, and the result is the same folder
    /// PrepareRegionalPbfStudyAreaAsync writes to.
    /// </summary>
    internal static string SharedRegionalPbfDirectory(string projectDirectory, string slug) =>
        ApplicationDownloads.Folder("OSM");
    /// <summary>
    /// Streams the response to a .download file and replaces the destination only after the copy
    /// finishes.
    /// </summary>
    private static async Task DownloadRegionalPbfAsync(string url, string destination, IProgress<BrasaRixProjectWriteProgress>? progress, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var pending = destination + ".download";
        await using (var target = File.Create(pending))
        {
            var buffer = new byte[128 * 1024];
            long copied = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0) break;
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                copied += read;
                // Maps download progress onto 10 to 55 of 100. For example, 50 MB of 100 MB gives
                // 10 + 22 = 32. Without a known length, progress stays at 10 while the MB count
                // grows.
                progress?.Report(new("download", total.HasValue && total > 0 ? 10 + Math.Min(45, (int)(copied * 45.0 / total.Value)) : 10, 100, 0, "Downloading regional OSM PBF", $"{copied / 1048576L} MB transferred"));
            }
        }
        // Deletes the old file first, then renames the finished download into place.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(pending, destination);
    }
}
