/*
 * Runs a self-check of the CSV import path against small tables and returns how many checks
 * passed. Each case writes text to a uniquely named file in the project folder, reads it back with
 * a semicolon delimiter, and then maps it either as a long list or as a dense matrix. Accepted
 * inputs are checked by value. Rejected inputs must raise InvalidDataException. Any other failure
 * propagates as an ordinary exception and ends the run.
 */
using System.IO;

namespace BrasaRix.Desktop;

internal static class TransitCsvTests_GPT
{
    /// <summary>
    /// Maps each required field to a header of the same name, which matches the test CSVs because
    /// their headers are spelled exactly as the field names.
    /// </summary>
    internal static Dictionary<string, string> Fields_GPT(string kind)
        => TransitCsv_GPT.Fields_GPT(kind).ToDictionary(s => s, s => s);

    internal static int Run_GPT(string project)
    {
        var checks = 0;
        // Every check that passes adds one to the total that Run_GPT returns.
        void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }
        void ExpectInvalid(Action action)
        {
            // Only InvalidDataException counts as a correct rejection; any other exception escapes
            // unchanged.
            try { action(); } catch (InvalidDataException) { checks++; return; }
            throw new Exception("Invalid CSV accepted");
        }
        TransitCsv_GPT.Table_GPT ReadText(string content)
        {
            // The GUID gives each call its own file, so cases never read another case's content.
            var file = Path.Combine(project, "csv-test-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, content);
            return TransitCsv_GPT.Read_GPT(file, ";");
        }

        var stops = new HashSet<string> { "001", "002", "A;B" };
        // The quoted A;B and the quoted two-line note test delimiter and newline handling inside
        // quotes.
        var table = ReadText("origin;destination;passengers;departure;note\n001;002;12,5;25:10:00;\"line one\nline two\"\n001;002;0;25:10:00;zero\n001;002;2,5;25:10:00;duplicate OD\n\"A;B\";002;1;25:10:00;quoted\n");
        var columns = Fields_GPT("cohorts");
        var rows = TransitCsv_GPT.Map_GPT(table, "cohorts", columns, ",", stops, stops);
        Check(table.Rows[0][4].Contains('\n') && rows[0]["origin"]!.GetValue<string>() == "001", "Quoted multiline and leading-zero IDs");
        // Four data rows are expected to give three rows totalling 16 (12.5 + 2.5 + 1), so the
        // zero row is dropped and the repeated 001→002 pairs stay separate. The departure 25:10:00
        // becomes 90600 seconds, with no wrap at midnight.
        Check(rows.Count == 3 && rows.Sum(r => r["passengers"]!.GetValue<double>()) == 16 && rows[0]["departure"]!.GetValue<int>() == 25 * 3600 + 10 * 60,
            "Decimal comma, additive duplicate OD, zero rows and night departure");

        var provenance = TransitCsv_GPT.Retain_GPT(project, table, "cohorts", columns, ",");
        var retained = File.ReadAllBytes(Path.Combine(project, provenance["sourceArtifact"]!.GetValue<string>()));
        // The retained copy must match the bytes that were read, and sourceSha256 must be the
        // lowercase hex SHA-256 of that copy.
        Check(retained.SequenceEqual(table.Bytes) && provenance["sourceSha256"]!.GetValue<string>() == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(retained)).ToLowerInvariant(),
            "Exact CSV snapshot and fingerprint");

