// The program's namespaces that pieces of the project store import while calling no member of
// them (BrasaRix.Core, .ActionModel, .DataManagement, .Network, .Simulation, .Spatial,
// .Visualization, .Models, .DynamicTraffic, .Land, .Workbench and BrasaRix.Desktop.Transit, .Common); this
// file only declares them.
namespace BrasaRix.Core { internal static class NamespaceAnchor { } }
namespace BrasaRix.ActionModel { internal static class NamespaceAnchor { } }
namespace BrasaRix.DataManagement { internal static class NamespaceAnchor { } }
namespace BrasaRix.Network { internal static class NamespaceAnchor { } }
namespace BrasaRix.Simulation { internal static class NamespaceAnchor { } }
namespace BrasaRix.Spatial { internal static class NamespaceAnchor { } }
namespace BrasaRix.Visualization { internal static class NamespaceAnchor { } }
namespace BrasaRix.Models { internal static class NamespaceAnchor { } }
namespace BrasaRix.DynamicTraffic { internal static class NamespaceAnchor { } }
namespace BrasaRix.Land { internal static class NamespaceAnchor { } }
namespace BrasaRix.Desktop.Transit { internal static class NamespaceAnchor { } }
namespace BrasaRix.Desktop.Common { internal static class NamespaceAnchor { } }
namespace BrasaRix.Workbench { internal static class NamespaceAnchor { } }
