using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// The steps of creating a project in an empty folder: the schema, the model collections, any
/// legacy visualization sidecars, the spatial index, automatic road capacities and the fields.
/// </summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>The current schema laid down in an open transaction; identity comes with the fields.</summary>
    private static class SchemaV1
    {
        internal static Task ApplyAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
            => WriteNewSchemaAsync(connection, transaction, "", "", cancellationToken);
    }

    /// <summary>Writes every model collection and top-level field; returns the collection names written.</summary>
    private static async Task<IReadOnlyList<string>> WriteModelAsync(SqliteConnection connection, SqliteTransaction transaction, string projectId, JsonElement model, CancellationToken cancellationToken)
    {
        if (model.ValueKind != JsonValueKind.Object) throw new ArgumentException("The project model must be a JSON object.");
        await ReplaceModelAsync(connection, transaction, model, null, false, true, CountModelEntities(model), static (_, _, _, _) => { }, cancellationToken);
        return model.EnumerateObject().Select(property => property.Name).Where(ModelCollections.ContainsKey).ToArray();
    }

    /// <summary>Files beside a legacy project that carried its map styling.</summary>
    private static class VisualizationSidecars
    {
        internal static IReadOnlyList<string> Paths(string directory)
            => Directory.Exists(directory) ? Directory.GetFiles(directory, "*.visualization.json").OrderBy(path => path, StringComparer.Ordinal).ToArray() : [];
    }

    /// <summary>Each sidecar becomes a project field named after its file; a sidecar larger than the model plus 64 MiB is refused.</summary>
    private static class LegacySidecarImporter
    {
        internal static async Task ImportAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<string> paths, IReadOnlyList<string> collections,
            long modelBytes, List<(string Key, string Value)> fields, CancellationToken cancellationToken)
        {
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (new FileInfo(path).Length > modelBytes + (64L << 20)) throw new InvalidDataException("A visualization sidecar exceeds the import budget.");
                var text = await File.ReadAllTextAsync(path, cancellationToken);
                using var document = JsonDocument.Parse(text);
                var name = Path.GetFileName(path)[..^".visualization.json".Length];
                if (!collections.Contains(name, StringComparer.Ordinal)) fields.Add(("visualization:" + name, document.RootElement.GetRawText()));
            }
        }
    }

    private static class SpatialIndexBuilder
    {
        internal static async Task RebuildAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            foreach (var (collection, kind) in ModelCollections)
                if (kind == "array") await RebuildSpatialCollectionAsync(connection, transaction, collection, cancellationToken);
            await RebuildCollectionStatisticsAsync(connection, transaction, cancellationToken);
        }
    }

    /// <summary>Links without their own capacity take the capacity of their link type.</summary>
    private static Task RefreshAutomaticRoadCapacitiesAsync(SqliteConnection connection)
    {
        ExecuteOnHandle(connection, """
            UPDATE links SET capa = (SELECT t.capa FROM ltyps AS t WHERE t.element_id = CAST(links.ltyp AS TEXT) AND t.capa IS NOT NULL)
            WHERE capa IS NULL AND EXISTS (SELECT 1 FROM ltyps AS t WHERE t.element_id = CAST(links.ltyp AS TEXT) AND t.capa IS NOT NULL);
            """);
        return Task.CompletedTask;
    }

    /// <summary>project_id, name and revision set the project state; every other key is a project field.</summary>
    private static Task WriteFieldsAsync(SqliteConnection connection, List<(string Key, string Value)> fields, CancellationToken cancellationToken)
    {
        foreach (var (key, value) in fields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            switch (key)
            {
                case "project_id": ExecuteOnHandle(connection, "UPDATE project_state SET project_id=?1 WHERE singleton=1;", value); break;
                case "name": ExecuteOnHandle(connection, "UPDATE project_state SET name=?1 WHERE singleton=1;", value); break;
                case "revision": ExecuteOnHandle(connection, "UPDATE project_state SET revision=?1 WHERE singleton=1;", long.Parse(value, CultureInfo.InvariantCulture)); break;
                default:
                    ExecuteOnHandle(connection, "INSERT INTO project_fields(name,ordinal,json) VALUES(?1,(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),?2) ON CONFLICT(name) DO UPDATE SET json=excluded.json;", key, value);
                    break;
            }
        }
        return Task.CompletedTask;
    }
}
