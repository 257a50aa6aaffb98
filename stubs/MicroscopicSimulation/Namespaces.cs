// Stand-in for the MicroscopicSimulation engine: the store names these namespaces in using
// directives but calls nothing from them, so each holds only an empty marker type.
namespace MicroscopicSimulation.Animation { public static class AnimationNamespace { } }
namespace MicroscopicSimulation.Application { public static class ApplicationNamespace { } }
namespace MicroscopicSimulation.MapData { public static class MapDataNamespace { } }
namespace MicroscopicSimulation.Operations { public static class OperationsNamespace { } }
namespace MicroscopicSimulation.Parallel { public static class ParallelNamespace { } }
