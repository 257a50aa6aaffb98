// Stand-in for the DynamicAssignment engine: the store names these namespaces in using
// directives but calls nothing from them, so each holds only an empty marker type.
namespace DynamicAssignment.Akw
{
    public static class AkwNamespace { }
}

namespace DynamicAssignment.Kernels
{
    public static class KernelsNamespace { }
}
