// Stand-in for the parking design engine library's ParkingDesign namespace: the project store imports this namespace and
// calls no member of it, so the stand-in only declares the namespace.
namespace ParkingDesign;

internal static class NamespaceAnchor
{
}
