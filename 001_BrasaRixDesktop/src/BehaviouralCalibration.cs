using System.Text.Json;

namespace BrasaRix.Desktop {
 internal sealed record BehaviouralProjectGuard(string ProjectId,long Revision,string ProjectPath="");
 /// <summary>
 /// A tabular source is read only for its digest, so its evidence names the source by relative path,
 /// digest and format, together with the reviewed mapping and the profile it came from.
 /// </summary>
 internal sealed record BehaviouralCalibrationEvidence(JsonElement Evidence,string SourceFileSha256,string RelativePath,JsonElement? Mapping=null,JsonElement? MappingProfile=null)
 {
  public JsonElement Evidence { get; init; } = Evidence.ValueKind!=JsonValueKind.Undefined?Evidence:JsonSerializer.SerializeToElement(new{source=new{relativePath=RelativePath,sha256=SourceFileSha256,format=Path.GetExtension(RelativePath).TrimStart('.').ToLowerInvariant()},mapping=Mapping,mappingProfile=MappingProfile});
 }
 /// <summary>
 /// Mapping, Profile and Error are each optional; the record enforces no combination.
 /// </summary>
 internal sealed record DemandMappingProfileRead(JsonElement? Mapping,JsonElement? Profile,JsonElement? Error);
}
