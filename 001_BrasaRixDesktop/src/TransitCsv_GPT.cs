/*
 * Reads delimited transit input tables, validates them and turns them into JSON arrays for four
 * kinds: demand rates, departure cohorts, zone–stop access connectors and walking links. Read_GPT
 * loads the whole file into memory once and keeps the raw bytes beside the parsed headers and
 * rows. Map_GPT then uses a field-to-column mapping to check identifiers and numbers row by row.
 * Matrix_GPT reshapes a wide origin-by-destination matrix into long rows and sends them through
 * Map_GPT with an identity mapping. Retain_GPT stores the kept bytes in the project and returns a
 * provenance record.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;
internal static class TransitCsv_GPT
{
    /// <summary>
    /// Bytes holds the exact file contents, reused for hashing and retention; Rows excludes the
    /// header record.
    /// </summary>
    internal sealed record Table_GPT(string FileName, byte[] Bytes, string Delimiter, string[] Headers, string[][] Rows);

    /// <summary>
    /// Order matters: Matrix_GPT builds positional rows that must line up with these arrays, for
    /// example origin, destination, passengers, departure for cohorts.
    /// </summary>
    internal static string[] Fields_GPT(string kind) => kind switch
    {
        "cohorts" => new[] { "origin", "destination", "passengers", "departure" },
        "rates" => new[] { "origin", "destination", "passengers" },
        "access" => new[] { "zone", "stop", "accessSeconds", "egressSeconds" },
        "walks" => new[] { "from", "to", "seconds" },
        _ => throw new InvalidDataException("Tipo di tabella non supportato.")
    };

    internal static Table_GPT Read_GPT(string file, string delimiter)
    {
        if (delimiter is not ("," or ";" or "\t")) throw new InvalidDataException("Scegli virgola, punto e virgola o tabulazione.");
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 32L << 20 is 33,554,432 bytes, checked before copying so an oversized file is never
        // read.
        if (stream.Length > 32L << 20) throw new InvalidDataException("La tabella supera 32 MB.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        // UTF8Encoding(false, true) throws on invalid byte sequences instead of substituting
        // characters.
        using var parser = new TextFieldParser(new MemoryStream(bytes), new UTF8Encoding(false, true), true)
        { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(delimiter);
        // Only headers are trimmed; since TrimWhiteSpace is false, data values keep their
        // surrounding spaces.
        var headers = parser.ReadFields()?.Select(s => s.Trim()).ToArray() ?? throw new InvalidDataException("Tabella vuota.");
        // Duplicates are compared case-insensitively, so "Stop" and "stop" are rejected together.
        if (headers.Length < 2 || headers.Length > 10001 || headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
            throw new InvalidDataException("Controlla separatore e intestazioni: devono essere univoche e non vuote (massimo 10.001 colonne).");
        var rows = new List<string[]>();
        while (!parser.EndOfData)
        {
            // The reported number is rows.Count + 2 because the header is record 1; the first data
            // record is reported as 2.
            var fields = parser.ReadFields()!; if (fields.Length != headers.Length) throw new InvalidDataException($"Riga {rows.Count + 2}: numero di colonne diverso dall’intestazione.");
            // The limit is checked before adding, so the 1,000,001st record triggers it.
            if (rows.Count >= 1000000) throw new InvalidDataException("La tabella supera un milione di righe.");
            rows.Add(fields);
        }
        return rows.Count == 0 ? throw new InvalidDataException("La tabella non contiene dati.") : new(Path.GetFileName(file), bytes, delimiter, headers, rows.ToArray());
    }

    internal static JsonArray Map_GPT(Table_GPT table, string kind, IReadOnlyDictionary<string, string> mapping, string decimalSeparator, ISet<string> stops, ISet<string> endpoints)
    {
        if (decimalSeparator is not ("." or ",")) throw new InvalidDataException("Scegli il separatore decimale.");
        var required = Fields_GPT(kind);
        // userClass is optional and becomes required only for demand kinds whose mapping names it.
        if ((kind is "rates" or "cohorts") && mapping.ContainsKey("userClass")) required = [.. required, "userClass"];
        // Each required field must map to an existing header, and no two fields may share a
        // column.
        if (required.Any(f => !mapping.ContainsKey(f) || !table.Headers.Contains(mapping[f])) || required.Select(f => mapping[f]).Distinct().Count() != required.Length)
            throw new InvalidDataException("Abbina ogni campo a una colonna distinta.");
        var columns = required.ToDictionary(f => f, f => Array.IndexOf(table.Headers, mapping[f]));
        var rows = new JsonArray();
        var pairs = new HashSet<(string, string)>();
        double demand = 0;
        // NumberStyles.Float has no thousands flag, so with "," as decimal separator "1.234,5"
        // fails while "1234,5" parses.
        var format = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };
        // Values are not trimmed here, so " A" and "A" are different identifiers.
        string Id(string field, ref int r, ref string[] row)
        {
            var value = row[columns[field]];
            if (string.IsNullOrWhiteSpace(value) || value.Length > 300) throw new InvalidDataException($"Riga {r + 2}: identificativo mancante o troppo lungo ({field}).");
            return value;
        }
        double Number(string field, bool integer, bool zero, ref int r, ref string[] row)
        {
            // Rejects negatives, non-finite values and zero unless allowed; integer fields must be
            // whole and at most int.MaxValue, so later int casts cannot overflow. "12.5" fails for
            // an integer field.
            if (!double.TryParse(row[columns[field]].Trim(), NumberStyles.Float, format, out var result) || !double.IsFinite(result) || result < 0 || (!zero && result == 0) || (integer && (result != Math.Truncate(result) || result > int.MaxValue)))
                throw new InvalidDataException($"Riga {r + 2}: valore non valido ({field}); non usare separatori delle migliaia.");
            return result;
        }
        for (int r = 0; r < table.Rows.Length; r++)
        {
            var row = table.Rows[r];
            if (kind is "rates" or "cohorts")
            {
                var o = Id("origin", ref r, ref row); var d = Id("destination", ref r, ref row);
                if (!endpoints.Contains(o) || !endpoints.Contains(d)) throw new InvalidDataException($"Riga {r + 2}: origine o destinazione non presente nell’ambito selezionato.");
                var p = Number("passengers", false, true, ref r, ref row);
                // Rates rows carry departure 0.
                int departure = kind == "cohorts" ? TransitPreparation_GPT.Seconds_GPT(Id("departure", ref r, ref row)) : default;
                demand += p;
                // Zero rows are added too; the sum is checked because many huge values can
                // overflow to infinity.
                if (!double.IsFinite(demand)) throw new InvalidDataException("Totale della domanda non finito.");
                var userClass = columns.ContainsKey("userClass") ? Id("userClass", ref r, ref row) : "default";
                // Zero-passenger rows are validated but dropped, and repeated origin–destination
                // rows are kept separately, not merged.
                if (p > 0) rows.Add(new JsonObject { ["origin"] = o, ["destination"] = d, ["passengers"] = p, ["departure"] = departure, ["userClass"] = userClass });
            }
            else if (kind == "access")
            {
                var zone = Id("zone", ref r, ref row); var stop = Id("stop", ref r, ref row);
                // pairs allows one connector per zone–stop pair.
                if (!stops.Contains(stop) || !pairs.Add((zone, stop))) throw new InvalidDataException($"Riga {r + 2}: fermata sconosciuta o connettore zona–fermata duplicato.");
                rows.Add(new JsonObject { ["zone"] = zone, ["stop"] = stop, ["accessSeconds"] = (int)Number("accessSeconds", true, true, ref r, ref row), ["egressSeconds"] = (int)Number("egressSeconds", true, true, ref r, ref row) });
            }
            else
            {
                var from = Id("from", ref r, ref row); var to = Id("to", ref r, ref row);
                // Pairs are directional, so A→B and B→A may both appear; seconds must be strictly
                // positive.
                if (!stops.Contains(from) || !stops.Contains(to) || from == to || !pairs.Add((from, to))) throw new InvalidDataException($"Riga {r + 2}: collegamento pedonale sconosciuto, duplicato o sulla stessa fermata.");
                rows.Add(new JsonObject { ["from"] = from, ["to"] = to, ["seconds"] = (int)Number("seconds", true, false, ref r, ref row) });
            }
        }
        // Only demand tables can reach this, when every row has zero passengers.
        return rows.Count == 0 ? throw new InvalidDataException("La tabella non contiene righe utilizzabili con domanda positiva.") : rows;
    }

    internal static JsonArray Matrix_GPT(Table_GPT table, string kind, string originColumn, string decimalSeparator, ISet<string> endpoints, string? departure = null)
    {
        if (kind is not ("rates" or "cohorts")) throw new InvalidDataException("La matrice è disponibile per la domanda passeggeri.");
        var origin = Array.IndexOf(table.Headers, originColumn);
        // Every header other than the origin column must be a known endpoint.
        if (origin < 0 || table.Headers.Where((_, i) => i != origin).Any(id => !endpoints.Contains(id))) throw new InvalidDataException("Scegli la colonna delle origini: le altre intestazioni devono essere identificativi delle destinazioni.");
        // The long cast keeps the product from overflowing; 1,000 rows × 1,001 destinations =
        // 1,001,000 cells, over the limit.
        if ((long)table.Rows.Length * (table.Headers.Length - 1) > 1000000) throw new InvalidDataException("La matrice supera un milione di celle: suddividi lo studio.");
        // Origin values are only checked for uniqueness here; Map_GPT later checks them against
        // endpoints.
        if (table.Rows.Select(row => row[origin]).Distinct().Count() != table.Rows.Length) throw new InvalidDataException("Le origini della matrice devono essere univoche.");
        // Called for its check before the matrix is built; the value is discarded.
        if (kind == "cohorts") TransitPreparation_GPT.Seconds_GPT(departure ?? "");
        // Origin Z1 with destination headers Z2 and Z3 gives [Z1, Z2, cell] and [Z1, Z3, cell];
        // cohorts append the shared departure.
        var matrix = table.Rows.SelectMany(row => Enumerable.Range(0, table.Headers.Length).Where(c => c != origin).Select(c => kind == "cohorts" ? new[] { row[origin], table.Headers[c], row[c], departure! } : new[] { row[origin], table.Headers[c], row[c] })).ToArray();
        var fields = Fields_GPT(kind);
        // The with expression keeps FileName and Bytes; stops receives endpoints but demand kinds
        // never read it.
        return Map_GPT(table with { Headers = fields, Rows = matrix }, kind, fields.ToDictionary(s => s, s => s), decimalSeparator, endpoints, endpoints);
    }

    internal static JsonObject Retain_GPT(string project, Table_GPT table, string kind, IReadOnlyDictionary<string, string> mapping, string decimalSeparator)
    {
        // A fresh GUID folder gives each retained copy its own directory.
        var dir = TransitSimulationService_GPT.Contained_GPT(project, Path.Combine("scenarios", "transit-inputs", Guid.NewGuid().ToString("N"))); Directory.CreateDirectory(dir);
        // CreateNew throws rather than overwrite, and the bytes are written unchanged.
        var file = Path.Combine(dir, "source.csv"); using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write)) stream.Write(table.Bytes);
        // The hash covers the same stored bytes; sourceRows counts the table's data rows, not the
        // emitted JSON rows.
        return new JsonObject { ["kind"] = kind, ["sourceFile"] = table.FileName, ["sourceArtifact"] = Path.GetRelativePath(project, file), ["sourceSha256"] = Convert.ToHexString(SHA256.HashData(table.Bytes)).ToLowerInvariant(), ["delimiter"] = table.Delimiter, ["decimalSeparator"] = decimalSeparator, ["columns"] = JsonSerializer.SerializeToNode(mapping), ["sourceRows"] = table.Rows.Length, ["units"] = kind == "rates" ? "passengers/hour" : kind == "cohorts" ? "passengers per departure cohort" : "seconds", ["note"] = "CSV input retained; the saved model records the final values after any manual edits. Zero demand rows are omitted; repeated OD rows remain additive." };
    }
}
