/*
 * Maps a signed turn angle to a penalty in seconds. Penalties come from an assignment override or
 * from project parameters, are validated from JSON, and are summarised by a fingerprint.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Transport;

internal sealed record RoadManeuverPolicy(double Right = 10, double Left = 20, double Uturn = 30) {
    internal const string Version = "road-maneuver-20261103-v1";
    internal bool Enabled => Right > 0 || Left > 0 || Uturn > 0;
    /// <summary>
    /// The hash covers the version, the three penalties and the fixed 30 and 160 degree thresholds
    /// that Seconds uses, so changing any penalty changes it.
    /// </summary>
    internal string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { version = Version, right = Right, left = Left, uturn = Uturn, turnAngle = 30, uTurnAngle = 160 })));
    internal static RoadManeuverPolicy Read(JsonElement infos, JsonElement? assignmentOverride = null) {
        // An override wins. Otherwise params.road_maneuver_penalty_seconds is used, and a missing
        // or non-object infos or params falls back to 10, 20 and 30 seconds.
        if (assignmentOverride is { } over) return FromJson(over);
        return infos.ValueKind == JsonValueKind.Object && infos.TryGetProperty("params", out var parameters) &&
               parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("road_maneuver_penalty_seconds", out var value)
            ? FromJson(value) : new();
    }
    internal static JsonElement? AssignmentOverride(JsonElement request) {
        if (!request.TryGetProperty("roadManeuverPenaltySeconds", out var value)) return null;
        // The result is discarded; the call only validates, so a bad override throws here. Clone
        // keeps the element usable after the request's document is disposed.
        FromJson(value);
        return value.Clone();
    }
    internal static RoadManeuverPolicy FromJson(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Any(static p => p.Name is not ("right" or "left" or "uturn")))
            throw new System.IO.InvalidDataException("Maneuver penalties must contain only right, left and uturn seconds.");
        double Read(string name, double fallback) {
            // A missing key keeps its default, while a present key must be a finite number from 0
            // to 3600.
            if (!value.TryGetProperty(name, out var prop)) return fallback;
            if (prop.ValueKind != JsonValueKind.Number || !prop.TryGetDouble(out var result) || !double.IsFinite(result) || result is < 0 or > 3600)
                throw new System.IO.InvalidDataException("Maneuver penalties must be finite seconds between zero and 3600.");
            return result;
        }
        return new(Read("right", 10), Read("left", 20), Read("uturn", 30));
    }
    internal double Seconds(double angle) {
        double a = Math.Abs(angle);
        // For example, -45 gives a=45, which is below 160 and not below 30, and the negative sign
        // selects Left (20 s by default). Both 170 and -170 give Uturn.
        return a >= 160 ? Uturn : a < 30 ? 0 : angle > 0 ? Right : Left;
    }
}

internal readonly record struct ManeuverPoint(double Lon, double Lat);
