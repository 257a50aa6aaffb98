// Stand-in for the static multimodal equilibrium engine: the zone-to-stop access record its
// frequency-based transit graph reads.
namespace StaticMultimodal.Equilibrium_GPT;

/// <summary>
/// Walking access from a zone to a stop and egress from the stop back to the zone, in seconds. An
/// infinite time means the stop cannot be reached that way.
/// </summary>
public sealed record TransitAccess_GPT(string Zone, string Stop, double AccessSeconds, double EgressSeconds);
