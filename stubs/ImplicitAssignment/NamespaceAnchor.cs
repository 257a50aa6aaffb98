// Stand-in for the implicit assignment engine library's ImplicitAssignment namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace ImplicitAssignment;

internal static class NamespaceAnchor
{
}
