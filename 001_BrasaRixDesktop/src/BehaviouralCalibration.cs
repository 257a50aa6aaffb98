using System.Text.Json;

namespace BrasaRix.Desktop {
 internal sealed record BehaviouralProjectGuard(string ProjectId,long Revision,string ProjectPath="");
 internal sealed record BehaviouralCalibrationEvidence(JsonElement Evidence,string SourceFileSha256,string RelativePath);
 /// <summary>
 /// Mapping, Profile and Error are each optional; the record enforces no combination.
 /// </summary>
 internal sealed record DemandMappingProfileRead(JsonElement? Mapping,JsonElement? Profile,JsonElement? Error);
}
