/*
 * Checks that NativeMatrixModelAdmission.InoperativeCordonSubset reduces a three-zone model to
 * exactly the ordered ids "a", "b". A base model and a transit variant must pass Same. Each Reject
 * or RejectTransit case mutates a deep copy and must then fail Same. Any failure throws; reaching
 * the end prints a pass line.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;
internal static class NativeMatrixModelAdmissionTests
{
    internal static void Run()
    {
        // The cordon zone sits between a and b, and its node "nc" appears in no link.
        var model = JsonNode.Parse("""
        {"zones":[{"properties":{"id":"a"}},{"properties":{"id":"cordon","node":"nc","osm_cordon_zone":true}},{"properties":{"id":"b"}}],
         "links":[{"properties":{"tail":"a","head":"b"}}]}
        """)!.AsObject();
        if (!Same(model)) throw new InvalidOperationException("Inactive cordon must preserve ordered internal axes.");
        // A link leaving the cordon's node "nc" is expected to make the subset fail.
        Reject(m => m["links"]!.AsArray().Add(JsonNode.Parse("""{"properties":{"tail":"nc","head":"a"}}""")));
        Reject(m => m["links"]!.AsArray().Add(JsonNode.Parse("""{"properties":{"tail":"a","head":"cordon"}}""")));
        Reject(m => m["zones"]![1]!["properties"]!["osm_cordon_zone"] = false);
        Reject(m => m["zones"]!.AsArray().RemoveAt(0));
        // Swapping the ids of a and b keeps the same set but is still expected to fail, so the
        // check depends on order.
        Reject(m => { m["zones"]![0]!["properties"]!["id"] = "b"; m["zones"]![2]!["properties"]!["id"] = "a"; });
        Reject(m => m["zones"]![2]!["properties"]!["id"] = "unexpected");
        Reject(m => m.Remove("links"));

        // Replacing the whole properties object drops osm_cordon_zone, so this copy relies only on
        // the transit markers.
        var transit = model.DeepClone().AsObject();
        transit["zones"]![1]!["properties"] = JsonNode.Parse("{\"id\":\"cordon\",\"node\":\"nc\",\"transit_cordon_zone\":true,\"method\":\"transit_display_cordon_v1\",\"external\":true}");
        if (!Same(transit)) throw new InvalidOperationException("Inactive transit display cordon must preserve ordered internal axes.");
        RejectTransit(m => m["zones"]![1]!["properties"]!["method"] = "unknown");
        RejectTransit(m => m["zones"]![1]!["properties"]!["external"] = false);
        RejectTransit(m => m["zones"]![1]!["properties"]!["osm_demand_zone"] = true);
        RejectTransit(m => m["links"]!.AsArray().Add(JsonNode.Parse("""{"properties":{"tail":"nc","head":"a"}}""")));
        Console.WriteLine("NativeMatrixModelAdmissionTests PASS: inactive cordon subset preserves exact ordered axes; connected cordons, unmarked zones, changed/missing/reordered axes and absent graph rejected.");

        void Reject(Action<JsonObject> mutation)
        {
            // Cloning first leaves model unchanged for later cases and for the transit copy built
            // from it.
            var copy = model.DeepClone().AsObject(); mutation(copy); if (Same(copy)) throw new InvalidOperationException("Unsafe matrix subset accepted.");
        }
        void RejectTransit(Action<JsonObject> mutation)
        {
            var copy = transit.DeepClone().AsObject(); mutation(copy); if (Same(copy)) throw new InvalidOperationException("Unsafe transit display subset accepted.");
        }
    }
    internal static string Ids(JsonElement z) => MatrixStore.Fingerprint(z.EnumerateArray().Select(x => x.GetProperty("properties").GetProperty("id").GetString()));
    internal static bool Same(JsonObject value)
    {
        var actual = NativeMatrixModelAdmission.InoperativeCordonSubset(JsonSerializer.SerializeToElement(value), 2);
        // A null result fails the pattern and returns false.
        return actual is { } element && Ids(element) == MatrixStore.Fingerprint("a", "b");
    }
}
