/*
 * Validates a request's "algorithmOptions" object against option definitions for the requested
 * "algorithm", then overlays the accepted values on a copy of a kernel's option object. Read_GPT
 * builds a name-keyed map of cloned values, or throws ArgumentException at the first bad entry.
 * Merge_GPT takes that map and refuses any key the kernel object lacks, so both checks run before
 * options reach a kernel.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImplicitAssignment_GPT;

namespace BrasaRix.AssignmentContract_GPT;

internal sealed record AssignmentSettings_GPT(
    string Algorithm,
    string Profile,
    int Workers,
    double GapTolerance,
    double Seconds,
    int MaximumIterations,
    bool PrincipalNetworkOnly = false)
{
    internal ElasticDemandLaw_GPT DemandLaw { get; init; }
}

internal static class AssignmentAdvancedOptions_GPT
{
    internal sealed record Definition(string Id, string Kind,
        double? Minimum = null, double? Maximum = null,
        bool ExclusiveMinimum = false, bool ExclusiveMaximum = false,
        bool Fixed = false, string[]? Choices = null,
        string[]? Methods = null, string[]? FixedMethods = null);

    internal static IReadOnlyDictionary<string,JsonElement> Read_GPT(
        JsonElement args, IEnumerable<Definition> definitions)
    {
        // A missing options property yields an empty map rather than an error, but a property that
        // is present and not an object is rejected.
        if (!args.TryGetProperty("algorithmOptions",out JsonElement supplied))
            return new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        if (supplied.ValueKind!=JsonValueKind.Object)
            throw new ArgumentException("Algorithm options must be an object.");
        var algorithm=args.GetProperty("algorithm").GetString() ?? "";
        // Definitions are filtered to those whose Methods list is absent or names this algorithm.
        // A null algorithm string becomes empty, which leaves only the unrestricted definitions.
        var definitionById=definitions.Where(d=>d.Methods==null||d.Methods.Contains(algorithm,StringComparer.Ordinal))
            .ToDictionary(d=>d.Id,StringComparer.Ordinal);
        var result=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        foreach(JsonProperty property in supplied.EnumerateObject()){
            // Adding before validating catches a name repeated in the JSON object, and Clone keeps
            // each value usable after the source document is disposed.
            if(!result.TryAdd(property.Name,property.Value.Clone()))
                throw new ArgumentException("Duplicate algorithm option: "+property.Name);
            if(!definitionById.TryGetValue(property.Name,out Definition? definition)
                || definition.Fixed
                || definition.FixedMethods?.Contains(algorithm,StringComparer.Ordinal)==true
                || definition.Methods is not null && !definition.Methods.Contains(algorithm,StringComparer.Ordinal))
                throw new ArgumentException("Algorithm option is unavailable for this method: "+property.Name);
            // An unknown Kind is never valid, and a string option is valid only when its Choices
            // list contains the value.
            bool valid=definition.Kind switch{
                "boolean"=>property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "integer"=>property.Value.ValueKind==JsonValueKind.Number&&property.Value.TryGetInt32(out _),
                "number"=>property.Value.ValueKind==JsonValueKind.Number&&property.Value.TryGetDouble(out double number)&&double.IsFinite(number),
                "string"=>property.Value.ValueKind==JsonValueKind.String&&definition.Choices?.Contains(property.Value.GetString(),StringComparer.Ordinal)==true,
                _=>false};
            // Integers are range-checked as doubles too. With Minimum 0 and ExclusiveMinimum set,
            // 0 fails (0 <= 0) while 1 passes.
            if(valid&&definition.Kind is "integer" or "number"){
                double actual=property.Value.GetDouble();
                if(definition.Minimum is double lower&&(definition.ExclusiveMinimum?actual<=lower:actual<lower)
                    || definition.Maximum is double upper&&(definition.ExclusiveMaximum?actual>=upper:actual>upper))
                    valid=false;
            }
            if(!valid)throw new ArgumentException("Invalid algorithm option value: "+property.Name);
        }
        return result;
    }

    internal static JsonObject Merge_GPT(JsonObject original, IReadOnlyDictionary<string,JsonElement> overrides)
    {
        var result=original.DeepClone().AsObject();
        foreach(var option in overrides){
            if(!result.ContainsKey(option.Key))
                throw new ArgumentException("Algorithm option is missing from the installed kernel: "+option.Key);
            // Each override replaces the existing value by reparsing its raw JSON into a fresh
            // node.
            result[option.Key]=JsonNode.Parse(option.Value.GetRawText());
        }
        return result;
    }
}
