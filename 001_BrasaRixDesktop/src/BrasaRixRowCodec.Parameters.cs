using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>The promoted row columns as one reusable set of insert parameters.</summary>
internal static partial class BrasaRixRowCodec
{
    /// <summary>The codec columns in insert order: layout, search text, promoted fields, geometry.</summary>
    internal static string ColumnNames =>
        "field_layout, search_text, " + string.Join(", ", Fields.Select(static name => $"\"{name}\"")) + ", geometry";

    internal static string ParameterNames =>
        "$field_layout, $search_text, " + string.Join(", ", Fields.Select(static name => "$field_" + name)) + ", $geometry";

    /// <summary>Adds the codec parameters to the command, in the order of <see cref="ColumnNames"/>, then the command's $json.</summary>
    internal static SqliteParameter[] CreateParameters(SqliteCommand command, SqliteType numericType)
    {
        var parameters = new List<SqliteParameter>
        {
            command.Parameters.Add("$field_layout", SqliteType.Text),
            command.Parameters.Add("$search_text", SqliteType.Text)
        };
        // Promoted values keep their own storage class; the numeric type is only the declared hint.
        foreach (var name in Fields) { var parameter = command.Parameters.Add("$field_" + name, numericType); parameter.SqliteType = default; parameters.Add(parameter); }
        parameters.Add(command.Parameters.Add("$geometry", SqliteType.Blob));
        // The row's own json parameter follows, so the residual payload replaces the raw text.
        if (command.Parameters.Contains("$json")) parameters.Add(command.Parameters["$json"]);
        return parameters.ToArray();
    }

    /// <summary>Splits one entity and binds its layout, search text, promoted values and geometry.</summary>
    internal static void Write(SqliteParameter[] parameters, JsonElement entity, string collection)
    {
        var row = Split(entity);
        parameters[0].Value = row.Layout;
        parameters[1].Value = row.SearchText;
        for (var field = 0; field < row.Values.Length; field++) parameters[field + 2].Value = row.Values[field];
        parameters[Fields.Length + 2].Value = (object?)row.Geometry ?? DBNull.Value;
        if (parameters.Length > Fields.Length + 3) parameters[^1].Value = row.Json;
    }
}

internal static partial class BrasaRixRowCodec
{
    /// <summary>Restores a row that has no geometry column.</summary>
    internal static string Restore(string json, string layout, string values) => Restore(json, layout, values, null);
}

internal static partial class BrasaRixRowCodec
{
    internal sealed partial record Row
    {
        /// <summary>The promoted field names followed by "id".</summary>
        internal List<string> Fields => [.. BrasaRixRowCodec.Fields, "id"];

        /// <summary>The promoted values in field order, then the element id read from the row JSON.</summary>
        internal object[] Cells => [.. Values, ElementId() ?? (object)DBNull.Value];

        private string? ElementId()
        {
            var node = JsonNode.Parse(Json);
            return (node?["properties"]?["id"] ?? node?["id"])?.ToString();
        }
    }
}
