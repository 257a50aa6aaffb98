/*
 * Writes OSM-derived rows into one of four SQLite collection tables through native prepared
 * statements, alongside the records that carry import totals and parsed ways, nodes and relations.
 * Each Insert writes the entity row, then registers it in spatial_entities, then stores its
 * bounding box in spatial_index keyed by that new rowid, timing the data and spatial phases
 * separately. Statements are prepared once in the constructor, reset after every step and released
 * by Dispose.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixOsmImportResult(
  BrasaRixProjectIdentity Project,
  long SourceBytes,
  long Ways,
  long Nodes,
  long Links,
  long Signals,
  long Stops,
  double ElapsedSeconds,
  long PeakWorkingSetBytes);

internal sealed record OsmPbfWay(long Id, IReadOnlyDictionary<string, string> Tags, byte[] PackedReferenceDeltas);

internal sealed record OsmPbfNode(long Id, double Longitude, double Latitude, IReadOnlyDictionary<string, string> Tags);

internal sealed record OsmPbfRelationMember(long Reference, string Type, string Role);

internal sealed record OsmPbfRelation(long Id, IReadOnlyDictionary<string, string> Tags, OsmPbfRelationMember[] Members);

internal sealed class OsmNativeInsert: IDisposable {
  private readonly sqlite3 database;
  /// <summary>
  /// Positions in BrasaRixRowCodec.Fields of the typed columns to fill: eight for links, only lon
  /// and lat for the other collections.
  /// </summary>
  private readonly int[] fields;
  private sqlite3_stmt? entity,identity,bounds;
  private long dataTicks,spatialTicks;
  internal double DataSeconds { get { return (double)dataTicks/System.Diagnostics.Stopwatch.Frequency; } }
  internal double SpatialSeconds { get { return (double)spatialTicks/System.Diagnostics.Stopwatch.Frequency; } }
  internal OsmNativeInsert(SqliteConnection connection,string collection) {
    // The collection name is concatenated straight into SQL text, so only these four table names
    // are accepted.
    if(collection!="links"&&collection!="nodes"&&collection!="signals"&&collection!="stops") {
      throw new System.ArgumentException("Unsupported native OSM collection.",nameof(collection));
    }
    database=connection.Handle;
    fields=(collection=="links"?new[]{"name","ltyp","tail","head","leng","nlan","sped","capa"}:new[]{"lon","lat"})
      .Select(field => System.Array.IndexOf(BrasaRixRowCodec.Fields,field)).ToArray();
    try {
      // Parameters ?1 to ?7 are the fixed columns, entity_revision is always the literal 1, and
      // typed columns start at ?8; for nodes, lon is ?8 and lat is ?9.
      entity=Prepare("INSERT INTO \""+collection+"\"(internal_id,element_id,ordinal,json,entity_revision,field_layout,geometry,search_text,"+string.Join(",",fields.Select(index => "\""+BrasaRixRowCodec.Fields[index]+"\""))
        +") VALUES(?1,?2,?3,?4,1,?5,?6,?7,"+string.Join(",",fields.Select((_,index) => "?"+(index+8)))+");");
      identity=Prepare("INSERT INTO spatial_entities(collection_name,internal_id) VALUES(?1,?2);");
      // Bound once here; sqlite3_reset keeps bindings, so later inserts rebind only internal_id.
      Check(raw.sqlite3_bind_text(identity,1,collection));
      // last_insert_rowid() takes the rowid of the spatial_entities insert, so this statement must
      // step directly after identity.
      bounds=Prepare("INSERT INTO spatial_index(spatial_id,min_x,max_x,min_y,max_y) VALUES(last_insert_rowid(),?1,?2,?3,?4);");
    } catch {
      // Releases any statements already prepared before rethrowing.
      Dispose(); throw;
    }
  }
  /// <summary>
  /// Any failed bind or step throws a SqliteException, which can leave the entity row written
  /// without its spatial rows.
  /// </summary>
  internal void Insert(string internalId,string elementId,long ordinal,BrasaRixRowCodec.Row row,double west,double south,double east,double north) {
    long start=System.Diagnostics.Stopwatch.GetTimestamp();
    Check(raw.sqlite3_bind_text(entity!,1,internalId));
    Check(raw.sqlite3_bind_text(entity,2,elementId));
    Check(raw.sqlite3_bind_int64(entity,3,ordinal));
    Check(raw.sqlite3_bind_text(entity,4,row.Json));
    Check(raw.sqlite3_bind_text(entity,5,row.Layout));
    // A row without geometry stores SQL NULL.
    Check(row.Geometry is null?raw.sqlite3_bind_null(entity,6):raw.sqlite3_bind_blob(entity,6,row.Geometry));
    Check(raw.sqlite3_bind_text(entity,7,row.SearchText));
    for(int index=0;index<fields.Length;index++) { Bind(entity,index+8,row.Values[fields[index]]); }
    Step(entity);
    dataTicks+=System.Diagnostics.Stopwatch.GetTimestamp()-start;

    start=System.Diagnostics.Stopwatch.GetTimestamp();
    Check(raw.sqlite3_bind_text(identity!,2,internalId));
    Step(identity);
    // Corners map to columns as west to min_x, east to max_x, south to min_y and north to max_y.
    Check(raw.sqlite3_bind_double(bounds!,1,west));Check(raw.sqlite3_bind_double(bounds,2,east));
    Check(raw.sqlite3_bind_double(bounds,3,south));Check(raw.sqlite3_bind_double(bounds,4,north));
    Step(bounds);
    spatialTicks+=System.Diagnostics.Stopwatch.GetTimestamp()-start;
  }
  private void Bind(sqlite3_stmt statement,int index,object value) {
    // DBNull becomes NULL, int widens to int64, and any other type throws.
    int result=value is DBNull?raw.sqlite3_bind_null(statement,index):value switch {
      string text=>raw.sqlite3_bind_text(statement,index,text),long number=>raw.sqlite3_bind_int64(statement,index,number),int number=>raw.sqlite3_bind_int64(statement,index,number),double real=>raw.sqlite3_bind_double(statement,index,real),_=>throw new InvalidOperationException("Unexpected native OSM scalar storage class.")
    };
    Check(result);
  }
  private sqlite3_stmt Prepare(string sql) { Check(raw.sqlite3_prepare_v2(database,sql,out sqlite3_stmt statement)); return statement; }
  private void Step(sqlite3_stmt statement) {
    // An insert yields no rows, so anything other than SQLITE_DONE is treated as an error reported
    // from the connection.
    int result=raw.sqlite3_step(statement); if(result!=raw.SQLITE_DONE) { throw new SqliteException(raw.sqlite3_errmsg(database).utf8_to_string(),result); }
    Check(raw.sqlite3_reset(statement));
  }
  private void Check(int result) { if(result!=raw.SQLITE_OK) { throw new SqliteException(raw.sqlite3_errmsg(database).utf8_to_string(),result); } }
  /// <summary>
  /// Null checks allow disposal after a constructor that failed partway.
  /// </summary>
  public void Dispose() { bounds?.Dispose(); identity?.Dispose(); entity?.Dispose(); }
}
