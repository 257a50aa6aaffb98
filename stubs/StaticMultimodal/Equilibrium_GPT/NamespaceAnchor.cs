// Stand-in for the static multimodal assignment engine library's StaticMultimodal.Equilibrium_GPT namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace StaticMultimodal.Equilibrium_GPT;

internal static class NamespaceAnchor
{
}
