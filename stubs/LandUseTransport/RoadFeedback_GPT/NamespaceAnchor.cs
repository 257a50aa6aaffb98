// Stand-in for the land-use/transport engine library's LandUseTransport.RoadFeedback_GPT namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace LandUseTransport.RoadFeedback_GPT;

internal static class NamespaceAnchor
{
}
