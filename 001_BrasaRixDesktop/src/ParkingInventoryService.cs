/*
 * Runs one inventory operation for a module project, chosen by the "operation" argument, while
 * holding an exclusive lock file so that reading, checking and saving happen as one step. Every
 * call except "inventory-read" must send an expectedHash equal to the hash of the stored
 * inventory, or omit it when no inventory exists yet. The operations that change the inventory
 * save through Save, which keeps a copy in a folder named by content hash and then replaces the
 * main file. "inventory-apply" instead merges the inventory into the city scenario and saves that
 * scenario, leaving the inventory file as it was.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using ParkingDesign_GPT;
namespace BrasaRix.Desktop;
/// <summary>Inventario dati, import e preflight sono modello; merge/salvataggio atomico è sintesi navigazione.</summary>
internal static class ParkingInventoryService
{
 static readonly JsonSerializerOptions Options=ParkingLabService.JsonOptions;
 static string Text(JsonElement args,string name)=>args.GetProperty(name).GetString() ?? throw new InvalidDataException("Missing "+name);
 static T Object<T>(JsonElement args,string name)=>JsonSerializer.Deserialize<T>(args.GetProperty(name),Options) ?? throw new InvalidDataException("Missing "+name);
 /// <summary>
 /// Writes to a uniquely named temp file and then moves it over the target, so the target only ever
 /// holds complete content; the finally block removes the temp file only when the write or the move
 /// failed, because a successful move leaves nothing at the temp path.
 /// </summary>
 static void Write(string file,object value)
 {var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,JsonSerializer.Serialize(value,Options));File.Move(temp,file,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 static ParkingInventoryDocument? Read(string file)
 {if(!File.Exists(file))return null;
  // The ExportPlan result is discarded, so the call only lets an exception it raises stop the
  // read, in the same way as Validate.
  var document=JsonSerializer.Deserialize<ParkingInventoryDocument>(File.ReadAllText(file),Options)!;ParkingInventoryContract_GPT.Validate_GPT(document.Inventory);ParkingInventoryContract_GPT.ExportPlan_GPT(document.Baseline,document.Inventory);return document;}
 static CurbPlan_GPT City(string directory)
 {var file=Path.Combine(directory,"parking-city.json");if(!File.Exists(file))throw new InvalidDataException("Save a neighbourhood parking scenario first.");
 return JsonSerializer.Deserialize<CurbPlan_GPT>(File.ReadAllText(file),Options)!;}
 static void Save(string directory,ParkingInventoryDocument document)
 {ParkingInventoryContract_GPT.ExportPlan_GPT(document.Baseline,document.Inventory);
  // Snapshots are named by the inventory hash, so the history folder keeps one file for each
  // distinct inventory.
  var history=Path.Combine(directory,"parking-inventory-versions");Directory.CreateDirectory(history);var hash=ParkingInventoryContract_GPT.Hash_GPT(document.Inventory);
  // An existing snapshot is never rewritten, so the first document saved with a given inventory
  // hash is the one kept.
  var snapshot=Path.Combine(history,hash+".json");if(!File.Exists(snapshot))Write(snapshot,document);
  Write(Path.Combine(directory,"parking-inventory.json"),document);}
 internal static JsonElement Dispatch(JsonElement args)
 {var operation=Text(args,"operation");var directory=ParkingLabService.DirectoryFor(Text(args,"moduleProjectPath"));using var fileLock=new FileStream(Path.Combine(directory,"parking-inventory-write.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var current=Read(Path.Combine(directory,"parking-inventory.json"));
  // Reading needs no expectedHash; Version is null when no inventory file exists yet.
  if(operation=="inventory-read")return ParkingLabService.Json(new{Inventory=current?.Inventory,Version=current is null?null:ParkingInventoryContract_GPT.Hash_GPT(current.Inventory)});
  // A missing or non-string expectedHash counts as null, which matches only when no inventory
  // exists, so only init can be sent without a hash.
  var expected=args.TryGetProperty("expectedHash",out var e)&&e.ValueKind==JsonValueKind.String?e.GetString():null;
  if(expected!=(current is null?null:ParkingInventoryContract_GPT.Hash_GPT(current.Inventory)))throw new InvalidDataException("Inventory changed; reload before continuing.");
  if(operation=="inventory-init")
  {if(current is not null)throw new InvalidDataException("Inventory already exists; its evidence is preserved.");
   // Comparing cityHash builds the inventory only from the exact scenario the caller last loaded.
   var city=City(directory);if(ParkingCityService.Hash(city)!=Text(args,"cityHash"))throw new InvalidDataException("Scenario changed; reopen before creating the inventory.");
   current=new ParkingInventoryDocument(city,ParkingInventoryContract_GPT.FromPlan_GPT(city));Save(directory,current);}
  else
  {if(current is null)throw new InvalidDataException("Create the inventory first.");var inventory=current.Inventory;
   if(operation=="inventory-preview")
   {var format=Text(args,"format");var content=Text(args,"content");if(content.Length>4_000_000)throw new InvalidDataException("Import exceeds four million characters.");
    var batch=format=="evidence-json"?JsonSerializer.Deserialize<ParkingEvidenceBatch_GPT>(content,Options)!:
     ParkingAcquisition_GPT.Import_GPT(inventory,content,format,Text(args,"provider"),Text(args,"method"),Text(args,"rightsNote"),args.TryGetProperty("observedUtc",out var observed)&&observed.ValueKind==JsonValueKind.String?observed.GetDateTimeOffset():null,DateTimeOffset.UtcNow);
    // Preview discards the merged result and saves nothing; the Import call only checks that the
    // batch can be applied to the current inventory.
    ParkingInventoryContract_GPT.Import_GPT(inventory,batch);return ParkingLabService.Json(new{Batch=batch,Json=content});}
    if(operation=="inventory-geometry")return ParkingLabService.Json(ParkingAcquisition_GPT.Geometry_GPT(inventory,Object<ParkingGeometryRequest_GPT>(args,"geometry"),DateTimeOffset.UtcNow));
   if(operation=="inventory-import")
   {var batch=Object<ParkingEvidenceBatch_GPT>(args,"batch");var next=ParkingInventoryContract_GPT.Import_GPT(inventory,batch);current=current with{Inventory=next};
    if(args.TryGetProperty("artifact",out var artifactPayload)&&artifactPayload.ValueKind==JsonValueKind.String){
     var artifactJson=artifactPayload.GetString()!;if(artifactJson.Length>4_000_000)throw new InvalidDataException("Source artifact exceeds import limit.");
     // Source artifacts are stored under the lowercase hex SHA-256 of their UTF-8 bytes and
     // written once, each linked to its batch through the batch hash.
     var artifactHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(artifactJson))).ToLowerInvariant();var sources=Path.Combine(directory,"parking-inventory-sources");Directory.CreateDirectory(sources);
     var artifactPath=Path.Combine(sources,artifactHash+".json");if(!File.Exists(artifactPath))Write(artifactPath,new{Hash=artifactHash,Json=artifactJson,BatchHash=ParkingInventoryContract_GPT.Hash_GPT(batch)});}}
   else if(operation=="inventory-adopt")
   {var next=ParkingInventoryContract_GPT.Adopt_GPT(inventory,Text(args,"proposalId"),expected,Text(args,"reviewer"),Text(args,"rationale"),DateTimeOffset.UtcNow);ParkingInventoryContract_GPT.ExportPlan_GPT(current.Baseline,next);current=current with{Inventory=next};}
   else if(operation=="inventory-apply")
   {var next=ParkingAcquisition_GPT.Merge_GPT(City(directory),current.Baseline,inventory);return ParkingLabService.Json(ParkingCityService.Save(directory,next,Text(args,"cityHash")));}
   else throw new InvalidDataException("Unknown inventory operation.");
   // Only import and adopt reach this Save; init saves inside its own branch.
   Save(directory,current);}
  // current is non-null here because init either created it or threw, and every other branch
  // either required it or returned early.
  return ParkingLabService.Json(new{Inventory=current!.Inventory,Version=ParkingInventoryContract_GPT.Hash_GPT(current.Inventory)});}
}
