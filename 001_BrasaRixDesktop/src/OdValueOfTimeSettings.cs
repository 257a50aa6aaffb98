/*
 * Stores OD rates per run and user class in a JSON file under local application data and hands
 * them to the browser as a script. ReadScript reads that file together with the model's user
 * classes. Save validates one rate change, and Store applies it with a locked read-modify-write
 * and a whole-file replace. The file maps run id to user class to rate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class OdValueOfTimeSettings
{
    private static readonly object Gate = new();
    private static string SettingsPath(string projectPath)
    {
        // The full path is trimmed of any trailing separator and upper-cased, so differently cased
        // or slashed spellings of one project share one settings file; its SHA-256 hex becomes the
        // file name.
        string key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath)).ToUpperInvariant();
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Moving Projects", "BrasaRix", "od-value-of-time", id + ".json");
    }

    /// <summary>
    /// A missing file or a JSON null yields an empty map.
    /// </summary>
    private static Dictionary<string, Dictionary<string, double>> Read(string file)
        => File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(file))
                ?? new(StringComparer.Ordinal)
            : new(StringComparer.Ordinal);

    // Rates per run and user class are stored outside the project, keyed by a
    // hash of the project path.  The script also exposes the car value of time.
    internal static string ReadScript(string projectPath)
    {
        try
        {
            // The rates are serialized to JSON, then serialized again as a string literal so the
            // script can pass them to JSON.parse.
            string values = JsonSerializer.Serialize(Read(SettingsPath(projectPath)));
            var users = ModelDemand.LoadAsync(projectPath, null).GetAwaiter().GetResult().Users;
            // Only a single distinct car value of time is exposed; otherwise null.
            double[] vot = users.Select(entry => entry.Value.AsObject())
                .Where(user => ModelDemand.Text(user, "tsys", "CAR").Equals("CAR", StringComparison.OrdinalIgnoreCase))
                .Select(ModelDemand.ValueOfTimeEuroPerHour).Distinct().ToArray();
            // For example, car classes at 12.5 and 12.5 give 12.5, while 12.5 and 15 give null,
            // which is written as null in the script.
            double? carVot = vot.Length == 1 ? vot[0] : null;
            return "globalThis.brasaRixOdRates=JSON.parse("
                + JsonSerializer.Serialize(values) + ");globalThis.brasaRixCarValueOfTime="
                + JsonSerializer.Serialize(carVot) + ";";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A malformed settings file or model leaves the rates empty.
            return "globalThis.brasaRixOdRates={};";
        }
    }

    // Reject malformed/non-finite values in the backend.
    internal static void Save(string projectPath, JsonElement parameters)
    {
        string run = parameters.GetProperty("runId").GetString()!;
        string user = parameters.GetProperty("userClass").GetString()!;
        // A JSON null value means the rate for this run and class is removed.
        double? value = parameters.GetProperty("value").ValueKind == JsonValueKind.Null
            ? null : parameters.GetProperty("value").GetDouble();
        // Null or over-long ids are rejected, and rate/3600 <= 0 rejects zero and negatives; for
        // example, 18 gives 0.005 and passes.
        if (run is not { Length: > 0 and <= 128 } || user is not { Length: > 0 and <= 256 }
            || value is { } rate && (!double.IsFinite(rate) || rate / 3600 <= 0))
            throw new InvalidDataException("Check the simulation parameters.");
        Store(SettingsPath(projectPath), run, user, value);
    }

    private static void Store(string file, string run, string userClass, double? rate)
    {
        // The lock serializes the read-modify-write only within this process.
        lock (Gate)
        {
            var data = Read(file);
            if (rate is not { } value)
            {
                // When removing a class leaves its run empty, the run is dropped too, so empty
                // runs are not written.
                if (data.TryGetValue(run, out var r)) { r.Remove(userClass); if (r.Count == 0) data.Remove(run); }
            }
            else
            {
                if (!data.TryGetValue(run, out var runRates)) data[run] = runRates = new(StringComparer.Ordinal);
                runRates[userClass] = value;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a uniquely named temp file and moving it over the target replaces the
            // file whole; finally deletes the temp file if the move did not happen.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(data));
                File.Move(temp, file, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
