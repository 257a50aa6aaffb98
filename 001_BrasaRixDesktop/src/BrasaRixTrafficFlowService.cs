#nullable enable

using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;


/// <summary>Server-side traffic timeline and full-sample editing service.</summary>
internal static class BrasaRixTrafficFlowService
{
    internal const int MaximumIntervals = 20_000;

    private static double[] ReadArray(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array)
            throw new ArgumentException(propertyName + " must be an array of finite numbers.");
        double[] result = new double[value.GetArrayLength()];
        int index = 0;
        foreach (JsonElement item in value.EnumerateArray())
        {
            // Rejects strings and numbers that do not read as a finite double, such as 1e400. An
            // empty array gives an empty result.
            if (item.ValueKind != JsonValueKind.Number ||
                !item.TryGetDouble(out double number) ||
                !double.IsFinite(number))
                throw new ArgumentException(propertyName + " must contain only finite numbers.");
            result[index++] = number;
        }
        return result;
    }

    private static double ReadNumber(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out double number) ||
            !double.IsFinite(number))
            throw new ArgumentException(propertyName + " must be a finite number.");
        return number;
    }

    /// <summary>
    /// The default applies only when the property is absent; a present null or string still throws.
    /// </summary>
    private static double ReadOptionalNumber(
        JsonElement parent, string propertyName, double defaultValue) =>
        parent.TryGetProperty(propertyName, out _) ? ReadNumber(parent, propertyName)
                                                   : defaultValue;

    /// <summary>
    /// Builds the {ok:false, error:{code, message}} reply.
    /// </summary>
    private static JsonElement Error(string code, string message) =>
        JsonSerializer.SerializeToElement(
            new { ok = false, error = new { code, message } });
}
