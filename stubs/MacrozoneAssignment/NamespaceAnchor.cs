// Stand-in for the macrozone assignment engine library's MacrozoneAssignment namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace MacrozoneAssignment;

internal static class NamespaceAnchor
{
}