        // With "." as the decimal separator, "12,5" must be rejected.
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(table, "cohorts", columns, ".", stops, stops));
        var repeated = new Dictionary<string, string>(columns) { ["destination"] = "origin" };
        // Two fields mapped to the same header must be rejected.
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(table, "cohorts", repeated, ",", stops, stops));
        // Rates reject negative, NaN, thousands-grouped and zero values, unlike cohorts, where a
        // zero row is accepted.
        foreach (var value in new[] { "-1", "NaN", "1.000,5", "0" })
            ExpectInvalid(() => TransitCsv_GPT.Map_GPT(ReadText($"origin;destination;passengers\n001;002;{value}\n"), "rates", Fields_GPT("rates"), ",", stops, stops));
        ExpectInvalid(() => ReadText("a;a\n1;2\n"));
        ExpectInvalid(() => ReadText("a;b\n1;2;3\n"));
        // "1" is not in the stop set even though "001" is, because IDs are compared as text.
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(ReadText("origin;destination;passengers\n1;002;5\n"), "rates", Fields_GPT("rates"), ",", stops, stops));
        var access = TransitCsv_GPT.Map_GPT(ReadText("zone;stop;accessSeconds;egressSeconds\nZ01;001;60;90\nZ01;002;120;180\n"), "access", Fields_GPT("access"), ",", stops, stops);
        Check(access.Count == 2 && access[0]["accessSeconds"]!.GetValue<int>() == 60, "Multiple stop access choices per zone");
        // One zone may list several stops, but the same zone–stop pair may not appear twice, and
        // seconds must be whole numbers.
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(ReadText("zone;stop;accessSeconds;egressSeconds\nZ;001;60;90\nZ;001;30;90\n"), "access", Fields_GPT("access"), ",", stops, stops));
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(ReadText("zone;stop;accessSeconds;egressSeconds\nZ;001;1,5;90\n"), "access", Fields_GPT("access"), ",", stops, stops));
        var walks = TransitCsv_GPT.Map_GPT(ReadText("from;to;seconds\n001;002;120\n"), "walks", Fields_GPT("walks"), ",", stops, stops);
        Check(walks.Count == 1 && walks[0]["from"]!.GetValue<string>() == "001", "Directed walking input");
        ExpectInvalid(() => TransitCsv_GPT.Map_GPT(ReadText("from;to;seconds\n001;002;120\n001;002;60\n"), "walks", Fields_GPT("walks"), ",", stops, stops));

        // Rows are origins and headers are destinations. The diagonal zeros are omitted, leaving
        // 001→002 = 12.5 and 002→001 = 2.5, so the total is 15.
        var matrix = ReadText("origin;001;002\n001;0;12,5\n002;2,5;0\n");
        var dense = TransitCsv_GPT.Matrix_GPT(matrix, "rates", "origin", ",", stops, null);
        Check(dense.Count == 2 && dense[0]["origin"]!.GetValue<string>() == "001" &&
            dense[0]["destination"]!.GetValue<string>() == "002" && dense.Sum(r => r["passengers"]!.GetValue<double>()) == 15,
            "Dense matrix axes, textual IDs, zero omission and total");
        var cohortMatrix = TransitCsv_GPT.Matrix_GPT(matrix, "cohorts", "origin", ",", stops, "25:10:00");
        Check(cohortMatrix.All(r => r["departure"]!.GetValue<int>() == 90600),
            "Matrix cohort time is explicit and preserves after-midnight hours");
        // A cohort matrix needs an explicit common departure; passing null must fail.
        ExpectInvalid(() => TransitCsv_GPT.Matrix_GPT(matrix, "cohorts", "origin", ",", stops, null));
        ExpectInvalid(() => TransitCsv_GPT.Matrix_GPT(matrix, "rates", "missing", ",", stops, null));
        // Matrix cases must reject an unknown destination header, a repeated origin row and a
        // negative cell.
        ExpectInvalid(() => TransitCsv_GPT.Matrix_GPT(ReadText("origin;unknown\n001;1\n"), "rates", "origin", ",", stops, null));
        ExpectInvalid(() => TransitCsv_GPT.Matrix_GPT(ReadText("origin;002\n001;1\n001;2\n"), "rates", "origin", ",", stops, null));
        ExpectInvalid(() => TransitCsv_GPT.Matrix_GPT(ReadText("origin;002\n001;-1\n"), "rates", "origin", ",", stops, null));
        // userClass is added to the rates mapping so that the extra column is carried into each
        // row.
        var class_ = new Dictionary<string, string>(Fields_GPT("rates")); class_["userClass"] = "userClass";
        var classed = TransitCsv_GPT.Map_GPT(ReadText("origin;destination;passengers;userClass\n001;002;2,5;students\n"), "rates", class_, ",", stops, stops);
        Check(classed[0]["userClass"]!.GetValue<string>() == "students", "Optional CSV traveller category retained");
        return checks;
    }
}
