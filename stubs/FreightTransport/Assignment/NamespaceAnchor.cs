// Stand-in for the freight engine library's FreightTransport.Assignment namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace FreightTransport.Assignment;

internal static class NamespaceAnchor
{
}
