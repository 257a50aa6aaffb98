// Stand-in for the base-model numerics engine library's BaseModelNumerics_GPT namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace BaseModelNumerics_GPT;

internal static class NamespaceAnchor
{
}
