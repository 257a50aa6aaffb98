// Stand-in for the land-use/transport engine library's LandUseTransport.RoadFeedback namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace LandUseTransport.RoadFeedback;

internal static class NamespaceAnchor
{
}
