/*
 * Reads or saves the access model of a project on disk. Each command first checks that the
 * project's id and revision match what the caller expects, both before and after a full load, so
 * any concurrent change aborts it. For a save, ValidateChanges compares the stored model with the
 * proposed one. It rejects anything beyond generated access connectors of the given role, default
 * connector modes and zone access metadata. It then returns a noop or forwards the untouched args
 * to the matrix save command. IsAccess, Id and Finite are small helpers shared by those checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

static class NativeAccessModelCommands
{
    /// <summary>
    /// Task.Run moves the whole dispatch, including the synchronous JSON validation, off the
    /// caller's thread.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string command, JsonElement args) => Task.Run(() => DispatchCoreAsync(command, args));

    static async Task<JsonElement> DispatchCoreAsync(string command, JsonElement args)
    {
        var project = MatrixNativeCommands.Required(args, "projectPath");
        var expectedId = MatrixNativeCommands.Required(args, "expectedProjectId");
        // GetInt64 throws if expectedRevision is missing or is not an integer, before any disk
        // access.
        var expectedRevision = args.GetProperty("expectedRevision").GetInt64();
        var before = await BrasaRixProjectStore.InspectAsync(project);
        if (before.ProjectId != expectedId || before.Revision != expectedRevision)
            throw new InvalidOperationException("The access source project changed. Reload it before preparing connections.");
        var source = await BrasaRixProjectStore.LoadAsync(project);
        // Inspecting again after the load brackets the full read. If the revision moved during
        // LoadAsync, the loaded model may not match the expected revision, so the check below
        // throws.
        var after = await BrasaRixProjectStore.InspectAsync(project);
        if (source.ProjectId != expectedId || source.Revision != expectedRevision ||
            after.ProjectId != expectedId || after.Revision != expectedRevision)
            throw new InvalidOperationException("The project changed while the complete access source was read.");
        if (command == "model_access_source")
            return JsonSerializer.SerializeToElement(new { ok = true, projectId = source.ProjectId, revision = source.Revision, model = source.Model });
        // The revision checks above run for every command, so a stale project is reported even
        // when the command name is unknown.
        if (command != "model_access_save") throw new InvalidDataException("Unknown access model command.");

        var model = args.GetProperty("model");
        // Validation runs before the noop check, so even an identical model must come with a
        // supported role.
        ValidateChanges(source.Model, model, MatrixNativeCommands.Required(args, "role"));
        if (JsonElement.DeepEquals(source.Model, model))
            return JsonSerializer.SerializeToElement(new { ok = true, revision = source.Revision, noop = true });
        // The original args are forwarded, so the save receives the same projectPath, expectations
        // and model that were just validated.
        return await MatrixNativeCommands.DispatchAsync("matrix_save_model", args);
    }

    internal static void ValidateChanges(JsonElement source, JsonElement model, string role)
    {
        // The role picks which generated links may be replaced; "all" covers both stop and
        // centroid connectors.
        if (role is not ("centroid" or "stop" or "all")) throw new InvalidDataException("Unsupported access preparation role.");
        if (model.ValueKind != JsonValueKind.Object || source.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Access preparation requires complete model objects.");
        // The top-level key sets must match exactly under ordinal comparison, so adding or
        // dropping a collection fails even when it is empty.
        var names = source.EnumerateObject().Select(p => p.Name).ToArray();
        if (!names.ToHashSet(StringComparer.Ordinal).SetEquals(model.EnumerateObject().Select(p => p.Name)))
            throw new InvalidDataException("Access preparation must preserve every model collection and field.");
        // Nodes and stops fall under this exact-equality rule, which the later node and owner
        // lookups rely on.
        foreach (var name in names.Where(n => n is not ("links" or "zones" or "ltyps")))
            if (!JsonElement.DeepEquals(source.GetProperty(name), model.GetProperty(name)))
                throw new InvalidDataException($"Access preparation changed unrelated model data: {name}");
        var linkTypeBefore = source.GetProperty("ltyps");
        var linkTypeAfter = model.GetProperty("ltyps");
        // The link types are parsed into mutable copies so that allowed connector additions can be
        // removed before the deep comparison.
        var beforeLinkTypes = JsonNode.Parse(linkTypeBefore.GetRawText())!.AsObject();
        var afterLinkTypes = JsonNode.Parse(linkTypeAfter.GetRawText())!.AsObject();
        // A mode absent from the source connector but present in the saved one must equal exactly
        // {"routing":1,"travel_time":1}. It is then dropped from the copy. For example, adding car
        // with routing 1 passes, while routing 2 throws.
        if (beforeLinkTypes["connector"] is JsonObject sourceConnector &&
            afterLinkTypes["connector"] is JsonObject savedConnector)
            foreach (var mode in new[] { "walk", "bike", "car" })
                if (!sourceConnector.ContainsKey(mode) && savedConnector[mode] is not null)
                {
                    if (!JsonNode.DeepEquals(savedConnector[mode], JsonNode.Parse("{\"routing\":1,\"travel_time\":1}")))
                        throw new InvalidDataException("Legacy connector modes may only receive the shared routing defaults.");
                    savedConnector.Remove(mode);
                }
        if (!JsonNode.DeepEquals(beforeLinkTypes, afterLinkTypes))
            throw new InvalidDataException("Access preparation changed unrelated link-type settings.");
        var sourceZones = source.GetProperty("zones");
        var modelZones = model.GetProperty("zones");
        // Zones are paired by index, so their order as well as their count must be kept.
        if (sourceZones.GetArrayLength() != modelZones.GetArrayLength())
            throw new InvalidDataException("Access preparation changed zone axes.");
        // Ids go through Id, so a numeric node id 5 and a string "5" count as the same node.
        var nodeIds = model.GetProperty("nodes").EnumerateArray().Select(n => Id(n.GetProperty("properties").GetProperty("id"))).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < sourceZones.GetArrayLength(); i++)
        {
            var a = JsonNode.Parse(sourceZones[i].GetRawText())!.AsObject();
            var b = JsonNode.Parse(modelZones[i].GetRawText())!.AsObject();
            // Removing the access entry from both copies leaves every other zone field, including
            // shape and centroid, to be compared exactly.
            a["properties"]!.AsObject().Remove("osm_demand_access");
            b["properties"]!.AsObject().Remove("osm_demand_access");
            if (!JsonNode.DeepEquals(a, b))
                throw new InvalidDataException("Only zone access metadata may change; centroids and shapes are fixed.");
            if (modelZones[i].GetProperty("properties").TryGetProperty("osm_demand_access", out var access))
            {
                if (access.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Zone access must be a modal object.");
                // A walk, bike or car entry may be null, which clears it. Otherwise it needs an
                // existing node and forward and backward values that are finite and zero or more.
                // Any other modal name must equal its source value.
                foreach (var modal in access.EnumerateObject())
                    if (modal.Name is not ("walk" or "bike" or "car"))
                    {
                        if (!sourceZones[i].GetProperty("properties").TryGetProperty("osm_demand_access", out var original) || !original.TryGetProperty(modal.Name, out var value) || !JsonElement.DeepEquals(value, modal.Value))
                            throw new InvalidDataException("Other modal access metadata must remain unchanged.");
                        continue;
                    }
                    else if (modal.Value.ValueKind != JsonValueKind.Null && (!nodeIds.Contains(Id(modal.Value.GetProperty("node"))) || !Finite(modal.Value, "forward", false) || !Finite(modal.Value, "backward", false)))
                        throw new InvalidDataException("Zone access anchor is invalid.");
            }
            // The loop above only sees entries present in the saved zone, so this second pass
            // catches other modal entries that the save removed.
            foreach (var modal in sourceZones[i].GetProperty("properties").TryGetProperty("osm_demand_access", out var sourceAccess) ? sourceAccess.EnumerateObject().Where(p => p.Name is not ("walk" or "bike" or "car")) : Enumerable.Empty<JsonProperty>())
                if (!modelZones[i].GetProperty("properties").TryGetProperty("osm_demand_access", out var current) ||
                    !current.TryGetProperty(modal.Name, out var value) || !JsonElement.DeepEquals(modal.Value, value))
                    throw new InvalidDataException("Other modal access metadata must not be removed.");
        }

        // Links that are not access links of this role must appear in the same order and be
        // deep-equal. Matching access links may be freely added, replaced or dropped. With role
        // "stop", centroid connectors therefore count as preserved links.
        var before = source.GetProperty("links").EnumerateArray().Where(l => !IsAccess(l, role)).ToArray();
        var saved = model.GetProperty("links").EnumerateArray().Where(l => !IsAccess(l, role)).ToArray();
        if (before.Length != saved.Length || before.Where((l, i) => !JsonElement.DeepEquals(l, saved[i])).Any())
            throw new InvalidDataException("Access preparation must preserve existing roads and manually authored links unchanged.");
        var newLinks = model.GetProperty("links").EnumerateArray().Where(l => IsAccess(l, role)).ToArray();
        // The collision set starts with the ids of the preserved links. Each new id is added to
        // it, so a clash with a kept link or with another new link fails.
        var linkIds = saved.Where(l => l.GetProperty("properties").TryGetProperty("id", out _))
            .Select(l => Id(l.GetProperty("properties").GetProperty("id"))).ToHashSet(StringComparer.Ordinal);
        foreach (var l in newLinks)
        {
            var properties = l.GetProperty("properties");
            if (!properties.TryGetProperty("id", out var id) ||
                id.ValueKind is not JsonValueKind.Number and not JsonValueKind.String ||
                string.IsNullOrWhiteSpace(Id(id)) || !linkIds.Add(Id(id)))
                throw new InvalidDataException("Generated access links require unique IDs without collisions.");
        }
        foreach (var link in newLinks)
        {
            var properties = link.GetProperty("properties");
            var connection = properties.GetProperty("connection");
            var mode = connection.GetProperty("mode").GetString();
            var connectionRole = connection.GetProperty("role").GetString();
            // Stop connectors must be walk connectors. Length, speed and both minute values must
            // be finite and strictly positive, because Finite defaults to positive.
            if (mode is not ("walk" or "bike" or "car") || connectionRole == "stop" && mode != "walk" ||
                properties.GetProperty("ltyp").GetString() != "connector" || !Finite(properties, "leng") || !Finite(properties, "sped") ||
                !Finite(connection, "forward_minutes") || !Finite(connection, "backward_minutes") ||
                !nodeIds.Contains(Id(properties.GetProperty("tail"))) || !nodeIds.Contains(Id(properties.GetProperty("head"))))
                throw new InvalidDataException("Generated access connector is invalid.");
            var elementId = connection.GetProperty("element").GetString();
            // The owner is looked up among stops or zones by comparing its normalised id with the
            // connection's element string.
            var owner = model.GetProperty(connectionRole == "stop" ? "stops" : "zones").EnumerateArray().FirstOrDefault(o => Id(o.GetProperty("properties").GetProperty("id")) == elementId);
            if (owner.ValueKind == JsonValueKind.Undefined ||
                owner.GetProperty("properties").TryGetProperty("osm_cordon_zone", out var cordon) &&
                cordon.ValueKind == JsonValueKind.True)
                throw new InvalidDataException("Generated access connector has an unknown or inoperative cordon owner.");
            var ownerProperties = owner.GetProperty("properties");
            // The owner's node property is used when it is present; otherwise the owner's own id
            // is used.
            var ownerNode = Id(ownerProperties.TryGetProperty("node", out var ownerNodeValue)
                ? ownerNodeValue
                : ownerProperties.GetProperty("id"));
            var direction = connection.GetProperty("direction").GetString();
            // A forward connector must start at the owner (its tail), and a backward one must end
            // at it (its head).
            if (direction is not ("forward" or "backward") ||
                Id(properties.GetProperty(direction == "forward" ? "tail" : "head")) != ownerNode)
                throw new InvalidDataException("Generated access connector does not attach its declared owner.");
            var access = properties.GetProperty("access");
            // All seven flags must be present. Only the declared mode may be true, and every other
            // flag must be false.
            foreach (var modal in new[] { "walk", "bike", "car", "transit", "car_ltz", "truck", "moto" })
                if (!access.TryGetProperty(modal, out var flag) || flag.ValueKind != (modal == mode ? JsonValueKind.True : JsonValueKind.False))
                    throw new InvalidDataException("Generated access connector must admit only its declared mode.");
            if (link.GetProperty("geometry").GetProperty("type").GetString() != "LineString" ||
                link.GetProperty("geometry").GetProperty("coordinates").GetArrayLength() != 2)
                throw new InvalidDataException("Generated access connector must have two endpoint coordinates.");
        }
        // Each segment must hold exactly one forward and one backward connector with swapped
        // endpoints, for example forward Z→N paired with backward N→Z.
        foreach (var segment in newLinks.GroupBy(l => l.GetProperty("properties").GetProperty("connection").GetProperty("segment").GetString()))
        {
            var pair = segment.ToArray();
            if (pair.Length != 2 || !pair.Select(l => l.GetProperty("properties").GetProperty("connection").GetProperty("direction").GetString()).ToHashSet(StringComparer.Ordinal).SetEquals(new[] { "forward", "backward" }))
                throw new InvalidDataException("Generated access connections require a forward and return connector.");
            var a = pair[0].GetProperty("properties"); var b = pair[1].GetProperty("properties");
            if (Id(a.GetProperty("tail")) != Id(b.GetProperty("head")) || Id(a.GetProperty("head")) != Id(b.GetProperty("tail")))
                throw new InvalidDataException("Generated access connector pair has inconsistent endpoints.");
        }
    }

    /// <summary>
    /// A link counts as an access link only if its connection object carries the
    /// network_node_access_v1 method and a role matching the requested one, where "all" matches
    /// stop or centroid.
    /// </summary>
    static bool IsAccess(JsonElement link, string role) =>
        link.GetProperty("properties").TryGetProperty("connection", out var connection) && connection.ValueKind == JsonValueKind.Object &&
        connection.TryGetProperty("method", out var method) && method.GetString() == "network_node_access_v1" &&
        connection.TryGetProperty("role", out var value) &&
        (role == "all" ? value.GetString() is "stop" or "centroid" : value.GetString() == role);

    /// <summary>
    /// Strings return their text and any other kind returns its raw JSON, so 42 and "42" both yield
    /// "42".
    /// </summary>
    static string Id(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    /// <summary>
    /// A missing property or a non-finite number fails the check. When positive is true the number
    /// must be greater than zero; otherwise zero is also accepted.
    /// </summary>
    static bool Finite(JsonElement value, string name, bool positive = true) => value.TryGetProperty(name, out var property) && property.TryGetDouble(out var number) && double.IsFinite(number) && (positive ? number > 0 : number >= 0);
}
