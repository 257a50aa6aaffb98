/*
 * Renames a project whose name is still a placeholder to the LAU name of the first member of its
 * study area. The new name is saved through the information editor together with the stored
 * description and notes. InspectAsync supplies the current name and the database path. Description
 * and notes are read from the infos row first, so the save does not clear them.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

/// <summary>Replaces an automatic placeholder name with the study area's municipality.</summary>
internal static class AutomaticProjectName
{
    /// <summary>
    /// Trims the name, then matches Nuovo or New in any case, optionally followed by whitespace and
    /// digits. For example, "new 12" matches but "Nuovo progetto" does not.
    /// </summary>
    internal static bool IsPlaceholder(string name) =>
        Regex.IsMatch(name.Trim(), @"^(?:Nuovo|New)(?:\s+\d+)?$", RegexOptions.IgnoreCase);

    /// <summary>Uses the LAU name of the first member of the study area, keeping the stored description and notes.</summary>
    internal static async Task<BrasaRixProjectIdentity> ApplyAsync(string path, long revision, JsonElement source)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        // Returns the inspected identity unchanged when the project already has a real name or the
        // source has no string municipality.
        if (!IsPlaceholder(project.Name) || !source.TryGetProperty("study_area", out var area)
            || !area.TryGetProperty("municipality", out var textElement)
            || textElement.ValueKind != JsonValueKind.String) return project;
        var selection = JsonSerializer.SerializeToElement(EuropeanAreaCatalogue.Members(area)[0]);
        var name = selection.GetProperty("lau_name").GetString()!;
        await using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        await db.OpenAsync();
        await using var query = db.CreateCommand();
        query.CommandText = "SELECT json_extract(json,'$.description'),json_extract(json,'$.notes') FROM project_fields WHERE name='infos'";
        await using var row = await query.ExecuteReaderAsync();
        // A missing infos row or null fields fall back to empty strings.
        var descriptionText = ""; var notes = "";
        if (await row.ReadAsync()) { descriptionText = row.IsDBNull(0) ? "" : row.GetString(0); notes = row.IsDBNull(1) ? "" : row.GetString(1); }
        await row.CloseAsync();
        return await ProjectInformationEdit.SaveAsync(path, project.ProjectId, revision,
            JsonSerializer.SerializeToElement(new { name, description=descriptionText, notes }));
    }
}
