/*
 * Converts legacy headway coefficients stored in a SQLite project to the coefficient-of-variation
 * form, then stamps the manifest with that definition. MigrateAsync reads the manifest's
 * hreg_definition. It returns early when that tag is already current, or when a project with no
 * manifest holds no headway data. Otherwise, inside one transaction, it gathers the changed ttyps
 * and scens metadata and transit route rows before writing any of them. Normalize does the
 * per-value work: a value with no recorded definition becomes one minus itself, and each rewritten
 * object is tagged so a rerun leaves it alone. The manifest is written last, just before commit.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;

using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

// Migrates stored headway coefficients to the coefficient-of-variation
// definition inside a single project transaction.
internal static class TransitHeadwayDefinition
{
  /// <summary>
  /// Tag stored in hreg_definition both on the manifest and on each converted object; any other
  /// non-null tag is rejected.
  /// </summary>
  internal const string Current = "coefficient-of-variation";

  /// <summary>
  /// Returns true only when the object was rewritten. For example, a legacy 0.3 with no definition
  /// becomes 0.7, while a legacy 1.2 would become -0.2 and throws. An object already tagged current
  /// is still validated but left as is, so running again is harmless.
  /// </summary>
  internal static bool Normalize( JsonObject? owner, string field, string fallback )
  {
    // A missing owner or a missing field means there is nothing to convert.
    if( owner?[ field ] is null )
      return false;
    // The object's own tag takes precedence over the project-wide fallback.
    string definition = owner[ "hreg_definition" ]?.GetValue<string>() ?? fallback;
    if( definition != null && definition != Current )
      throw new InvalidDataException( "Unknown headway coefficient definition." );
    double value = owner[ field ]!.GetValue<double>();
    double converted = definition == null ? 1.0 - value : value;
    if( !double.IsFinite( converted ) || converted < 0.0 )
      throw new InvalidDataException( "The headway coefficient of variation must be finite and nonnegative." );
    // This check comes after validation, so already-converted values are still range-checked
    // before being skipped.
    if( owner[ "hreg_definition" ]?.GetValue<string>() == Current )
      return false;
    owner[ field ] = converted;
    owner[ "hreg_definition" ] = Current;
    return true;
  }

  /// <summary>
  /// Returns whether any entry under a ttyps or scens root changed; any other name yields false.
  /// The |= keeps every entry visited rather than stopping at the first change.
  /// </summary>
  static bool NormalizeMetadata( string name, JsonObject? root, string fallback )
  {
    bool changed = false;
    if( name == "ttyps" )
      foreach( var item in root ?? new JsonObject() )
        changed |= Normalize( item.Value?[ "defc" ] as JsonObject, "hreg", fallback );
    if( name == "scens" )
      foreach( var item in root ?? new JsonObject() )
      {
        var diffs = item.Value?[ "diffs" ] as JsonArray ?? new JsonArray();
        foreach( var node in diffs )
          if( node is JsonObject diff && diff[ "table" ]?.GetValue<string>() is string table && diff[ "field" ]?.GetValue<string>() is string field && ( table == "lines" || table == "transit_routes" || table == "ttyps" ) && ( field == "hreg" || field?.EndsWith( ".hreg", StringComparison.Ordinal ) == true ) )
            changed |= Normalize( diff, "value", fallback );
      }
    return changed;
  }

  internal static async Task MigrateAsync( SqliteConnection db, CancellationToken cancellation )
  {
    using var readManifest = db.CreateCommand();
    readManifest.CommandText = "SELECT json FROM project_fields WHERE name='manifest'";
    string? manifestText = await readManifest.ExecuteScalarAsync( cancellation ) as string;
    // A missing manifest is replaced by a default one so that it can be inserted at the end of the
    // migration.
    JsonObject manifest = manifestText is null ? new() { [ "format" ] = "evteria_transport_model_package", [ "version" ] = 1, [ "model_definition_version" ] = "transit-routes-1", [ "osm_observation_storage" ] = "sparse-2" } : JsonNode.Parse( manifestText )!.AsObject();
    string? fallback = manifest[ "hreg_definition" ]?.GetValue<string>();
    if( fallback == Current )
      return;
    if( fallback != null )
      throw new InvalidDataException( "Unknown headway coefficient definition." );
    // A project without a manifest and without any headway value has nothing to migrate: it stays
    // as it is, and no write transaction is opened.
    if( manifestText is null )
    {
      using var probe = db.CreateCommand();
      // The substring test on ttyps and scens can match more than headway fields; a match only
      // leads on to the full scan below.
      probe.CommandText = "SELECT EXISTS(SELECT 1 FROM transit_routes WHERE json_type(json,'$.properties.hreg') IS NOT NULL OR json_type(json,'$.hreg') IS NOT NULL) OR EXISTS(SELECT 1 FROM project_fields WHERE name IN ('ttyps','scens') AND instr(json,'hreg')>0)";
      if( Convert.ToInt64( await probe.ExecuteScalarAsync( cancellation ) ) == 0 )
        return;
    }

    using var transaction = db.BeginTransaction();
    // Microsoft.Data.Sqlite requires commands run during an open transaction to be bound to it.
    // The manifest is reread inside the transaction so the checks below see the state being
    // written against; returning before commit disposes the transaction uncommitted.
    readManifest.Transaction = transaction;
    manifestText = await readManifest.ExecuteScalarAsync( cancellation ) as string;
    if( manifestText is not null )
      manifest = JsonNode.Parse( manifestText )!.AsObject();
    fallback = manifest[ "hreg_definition" ]?.GetValue<string>();
    if( fallback == Current )
      return;
    if( fallback != null )
      throw new InvalidDataException( "Unknown headway coefficient definition." );

    // Changed metadata is buffered and written only after the reader is closed.
    var metadata = new List<(string Name, string Json)>();
    using( var read = db.CreateCommand() )
    {
      read.Transaction = transaction;
      read.CommandText = "SELECT name,json FROM project_fields WHERE name IN ('ttyps','scens')";
      using var rows = await read.ExecuteReaderAsync( cancellation );
      while( await rows.ReadAsync( cancellation ) )
      {
        string name = rows.GetString( 0 );
        JsonObject? root = JsonNode.Parse( rows.GetString( 1 ) ) as JsonObject;
        if( NormalizeMetadata( name, root, fallback ) )
          metadata.Add( ( name, root!.ToJsonString() ) );
      }
    }

    // Whether route rows have a search_text column to refresh depends on IsStructured.
    bool structured = BrasaRixProjectStore.IsStructured( db ); var routes = new List<(string Id, string Json, string Search)>();
    using( var read = db.CreateCommand() )
    {
      read.Transaction = transaction;
      read.CommandText = "SELECT internal_id,json," + BrasaRixProjectStore.EntityJsonExpression( db, "", false ) + " FROM transit_routes WHERE json_type(json,'$.properties.hreg') IS NOT NULL OR json_type(json,'$.hreg') IS NOT NULL";
      using var rows = await read.ExecuteReaderAsync( cancellation );
      while( await rows.ReadAsync( cancellation ) )
      {
        // Headway may sit under properties or at the top level, so properties falls back to the
        // document itself.
        JsonObject document = JsonNode.Parse( rows.GetString( 1 ) )!.AsObject(), properties = document[ "properties" ] as JsonObject ?? document;
        if( Normalize( properties, "hreg", fallback ) )
        {
          // The third column's JSON is converted the same way so the rebuilt search text reflects
          // the new value; the stored json keeps the first column's shape.
          JsonObject full = JsonNode.Parse( rows.GetString( 2 ) )!.AsObject();
          Normalize( full[ "properties" ] as JsonObject ?? full, "hreg", fallback );
          routes.Add( ( rows.GetString( 0 ), document.ToJsonString(), BrasaRixRowCodec.BuildSearchText( full.ToJsonString() ) ) );
        }
      }
    }

    foreach( var item in metadata )
    {
      using var update = db.CreateCommand();
      update.Transaction = transaction;
      update.CommandText = "UPDATE project_fields SET json=$json WHERE name=$name";
      update.Parameters.AddWithValue( "$json", item.Json );
      update.Parameters.AddWithValue( "$name", item.Name );
      await update.ExecuteNonQueryAsync( cancellation );
    }
    foreach( var item in routes )
    {
      using var update = db.CreateCommand();
      update.Transaction = transaction;
      // search_text is only refreshed on structured stores, where it takes the text built from the
      // converted full JSON.
      update.CommandText = "UPDATE transit_routes SET json=$json,entity_revision=entity_revision+1" + ( structured ? ",search_text=$search" : "" ) + " WHERE internal_id=$id";
      update.Parameters.AddWithValue( "$json", item.Json );
      update.Parameters.AddWithValue( "$id", item.Id );
      if( structured )
        update.Parameters.AddWithValue( "$search", item.Search );
      await update.ExecuteNonQueryAsync( cancellation );
    }

    // Stamping the manifest marks the whole project as migrated, so later calls return at the
    // first check.
    manifest[ "hreg_definition" ] = Current;
    using( var write = db.CreateCommand() )
    {
      write.Transaction = transaction;
      // A new manifest row gets the next ordinal after all existing fields (0 on an empty table);
      // an existing row keeps its ordinal and only its json changes.
      write.CommandText = "INSERT INTO project_fields(name,ordinal,json) VALUES('manifest',(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),$json) ON CONFLICT(name) DO UPDATE SET json=excluded.json";
      write.Parameters.AddWithValue( "$json", manifest.ToJsonString() );
      await write.ExecuteNonQueryAsync( cancellation );
    }
    // Nothing is visible until this commit; a cancellation or error before it leaves the project
    // unchanged.
    await transaction.CommitAsync( cancellation );
  }
}
