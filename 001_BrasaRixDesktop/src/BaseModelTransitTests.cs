/*
 * Runs a self-check of the base model transit service inside a fresh scratch directory, writing
 * the report only when every check passes. Each group of assertions throws on failure and
 * otherwise appends a label to checks. The project is created first because the identity,
 * catalogue, archive and dispatch checks all rely on its saved path and identity. The rejection
 * helpers accept only InvalidDataException as a correct refusal.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;

namespace BrasaRix.Desktop {
 internal static class BaseModelTransitTests {
  internal static async Task RunAsync(string output) {
   // Refusing any existing file or directory keeps the checks from mixing with or overwriting
   // earlier data.
   if (Path.Exists(output)) throw new InvalidOperationException("Use a fresh isolated test output.");
   Directory.CreateDirectory(output);
   List<string> checks=[];
   // The ring has four positions and ends on its first point, so it is closed, with longitude and
   // latitude inside their ranges.
   JsonElement valid=JsonSerializer.SerializeToElement(new { type="Polygon", coordinates=new[]{new[]{new[]{14.1,42.4},new[]{14.2,42.4},new[]{14.2,42.5},new[]{14.1,42.4}}}});
   // The MultiPolygon wraps the same polygon coordinates as its single member.
   BaseModelTransitService.ValidateGeometry(valid);BaseModelTransitService.ValidateGeometry(JsonSerializer.SerializeToElement(new{type="MultiPolygon",coordinates=new[]{valid.GetProperty("coordinates")}}));checks.Add("Polygon and MultiPolygon accepted");
   // The cases are, in order: a Point, an open ring, a longitude of 181, a string coordinate and
   // an empty MultiPolygon.
   foreach(string bad in new[]{"{\"type\":\"Point\",\"coordinates\":[14,42]}","{\"type\":\"Polygon\",\"coordinates\":[[[14,42],[15,42],[15,43],[14,43]]]}","{\"type\":\"Polygon\",\"coordinates\":[[[181,42],[15,42],[15,43],[181,42]]]}","{\"type\":\"Polygon\",\"coordinates\":[[[\"14\",42],[15,42],[15,43],[\"14\",42]]]}","{\"type\":\"MultiPolygon\",\"coordinates\":[]}"}){
    using JsonDocument document=JsonDocument.Parse(bad);Reject(()=>BaseModelTransitService.ValidateGeometry(document.RootElement));
   }
   checks.Add("Invalid geometry, open rings and invalid coordinates rejected");
   string projectPath=Path.Combine(output,"isolated","projects","test");
   BrasaRixProjectSnapshot snapshot=await BrasaRixProjectStore.CreateAsync(projectPath,Guid.NewGuid().ToString(),"Transit test",JsonSerializer.SerializeToElement(new { }));
   BrasaRixProjectIdentity identity=await BrasaRixProjectStore.InspectAsync(projectPath);
   BaseModelTransitService.ValidateIdentity(JsonSerializer.SerializeToElement(new{expectedProjectId=identity.ProjectId,expectedRevision=identity.Revision}),identity);
   // An expected revision one past the saved one must fail, just like a different project id
   // below.
   Reject(()=>BaseModelTransitService.ValidateIdentity(JsonSerializer.SerializeToElement(new{expectedProjectId=identity.ProjectId,expectedRevision=identity.Revision+1}),identity));
   Reject(()=>BaseModelTransitService.ValidateIdentity(JsonSerializer.SerializeToElement(new{expectedProjectId="another-project",expectedRevision=identity.Revision}),identity));
   checks.Add("Saved identity and revision are mandatory");
   // projectPath is output/isolated/projects/test, so this catalogue sits two levels above it and
   // is found only by walking up the project's ancestors.
   string catalogue=Path.Combine(output,"isolated","TransitSources","catalog.json");Directory.CreateDirectory(Path.GetDirectoryName(catalogue)!);await File.WriteAllTextAsync(catalogue,"{}");
   if(BaseModelTransitService.FindCatalog(projectPath,output)!=Path.GetFullPath(catalogue))throw new Exception("Catalogue discovery did not use the project ancestry.");
   // This catalogue sits one level above the project, so it is closer than the first and must now
   // be returned instead.
   string nearest=Path.Combine(output,"isolated","projects","TransitSources","catalog.json");Directory.CreateDirectory(Path.GetDirectoryName(nearest)!);await File.WriteAllTextAsync(nearest,"{}");
   if(BaseModelTransitService.FindCatalog(projectPath,output)!=Path.GetFullPath(nearest))throw new Exception("Nearest project catalogue must take priority.");
   checks.Add("Catalogue discovery uses portable project ancestry and nearest match");
   // The hash is the lowercase hex SHA-256 of the payload, and ArchivePath derives the archive's
   // location from it.
   byte[] payload=[0x50,0x4b,0x03,0x04,0x05,0x06];string hash=Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();string archive=BaseModelTransitService.ArchivePath(projectPath,hash);
   Directory.CreateDirectory(Path.GetDirectoryName(archive)!);await File.WriteAllBytesAsync(archive,payload);
   await using(FileStream stream=await BaseModelTransitService.OpenArchiveAsync(projectPath,hash)){if(stream.Position!=0||stream.CanWrite||stream.Length!=payload.Length)throw new Exception("Archive serving must be read-only and rewound.");}
   // A hash shaped like a relative path must be refused. Rewriting the archive with different
   // bytes then makes its digest differ from the hash, so opening it must fail.
   Reject(()=>BaseModelTransitService.ArchivePath(projectPath,"../project.sqlite"));await File.WriteAllBytesAsync(archive,[1,2,3]);await RejectAsync(()=>BaseModelTransitService.OpenArchiveAsync(projectPath,hash));checks.Add("Fixed archive path, read-only serving and digest mismatch rejection");
   // The revision is one past the saved one, so preparation must fail before creating the reports
   // folder checked next.
   await RejectAsync(()=>BaseModelTransitService.DispatchAsync("prepare_base_model_transit",JsonSerializer.SerializeToElement(new{project_path=projectPath,scenario_id="IT",transit_input=valid,project_id=identity.ProjectId,revision=identity.Revision+1})));
   if(Directory.Exists(Path.Combine(projectPath,"reports","base-model-transit")))throw new Exception("Rejected project identity must not allocate artifacts.");
   JsonElement cancelled=await BaseModelTransitService.DispatchAsync("cancel_base_model_transit",JsonSerializer.SerializeToElement(new{projectPath,runId="absent"}));if(cancelled.GetProperty("cancelled").GetBoolean()||BaseModelTransitService.HasActiveOperations)throw new Exception("Cancelling an absent job changed active operation state.");
   // Compared with the snapshot taken at creation, to show the rejected preparation left the saved
   // model unchanged.
   BrasaRixProjectIdentity after=await BrasaRixProjectStore.InspectAsync(projectPath);if(after.ProjectId!=snapshot.ProjectId||after.Revision!=snapshot.Revision)throw new Exception("Preparing source inputs changed the saved model.");
   checks.Add("Rejected preparation is side-effect free and cancellation is idempotent");
   string outputFile=Path.Combine(output,"base-model-transit-check.json");await File.WriteAllTextAsync(outputFile,JsonSerializer.Serialize(new{ok=true,checks,isolated=true},new JsonSerializerOptions{WriteIndented=true}));
  }
  /// <summary>
  /// Any other exception propagates, and a call that returns normally is itself a failure.
  /// </summary>
  static void Reject(Action action){try{action();}catch(InvalidDataException){return;}throw new Exception("Invalid transit input was accepted.");}
  static async Task RejectAsync(Func<Task> action){try{await action();}catch(InvalidDataException){return;}throw new Exception("Invalid transit operation was accepted.");}
 }
}
