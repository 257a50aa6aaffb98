// Stand-in for the freight engine library's FreightTransport.Equilibrium_GPT namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace FreightTransport.Equilibrium_GPT;

internal static class NamespaceAnchor
{
}
