// The program's BrasaRix.Result namespace: AdministrativeAreaCache and ActivityDemandWorkflowTests import it and
// call no member of it, so this file only declares the namespace.
namespace BrasaRix.Result;

internal static class NamespaceAnchor
{
}
