/*
 * Builds OSM-derived feature rows and active-mobility properties, writes imported OSM turns and
 * restrictions back into their collections, and reconciles polygon edits with neighbouring
 * polygons before they are saved. Turn import replaces earlier OSM-linked items in each collection
 * while keeping authored ones, and rejects additions that collide with an authored turn. Polygon
 * edits are grouped per collection, compared with the stored geometry, sent with nearby polygons
 * to a polygon worker, and the returned shapes are written back into the pending mutation list
 * that the caller passed in.
 */
using Microsoft.Data.Sqlite; using System.Buffers; using System.Globalization; using System.IO; using System.IO.Compression; using System.Security.Cryptography;using System.Text.Json;using System.Text.Json.Nodes;using System.Text.Json.Serialization;using System.Threading.Channels;
namespace BrasaRix.Desktop;
internal static partial class BrasaRixProjectStore {
/// <summary>
/// The id is written as an invariant-culture string (42 becomes "42") next to the raw tags, and the
/// same coordinates feed both the lon/lat map and the encoded point geometry.
/// </summary>
private static BrasaRixRowCodec.Row BuildPointRow(long id,OsmNodeData node,Dictionary<string,string> tags){Dictionary<string,object> osm=new(){["id"]=id.ToString(CultureInfo.InvariantCulture),["osm"]=tags};var feature=JsonSerializer.Serialize(new Dictionary<string,object>{["type"]="Feature",["properties"]=osm});return BrasaRixRowCodec.CreateFeatureRow(feature,new Dictionary<string,object>{["lon"]=node.Longitude,["lat"]=node.Latitude},BrasaRixRowCodec.EncodePointGeometry(node.Longitude,node.Latitude));}
/// <summary>
/// For each mode the first tag present in the listed order decides access, so for bike, bicycle
/// outranks vehicle, which outranks access; only yes, designated, permissive or official map to
/// true, any other value maps to false, and a mode with none of its tags gets no entry.
/// </summary>
private static void AddActiveMobility(Dictionary<string,object> properties,Dictionary<string,string> tags,string highway,string direction){var access=new Dictionary<string,bool>();foreach((string mode,string[] keys)in new[]{("bike",new[]{"bicycle","vehicle","access"}),("walk",new[]{"foot","access"})}){var value=keys.Select(key=>tags.GetValueOrDefault(key)).FirstOrDefault(value=>value!=null);if(value!=null)access[mode]=value is "yes" or "designated" or "permissive" or "official";}properties["access"]=access;
// Cycleway tags valued "no" are dropped by CopyTag, so a way is marked dedicated only by
// highway=cycleway or cycleway=track, never by cycleway=no.
var bike=new Dictionary<string,object>();foreach(var(source,destination)in new[]{("cycleway","main"),("cycleway:left","left"),("cycleway:right","right"),("cycleway:both","both")})CopyTag(tags,bike,source,destination);if(highway=="cycleway"||tags.GetValueOrDefault("cycleway")=="track")bike["dedicated"]=true;
var walk=new Dictionary<string,object>();foreach(var(source,destination)in new[]{("sidewalk","main"),("sidewalk:left","left"),("sidewalk:right","right"),("sidewalk:both","both")})CopyTag(tags,walk,source,destination);string footway=tags.GetValueOrDefault("footway");if(footway is "sidewalk" or "crossing"||highway is "footway" or "pedestrian" or "steps")walk["dedicated"]=true;
// For a way traversed backward, left and right are swapped so sides stay relative to the travel
// direction.
if(direction=="backward"){SwapSides(bike);SwapSides(walk);}properties["infrastructure"]=new Dictionary<string,object>{["bike"]=bike,["walk"]=walk};
// Only "yes" and "no" produce a boolean; other lit values such as "automatic" are left out.
var physical=new Dictionary<string,object>();string lit=tags.GetValueOrDefault("lit");if(lit is "yes" or "no")physical["lit"]=tags["lit"]=="yes";
foreach(string key in new[]{"surface","smoothness","incline","width","step_count","kerb","crossing","crossing:signals","barrier","wheelchair","layer","level","bridge","tunnel"})if(tags.TryGetValue(key,out string? value))physical[key]=value;
// Parsed width is stored beside the raw tag, so "3.5 m" yields width_m 3.5 while physical["width"]
// keeps "3.5 m".
if(ParsePhysical(tags.GetValueOrDefault("width"),"length")is double width)physical["width_m"]=width;
// Incline flips sign for backward travel, so "8%" becomes -8; text such as "up" does not parse and
// only the raw tag is kept.
if(ParsePhysical(tags.GetValueOrDefault("incline"),"incline")is double incline)physical["incline_percent"]=direction=="backward"?-incline:incline;properties["physical_infrastructure"]=physical;}
/// <summary>
/// A "no" value is treated the same as a missing tag.
/// </summary>
private static void CopyTag(Dictionary<string,string> tags,Dictionary<string,object> target,string source,string destination){if(tags.TryGetValue(source,out string? value)&&value!="no")target[destination]=value;}
/// <summary>
/// Example: {left:"lane", main:"left"} becomes {right:"lane", main:"right"}; "both" and other main
/// values are untouched.
/// </summary>
private static void SwapSides(Dictionary<string,object> values){values.Remove("left",out object? left);values.Remove("right",out object? right);if(right!=null)values["left"]=right;if(left!=null)values["right"]=left;if(values.GetValueOrDefault("main")as string=="left")values["main"]="right";else if(values.GetValueOrDefault("main")as string=="right")values["main"]="left";}
/// <summary>
/// Only speeds recognise mph; the unit is remembered so the result can be converted at the end.
/// </summary>
private static double? ParsePhysical(string? value,string kind){if(string.IsNullOrWhiteSpace(value))return null;string text=value.Trim();string? unit=kind=="speed"&&text.EndsWith("mph",StringComparison.OrdinalIgnoreCase)?"mph":null;
// For km/h or kph the text is cut at the last k, so "50 km/h" becomes "50".
if(unit!=null)text=text[..^3].Trim();else if(kind=="speed"){if(text.EndsWith("km/h",StringComparison.OrdinalIgnoreCase)||text.EndsWith("kph",StringComparison.OrdinalIgnoreCase))text=text[..text.LastIndexOfAny(['k','K'])].Trim();}
else if(kind=="incline"&&text.EndsWith('%'))text=text[..^1].Trim();else if(kind=="length"&&text.EndsWith("m",StringComparison.OrdinalIgnoreCase))text=text[..^1].Trim();
// Example: "30 mph" gives 30 × 1.609344 ≈ 48.28; lanes must be a positive whole number, and every
// kind except incline and length rejects zero or negatives.
if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out double result))return null;if(kind=="lanes"&&(result<=0||result!=Math.Truncate(result)))return null;if(kind is not ("incline" or "length")&&result<=0)return null;return unit=="mph"?result*1.609344:result;}
/// <summary>
/// Sums haversine distances between consecutive points on a 6,371,000 m sphere; fewer than two
/// points give 0, and the Min clamp keeps rounding above 1 from making Asin return NaN.
/// </summary>
private static double PathLengthMeters(IReadOnlyList<(double Longitude,double Latitude)>path){double total=0;for(int i=1;i<path.Count;i++){var (lon1,lat1)=path[i-1];var(lon2,lat2)=path[i];double phi1=lat1*Math.PI/180,phi2=lat2*Math.PI/180,deltaPhi=phi2-phi1,deltaLambda=(lon2-lon1)*Math.PI/180;double a=Math.Pow(Math.Sin(deltaPhi/2),2)+Math.Cos(phi1)*Math.Cos(phi2)*Math.Pow(Math.Sin(deltaLambda/2),2);total+=2*6371000*Math.Asin(Math.Min(1,Math.Sqrt(a)));}return total;}
/// <summary>
/// A node splits ways when more than one way uses it or when its tags make it a control node under
/// the modal policy.
/// </summary>
private static bool IsSplitNode(OsmNodeData node)=>node.Usage>1||(node.TagsJson!=null&&OsmModalPolicy.IsControlNode(DeserializeTags(node.TagsJson)));
/// <summary>
/// A null tag string yields an empty ordinal dictionary rather than null.
/// </summary>
private static Dictionary<string,string> DeserializeTags(string? json)=>json==null?new(StringComparer.Ordinal):JsonSerializer.Deserialize<Dictionary<string,string>>(json)!;
/// <summary>
/// QuoteSql doubles embedded single quotes, so O'Neil becomes 'O''Neil'.
/// </summary>
private static long ReadLong(SqliteConnection connection,string sql){using var command=connection.CreateCommand();command.CommandText=sql;return Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture);}private static string QuoteSql(string value)=>"'"+value.Replace("'","''",StringComparison.Ordinal)+"'";
/// <summary>
/// Matches type=restriction and any qualified form such as restriction:bus.
/// </summary>
internal static bool IsOsmTurnRestriction(OsmPbfRelation relation)=>relation.Tags.GetValueOrDefault("type")is {} relationType&&(relationType=="restriction"||relationType.StartsWith("restriction:",StringComparison.Ordinal));
/// <summary>
/// Existing ids are read before any row is deleted so the rewrite can receive them; items tagged
/// with the school or transit collection values, or carrying osm_relation, are dropped, so earlier
/// OSM imports are replaced rather than duplicated.
/// </summary>
private static async Task WriteOsmTurnCollectionsAsync(SqliteConnection connection,SqliteTransaction transaction,JsonArray turns,JsonArray restrictions,CancellationToken cancellationToken){foreach((string collection,JsonArray additions)in new[]{("turns",turns),("restrictions",restrictions)}){var existingIds=await ReadExistingEntityIdsAsync(connection,transaction,collection,cancellationToken);var existing=(JsonArray)await ReadCollectionAsync(connection,collection,"array",cancellationToken,transaction);var retained=new JsonArray(existing.Where(item=>item?["collection"]?.ToString()!="schools"&&item?["collection"]?.ToString()!="transit_agencies"&&item?["collection"]?.ToString()!="transit_routes"&&item?["osm_relation"]==null).Select(item=>item?.DeepClone()).ToArray());
// Retained items may hold from/via/to directly or under properties, and an addition with the same
// triple as a retained turn aborts the import.
if(collection=="turns"){var manual=retained.Select(item=>item?["properties"]??item).Select(p=>(p?["from"]?.ToString(),p?["via"]?.ToString(),p?["to"]?.ToString())).ToHashSet();if(additions.Any(p=>manual.Contains((p["from"].ToString(),p["via"].ToString(),p["to"].ToString())))){throw new InvalidDataException("An imported OSM turn conflicts with an existing authored turn. The source project has not been changed.");}}
// Spatial index rows, memberships and table rows are cleared in that order before the merged array
// is rewritten and the collection statistic rebuilt; the interpolated name comes only from the two
// literals above.
foreach(var item in additions)retained.Add(item?.DeepClone());await ExecuteNonQueryAsync(connection,transaction,$"DELETE FROM spatial_index WHERE spatial_id IN (SELECT spatial_id FROM spatial_entities WHERE collection_name='{collection}'); DELETE FROM spatial_entities WHERE collection_name='{collection}'; DELETE FROM {QuoteIdentifier(collection)};",cancellationToken);await EnsureCollectionCatalogEntryAsync(connection,transaction,collection,cancellationToken);await WriteCollectionAsync(connection,transaction,collection,"array",0,JsonSerializer.SerializeToElement(retained),existingIds,cancellationToken:cancellationToken,insertCatalog:false);await RebuildCollectionStatisticAsync(connection,transaction,collection,cancellationToken);}}

