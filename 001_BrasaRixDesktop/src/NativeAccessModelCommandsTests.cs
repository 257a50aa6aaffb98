/*
 * Checks that NativeAccessModelCommands.ValidateChanges accepts the allowed edits to a small JSON
 * model and rejects forbidden ones. It builds a baseline model, then derives a valid edit by deep
 * cloning it and adding car access data and two car connector links. Three accepted cases must
 * pass without throwing. A local Reject helper applies one mutation at a time to a fresh copy of
 * the valid model and counts each InvalidDataException. A final count makes sure every rejection
 * case ran.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
internal static class NativeAccessModelCommandsTests
{
    internal static void Run()
    {
        var original = JsonNode.Parse("""
{"nodes":[{"properties":{"id":"z"},"geometry":{"type":"Point","coordinates":[0,0]}},{"properties":{"id":"n"},"geometry":{"type":"Point","coordinates":[1,1]}}],
 "zones":[{"properties":{"id":"zone","node":"z","osm_demand_access":{"transit":{"preserved":true}}},"geometry":{"type":"Point","coordinates":[0,0]}}],
 "stops":[],"links":[{"properties":{"id":"road","tail":"n","head":"z","ltyp":"road"}}],
 "odmxs":{"manual":{"pairs":[[1,2,3]]}},"ltyps":{"connector":{"tsys":{"car":1}}},"custom":{"retained":true}}
""")!.AsObject();
        // The valid model is a deep clone, so the original stays unchanged as the "before" side of
        // every comparison.
        var valid = original.DeepClone().AsObject();
        valid["zones"]![0]!["properties"]!["osm_demand_access"]!["car"] = JsonNode.Parse("""{"node":"n","forward":2,"backward":3}""");
        valid["ltyps"]!["connector"]!["car"] = JsonNode.Parse("""{"routing":1,"travel_time":1}""");
        // Adds one connector per direction, after the existing road link at index 0, so
        // "access:forward" lands at index 1 and "access:backward" at index 2. Forward runs tail z
        // to head n with coordinates (0,0) to (1,1); backward reverses both.
        foreach (var direction in new[] { "forward", "backward" })
        {
            var forward = direction == "forward";
            valid["links"]!.AsArray().Add(JsonSerializer.SerializeToNode(new
            {
                type = "Feature",
                geometry = new { type = "LineString", coordinates = forward ? new[] { new[] { 0, 0 }, new[] { 1, 1 } } : new[] { new[] { 1, 1 }, new[] { 0, 0 } } },
                properties = new
                {
                    id = "access:" + direction,
                    tail = forward ? "z" : "n",
                    head = forward ? "n" : "z",
                    ltyp = "connector",
                    tsys = 1,
                    transit = 1,
                    access = new { walk = false, bike = false, car = true, transit = false, truck = false, bus = false, rail = false },
                    connection = new { method = "network_node_access_v1", role = "centroid", mode = "car", element = "zone", segment = "access", direction, forward_minutes = 2, backward_minutes = 3 }
                }
            }));
        }
        // Accepted cases: the valid edit under role "centroid", and an unchanged model under role
        // "all".
        NativeAccessModelCommands.ValidateChanges(J(original), J(valid), "centroid");
        NativeAccessModelCommands.ValidateChanges(J(original), J(original), "all");
        var incomplete = original.DeepClone().AsObject(); var incompleteValid = valid.DeepClone().AsObject();
        // The id is removed from the road link in both models, and the call below must still
        // accept the edit.
        incomplete["links"]![0]!["properties"]!.AsObject().Remove("id"); incompleteValid["links"]![0]!["properties"]!.AsObject().Remove("id");
        NativeAccessModelCommands.ValidateChanges(J(incomplete), J(incompleteValid), "centroid");
        int rejected = 0;
        // Any exception other than InvalidDataException propagates and fails the run. A mutation
        // that validates without error throws InvalidOperationException.
        void Reject(Action<JsonObject> change, string role = "centroid")
        {
            var model = valid.DeepClone().AsObject(); change(model);
            try { NativeAccessModelCommands.ValidateChanges(J(original), J(model), role); } catch (InvalidDataException) { rejected++; return; }
            throw new InvalidOperationException("Unauthorized model mutation accepted.");
        }
        Reject(m => m["nodes"]![0]!["geometry"]!["coordinates"]![0] = JsonValue.Create(2));
        Reject(m => m["zones"]![0]!["geometry"]!["coordinates"]![0] = JsonValue.Create(2));
        Reject(m => m["odmxs"]!["manual"]!["pairs"]!.AsArray().Clear());
        // Two cases: dropping the top-level "custom" key, and retyping the existing road link as a
        // connector.
        Reject(m => m.Remove("custom")); Reject(m => m["links"]![0]!["properties"]!["ltyp"] = "connector");
        Reject(m => m["links"]!.AsArray().RemoveAt(0)); Reject(m => m["links"]!.AsArray().RemoveAt(1));
        Reject(m => m["links"]![1]!["properties"]!["head"] = "missing");
        Reject(m => m["links"]![1]!["properties"]!["access"]!["walk"] = true);
        Reject(m => m["links"]![1]!["properties"]!["connection"]!["forward_minutes"] = -1);
        Reject(m => m["zones"]![0]!["properties"]!["osm_demand_access"]!.AsObject().Remove("transit"));
        Reject(m => m["zones"]![0]!["properties"]!["osm_demand_access"]!["transit"]!["preserved"] = false);
        Reject(m => m["ltyps"]!["connector"]!["car"]!["routing"] = 2);
        // The unchanged valid model must still be rejected when the role is "stop".
        Reject(_ => { }, "stop");
        // These three cases make a connector reuse the road link's id, make the backward connector
        // reuse the forward one's id, and leave a connector with no id.
        Reject(m => m["links"]![1]!["properties"]!["id"] = "road");
        Reject(m => m["links"]![2]!["properties"]!["id"] = "access:forward");
        Reject(m => m["links"]![1]!["properties"]!.AsObject().Remove("id"));
        // The count must match the 17 Reject calls above, so a removed or skipped case is caught.
        if (rejected != 17) throw new InvalidOperationException("Missing mutation rejection tests.");
        Console.WriteLine("NativeAccessModelCommandsTests PASS: complete-source preservation, native/external demand, geometry, other modes, connector scope, paired endpoints and legacy defaults (17 rejection cases; legacy road IDs optional).");
    }
    /// <summary>
    /// Converts a node into the JsonElement form that ValidateChanges takes.
    /// </summary>
    internal static JsonElement J(JsonNode value) => JsonSerializer.SerializeToElement(value);
}
