/*
 * Keeps a per-project list of saved subnetwork selections in the SQLite table
 * ms_simulation_subnetworks, each row holding a JSON definition plus a SHA-256 fingerprint of its
 * polygon. Catalog and ScopedCatalog first copy polygons from older per-simulation tables into
 * that list, skipping fingerprints already present, then return the stored definitions, the scoped
 * variant filtered by scope kind, source reference and revision. Save and ScopedSave add a new
 * named entry. BindSelection and BindScopedSelection accept a chosen entry id only when its stored
 * fingerprint matches the submitted polygon. Every write runs in a transaction that first checks
 * the project revision, and a project is held to 1000 entries.
 */
namespace BrasaRix.Desktop;
internal static class SimulationSubnetworkCatalog
{
    /// <summary>
    /// Shared by the catalog and save methods so the read, count and insert steps of one call are
    /// not interleaved with another call in this process; the bind methods do not take it.
    /// </summary>
    private static readonly object Sync = new();
    private static InvalidOperationException Error(string text)
        => new(StudioLocalization.Text(text));
    /// <summary>
    /// Creates the catalog table on first use; each public method calls it before touching the
    /// table, so a fresh database needs no separate setup step.
    /// </summary>
    private static void Ensure(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS ms_simulation_subnetworks(id TEXT PRIMARY KEY,project_id TEXT NOT NULL,version INTEGER NOT NULL,polygon_hash TEXT NOT NULL,definition_json TEXT NOT NULL)";
        c.ExecuteNonQuery();
    }
    /// <summary>
    /// Produces the uppercase hex SHA-256 that identifies a polygon, used both for duplicate
    /// detection and for matching a bound selection.
    /// </summary>
    private static string Fingerprint(System.Text.Json.JsonElement polygon)
    {
        // For a link selection the member ids are sorted first, so [7,3,5] and [3,5,7] both hash
        // the text links:[3,5,7]; the prefix sets these hashes apart from coordinate hashes.
        if (polygon.TryGetProperty("type",out var t)&&t.GetString()=="LinkSelection"){
            var ids=polygon.GetProperty("members").EnumerateArray().Select(v=>v.GetInt32()).Order().ToArray();
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("links:"+System.Text.Json.JsonSerializer.Serialize(ids))));
        }
        // Otherwise coordinates are read as rings of points of numbers and re-serialized, so
        // whitespace in the source JSON does not change the hash, while point order and ring order
        // do. A polygon without a coordinates property throws here.
        var rings=polygon.GetProperty("coordinates").EnumerateArray().Select(r=>r.EnumerateArray().Select(p=>p.EnumerateArray().Select(v=>v.GetDouble()).ToArray()).ToArray()).ToArray();
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(rings))));
    }
    /// <summary>
    /// Optimistic concurrency check run inside the caller's transaction: if the stored project
    /// revision differs from the one the caller loaded, the error is thrown before commit and the
    /// transaction is disposed uncommitted.
    /// </summary>
    private static void Revision(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,long expected)
    {
        using var c=db.CreateCommand(); c.Transaction=tx; c.CommandText="SELECT revision FROM project_state LIMIT 1";
        if(Convert.ToInt64(c.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)!=expected)throw Error("The project changed. Refresh the subnetworks.");
    }
    private static System.Text.Json.Nodes.JsonArray Read(Microsoft.Data.Sqlite.SqliteConnection db,string project)
    {
        // Fetching one row past the limit lets the loop tell exactly 1000 entries (allowed) from
        // 1001 or more (rejected) without a separate count query; rowid order returns entries in
        // insertion order.
        using var c=db.CreateCommand(); c.CommandText="SELECT definition_json FROM ms_simulation_subnetworks WHERE project_id=$project ORDER BY rowid LIMIT 1001"; c.Parameters.AddWithValue("$project",project);
        using var r=c.ExecuteReader(); var a=new System.Text.Json.Nodes.JsonArray(); while(r.Read()){ if(a.Count==1000)throw Error("The project has too many subnetworks to display."); a.Add(System.Text.Json.Nodes.JsonNode.Parse(r.GetString(0)));} return a;
    }
    internal static System.Text.Json.Nodes.JsonArray ScopedCatalog(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project,string kind,string reference)
    {
        lock(Sync){
            Ensure(db);
            // count is the project's total across all scopes, so the 1000 cap below is shared with
            // unscoped entries.
            var existing=Read(db,project.ProjectId);var count=existing.Count;
            // Only entries already in this scope and revision seed the duplicate set, so the same
            // polygon can still be imported once per scope.
            var seen=existing.Where(a=>a?["scopeKind"]?.ToString()==kind&&a["sourceReference"]?.ToString()==reference&&a["sourceRevision"]?.GetValue<long>()==project.Revision).ToArray().Select(a=>Fingerprint(System.Text.Json.JsonSerializer.SerializeToElement(a["polygon"]))).ToHashSet();
            // Any kind other than micro reads the within-day table; because the name is one of two
            // literals, interpolating it into the SQL below only chooses between them.
            var table=kind=="micro"?"ms_micro_subnetworks":"ms_within_day_subnetworks";
            // The legacy table may be absent from a project database; then migration is skipped
            // and only stored entries are returned.
            using(var tc=db.CreateCommand()){ tc.CommandText="SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table"; tc.Parameters.AddWithValue("$table",table);
                if(tc.ExecuteScalar()!=null){
                    var legacy=new List<(System.Text.Json.Nodes.JsonObject Def,System.Text.Json.Nodes.JsonObject? Latest)>();
                    // Rows are buffered into a list and the reader is disposed before any insert,
                    // so no reader is open when the import transactions begin; a NULL latest_json
                    // becomes null.
                    using(var r=db.CreateCommand()){r.CommandText=$"SELECT definition_json,latest_json FROM {table} WHERE project_id=$project AND deleted=0 LIMIT 1000";r.Parameters.AddWithValue("$project",project.ProjectId);using var reader=r.ExecuteReader();while(reader.Read())legacy.Add((System.Text.Json.Nodes.JsonNode.Parse(reader.GetString(0))!.AsObject(),reader.IsDBNull(1)?null:System.Text.Json.Nodes.JsonNode.Parse(reader.GetString(1))!.AsObject()));}
                    // The source reference comes from the definition first and falls back to the
                    // latest result: sourceReferenceId or sourceRunId for micro, sourceStaticRunId
                    // otherwise. Rows from another source or revision, or without an object
                    // polygon, are skipped, and a false seen.Add drops duplicates, including
                    // repeats among the legacy rows themselves.
                    foreach(var stored in legacy){var def=stored.Def;var latest=stored.Latest;var sourceReference=kind=="micro"?(def["sourceReferenceId"]?.ToString()??latest?["sourceRunId"]?.ToString()):(def["sourceStaticRunId"]?.ToString()??latest?["sourceStaticRunId"]?.ToString());if(sourceReference!=reference||def["sourceRevision"]?.GetValue<long>()!=project.Revision||def["polygon"] is not System.Text.Json.Nodes.JsonObject polygon)continue;var h=Fingerprint(System.Text.Json.JsonSerializer.SerializeToElement(polygon));if(!seen.Add(h))continue;
                        // Derived from project, scope, reference and fingerprint rather than
                        // random, so repeating the migration yields the same id and INSERT OR
                        // IGNORE adds nothing the second time.
                        var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(project.ProjectId+":"+kind+":"+reference+":"+h))).Substring(0,32).ToLowerInvariant();
                        var migrated=new System.Text.Json.Nodes.JsonObject{["id"]=id,["version"]=1,["projectId"]=project.ProjectId,["sourceRevision"]=project.Revision,["scopeKind"]=kind,["sourceReference"]=reference,["name"]=def["name"]?.DeepClone(),["polygon"]=polygon.DeepClone(),["importedFromSimulation"]=def["id"]?.DeepClone()};
                        // Stops importing once the project holds 1000 entries, so Read will not
                        // reject the catalog afterwards.
                        if(count>=1000)break;
                        // Each import commits on its own, so if the revision check throws partway,
                        // imports already committed remain; ExecuteNonQuery returns 0 for an
                        // ignored row, which keeps count accurate.
                        using var tx=db.BeginTransaction();Revision(db,tx,project.Revision);using var insert=db.CreateCommand();insert.Transaction=tx;insert.CommandText="INSERT OR IGNORE INTO ms_simulation_subnetworks VALUES($id,$project,1,$hash,$json)";insert.Parameters.AddWithValue("$id",id);insert.Parameters.AddWithValue("$project",project.ProjectId);insert.Parameters.AddWithValue("$hash",h);insert.Parameters.AddWithValue("$json",migrated.ToJsonString());count+=insert.ExecuteNonQuery();tx.Commit();
                    }
                }
            }
            // Nodes are deep-cloned because each already belongs to the array Read built, and a
            // JsonNode cannot be added to a second parent.
            return new System.Text.Json.Nodes.JsonArray(Read(db,project.ProjectId).Where(a=>a?["scopeKind"]?.ToString()==kind&&a["sourceReference"]?.ToString()==reference&&a["sourceRevision"]?.GetValue<long>()==project.Revision).Select(a=>a!.DeepClone()).ToArray());
        }
    }
    internal static System.Text.Json.JsonElement ScopedSave(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project,System.Text.Json.JsonElement args,System.Text.Json.JsonElement polygon,int[] members,string kind,string reference)
    {
        lock(Sync){
            // members is only checked for being non-empty; the stored hash is computed from the
            // polygon element itself.
            Ensure(db); if(polygon.ValueKind!=System.Text.Json.JsonValueKind.Object||members.Length==0)throw Error("Select a subnetwork first.");
            // A missing name property throws from GetProperty rather than with this message; a
            // name such as '  Zone A ' is trimmed to 'Zone A' before the length and
            // control-character checks.
            var name=args.GetProperty("name").GetString()?.Trim()??""; if(name.Length is < 1 or > 120 || name.Any(char.IsControl))throw Error("Enter a subnetwork name of 1–120 characters.");
            // Checked before inserting so a save cannot take the project past the count that Read
            // accepts.
            if(Read(db,project.ProjectId).Count>=1000)throw Error("The project has too many subnetworks to display.");
            // A random 32-character hex id, unlike the derived ids of migrated entries; the
            // polygon is parsed from its raw text so the new node does not depend on the caller's
            // JsonDocument.
            var id=Guid.NewGuid().ToString("N");var def=new System.Text.Json.Nodes.JsonObject{["id"]=id,["version"]=1,["name"]=name,["polygon"]=System.Text.Json.Nodes.JsonNode.Parse(polygon.GetRawText()),["projectId"]=project.ProjectId,["sourceRevision"]=project.Revision,["scopeKind"]=kind,["sourceReference"]=reference,["savedUtc"]=DateTime.UtcNow.ToString("O")};
            using var tx=db.BeginTransaction();Revision(db,tx,project.Revision);using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO ms_simulation_subnetworks VALUES($id,$project,1,$hash,$json)";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$project",project.ProjectId);c.Parameters.AddWithValue("$hash",Fingerprint(polygon));c.Parameters.AddWithValue("$json",def.ToJsonString());c.ExecuteNonQuery();tx.Commit();return System.Text.Json.JsonSerializer.SerializeToElement(def);
        }
    }
    internal static void BindScopedSelection(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project,System.Text.Json.JsonElement args,System.Text.Json.JsonElement polygon,System.Text.Json.Nodes.JsonObject definition,string kind,string reference)
    {
        // The id is cleared first so every early return leaves the definition unbound; a missing
        // polygon, or an absent or null subnetworkAreaId, means no selection.
        definition["subnetworkAreaId"]=null;if(polygon.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null||!args.TryGetProperty("subnetworkAreaId",out var idNode)||idNode.ValueKind==System.Text.Json.JsonValueKind.Null)return;
        // The stored fingerprint must equal that of the polygon now submitted, so an existing id
        // whose shape differs from the current selection is refused.
        Ensure(db);using var c=db.CreateCommand();c.CommandText="SELECT polygon_hash,definition_json FROM ms_simulation_subnetworks WHERE id=$id AND project_id=$project";c.Parameters.AddWithValue("$id",idNode.GetString()!);c.Parameters.AddWithValue("$project",project.ProjectId);using var r=c.ExecuteReader();if(!r.Read()||r.GetString(0)!=Fingerprint(polygon))throw Error("The selected subnetwork is unavailable.");
        // Also rejects entries from another scope kind, source reference or project revision, so
        // an id saved for one run cannot be bound to another.
        var stored=System.Text.Json.Nodes.JsonNode.Parse(r.GetString(1))!;if(stored["scopeKind"]?.ToString()!=kind||stored["sourceReference"]?.ToString()!=reference||stored["sourceRevision"]?.GetValue<long>()!=project.Revision)throw Error("The selected subnetwork is unavailable.");definition["subnetworkAreaId"]=idNode.GetString();
    }
    internal static System.Text.Json.Nodes.JsonArray Catalog(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project)
    {
        lock(Sync)
        {
            Ensure(db);
            var existing=Read(db,project.ProjectId);var count=existing.Count;
            // Unlike the scoped version, every existing entry seeds the duplicate set, so a
            // polygon already stored in any scope is not imported again.
            var seen=existing.Select(a=>Fingerprint(System.Text.Json.JsonSerializer.SerializeToElement(a["polygon"]))).ToHashSet();
            // Within-day rows are processed before micro rows, so when both hold the same polygon
            // the within-day row's name and source id are the ones kept.
            foreach(var table in new[]{"ms_within_day_subnetworks","ms_micro_subnetworks"}){
                using var check=db.CreateCommand();check.CommandText="SELECT 1 FROM sqlite_master WHERE type='table' AND name=$table";check.Parameters.AddWithValue("$table",table);if(check.ExecuteScalar()==null)continue;
                var rows=new List<System.Text.Json.Nodes.JsonObject>();
                using(var c=db.CreateCommand()){c.CommandText=$"SELECT definition_json FROM {table} WHERE project_id=$project AND deleted=0 LIMIT 1000";c.Parameters.AddWithValue("$project",project.ProjectId);using var r=c.ExecuteReader();while(r.Read())rows.Add(System.Text.Json.Nodes.JsonNode.Parse(r.GetString(0))!.AsObject());}
                foreach(var row in rows)
                {
                    if(row["polygon"] is not System.Text.Json.Nodes.JsonObject polygon)continue;
                    var h=Fingerprint(System.Text.Json.JsonSerializer.SerializeToElement(polygon));
                    if(!seen.Add(h))continue;
                    // The id depends only on project and fingerprint, so it differs from the
                    // scoped id for the same polygon.
                    var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(project.ProjectId+":"+h))).Substring(0,32).ToLowerInvariant();
                    // sourceRevision is copied from the legacy row rather than the current
                    // revision, and no scopeKind is written, so ScopedCatalog's filter skips these
                    // entries.
                    var migrated=new System.Text.Json.Nodes.JsonObject{["id"]=id,["version"]=1,["name"]=row["name"]?.DeepClone(),["polygon"]=polygon.DeepClone(),["projectId"]=project.ProjectId,["sourceRevision"]=row["sourceRevision"]?.DeepClone(),["importedFromSimulation"]=row["id"]?.DeepClone()};
                    // break leaves only this table's loop; the next table then stops at its first
                    // new polygon because count is unchanged.
                    if(count>=1000)break;
                    using var tx=db.BeginTransaction();Revision(db,tx,project.Revision);using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT OR IGNORE INTO ms_simulation_subnetworks VALUES($id,$project,1,$hash,$json)";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$project",project.ProjectId);c.Parameters.AddWithValue("$hash",h);c.Parameters.AddWithValue("$json",migrated.ToJsonString());count+=c.ExecuteNonQuery();tx.Commit();
                }
            }
            // Returned without cloning because Read builds a new array that nothing else holds.
            return Read(db,project.ProjectId);
        }
    }
    internal static System.Text.Json.JsonElement Save(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project,System.Text.Json.JsonElement args,System.Text.Json.JsonElement polygon,int[] members)
    {
        lock(Sync)
        {
            Ensure(db);
            if(polygon.ValueKind!=System.Text.Json.JsonValueKind.Object||members.Length==0)throw Error("Select a subnetwork first.");
            var name=args.GetProperty("name").GetString()?.Trim()??"";if(name.Length is < 1 or > 120 || name.Any(char.IsControl))throw Error("Enter a subnetwork name of 1–120 characters.");
            if(Read(db,project.ProjectId).Count>=1000)throw Error("The project has too many subnetworks to display.");
            var id=Guid.NewGuid().ToString("N");
            // Carries no scope fields, so the entry appears in Catalog but is not matched by
            // ScopedCatalog.
            var def=new System.Text.Json.Nodes.JsonObject{["id"]=id,["version"]=1,["name"]=name,["polygon"]=System.Text.Json.Nodes.JsonNode.Parse(polygon.GetRawText()),["projectId"]=project.ProjectId,["sourceRevision"]=project.Revision,["savedUtc"]=DateTime.UtcNow.ToString("O")};
            using var tx=db.BeginTransaction();Revision(db,tx,project.Revision);using var c=db.CreateCommand();c.Transaction=tx;
            c.CommandText="INSERT INTO ms_simulation_subnetworks VALUES($id,$project,1,$hash,$json)";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$project",project.ProjectId);c.Parameters.AddWithValue("$hash",Fingerprint(polygon));c.Parameters.AddWithValue("$json",def.ToJsonString());c.ExecuteNonQuery();tx.Commit();return System.Text.Json.JsonSerializer.SerializeToElement(def);
        }
    }
    internal static void BindSelection(Microsoft.Data.Sqlite.SqliteConnection db,BrasaRixProjectIdentity project,System.Text.Json.JsonElement args,System.Text.Json.JsonElement polygon,System.Text.Json.Nodes.JsonObject definition)
    {
        definition["subnetworkAreaId"]=null;
        // The id was reset just above, so returning here for a missing polygon or id leaves the
        // definition unbound.
        if(polygon.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null||!args.TryGetProperty("subnetworkAreaId",out var idNode)||idNode.ValueKind==System.Text.Json.JsonValueKind.Null)return;
        var id=idNode.GetString();Ensure(db);
        using var c=db.CreateCommand();c.CommandText="SELECT polygon_hash FROM ms_simulation_subnetworks WHERE id=$id AND project_id=$project";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$project",project.ProjectId);
        // Only the fingerprint is compared; scope and revision of the stored entry are not checked
        // here, so a scoped entry with the same polygon can also be bound.
        if(c.ExecuteScalar() is not string h || h!=Fingerprint(polygon))throw Error("The selected subnetwork is unavailable.");
        definition["subnetworkAreaId"]=id;
    }
}
