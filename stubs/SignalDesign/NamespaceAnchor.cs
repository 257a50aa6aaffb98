// Stand-in for the signal design engine library's SignalDesign namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace SignalDesign;

internal static class NamespaceAnchor
{
}
