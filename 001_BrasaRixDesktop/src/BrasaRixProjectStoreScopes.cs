using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace BrasaRix.Strategic
{
    /// <summary>Vertex budget shared across one geometry's coordinate recursion.</summary>
    internal struct bim { internal int vertices; }
}
namespace BrasaRix.Operations
{
    /// <summary>The road feature query a reader walks.</summary>
    internal struct bhx { internal SqliteCommand q; }
}
namespace BrasaRix.DemandSupply
{
    /// <summary>The properties object a string array is read from.</summary>
    internal struct bic { internal JsonElement p; }
}
