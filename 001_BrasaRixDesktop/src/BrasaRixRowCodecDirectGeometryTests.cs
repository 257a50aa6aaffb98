/*
 * Checks that BrasaRixRowCodec's JsonElement-based splitting and geometry encoding give the same
 * results as a JsonNode-based reference, LegacySplit. Run drives every check through local
 * helpers: Expect counts checks and stops at the first failure, and Compare sends one input
 * through three routes and requires either the same exception type from all of them or equal rows.
 * Geometry bytes from both EncodeGeometry overloads must match byte for byte. Depth limits,
 * concurrent splitting of one shared document and rejection of damaged geometry blobs are also
 * covered. EqualRows defines row equality down to value types and the exact bits of doubles.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class BrasaRixRowCodecDirectGeometryTests
{
    internal static void Run()
    {
        // Counts every Expect call, including those made inside ExpectThrows and Compare, for the
        // summary printed at the end.
        int checks = 0;
        void Expect(bool value, string message)
        {
            checks++;
            if (!value)
                throw new InvalidOperationException(message);
        }
        // Exceptions of any other type are not caught here, so they escape and end the run.
        void ExpectThrows<TException>(Action action) where TException : Exception
        {
            bool thrown = false;
            try { action(); }
            catch (TException) { thrown = true; }
            Expect(thrown, "Expected " + typeof(TException).Name + ".");
        }
        // Runs the reference LegacySplit, Split(string) and Split(JsonElement) on the same text
        // and records whatever each one throws.
        void Compare(string json)
        {
            BrasaRixRowCodec.Row? legacy = null, direct = null;
            Exception? legacyException = null, directException = null;
            try { legacy = LegacySplit(json); } catch (Exception exception) { legacyException = exception; }
            try { direct = BrasaRixRowCodec.Split(json); } catch (Exception exception) { directException = exception; }

            // When no route throws, both sides are null and the check passes, so an error on only
            // one side shows up as a type mismatch.
            Expect(legacyException?.GetType() == directException?.GetType(), "Legacy error type changed for " + json);
            if (legacyException is null)
                Expect(EqualRows(legacy!, direct!), "String input row bytes/types differ for " + json);

            BrasaRixRowCodec.Row? fromElement = null;
            Exception? elementException = null;
            // MaxDepth is raised to 128 here, so the depth cases are judged by the codec and not
            // refused by JsonDocument while parsing.
            try
            {
                using JsonDocument document = JsonDocument.Parse(
                    json,
                    new() { MaxDepth = 128 });
                fromElement = BrasaRixRowCodec.Split(document.RootElement);
            }
            catch (Exception exception)
            {
                elementException = exception;
            }

            Expect(legacyException?.GetType() == elementException?.GetType(),
                   "Element error type changed for " + json);
            if (legacyException is null)
                Expect(EqualRows(legacy!, fromElement!), "Element input row bytes/types differ.");
        }

        // Covers every JSON token kind, escaped strings, number spellings such as -0.0, 1.00, 1E+3
        // and out-of-range values, reordered and extra members, nested and null geometries, and
        // duplicate keys.
        string[] geometries = ["null", "true", "false", "42",
                               "\"escaped \\u00e0 \\n \\ud83d\\ude80\"", "[]", "{}",
                               "{\"type\":\"Point\",\"coordinates\":[-0.0,1.00,1e0,1E+3,9007199254740993,1e1000,5e-324]}",
                               "{\"coordinates\":[[1,2],[3,4]],\"type\":\"MultiPoint\",\"extra\":{\"null\":null,\"flag\":true}}",
                               "{\"type\":\"LineString\",\"coordinates\":[[1,2,3],[4,5,6]]}",
                               "{\"type\":\"MultiLineString\",\"coordinates\":[[[1,2],[3,4]],[]]}",
                               "{\"type\":\"Polygon\",\"coordinates\":[[[0,0],[4,0],[4,4],[0,0]],[[1,1],[2,1],[1,1]]]}",
                               "{\"type\":\"MultiPolygon\",\"coordinates\":[[[[0,0],[1,0],[0,0]]],[[[2,2],[3,2],[2,2]]]]}",
                               "{\"type\":\"GeometryCollection\",\"geometries\":[{\"type\":\"Point\",\"coordinates\":[1,2]},null],\"bbox\":[0,0,2,2]}",
                               "{\"type\":\"unknown\",\"coordinates\":[],\"duplicate\":1,\"duplicate\":2}"];
        foreach (string geometry in geometries)
        {
            using JsonDocument parsed = JsonDocument.Parse(geometry);
            // The JsonNode overload and the JsonElement overload must produce identical bytes for
            // the same text.
            byte[] legacyBytes = BrasaRixRowCodec.EncodeGeometry(JsonNode.Parse(geometry)!);
            byte[] directBytes = BrasaRixRowCodec.EncodeGeometry(parsed.RootElement);
            Expect(legacyBytes.SequenceEqual(directBytes), "Every geometry token and numeric spelling retains identical bytes.");
            // The same geometry is then split once as a top-level feature member and once nested
            // under "shape", where it is not the row's geometry field.
            Compare("{\"geometry\":" + geometry + ",\"id\":\"feature\",\"properties\":{\"name\":\"Città\",\"leng\":1.00,\"flow\":false},\"extra\":[null,1]}");
            Compare("{\"shape\":{\"geometry\":" + geometry + "},\"name\":null}");
        }

        // Covers non-object roots, properties that are null or not objects, fields found in
        // properties versus the root, duplicate keys, a non-finite number, and malformed or empty
        // text, for which all routes must fail with the same exception type.
        string[] extensiveInputs = ["null", "[]", "42", "\"root\"", "{}", "{\"properties\":null}",
                                    "{\"name\":9007199254740993,\"leng\":-0.0,\"flow\":true}",
                                    "{\"properties\":{\"name\":null,\"leng\":{\"x\":1}},\"name\":\"root\"}",
                                    "{\"geometry\":null,\"properties\":{\"name\":\"A\\u003cB\",\"leng\":[1,2]}}",
                                    "{\"geometry\":null,\"properties\":null,\"name\":null}",
                                    "{\"geometry\":{},\"properties\":{\"name\":null},\"name\":\"root\"}",
                                    "{\"name\":1,\"name\":2}", "{\"geometry\":null,\"geometry\":{}}",
                                    "{\"properties\":{\"name\":1,\"name\":2}}", "{\"properties\":\"wrong shape\"}",
                                    "{\"name\":1e1000}", "{\"geometry\":[1,]}", "{", "", "{\"geometry\":NaN}"];
        foreach (string input in extensiveInputs) Compare(input);
        for (int index = 0; index < 256; index++)
        {
            // Adds index * 104729 to the bit pattern of 1.0, which only moves the mantissa, so
            // each coordinate lies in [1, 2); index 0 gives exactly 1. "R" formatting writes the
            // shortest text that round-trips.
            double coordinate = BitConverter.Int64BitsToDouble(unchecked((long)0x3FF0_0000_0000_0000UL + index * 104_729));
            Compare("{\"geometry\":{\"type\":\"Point\",\"coordinates\":[" + coordinate.ToString("R", CultureInfo.InvariantCulture) + ",-0]},\"properties\":{\"tail\":\"" + index + "\",\"head\":" + index + ",\"flow\":1e-10,\"name\":\"à\\n𐐀\"}}");
        }

        // Adjacent supported geometry depths must remain equivalent, and one more
        // native container must be rejected. Non-geometry fields retain established fidelity.
        foreach (int depth in new[] { 63, 64, 65 })
        {
            // A bare nested array, for example depth 2 gives "[[0]]". Its root is not an object,
            // so Compare only tests error parity and row equality.
            string json = new string('[', depth) + "0" + new string(']', depth);
            Compare(json);
            using JsonDocument document = JsonDocument.Parse(
                json, new() { MaxDepth = 128 });
            // EncodeGeometry accepts 64 levels of nesting and must throw JsonException at 65.
            if (depth <= 64)
                Expect(BrasaRixRowCodec.EncodeGeometry(document.RootElement)
                       .SequenceEqual(BrasaRixRowCodec.EncodeGeometry(JsonNode.Parse(json)!)),
                       "Geometry depth at the accepted limit is preserved.");
            else
                ExpectThrows<JsonException>(() => BrasaRixRowCodec.EncodeGeometry(document.RootElement));
        }
        // Depths 63 and 64 inside an object give total depths of 64 and 65 for a non-geometry
        // field, so the error-parity rule is checked on both sides of the limit.
        foreach (string target in new[] { "name", "extra" })
            foreach (int depth in new[] { 63, 64 })
                Compare("{\"geometry\":{},\"" + target + "\":" +
                        new string('[', depth) + "0" + new string(']', depth) + "}");

        // An element that is not backed by any document must make EncodeGeometry throw
        // InvalidOperationException.
        ExpectThrows<InvalidOperationException>(() => BrasaRixRowCodec.EncodeGeometry(default(JsonElement)));
        // The geometry is only 64 levels deep, which EncodeGeometry accepts on its own, yet Split
        // on the enclosing row must throw JsonException.
        string tooDeep = "{\"geometry\":" + new string('[', 64) + "0" + new string(']', 64) + "}";
        JsonDocument deepSource = JsonDocument.Parse(tooDeep,
            new() { MaxDepth = 128 });
        // The finally block disposes the document even when the expectation fails.
        try
        {
            ExpectThrows<JsonException>(() => BrasaRixRowCodec.Split(deepSource.RootElement));
        }
        finally
        {
            deepSource.Dispose();
        }

        const string ownershipInput = "{\"geometry\":{\"type\":\"Point\",\"coordinates\":[-0.0,1.00]},\"properties\":{\"name\":\"À\",\"flow\":2}}";
        BrasaRixRowCodec.Row[] rows = new BrasaRixRowCodec.Row[256];
        using (JsonDocument borrowed = JsonDocument.Parse(ownershipInput))
        {
            // 256 concurrent Split calls all read one shared document. Afterwards its raw text
            // must be unchanged.
            Parallel.For(0, rows.Length, index => rows[index] = BrasaRixRowCodec.Split(borrowed.RootElement));
            Expect(borrowed.RootElement.GetRawText() == ownershipInput,
                   "Parallel encoders do not mutate borrowed source documents.");
        }
        // The document has been disposed at this point, so equal rows show that each result holds
        // its own data.
        BrasaRixRowCodec.Row original = LegacySplit(ownershipInput);
        foreach (BrasaRixRowCodec.Row row in rows)
            Expect(EqualRows(original, row), "Encoded rows remain detached after the source document is disposed.");

        const string strict = "{\"type\":\"Point\",\"coordinates\":[1,2]}";
        using (JsonDocument valid = JsonDocument.Parse(strict))
        {
            byte[] currentValid = BrasaRixRowCodec.EncodeGeometry(valid.RootElement);
            // Builds three damaged blobs from a valid encoding: the first three bytes only, the
            // blob without its last byte, and the blob with an extra zero byte appended.
            byte[][] corrupt = [currentValid[..3], currentValid[..^1], currentValid.Concat(new byte[] { 0 }).ToArray()];
            foreach (byte[] blob in corrupt)
            {
                bool rejected = false;
                // Only InvalidDataException and EndOfStreamException count as rejection. Any other
                // exception escapes and fails the run.
                try { BrasaRixRowCodec.DecodeGeometry(blob); }
                catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException)
                { rejected = true; }
                Expect(rejected, "Existing corrupt/truncated binary rejection remains intact.");
            }
        }

        Console.WriteLine($"Direct geometry row codec: {checks} checks passed.");
    }

    /// <summary>
    /// Doubles are compared by bit pattern, so 0.0 and -0.0 count as different. Every other value
    /// needs the same runtime type and Equals, so a long 1 and a double 1.0 differ.
    /// </summary>
    internal static bool EqualRows(BrasaRixRowCodec.Row a, BrasaRixRowCodec.Row b) => a.Json == b.Json && a.Layout == b.Layout &&
           a.SearchText == b.SearchText &&
           (a.Geometry is null ? b.Geometry is null : b.Geometry is not null && a.Geometry.SequenceEqual(b.Geometry)) &&
           a.Values.Length == b.Values.Length && a.Values.Zip(b.Values).All(pair =>
           pair.First.GetType() == pair.Second.GetType() &&
           (pair.First is not double d ? Equals(pair.First, pair.Second) : BitConverter.DoubleToInt64Bits(d) == BitConverter.DoubleToInt64Bits((double)pair.Second)));

    /// <summary>
    /// Reference splitter. It removes the geometry and the scalar fields from the node tree,
    /// serializes what remains as the row JSON, records in a layout where each removed field came
    /// from, restores those fields, and then builds lowercase search text from the tree.
    /// </summary>
    internal static BrasaRixRowCodec.Row LegacySplit(string json)
    {
        JsonNode root = JsonNode.Parse(json)!;
        JsonObject shape = new();
        List<(JsonObject Owner, string Key, JsonNode? Original)> restorations = [];
        byte[]? geometry = null;
        // Every field starts as DBNull and keeps that value if neither the properties object nor
        // the root has the key.
        object?[] values = BrasaRixRowCodec.Fields.Select(_ => (object?)DBNull.Value).ToArray();
        if (root is JsonObject obj)
        {
            // The geometry member is removed and never restored, so it appears in neither the row
            // JSON nor the search text.
            if (obj.TryGetPropertyValue("geometry", out JsonNode? geo))
            {
                geometry = BrasaRixRowCodec.EncodeGeometry(geo);
                obj.Remove("geometry");
            }
            for (int i = 0; i < BrasaRixRowCodec.Fields.Length; i++)
            {
                string f = BrasaRixRowCodec.Fields[i];
                JsonObject? properties = obj["properties"] as JsonObject;
                // A field is taken from properties only when properties holds a non-null value for
                // it. For {"properties":{"name":null},"name":"root"} the owner is the root, so the
                // value is "root".
                JsonObject owner = properties?[f] is not null ? properties : obj;
                if (owner.TryGetPropertyValue(f, out JsonNode? source))
                {
                    // Object and array values are stored as JSON text and left in place in the
                    // row. Only scalars are removed and get a layout entry.
                    if (source is JsonObject or JsonArray)
                        values[i] = source.ToJsonString();
                    else
                    {
                        using JsonDocument token = JsonDocument.Parse(
                            source?.ToJsonString() ?? "null");
                        JsonElement element = token.RootElement;
                        // A number that fits neither long nor a finite double, such as 1e1000,
                        // stops the whole split.
                        if (element.ValueKind == JsonValueKind.Number &&
                            !element.TryGetInt64(out _) && !double.IsFinite(element.GetDouble()))
                            throw new InvalidDataException("Field '" + f + "' exceeds the finite native numeric range. The source project has not been migrated.");
                        // true and false become 1L and 0L. Integers that fit in long stay long, so
                        // 9007199254740993 stays exact, and JSON null becomes DBNull.
                        values[i] = element.ValueKind switch
                        {
                            JsonValueKind.String => element.GetString(),
                            JsonValueKind.Number => element.TryGetInt64(out long number) ? (object)number : element.GetDouble(),
                            JsonValueKind.True => 1L,
                            JsonValueKind.False => 0L,
                            _ => DBNull.Value
                        };
                        // The layout entry is [1 if taken from properties, else 0; the
                        // JsonValueKind as an int; the raw number text or null], so spellings such
                        // as 1.00 or -0.0 survive.
                        shape[f] = new JsonArray(owner == properties ? 1 : 0,
                                                 (int)element.ValueKind,
                                                 element.ValueKind == JsonValueKind.Number
                                                     ? element.GetRawText() : null);
                        restorations.Add((owner, f, source));
                        owner.Remove(f);
                    }
                }
            }
        }
        // The row JSON is captured while the scalar fields are removed. A "null" root parses to a
        // null node, which gives the text "null".
        string row = root?.ToJsonString() ?? "null";
        string layout = shape.ToJsonString();
        // The removed scalars are put back before Gather, so the search text includes their
        // values.
        foreach (var restore in restorations) restore.Owner[restore.Key] = restore.Original;
        StringBuilder text = new();
        // Each object key and each string value is added raw on its own line, other scalars as
        // their JSON text, and null as "null". The result is lowercased invariantly at the end.
        void Gather(JsonNode? value)
        {
            switch (value)
            {
                case JsonObject o: foreach (var pair in o) { text.AppendLine(pair.Key); Gather(pair.Value); } break;
                case JsonArray a: foreach (var child in a) Gather(child); break;
                case JsonValue v when v.GetValueKind() == JsonValueKind.String: text.AppendLine(v.GetValue<string>()); break;
                case JsonValue v: text.AppendLine(v.ToJsonString()); break;
                default: text.AppendLine("null"); break;
            }
        }
        Gather(root);
        return new BrasaRixRowCodec.Row(row, layout, geometry, text.ToString().ToLowerInvariant(), values);
    }
}
