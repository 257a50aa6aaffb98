/*
 * Collects the skills, MCP servers and apps available to a session through three independent
 * calls, and turns a thread's turns into a plain chat history. ReadAsync makes the calls in
 * sequence, and each has its own try block. An exception there marks only that section as failed
 * and leaves the other sections intact. The result pairs the three arrays with three success
 * flags. History keeps only user and agent messages, in the order their turns and items appear.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ProjectCodexCapabilities
{
    internal static async Task<object> ReadAsync(ProjectCodexSession client, string directory, string threadId)
    {
        // A section that fails partway keeps the entries it added before the exception, so callers
        // should read each array together with its flag.
        JsonArray skills = [], mcpServers = [], apps = [];
        bool skillsSucceeded = true, mcpSucceeded = true, appsSucceeded = true;
        try
        {
            // forceReload asks for a fresh scan of this one directory.
            JsonElement response = await client.CallAsync("skills/list", new { cwds = new[] { directory }, forceReload = true });
            // Skills without an "enabled" property count as enabled, and only each skill's name is
            // kept.
            foreach (JsonElement group in response.GetProperty("data").EnumerateArray())
                foreach (JsonElement item in group.GetProperty("skills").EnumerateArray())
                    if (!item.TryGetProperty("enabled", out JsonElement enabled) || enabled.GetBoolean())
                        skills.Add(new JsonObject { ["name"] = item.GetProperty("name").GetString() });
        }
        catch (Exception) { skillsSucceeded = false; }
        try
        {
            // Cursor pagination: the first request sends a null cursor, and the loop stops when a
            // page has no nextCursor or a JSON null one, since GetString returns null for a JSON
            // null.
            string? cursor = null;
            do
            {
                JsonElement response = await client.CallAsync("mcpServerStatus/list", new
                {
                    cursor, limit = 50, detail = "toolsAndAuthOnly", threadId
                });
                foreach (JsonElement item in response.GetProperty("data").EnumerateArray())
                {
                    // The tool count is the number of properties on the "tools" object; any other
                    // kind, or a missing property, counts as 0.
                    int tools = item.TryGetProperty("tools", out JsonElement value) && value.ValueKind == JsonValueKind.Object
                        ? value.EnumerateObject().Count() : 0;
                    string? auth = item.TryGetProperty("authStatus", out JsonElement authValue) ? authValue.GetString() : null;
                    string? runtime = item.TryGetProperty("runtimeStatus", out JsonElement runtimeValue)
                        ? runtimeValue.GetString() : null;
                    bool needsLogin = auth == "notLoggedIn" || runtime == "authenticationRequired";
                    bool unavailable = item.TryGetProperty("toolsError", out JsonElement toolsError) &&
                        toolsError.ValueKind != JsonValueKind.Null;
                    // A server is available only with at least one tool, no login requirement, no
                    // toolsError, and a runtime status that is missing or "connected". For
                    // example, 3 tools, runtime "connected" and auth "notLoggedIn" give available
                    // false and requiresLogin true.
                    mcpServers.Add(new JsonObject
                    {
                        ["name"]           = item.GetProperty("name").GetString(),
                        ["kind"]           = "mcp",
                        ["available"]      = tools > 0 && !needsLogin && !unavailable &&
                                             (runtime == null || runtime == "connected"),
                        ["tools"]          = tools,
                        ["requiresLogin"]  = needsLogin
                    });
                }
                cursor = response.TryGetProperty("nextCursor", out JsonElement nextCursor) ? nextCursor.GetString() : null;
            }
            while (cursor != null);
        }
        catch (Exception) { mcpSucceeded = false; }
        try
        {
            // The display name is runtimeName when it is a string; otherwise the app's id is used.
            JsonElement response = await client.CallAsync("app/installed",
                new { threadId, forceRefetch = true });
            foreach (JsonElement item in response.GetProperty("apps").EnumerateArray())
                apps.Add(new JsonObject
                {
                    ["name"]      = item.TryGetProperty("runtimeName", out JsonElement value) &&
                                    value.ValueKind == JsonValueKind.String
                        ? value.GetString() : item.GetProperty("id").GetString(),
                    ["kind"]      = "app",
                    ["available"] = item.GetProperty("callable").GetBoolean(),
                    ["enabled"]   = item.GetProperty("enabled").GetBoolean()
                });
        }
        catch (Exception) { appsSucceeded = false; }
        // The caller receives an anonymous object, so the property names here become the
        // serialized field names.
        return new
        {
            skills,
            mcpServers,
            apps,
            skillsSucceeded,
            mcpSucceeded,
            appsSucceeded
        };
    }

    /// <summary>
    /// Flattens all turns into one array of {user, text} objects.
    /// </summary>
    internal static JsonArray History(JsonElement thread)
    {
        JsonArray result = [];
        // A thread without turns, or a turn without items, adds nothing, so a missing history
        // gives an empty array.
        if (!thread.TryGetProperty("turns", out JsonElement turns)) return result;
        foreach (JsonElement turn in turns.EnumerateArray())
        {
            if (!turn.TryGetProperty("items", out JsonElement items)) continue;
            foreach (JsonElement item in items.EnumerateArray())
            {
                string type = item.GetProperty("type").GetString()!;
                if (type == "userMessage")
                {
                    // Only content parts with a "text" property contribute, and they are joined
                    // with newlines.
                    string text = string.Join("\n", item.GetProperty("content").EnumerateArray()
                        .Where(part => part.TryGetProperty("text", out _))
                        .Select(part => part.GetProperty("text").GetString()));
                    const string marker = "\n\nMoving Studio user request\n";
                    int separator = text.IndexOf(marker, StringComparison.Ordinal);
                    // Strips the instruction preamble. For "BrasaRix
                    // instructions\n…\n\nMoving Studio user request\nHi", only "Hi" remains. Text
                    // lacking either marker is kept whole.
                    if (text.StartsWith("BrasaRix instructions\n", StringComparison.Ordinal) &&
                        separator >= 0) text = text[(separator + marker.Length)..];
                    result.Add(new JsonObject { ["user"] = true, ["text"] = text });
                }
                else if (type == "agentMessage")
                    result.Add(new JsonObject { ["user"] = false, ["text"] = item.GetProperty("text").GetString() });
            }
        }
        return result;
    }
}