/// <summary>
/// A geometry under shape takes precedence over a top-level one, and anything but Polygon or
/// MultiPolygon yields null.
/// </summary>
private static JsonNode? PolygonGeometry(JsonNode entity){JsonNode?geometry=entity["shape"]?["geometry"]??entity["geometry"];string?type=geometry?["type"]?.ToString();return type is "Polygon"or "MultiPolygon"?geometry:null;}
/// <summary>
/// Mutates and returns the pending list it receives: only upserts are examined, and worker results
/// replace the matching mutation or are appended as new upserts.
/// </summary>
private static async Task<List<PendingEntityMutation>>PreparePolygonEditsAsync(SqliteConnection db,SqliteTransaction transaction,List<PendingEntityMutation>pending,bool avoidOverlap,bool sharedBoundaries,List<BrasaRixGeometryRepair> repairs,CancellationToken token){
// Non-polygon upserts and edits whose polygon equals the stored one are skipped; the bounds cover
// both the new and the prior entity so neighbours of the old outline are also found, and a new
// entity has a null before.
foreach(var group in pending.Where(item=>item.Operation=="upsert").GroupBy(item=>item.Collection).ToArray()){var entities=new Dictionary<string,JsonNode>(StringComparer.Ordinal);var originals=new Dictionary<string,JsonNode?>(StringComparer.Ordinal);var edits=new JsonArray();CoordinateBounds?bounds=null;foreach(var edit in group){JsonNode entity=JsonNode.Parse(edit.Entity!.Value.GetRawText())!;JsonNode?geometry=PolygonGeometry(entity);if(geometry==null)continue;var before=await ReadMutationTargetAsync(db,transaction,edit.Collection,edit.ElementId,token);JsonNode?original=before==null?null:JsonNode.Parse(before.Value.EntityJson);JsonNode?originalGeometry=original==null?null:PolygonGeometry(original);if(JsonNode.DeepEquals(originalGeometry,geometry))continue;entities[edit.ElementId]=entity;originals[edit.ElementId]=original;IncludeDirtyBounds(entity.ToJsonString(),ref bounds);if(original!=null)IncludeDirtyBounds(original.ToJsonString(),ref bounds);edits.Add(new JsonObject{["id"]=edit.ElementId,["geometry"]=geometry.DeepClone(),["before"]=originalGeometry?.DeepClone()});}if(edits.Count==0)continue;
 // Neighbours are fetched only when one of the two options is on, and TryAdd keeps the edited copy
 // when an id is both edited and a neighbour; any returned feature, including a reshaped
 // neighbour, becomes an upsert, and zones also take the worker's area.
 var neighbors=avoidOverlap||sharedBoundaries?await ReadPolygonNeighborsAsync(db,transaction,group.Key,bounds!.West,bounds.South,bounds.East,bounds.North,token):new(StringComparer.Ordinal);foreach(var pair in neighbors){entities.TryAdd(pair.Key,pair.Value);}var request=new JsonObject{["edits"]=edits,["neighbors"]=new JsonArray(neighbors.Select(pair=>(JsonNode)new JsonObject{["id"]=pair.Key,["geometry"]=PolygonGeometry(pair.Value)!.DeepClone()}).ToArray()),["avoidOverlap"]=avoidOverlap,["sharedBoundaries"]=sharedBoundaries};JsonNode response=await RunPolygonWorkerAsync(request,token);foreach(JsonNode item in response["features"]!.AsArray()){string id=item["id"]!.ToString();JsonNode entity=entities[id];if(item["repaired"]?.GetValue<bool>()??false)repairs.Add(new BrasaRixGeometryRepair(group.Key,id,"clean_rings_polygonize_and_rebuild_holes"));(entity["shape"]??entity)!["geometry"]=item["geometry"]!.DeepClone();if(group.Key=="zones")entity["properties"]!["area"]=item["area"]!.DeepClone();var mutation=new PendingEntityMutation("upsert",group.Key,id,JsonSerializer.SerializeToElement(entity));int index=pending.FindIndex(item=>item.Collection==group.Key&&item.ElementId==id);if(index<0){index=pending.Count;pending.Add(mutation);}else pending[index]=mutation;
  // For a newly created zone the top-level geometry coordinates are set to the worker's point, and
  // the pending node named by properties.node is moved to the same point with lon and lat updated
  // to match.
  if(group.Key=="zones"&&originals.TryGetValue(id,out JsonNode?original)&&original==null){JsonNode point=item["point"]!.DeepClone();entity["geometry"]!["coordinates"]=point.DeepClone();pending[index]=pending[index] with{Entity=JsonSerializer.SerializeToElement(entity)};string?nodeId=entity["properties"]?["node"]?.ToString();int nodeIndex=pending.FindIndex(item=>item.Collection=="nodes"&&item.ElementId==nodeId);if(nodeIndex>=0){JsonNode node=JsonNode.Parse(pending[nodeIndex].Entity!.Value.GetRawText())!;node["geometry"]!["coordinates"]=point;node["properties"]!["lon"]=point[0]!.DeepClone();node["properties"]!["lat"]=point[1]!.DeepClone();pending[nodeIndex]=pending[nodeIndex] with{Entity=JsonSerializer.SerializeToElement(node)};}}}bounds=null;}return pending;}
