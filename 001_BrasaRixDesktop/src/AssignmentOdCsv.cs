/*
 * Exports paged result rows to a semicolon-separated CSV file. The request's flags decide which
 * columns may be exported, and the requested fields are checked against that set. One of several
 * result readers is then asked for pages of 1000 rows, each starting at the running row count,
 * until recordsFiltered rows have been written. Output goes to a uniquely named temporary file,
 * which replaces the destination only after every page succeeds and is deleted on any exit.
 */
namespace BrasaRix.Desktop;

using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class AssignmentOdCsv
{
    internal static async Task<JsonElement> ExportAsync(string project, string destination, JsonElement args)
    {
        var request = JsonNode.Parse(args.GetRawText())!.AsObject();
        var dynamic = request["dynamic"]?.GetValue<bool>() == true;
        var arcs = request["arcs"]?.GetValue<bool>() == true;
        // When arcs and dynamic are both set, arcs decides the allowed column set. With both
        // false, the static OD store columns apply.
        var permitted = arcs ? ArcResultsTable.Columns : dynamic ? DynamicPerformanceStore.Columns : AssignmentOdStore.Columns;
        // "actualMonetaryCost" is accepted only for static OD exports of the "car" user class
        // whose method is not "day".
        if (!arcs && !dynamic && request["method"]?.GetValue<string>() != "day" && request["userClass"]?.GetValue<string>() == "car")
        {
            permitted = [.. permitted, "actualMonetaryCost"];
        }
        var fields = args.GetProperty("fields").EnumerateArray().Select(f => new
        {
            Name = f.GetProperty("name").GetString()!,
            Label = f.GetProperty("label").GetString()!,
            Factor = f.GetProperty("factor").GetDouble()
        }).ToArray();
        // An empty field list, an unknown column name, a NaN or infinite factor, or a label over
        // 200 characters is rejected before any file is created.
        if (fields.Length == 0 || fields.Any(f => !permitted.Contains(f.Name) || !double.IsFinite(f.Factor) || f.Label.Length > 200)) throw new InvalidDataException("Invalid CSV columns.");
        // Paging starts at row 0 with pages of 1000 rows. After each page, start is moved to the
        // number of rows already written.
        request["start"] = 0;
        request["length"] = 1000;
        // The random suffix gives each export its own temporary file, even when several exports
        // target the same destination.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var rows = 0L;
        try
        {
            // The true argument makes the encoder write a UTF-8 byte order mark at the start of
            // the file.
            await using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(true)))
            {
                await writer.WriteLineAsync(string.Join(';', fields.Select(f => Quote(f.Label))));
                while (true)
                {
                    var rest = JsonSerializer.SerializeToElement(request);
                    // The "day" method always goes to the calendar tables, whatever the dynamic
                    // flag says. Otherwise arcs and dynamic choose among the four other readers.
                    var result = request["method"]?.GetValue<string>() == "day" ? await CalendarResultTables.ReadAsync(project, arcs, rest) : arcs ? dynamic ? await DynamicPerformanceStore.ReadAsync(project, "dynamic_arc_page", rest) : await ArcResultsTable.ReadStaticAsync(project, rest) : dynamic ? await DynamicPerformanceStore.ReadAsync(project, "dynamic_od_page", rest) : await AssignmentOdResults.ReadAsync(project, rest);
                    if (result.TryGetProperty("available", out var available) && !available.GetBoolean()) throw new InvalidDataException(result.GetProperty("reason").GetString());
                    var data = result.GetProperty("data");
                    foreach (var row in data.EnumerateArray())
                    {
                        // Booleans are written as true or false. Numbers are multiplied by the
                        // field factor and written with G17 in the invariant culture, so 2.5 with
                        // factor 1000 gives 2500. Other values are quoted, and a missing or null
                        // value leaves the cell empty.
                        await writer.WriteLineAsync(string.Join(';', fields.Select(@field => row.TryGetProperty(@field.Name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() ? "true" : "false" : value.ValueKind == JsonValueKind.Number ? (value.GetDouble() * @field.Factor).ToString("G17", CultureInfo.InvariantCulture) : Quote(value.GetString() ?? value.ToString()) : "")));
                        rows++;
                    }
                    // With recordsFiltered at 2500, pages start at 0, 1000 and 2000, and the loop
                    // ends after the third page.
                    if (rows >= result.GetProperty("recordsFiltered").GetInt64()) break;
                    // An empty page before the total is reached would otherwise repeat the same
                    // request forever.
                    if (data.GetArrayLength() == 0) throw new InvalidDataException("CSV pagination did not advance.");
                    request["start"] = rows;
                }
            }
            File.Move(temporary, destination, true);
            return JsonSerializer.SerializeToElement(new { available = true, exported = true, rows });
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
