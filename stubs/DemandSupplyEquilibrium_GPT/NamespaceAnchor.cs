// Stand-in for the demand-supply equilibrium engine library's DemandSupplyEquilibrium_GPT namespace: the program imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace DemandSupplyEquilibrium_GPT;

internal static class NamespaceAnchor
{
}