/// <summary>
/// The box is padded by 1e-9 degrees so polygons that only touch its edge are included; LIMIT 10001
/// lets the loop detect more than 10,000 matches, and rows without polygon geometry still count
/// toward that limit.
/// </summary>
private static async Task<Dictionary<string,JsonNode>>ReadPolygonNeighborsAsync(SqliteConnection db,SqliteTransaction transaction,string collection,double west,double south,double east,double north,CancellationToken token){if(!EditableMapCollections.Contains(collection,StringComparer.Ordinal)||InlineMapCollections.Contains(collection))throw new InvalidDataException("Choose an editable polygon layer.");await using var query=db.CreateCommand();query.Transaction=transaction;query.CommandText=$"SELECT entity.element_id,{EntityJsonExpression(db,"entity",true)}\nFROM spatial_entities AS membership JOIN spatial_index AS spatial ON spatial.spatial_id=membership.spatial_id\nJOIN {QuoteIdentifier(collection)} AS entity ON entity.internal_id=membership.internal_id\nWHERE membership.collection_name=$collection AND spatial.min_x<=$east AND spatial.max_x>=$west\n    AND spatial.min_y<=$north AND spatial.max_y>=$south LIMIT 10001";query.Parameters.AddWithValue("$collection",collection);query.Parameters.AddWithValue("$west",west-1e-9);query.Parameters.AddWithValue("$east",east+1e-9);query.Parameters.AddWithValue("$south",south-1e-9);query.Parameters.AddWithValue("$north",north+1e-9);var result=new Dictionary<string,JsonNode>(StringComparer.Ordinal);await using var rows=await query.ExecuteReaderAsync(token);int count=0;while(await rows.ReadAsync(token)){if(++count>10000)throw new InvalidDataException("This edit exceeds the 10,000-element transaction limit.");JsonNode entity=JsonNode.Parse(rows.GetString(1))!;if(PolygonGeometry(entity)!=null)result[rows.GetString(0)]=entity;}return result;}
}
