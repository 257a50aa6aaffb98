// Stand-in for the base-model numerics engine library's BaseModelNumerics namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace BaseModelNumerics;

internal static class NamespaceAnchor
{
}
