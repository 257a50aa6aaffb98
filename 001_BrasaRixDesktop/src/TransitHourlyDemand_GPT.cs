/*
 * Turns a hashed, frequency-mode JSON demand file into passenger cohorts sliced by time. The
 * record holds the project root, a relative input path, the expected SHA-256 and the simulation
 * window. ReadRates_GPT reads hourly origin–destination rates through the checks in SourceFile and
 * tests them against Pairs and PassengersPerHour. Expand_GPT then splits each rate into one cohort
 * per interval.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Desktop;

sealed record TransitHourlyDemand_GPT(string ProjectDirectory, string InputPath, string Sha256, int Start, int End, int IntervalSeconds, double PassengersPerHour, int Pairs, int Zones)
{
    /// <summary>
    /// Window length in hours; for example, Start 0 and End 5400 give 1.5.
    /// </summary>
    internal double Hours => (End - Start) / 3600d;
    /// <summary>
    /// Rounds up, so a partial last interval counts: 5400 seconds at 3600 per interval gives (5400
    /// + 3599) / 3600 = 2.
    /// </summary>
    internal int Intervals => checked(End - Start + IntervalSeconds - 1) / IntervalSeconds;
    internal void Validate()
    {
        if (Start < 0 || End <= Start || End - Start > 86400 || IntervalSeconds is < 60 or > 3600 || !double.IsFinite(PassengersPerHour) || PassengersPerHour <= 0 || Pairs <= 0 || Zones <= 0 || !Path.IsPathFullyQualified(ProjectDirectory) || Path.IsPathFullyQualified(InputPath) || Sha256.Length != 64) throw new InvalidDataException("Check the simulation parameters.");
    }
    internal string SourceFile()
    {
        // The prefix ends in a separator, so a sibling folder whose name starts with the root's
        // name fails StartsWith. GetFullPath resolves ".." segments before that test.
        Validate(); ReadOnlySpan<char> root = Path.GetFullPath(ProjectDirectory).TrimEnd(Path.DirectorySeparatorChar); var prefix = root.ToString() + Path.DirectorySeparatorChar; string path = Path.GetFullPath(InputPath, prefix);
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose an input for this assignment method.");
        if (new FileInfo(path).Length > 67108864L) throw new InvalidDataException("Artifact exceeds the bounded native reader."); using var stream = File.OpenRead(path); if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Simulation input changed. Select it again before saving or running."); return path;
    }
    internal Cohort[] ReadRates_GPT()
    {
        // Hashes the bytes actually parsed, since the file may change after SourceFile checked it.
        var file = File.ReadAllBytes(SourceFile()); if (!Convert.ToHexString(SHA256.HashData(file)).Equals(Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Simulation input changed. Select it again before saving or running.");
        using var json = JsonDocument.Parse(file); JsonElement root = json.RootElement;
        var model = root.GetProperty("model");
        if (model.GetProperty("mode").GetString() != "frequency" || root.TryGetProperty("hourlyDemand", out _)) throw new InvalidDataException("Choose an input for this assignment method.");
        var legacy = model.GetProperty("demand"); double expected = 0; int actualPairs = 0; var rows = new List<Cohort>();
        // Zero-passenger rows are dropped and not counted as pairs. Departure stays 0 until
        // Expand_GPT sets it.
        foreach (var element in legacy.EnumerateArray()) { double value = element.GetProperty("passengers").GetDouble(); if (!double.IsFinite(value) || value < 0) throw new InvalidDataException("Check the simulation parameters."); if (value == 0) continue; expected += value; actualPairs++; string o = element.GetProperty("origin").GetString()!, d = element.GetProperty("destination").GetString()!; string userClass = element.TryGetProperty("userClass", out var c) ? c.GetString()! : "default"; rows.Add(new(o, d, value, 0, userClass)); }
        // Tolerance is 1e-8 relative to PassengersPerHour, never below 1e-8 absolute.
        if (actualPairs != Pairs || Math.Abs(expected - PassengersPerHour) > 1e-8 * Math.Max(1, PassengersPerHour)) throw new InvalidDataException("The selected result belongs to another simulation input.");
        return rows.ToArray();
    }
    internal IEnumerable<Cohort> Expand() => Expand_GPT(ReadRates_GPT());
    /// <summary>
    /// Rate times interval length over 3600, departing at the midpoint; the last interval is cut at
    /// End. At 100 per hour over 0–5400 with 3600-second intervals: 100 at 1800, then 50 at 4500.
    /// </summary>
    internal IEnumerable<Cohort> Expand_GPT(Cohort[] rates) { foreach (var row in rates) for (int start = Start; start < End;) { int duration = Math.Min(IntervalSeconds, End - start); yield return row with { Passengers = row.Passengers * duration / 3600, Departure = start + duration / 2 }; start = checked(start + IntervalSeconds); } }
    internal sealed record Cohort(string Origin, string Destination, double Passengers, int Departure, string UserClass);
}
