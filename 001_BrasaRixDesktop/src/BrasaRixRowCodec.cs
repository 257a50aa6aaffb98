/*
 * Maps one GeoJSON-style feature to a SQLite row and back. Split derives a Row from a full
 * feature: the JSON with geometry and promoted scalars removed, a layout object recording where
 * each promoted scalar came from and its JSON kind, a binary geometry blob, lowercase search text,
 * and one column value per Fields entry. CreateFeatureRow builds the same kind of Row from
 * metadata JSON plus a dictionary of promoted values. Register installs the brasarix_row SQL
 * function and JsonExpression emits a call to it whose argument order matches Fields, so a query
 * rebuilds the full JSON through Restore. The geometry blob is a tree of JsonValueKind-tagged
 * tokens after a magic number; DecodeGeometry rebuilds it as JSON, and DecodeRenderGeometry
 * extracts only point and line coordinates.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

// Store exactly one GeoJSON feature per SQLite row.  Promoted fields are native
// columns, geometry is a compact binary encoding, and the remaining attributes stay
// in the row's JSON.  Reconstruction restores the promoted values in place.
internal static partial class BrasaRixRowCodec
{
    internal sealed partial record Row(
        string Json,
        string Layout,
        byte[]? Geometry,
        string SearchText,
        object[] Values);

    /// <summary>
    /// Every blob written here starts with this Int32, and each decoder rejects input whose first
    /// four bytes differ.
    /// </summary>
    private const int BinaryMagic = 826757965;
    /// <summary>
    /// Nesting limit shared by Write, Read and Skip; Split(JsonElement) also caps nested attribute
    /// parsing at one less than this.
    /// </summary>
    private const int MaxGeometryDepth = 64;

    // Promoted columns are a bounded subset; all other properties remain in JSON.
    internal static readonly string[] Fields =
    [
        "name", "ltyp", "ttyp", "tail", "head", "leng", "nlan", "sped", "capa",
        "lon", "lat", "node", "orig", "dest", "flow", "area", "hway", "vcap",
        "scap"
    ];

    /// <summary>
    /// Yields a column-list fragment such as `field_layout TEXT NOT NULL, search_text TEXT NOT
    /// NULL, "name" ANY, "ltyp" ANY, ..., geometry BLOB`, with one quoted ANY column per Fields
    /// entry in Fields order.
    /// </summary>
    internal static string ColumnDefinitions =>
        "field_layout TEXT NOT NULL, search_text TEXT NOT NULL, " +
        string.Join(", ", Fields.Select(static name => $"\"{name}\" ANY")) +
        ", geometry BLOB";

    /// <summary>
    /// Text path: the whole document becomes nodes and SplitCore encodes geometry from its node; a
    /// literal `null` document gives a null root, which SplitCore turns into JSON `null` with every
    /// column DBNull.
    /// </summary>
    internal static Row Split(string json) =>
        SplitCore(JsonNode.Parse(json)!, null);

    /// <summary>
    /// Element path for an already parsed feature, which encodes geometry directly from the element
    /// instead of first building nodes for it.
    /// </summary>
    internal static Row Split(JsonElement source)
    {
        // Non-objects, objects without a geometry member, and objects that have a shape member all
        // go through the text path instead.
        if (source.ValueKind != JsonValueKind.Object ||
            !source.TryGetProperty("geometry", out var geometry) ||
            source.TryGetProperty("shape", out _))
            return Split(source.GetRawText());
        // Geometry gets a null placeholder so SplitCore still finds the key, while the real
        // geometry is passed separately as an element.
        var root = new JsonObject();
        foreach (var property in source.EnumerateObject())
        {
            // Nested values sit one level below the root, so their parse depth is capped at
            // MaxGeometryDepth - 1; scalars are wrapped directly without reparsing.
            if (property.Name == "geometry")
                root.Add(property.Name, null);
            else
                root.Add(property.Name,
                    property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                        ? JsonNode.Parse(property.Value.GetRawText(),
                            documentOptions: new JsonDocumentOptions { MaxDepth = MaxGeometryDepth - 1 })
                        : JsonValue.Create(property.Value));
        }
        // Supplying the geometry element makes SplitCore encode it starting at depth 1, matching
        // its position under the root.
        return SplitCore(root, geometry);
    }

    /// <summary>
    /// Splits a node tree into a Row: it temporarily detaches promoted scalars so the serialized
    /// JSON omits them, then reattaches them for the search text.
    /// </summary>
    private static Row SplitCore(JsonNode root, JsonElement? sourceGeometry)
    {
        // Becomes the layout: one entry per promoted scalar, shaped [fromProperties, kind,
        // rawNumberOrNull].
        var attributes = new JsonObject();
        // Detached members remembered with their owning object so they can be put back after
        // serialization.
        var restorations = new List<(JsonObject Owner, string Field, JsonNode? Original)>();
        byte[]? geometry = null;
        // One slot per Fields entry; fields absent from the feature stay DBNull.
        var values = Fields.Select(_ => (object)DBNull.Value).ToArray();
        if (root is JsonObject entity)
        {
            if (entity.TryGetPropertyValue("geometry", out var topLevelGeometry))
            {
                // With an element supplied, the null placeholder node is ignored and the element
                // is encoded at depth 1; otherwise the node itself is encoded from depth 0.
                geometry = sourceGeometry is null ? EncodeGeometry(topLevelGeometry)
                    : EncodeGeometry(sourceGeometry.Value, 1);
                // Geometry is removed and never reattached, so neither the stored JSON nor the
                // search text contains it.
                entity.Remove("geometry");
            }
            // A field held by the `properties` object is promoted from there,
            // otherwise from the top level.
            for (var field = 0; field < Fields.Length; field++)
            {
                var name = Fields[field];
                // A properties member holding JSON null counts as absent here, so a top-level
                // member of the same name is promoted instead if one exists.
                var properties = entity["properties"] as JsonObject;
                var container = properties?[name] is not null ? properties : entity;
                if (!container.TryGetPropertyValue(name, out var value)) continue;
                // Objects and arrays are copied into the column as JSON text but stay in the row
                // JSON with no layout entry, so Restore leaves them as stored and ignores the
                // column.
                if (value is JsonObject or JsonArray)
                {
                    values[field] = value.ToJsonString();
                    continue;
                }
                // The layout records which object produced the column so that the
                // value is restored into the same object.
                using var original = JsonDocument.Parse(value?.ToJsonString() ?? "null");
                // Only non-integer numbers whose double value is not finite are rejected; integers
                // that fit Int64 never reach the double check.
                if (original.RootElement.ValueKind == JsonValueKind.Number &&
                    !original.RootElement.TryGetInt64(out _) &&
                    !double.IsFinite(original.RootElement.GetDouble()))
                    throw new InvalidDataException(
                        $"Field '{name}' exceeds the finite native numeric range. " +
                        "The source project has not been migrated.");
                // For example "abc" stays a string, 42 becomes Int64 42, 2.5 becomes Double 2.5,
                // true becomes 1, false becomes 0 and null becomes DBNull.
                values[field] = original.RootElement.ValueKind switch
                {
                    JsonValueKind.String => original.RootElement.GetString()!,
                    JsonValueKind.Number => original.RootElement.TryGetInt64(out var integer)
                        ? (object)integer : original.RootElement.GetDouble(),
                    JsonValueKind.True => 1L,
                    JsonValueKind.False => 0L,
                    _ => DBNull.Value
                };
                // For example top-level "sped": 50 gives [0, 4, "50"] because Number is 4 in
                // JsonValueKind, and a string under properties gives [1, 3, null].
                attributes[name] = new JsonArray(
                    container == properties ? 1 : 0,
                    (int)original.RootElement.ValueKind,
                    // SQLite's INTEGER and REAL are storage classes, not JSON kinds.
                    // Preserve the source token for numbers so lexical variants such as
                    // 1, 1.0, and 1e0 do not collapse.
                    original.RootElement.ValueKind == JsonValueKind.Number
                        ? original.RootElement.GetRawText() : null);
                restorations.Add((container, name, value));
                // Removing the member means the serialized JSON carries only the column copy of
                // this value.
                container.Remove(name);
            }
        }

        // Serialized while promoted scalars and geometry are detached.
        var json = root?.ToJsonString() ?? "null";
        var layout = attributes.ToJsonString();

        // Reattaching through the indexer appends each member at the end of its object, so the
        // search text lists promoted fields after the other members.
        foreach (var (owner, name, value) in restorations)
            owner[name] = value;
        // The search text covers every remaining member, including promoted values, but not
        // geometry.
        var searchText = BuildSearchText(root);
        return new Row(json, layout, geometry, searchText, values);
    }

    /// <summary>
    /// Builds a Row without parsing a feature: metadataJson is stored as the row JSON unchanged,
    /// and every supplied field is treated as coming from the properties object.
    /// </summary>
    internal static Row CreateFeatureRow(
        string metadataJson,
        IReadOnlyDictionary<string, object?> promotedProperties,
        byte[]? geometry)
    {
        using var stream = new MemoryStream(256);
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        var values = Fields.Select(_ => (object)DBNull.Value).ToArray();
        // The search text starts with metadataJson's raw text rather than the walked form
        // BuildSearchText produces.
        var searchText = new StringBuilder(metadataJson);
        for (var field = 0; field < Fields.Length; field++)
        {
            var name = Fields[field];
            // Missing keys get neither a layout entry nor a column value.
            if (!promotedProperties.TryGetValue(name, out var value))
                continue;
            // Any other type, such as a DateTime, is recorded as a String kind.
            var kind = value switch
            {
                null => JsonValueKind.Null,
                string => JsonValueKind.String,
                bool boolean => boolean ? JsonValueKind.True : JsonValueKind.False,
                byte or sbyte or short or ushort or int or uint or long
                    or ulong or float or double or decimal => JsonValueKind.Number,
                _ => JsonValueKind.String,
            };
            // A ulong above long.MaxValue falls through to the last arm and is stored as text even
            // though its recorded kind is Number.
            object columnValue = value switch
            {
                null => DBNull.Value,
                bool boolean => boolean ? 1L : 0L,
                byte or sbyte or short or ushort or int or uint or long
                    => Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture),
                ulong unsigned when unsigned <= long.MaxValue
                    => (long)unsigned,
                float or double or decimal
                    => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            };
            values[field] = columnValue;
            // The column's invariant text, for example 2.5 giving "2.5", is kept as the raw
            // number, so RestoreNumber later finds it equal to the column and returns it.
            var numberText = kind == JsonValueKind.Number
                ? Convert.ToString(columnValue, System.Globalization.CultureInfo.InvariantCulture)
                : null;
            // Each entry is [1, kind, numberText], where 1 selects the properties object, so
            // Restore needs metadataJson to hold a properties object whenever any field is
            // promoted.
            writer.WriteStartArray(name);
            writer.WriteNumberValue(1);
            writer.WriteNumberValue((int)kind);
            if (numberText is null) writer.WriteNullValue();
            else writer.WriteStringValue(numberText);
            writer.WriteEndArray();
            // Appends a name line and a value line per field; a null value contributes an empty
            // line.
            searchText.Append('\n').Append(name).Append('\n')
                .Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
        writer.WriteEndObject();
        // Utf8JsonWriter buffers internally, so it must be flushed before the stream's bytes are
        // read.
        writer.Flush();
        // GetBuffer avoids a copy, but its array can be longer than the data, so only Length bytes
        // are decoded.
        return new Row(
            metadataJson,
            Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length)),
            geometry,
            searchText.ToString().ToLowerInvariant(),
            values);
    }

    /// <summary>
    /// Writes by hand the token layout Write produces for {"type":"Point","coordinates":[lon,lat]},
    /// with both numbers stored as exact doubles.
    /// </summary>
    internal static byte[] EncodePointGeometry(double longitude, double latitude)
    {
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block so all bytes reach the stream before
        // ToArray; leaveOpen keeps the stream usable.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(BinaryMagic);
            writer.Write((byte)JsonValueKind.Object);
            writer.Write(2);
            // Property names carry no kind byte and use BinaryWriter's length-prefixed UTF-8
            // string form, as in Write.
            writer.Write("type");
            writer.Write((byte)JsonValueKind.String);
            writer.Write("Point");
            writer.Write("coordinates");
            writer.Write((byte)JsonValueKind.Array);
            writer.Write(2);
            WriteExactNumber(writer, longitude);
            WriteExactNumber(writer, latitude);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// A LineString is written as an object with type and coordinates, the latter an array of
    /// two-number arrays.
    /// </summary>
    internal static byte[] EncodeLineStringGeometry(
        IReadOnlyList<(double Longitude, double Latitude)> coordinates) =>
        EncodeSimpleGeometry("LineString", coordinates);

    /// <summary>
    /// Shared writer for simple geometries; the layout must stay readable by Read and
    /// DecodeRenderGeometry.
    /// </summary>
    private static byte[] EncodeSimpleGeometry(
        string type,
        IReadOnlyList<(double Longitude, double Latitude)> coordinates)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(BinaryMagic);
            writer.Write((byte)JsonValueKind.Object);
            writer.Write(2);
            writer.Write("type");
            writer.Write((byte)JsonValueKind.String);
            writer.Write(type);
            writer.Write("coordinates");
            writer.Write((byte)JsonValueKind.Array);
            // The Point branch reads coordinates[0], so it needs at least one entry and ignores
            // any others.
            if (type == "Point")
            {
                writer.Write(2);
                WriteExactNumber(writer, coordinates[0].Longitude);
                WriteExactNumber(writer, coordinates[0].Latitude);
            }
            else
            {
                // Writes the pair count, then each pair as its own two-item array; an empty list
                // writes a count of 0 and nothing else.
                writer.Write(coordinates.Count);
                foreach (var coordinate in coordinates)
                {
                    writer.Write((byte)JsonValueKind.Array);
                    writer.Write(2);
                    WriteExactNumber(writer, coordinate.Longitude);
                    WriteExactNumber(writer, coordinate.Latitude);
                }
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a number token in exact form: kind byte, true flag, then the 8-byte double.
    /// </summary>
    private static void WriteExactNumber(BinaryWriter writer, double value)
    {
        // NaN and infinities are refused because no exact JSON text exists for them.
        if (!double.IsFinite(value))
            throw new InvalidDataException("Geometry coordinates must be finite.");
        writer.Write((byte)JsonValueKind.Number);
        writer.Write(true);
        writer.Write(value);
    }

    /// <summary>
    /// Rebuilds a feature's JSON from the stored JSON, layout, column values serialized as a JSON
    /// object, and optional geometry blob.
    /// </summary>
    internal static string Restore(
        string json, string layoutJson, string valuesJson, byte[]? geometry)
    {
        // Non-object documents are returned unchanged and the layout is not consulted.
        if (JsonNode.Parse(json) is not JsonObject root) return json;

        var layout = JsonNode.Parse(layoutJson)!.AsObject();
        var valueContainer = JsonNode.Parse(valuesJson)!.AsObject();
        foreach (var entry in layout)
        {
            var layoutEntry = entry.Value!.AsArray();
            // Layout slot 0 picks the owning object; 1 means properties, which must then exist.
            var container = layoutEntry[0]!.GetValue<int>() == 1
                ? root["properties"]!.AsObject() : root;
            var valueKind = (JsonValueKind)layoutEntry[1]!.GetValue<int>();
            // Booleans come from the column integer, so 0 under a True entry restores as false;
            // Null entries restore as null whatever the column holds; strings take the column
            // value as is.
            container[entry.Key] = valueKind is
                    JsonValueKind.True or JsonValueKind.False
                ? JsonValue.Create(
                    valueContainer[entry.Key]!.GetValue<long>() != 0)
                : valueKind == JsonValueKind.Number
                    ? RestoreNumber(
                        layoutEntry[2]!.GetValue<string>(),
                        valueContainer[entry.Key])
                : valueKind == JsonValueKind.Null
                    ? null
                    : valueContainer[entry.Key]?.DeepClone();
        }
        // Geometry is appended after all other members; a null blob, as JsonExpression passes when
        // geometry is excluded, leaves no geometry member.
        if (geometry is not null) root["geometry"] = DecodeGeometry(geometry);
        return root.ToJsonString();
    }

    /// <summary>
    /// Chooses between the numeral recorded at split time and the current column value.
    /// </summary>
    private static JsonNode? RestoreNumber(string original, JsonNode? value)
    {
        // For example, original "1e0" normalizes to "1"; if the column still serializes as 1,
        // "1e0" is returned, and if it holds 2, the result is 2.
        using var originalDocument = JsonDocument.Parse(original);
        using var valueDocument = JsonDocument.Parse(value?.ToJsonString() ?? "null");
        // The source numeral is kept only while the column still holds the same
        // Int64 or Double value; otherwise the column's value wins.
        var normalized = originalDocument.RootElement.TryGetInt64(out var integer)
            ? JsonSerializer.Serialize(integer)
            : JsonSerializer.Serialize(originalDocument.RootElement.GetDouble());
        using var normalizedDocument = JsonDocument.Parse(normalized);
        // A null column serializes as null, which never equals a normalized number, so JSON null
        // is returned then.
        return JsonElement.DeepEquals(
            normalizedDocument.RootElement, valueDocument.RootElement)
            ? JsonNode.Parse(original)
            : value?.DeepClone();
    }

    /// <summary>
    /// Flattens JSON text into one line per property name and scalar, lowercased invariantly;
    /// strings are unescaped and other scalars keep their raw text.
    /// </summary>
    internal static string BuildSearchText(string attributes)
    {
        using var document = JsonDocument.Parse(attributes);
        var builder = new StringBuilder();
        Append(document.RootElement);
        return builder.ToString().ToLowerInvariant();

        // Recurses through objects and arrays; array items add no index lines, only their
        // contents.
        void Append(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in value.EnumerateObject())
                    {
                        builder.AppendLine(property.Name);
                        Append(property.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray()) Append(item);
                    break;
                case JsonValueKind.String:
                    builder.AppendLine(value.GetString());
                    break;
                default:
                    builder.AppendLine(value.GetRawText());
                    break;
            }
        }
    }

    /// <summary>
    /// Node version of the same flattening, used by SplitCore on the feature after geometry has
    /// been removed.
    /// </summary>
    private static string BuildSearchText(JsonNode? root)
    {
        var builder = new StringBuilder();
        Append(root);
        return builder.ToString().ToLowerInvariant();

        void Append(JsonNode? value)
        {
            switch (value)
            {
                case JsonObject obj:
                    foreach (var property in obj)
                    {
                        builder.AppendLine(property.Key);
                        Append(property.Value);
                    }
                    break;
                case JsonArray list:
                    foreach (var item in list) Append(item);
                    break;
                case JsonValue scalar:
                    // Strings are unescaped; numbers, booleans and other scalars use their JSON
                    // text.
                    builder.AppendLine(scalar.GetValueKind() == JsonValueKind.String
                        ? scalar.GetValue<string>()
                        : scalar.ToJsonString());
                    break;
                default:
                    // A null node, whether the root or a member value, is written as the word
                    // null.
                    builder.AppendLine("null");
                    break;
            }
        }
    }

    /// <summary>
    /// Adds brasarix_row to this connection as a deterministic function, so it must be registered
    /// on each connection before any query built by JsonExpression runs.
    /// </summary>
    internal static void Register(SqliteConnection connection)
    {
        // Only the fixed columns allowed by JsonExpression participate in reconstruction.
        connection.CreateFunction<string>(
            "brasarix_row",
            (object?[] arguments) =>
            {
                var values = new JsonObject();
                for (var field = 0; field < Fields.Length; field++)
                {
                    // Arguments 0 to 2 are json, field_layout and geometry; field columns follow
                    // in Fields order, matching JsonExpression.
                    var value = arguments[field + 3];
                    // SQL NULL becomes JSON null; other column values are serialized by their
                    // runtime type, for example Int64 as a number and text as a string.
                    values[Fields[field]] = value is null or DBNull
                        ? null
                        : JsonSerializer.SerializeToNode(value);
                }
                // A missing json or layout argument raises InvalidDataException rather than
                // yielding a partial row.
                return Restore(
                    arguments[0] as string ?? throw new InvalidDataException("Canonical row metadata is missing."),
                    arguments[1] as string ?? throw new InvalidDataException("Canonical row metadata is missing."),
                    values.ToJsonString(), arguments[2] as byte[]);
            },
            isDeterministic: true);
    }

    /// <summary>
    /// For alias "f" this gives brasarix_row(f.json,f.field_layout,f.geometry,f."name",...), with
    /// geometry replaced by NULL when includeGeometry is false.
    /// </summary>
    internal static string JsonExpression(string alias = "", bool includeGeometry = true)
    {
        var prefix = alias.Length == 0 ? "" : alias + ".";
        var values = string.Join(",", Fields.Select(field => $"{prefix}\"{field}\""));
        return $"brasarix_row({prefix}json,{prefix}field_layout,{(includeGeometry ? prefix + "geometry" : "NULL")},{values})";
    }

    /// <summary>
    /// Encodes a node by serializing it to text and reparsing it, starting at depth 0.
    /// </summary>
    internal static byte[] EncodeGeometry(JsonNode? geometry)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(BinaryMagic);
            // A null node becomes the text null, so the blob holds the magic number and a single
            // Null token.
            using var document = JsonDocument.Parse(geometry?.ToJsonString() ?? "null");
            Write(document.RootElement, writer);
        }
        return stream.ToArray();
    }

    internal static byte[] EncodeGeometry(JsonElement geometry) =>
        EncodeGeometry(geometry, 0);

    /// <summary>
    /// initialDepth lets a geometry nested in a feature count its parent's level against the depth
    /// limit.
    /// </summary>
    private static byte[] EncodeGeometry(JsonElement geometry, int initialDepth)
    {
        // A default JsonElement has kind Undefined and cannot be written.
        if (geometry.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException("Undefined JSON cannot be encoded as geometry.");
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(BinaryMagic);
            Write(geometry, writer, initialDepth);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes one token: a kind byte, then an Int32 count and children for containers, a string for
    /// strings, and a flagged payload for numbers; true, false and null are the kind byte alone.
    /// </summary>
    private static void Write(JsonElement value, BinaryWriter writer, int depth = 0)
    {
        // Only containers at depth 64 or deeper are refused; scalars at that depth are still
        // written.
        if (depth >= MaxGeometryDepth
            && value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            throw new JsonException("Canonical geometry exceeds the JSON depth limit.");
        writer.Write((byte)value.ValueKind);
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // The object is enumerated once for the count and again for the members.
                writer.Write(value.EnumerateObject().Count());
                foreach (var property in value.EnumerateObject())
                {
                    writer.Write(property.Name);
                    Write(property.Value, writer, depth + 1);
                }
                break;
            case JsonValueKind.Array:
                writer.Write(value.GetArrayLength());
                foreach (var item in value.EnumerateArray()) Write(item, writer, depth + 1);
                break;
            case JsonValueKind.String:
                writer.Write(value.GetString()!);
                break;
            case JsonValueKind.Number:
                // A number is exact when its raw text equals the round-trip form of its double,
                // for example 1.5; 1.50 is not, so its text is stored and later reparsed
                // unchanged.
                var number = value.GetDouble();
                var exact = double.IsFinite(number) &&
                    value.GetRawText() == number.ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture);
                writer.Write(exact);
                if (exact) writer.Write(number); else writer.Write(value.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Consumes one kind byte and throws unless it matches.
    /// </summary>
    private static void RequireKind(BinaryReader reader, JsonValueKind expected)
    {
        if (reader.ReadByte() != (byte)expected)
            throw new InvalidDataException($"Expected {expected} in canonical render geometry.");
    }

    /// <summary>
    /// Rebuilds the JSON node tree from a blob; a Null root yields a null node.
    /// </summary>
    internal static JsonNode? DecodeGeometry(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadInt32() != BinaryMagic)
            throw new InvalidDataException("Unsupported canonical geometry encoding.");
        var value = Read(reader, 0);
        // Bytes left over after the root token mean the blob is malformed.
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Trailing canonical geometry data.");
        return value;
    }

    /// <summary>
    /// Extracts drawable coordinates without building JSON nodes: a point for Point, one line for
    /// LineString, and several lines for MultiLineString.
    /// </summary>
    internal static RenderGeometry DecodeRenderGeometry(byte[] bytes)
    {
        // The type is read in a separate pass so coordinates can be interpreted whichever order
        // the two members were written in.
        var type = ReadRenderType(bytes);
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadInt32() != BinaryMagic ||
            reader.ReadByte() != (byte)JsonValueKind.Object)
            throw new InvalidDataException("Unsupported canonical render geometry encoding.");
        var properties = ReadContainerCount(reader);
        (double Longitude, double Latitude)? point = null;
        var lines = new List<(double Longitude, double Latitude)[]>();
        for (var property = 0; property < properties; property++)
        {
            // Members other than coordinates, including type, are skipped at depth 1.
            if (reader.ReadString() != "coordinates")
            {
                Skip(reader, 1);
                continue;
            }

            switch (type)
            {
                case "Point":
                    point = ReadCoordinate(reader);
                    break;
                case "LineString":
                    lines.Add(ReadCoordinateArray(reader));
                    break;
                case "MultiLineString":
                    RequireKind(reader, JsonValueKind.Array);
                    var lineCount = ReadContainerCount(reader);
                    for (var line = 0; line < lineCount; line++)
                        lines.Add(ReadCoordinateArray(reader));
                    break;
                // Any other type leaves point null and the line list empty.
                default:
                    Skip(reader, 1);
                    break;
            }
        }
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Trailing canonical render geometry data.");
        return new RenderGeometry(type, point, lines);
    }

    /// <summary>
    /// First pass: walks the root object to find its type string and checks there is no trailing
    /// data.
    /// </summary>
    private static string ReadRenderType(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadInt32() != BinaryMagic ||
            reader.ReadByte() != (byte)JsonValueKind.Object)
            throw new InvalidDataException("Unsupported canonical render geometry encoding.");
        var properties = ReadContainerCount(reader);
        // Stays empty when the root has no type member; if type appears more than once, the last
        // one wins.
        var type = "";
        for (var property = 0; property < properties; property++)
        {
            if (reader.ReadString() == "type")
            {
                // A type member whose value is not a string throws.
                RequireKind(reader, JsonValueKind.String);
                type = reader.ReadString();
            }
            else Skip(reader, 1);
        }
        if (stream.Position != stream.Length)
            throw new InvalidDataException("Trailing canonical render geometry data.");
        return type;
    }

    /// <summary>
    /// Reads one position array, needing at least two numbers; any further values, such as a third
    /// coordinate, are skipped.
    /// </summary>
    private static (double Longitude, double Latitude) ReadCoordinate(BinaryReader reader)
    {
        RequireKind(reader, JsonValueKind.Array);
        var count = ReadContainerCount(reader);
        if (count < 2) throw new InvalidDataException("A render coordinate must contain at least two values.");
        var longitude = ReadNumber(reader);
        var latitude = ReadNumber(reader);
        for (var item = 2; item < count; item++) Skip(reader, 1);
        return (longitude, latitude);
    }

    private static (double Longitude, double Latitude)[] ReadCoordinateArray(
        BinaryReader reader)
    {
        RequireKind(reader, JsonValueKind.Array);
        var count = ReadContainerCount(reader);
        // The allocation stays bounded because ReadContainerCount caps the count at the number of
        // remaining bytes.
        var coordinates = new (double Longitude, double Latitude)[count];
        for (var index = 0; index < count; index++)
            coordinates[index] = ReadCoordinate(reader);
        return coordinates;
    }

    /// <summary>
    /// Accepts both number forms: an exact double, or numeric text parsed with the invariant
    /// culture.
    /// </summary>
    private static double ReadNumber(BinaryReader reader)
    {
        RequireKind(reader, JsonValueKind.Number);
        return reader.ReadBoolean()
            ? reader.ReadDouble()
            : double.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each container element takes at least one byte, so a count larger than the remaining bytes
    /// or negative cannot be valid and is rejected before anything is allocated.
    /// </summary>
    private static int ReadContainerCount(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid canonical render geometry length.");
        return count;
    }

    /// <summary>
    /// Advances past one token and all its children without building anything, enforcing the same
    /// nesting limit as Read.
    /// </summary>
    private static void Skip(BinaryReader reader, int depth)
    {
        if (depth > MaxGeometryDepth) throw new InvalidDataException("Canonical geometry nesting limit exceeded.");
        switch ((JsonValueKind)reader.ReadByte())
        {
            case JsonValueKind.Object:
                var properties = ReadContainerCount(reader);
                for (var property = 0; property < properties; property++)
                {
                    reader.ReadString();
                    Skip(reader, depth + 1);
                }
                break;
            case JsonValueKind.Array:
                var items = ReadContainerCount(reader);
                for (var item = 0; item < items; item++) Skip(reader, depth + 1);
                break;
            case JsonValueKind.String:
                reader.ReadString();
                break;
            case JsonValueKind.Number:
                if (reader.ReadBoolean()) reader.ReadDouble(); else reader.ReadString();
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                break;
            // Bytes that do not match a written kind, such as Undefined, mean the blob is
            // malformed.
            default:
                throw new InvalidDataException("Invalid canonical geometry token.");
        }
    }

    /// <summary>
    /// Recursively rebuilds one token as a node, mirroring the layout Write produces.
    /// </summary>
    private static JsonNode? Read(BinaryReader reader, int depth)
    {
        if (depth > MaxGeometryDepth) throw new InvalidDataException("Canonical geometry nesting limit exceeded.");
        var kind = (JsonValueKind)reader.ReadByte();
        switch (kind)
        {
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                // Containers get the same count bound as ReadContainerCount before any member is
                // read.
                var count = reader.ReadInt32();
                if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("Invalid canonical geometry length.");
                if (kind == JsonValueKind.Object)
                {
                    var container = new JsonObject();
                    for (var property = 0; property < count; property++)
                        container.Add(reader.ReadString(), Read(reader, depth + 1));
                    return container;
                }
                else
                {
                    var container = new JsonArray();
                    for (var property = 0; property < count; property++) container.Add(Read(reader, depth + 1));
                    return container;
                }
            case JsonValueKind.String: return JsonValue.Create(reader.ReadString());
            // Inexact numbers are reparsed from their stored text, so a numeral like 1.50 comes
            // back exactly as written.
            case JsonValueKind.Number: return reader.ReadBoolean()
                    ? JsonValue.Create(reader.ReadDouble())
                    : JsonNode.Parse(reader.ReadString());
            case JsonValueKind.True: return JsonValue.Create(true);
            case JsonValueKind.False: return JsonValue.Create(false);
            // Null tokens become null nodes, which containers store as null members or items.
            case JsonValueKind.Null: return null;
            default: throw new InvalidDataException("Invalid canonical geometry token.");
        }
    }

    /// <summary>
    /// Result of DecodeRenderGeometry: Type may be empty, Point is set only for Point, and Lines
    /// holds one array per line.
    /// </summary>
    internal sealed record RenderGeometry(
        string Type,
        (double Longitude, double Latitude)? Point,
        List<(double Longitude, double Latitude)[]> Lines);
}
