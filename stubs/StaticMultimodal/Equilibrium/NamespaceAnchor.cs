// Stand-in for the static multimodal assignment engine library's StaticMultimodal.Equilibrium namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace StaticMultimodal.Equilibrium;

internal static class NamespaceAnchor
{
}
