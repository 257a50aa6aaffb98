/*
 * Picks a link's road length in metres for a loaded simulation result: a length saved on the arc
 * wins, and some GLTM results get a speed-based floor.
 */
namespace BrasaRix.Desktop;

internal static class DynamicSimulationLengths
{
    internal static double Read(
        System.Text.Json.JsonElement link,
        System.Text.Json.JsonElement result,
        System.Text.Json.JsonElement arc)
    {
        double finiteLength = link.GetProperty("leng").GetDouble();
        // A saved length must be finite, positive and at least the link's "leng", or loading stops
        // with InvalidDataException.
        if (arc.TryGetProperty("numericalLengthMetres", out var arcLength))
        {
            double numericalLength = arcLength.GetDouble();
            if (!double.IsFinite(numericalLength) || numericalLength <= 0.0 ||
                numericalLength < finiteLength)
            {
                throw new System.IO.InvalidDataException(
                    "Invalid saved numerical road length.");
            }
            return numericalLength;
        }

        bool hasLegacyRule = result.TryGetProperty("model", out var modelElement) &&
            modelElement.GetString() == "GLTM" &&
            result.TryGetProperty("summary", out var summaryElement) &&
            summaryElement.TryGetProperty("physicalProvider", out var providerElement) &&
            (providerElement.GetString() == "SignalClockFastGltmLoader_GPT" ||
             providerElement.GetString() == "LeanConstantFlowGltmLoader_GPT");
        if (hasLegacyRule)
        {
            double speedKmh = link.GetProperty("sped").GetDouble();
            // The floor is 5 km/h; for a nonnegative speed the inner Max is just the speed.
            double saturationSpeed = System.Math.Max(
                5.0,
                System.Math.Max(speedKmh, speedKmh / 2.0));
            // km/h divided by 3.6 is metres per second, so sped 90 gives 25 and a 10 m link counts
            // as 25 m.
            double rater = System.Math.Max(finiteLength, saturationSpeed / 3.6);
            return rater;
        }
        return finiteLength;
    }
}
