/*
 * Turns a worker's stderr text into a message for the user. Lines are scanned in order for two
 * prefixed JSON reports: a working-memory limit and a destination-state limit. The first report
 * whose figure exceeds a positive cap produces a specific message. If no report qualifies, the raw
 * stderr is returned behind a generic prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class TransitWorkerFailure_GPT
{
    internal const string Template_GPT =
        "This assignment requires {0} destination-state values; the current solver supports {1}. No result was generated. A scalable solver is required.";

    internal static string Message_GPT(string stderr)
    {
        // Splitting only on '\n' can leave a trailing '\r', which the Trim below removes before
        // parsing.
        foreach (var line in stderr.Split('\n'))
        {
            if (line.StartsWith("BRASARIX_TRANSIT_WORKSPACE_LIMIT ", StringComparison.Ordinal))
            {
                try
                {
                    // The catch below handles bad JSON, missing properties, wrong value kinds and
                    // numbers that do not fit Int64, so a malformed report is skipped and scanning
                    // continues.
                    using var doc = JsonDocument.Parse(line["BRASARIX_TRANSIT_WORKSPACE_LIMIT ".Length..].Trim());
                    var estimate = doc.RootElement.GetProperty("EstimatedWorkspaceBytes").GetInt64();
                    var budget = doc.RootElement.GetProperty("BudgetBytes").GetInt64();
                    // A report with a zero or negative budget, or with an estimate within budget,
                    // is ignored.
                    if (estimate > budget && budget > 0)
                    {
                        // Bytes are divided by 2^30 and shown with one decimal, so 3221225472
                        // bytes prints as "3.0".
                        return string.Format(CultureInfo.InvariantCulture,
                            "The timetable assignment requires approximately {0} GiB of working memory; its memory budget is {1} GiB. No result was generated.",
                            (estimate / 1_073_741_824.0).ToString("F1", CultureInfo.InvariantCulture),
                            (budget / 1_073_741_824.0).ToString("F1", CultureInfo.InvariantCulture));
                    }
                }
                catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
                {
                }
            }

            if (line.StartsWith("BRASARIX_TRANSIT_STATE_LIMIT ", StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line["BRASARIX_TRANSIT_STATE_LIMIT ".Length..].Trim());
                    var values = doc.RootElement.GetProperty("values").GetInt64();
                    var limit = doc.RootElement.GetProperty("limit").GetInt64();
                    if (values > limit && limit > 0)
                    {
                        return string.Format(CultureInfo.InvariantCulture, Template_GPT, values, limit);
                    }
                }
                catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
                {
                }
            }
        }

        // This line is reached when no line qualifies, including when stderr is empty.
        return "Worker failed: " + stderr;
    }
}
