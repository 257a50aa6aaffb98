/*
 * Returns a detached copy of the shared catalog JSON in Data.
 */
using System.Text.Json;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.AssignmentContract_GPT;

internal static partial class AssignmentOptionCatalog_GPT
{
    /// <summary>
    /// Clone keeps the result usable after any JsonDocument behind Data is disposed.
    /// </summary>
    internal static JsonElement Catalog_GPT() => Data.Clone();
}
