/*
 * Builds one JSON summary of how a project was built and changed, read inside the caller's
 * transaction. It combines source settings pulled from the 'infos' field, each layer's id, name
 * and source, the newest change-journal operations, and, where the layer history table exists,
 * per-layer before and after snapshots. The single command object is reused for every query in
 * turn.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text;
using System.Text.Json.Nodes;

internal static class ProjectConstructionHistory
{
    internal static JsonObject Read(SqliteConnection connection,SqliteTransaction transaction)
    {
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=@"SELECT json_object(
  'studyArea', json_extract(json,'$.study_area.source'),
  'municipality', json_extract(json,'$.study_area.municipality'),
  'roadSource', json_extract(json,'$.network_construction_report.roads.source'),
  'roadHash', json_extract(json,'$.network_construction_report.roads.sha256'),
  'conversion', json_extract(json,'$.osm_import_conversion'),
  'zoningMethod', json_extract(json,'$.osm_selected_zoning.method'),
  'demandSettings', json_extract(json,'$.osm_demand.settings'),
  'transit', json_extract(json,'$.public_transport'))
FROM project_fields WHERE name='infos'";
        // If no 'infos' row exists, the scalar is null and "{}" is parsed, so "sources" becomes an
        // empty object rather than failing.
        var sources=JsonNode.Parse(command.ExecuteScalar() as string??"{}")!;
        var layers=new JsonArray();
        // Only entries whose value is a JSON object are listed. Name and source are deep-cloned
        // because a JsonNode can belong to only one parent, and adding the original node under a
        // new object would throw.
        foreach(var(id,layer) in ProjectLayerHistory.ReadLayers(connection,transaction).Where(item=>item.Value is JsonObject))layers.Add(new JsonObject{
            ["id"]=id,
            ["name"]=layer?["name"]?.DeepClone(),
            ["source"]=layer?["source"]?.DeepClone()});
        var operations=new JsonArray();
        // Newest first by sequence and capped at 500, the same cap reported as displayLimit.
        command.CommandText="SELECT revision,operation,created_utc FROM change_journal ORDER BY sequence DESC LIMIT 500";
        using(var reader=command.ExecuteReader())
            while(reader.Read())operations.Add(new JsonObject{
                ["revision"]=reader.GetInt64(0),
                ["operation"]=reader.GetString(1),
                ["createdUtc"]=reader.GetString(2)});
        var events=new JsonArray();
        // The layer history table is optional. Checking sqlite_schema first avoids a query error
        // on projects without it, and "layerEvents" then stays an empty array.
        command.CommandText="SELECT COUNT(*) FROM sqlite_schema WHERE type='table' AND name='ms_project_layer_history'";
        if(Convert.ToInt64(command.ExecuteScalar())!=0){
            command.CommandText="SELECT revision,created_utc,operation,layer_id,before_json,after_json FROM ms_project_layer_history ORDER BY sequence DESC LIMIT 500";
            using var reader=command.ExecuteReader();
            // A NULL before_json or after_json column becomes JSON null, for example on an event
            // with no prior state. Non-null columns are parsed into nested JSON rather than kept
            // as strings.
            while(reader.Read())events.Add(new JsonObject{
                ["revision"]=reader.GetInt64(0),
                ["createdUtc"]=reader.GetString(1),
                ["operation"]=reader.GetString(2),
                ["layerId"]=reader.GetString(3),
                ["before"]=reader.IsDBNull(4)?null:JsonNode.Parse(reader.GetString(4)),
                ["after"]=reader.IsDBNull(5)?null:JsonNode.Parse(reader.GetString(5))});
        }
        // displayLimit tells the consumer that operations and layerEvents may be truncated at 500
        // rows each.
        return new JsonObject{
            ["sources"]=sources,["layers"]=layers,["operations"]=operations,["layerEvents"]=events,
            ["displayLimit"]=500};
    }
}
