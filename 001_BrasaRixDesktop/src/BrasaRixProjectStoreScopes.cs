using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace BrasaRix.Strategic
{
    /// <summary>Vertex budget shared across one geometry's coordinate recursion.</summary>
    internal struct VertexBudget { internal int vertices; }
}
namespace BrasaRix.Operations
{
    /// <summary>The road feature query a reader walks.</summary>
    internal struct RoadFeatureQuery { internal SqliteCommand command; }
}
namespace BrasaRix.DemandSupply
{
    /// <summary>The properties object a string array is read from.</summary>
    internal struct PropertiesScope { internal JsonElement properties; }
}
