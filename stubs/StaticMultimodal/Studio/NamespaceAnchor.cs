// Stand-in for the static multimodal assignment engine library's StaticMultimodal.Studio namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace StaticMultimodal.Studio;

internal static class NamespaceAnchor
{
}
