/*
 * Picks the first unused "Nuovo N" folder under a validated working folder and creates a project
 * there, and includes a self-test of that flow. Suggest only checks the filesystem, so it can be
 * called for previews without side effects. CreateAsync repeats that check while holding an
 * exclusive handle on a lock file in the parent folder, so two creators in the same folder cannot
 * pick the same number. The chosen name is also written into the model's infos object before the
 * store creates the project. The test builds an isolated temporary tree and checks persistence,
 * naming, preservation of existing entries and lock rejection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

/// <summary>Creates reserved non-overlapping project folders under one persisted working folder.</summary>
internal static class AutomaticProjectLocation
{
    /// <summary>Returns the next free automatic project name and path without reserving it.</summary>
    internal static object Suggest(string workingDirectory)
    {
        var parent = ProjectWorkingDirectory.Validate(workingDirectory);
        // Counts up from 1 and stops at the first name with no file or folder at that path, so a
        // plain file named "Nuovo 2" also takes number 2.
        for (var number = 1; number < int.MaxValue; number++)
        {
            var name = "Nuovo " + number;
            var path = Path.Combine(parent, name);
            if (!Path.Exists(path)) return new { ok = true, projectName = name, projectPath = path, workingDirectory = parent, automatic = true };
        }
        throw new IOException("No available automatic project name was found.");
    }

    /// <summary>Holds an exclusive creation lock while choosing the path and creating the project with its name.</summary>
    internal static async Task<BrasaRixProjectSnapshot> CreateAsync(
        string? workingDirectory, string projectId, JsonElement model,
        IProgress<BrasaRixProjectWriteProgress>? progress = null)
    {
        var parent = ProjectWorkingDirectory.Validate(workingDirectory);
        Directory.CreateDirectory(parent);
        // FileShare.None makes any second open of this file fail with IOException while the handle
        // lives. The await using keeps it held until the store call returns, so the name is chosen
        // and the project created under one lock.
        await using var reservation = new FileStream(Path.Combine(parent, ".project-creation.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Round-trips the anonymous result through JSON so its properties can be read by name.
        var suggestion = JsonSerializer.SerializeToElement(Suggest(parent));
        var name = suggestion.GetProperty("projectName").GetString()!;
        if (JsonNode.Parse(model.GetRawText()) is not JsonObject document) throw new InvalidDataException("The initial project model must be an object.");
        // Creates infos when it is missing so the name can always be set, and overwrites any
        // existing name such as "draft".
        document["infos"] ??= new JsonObject();
        document["infos"]!["name"] = name;
        return await BrasaRixProjectStore.CreateAsync(suggestion.GetProperty("projectPath").GetString(),
            projectId, name, JsonSerializer.SerializeToElement(document), progress);
    }
}

/// <summary>Tests automatic location without allowing filesystem state to affect application tests.</summary>
internal static class AutomaticProjectLocationTests
{
    internal static async Task RunAsync(string parent)
    {
        var root = Path.Combine(Path.GetFullPath(parent), "automatic-project-" + Guid.NewGuid().ToString("N"));
        var projects = Path.Combine(root, "projects"); var settings = Path.Combine(root,"settings","workspace.json");
        ProjectWorkingDirectory.Save(projects, settings);
        if (ProjectWorkingDirectory.Read(settings) != projects) throw new Exception("Working folder did not persist.");
        var preview = JsonSerializer.SerializeToElement(AutomaticProjectLocation.Suggest(projects));
        if (preview.GetProperty("projectName").GetString() != "Nuovo 1" || Directory.EnumerateFileSystemEntries(projects).Any())
            throw new Exception("Suggestion must not create a project or reserve a number.");
        // Takes 1 with an empty folder and 2 with a file, so the next two creations must land on 3
        // and 4.
        Directory.CreateDirectory(Path.Combine(projects,"Nuovo 1")); File.WriteAllText(Path.Combine(projects,"Nuovo 2"), "user-owned file");
        using var model = JsonDocument.Parse("{\"infos\":{\"name\":\"draft\"},\"nodes\":[],\"links\":[],\"zones\":[]} ");
        var third = await AutomaticProjectLocation.CreateAsync(projects,"automatic-third",model.RootElement);
        var fourth = await AutomaticProjectLocation.CreateAsync(projects,"automatic-fourth",model.RootElement);
        if (third.Name!="Nuovo 3" || fourth.Name!="Nuovo 4") throw new Exception("Automatic names must skip all existing paths.");
        var reopened = await BrasaRixProjectStore.InspectAsync(fourth.ProjectDirectory);
        if (reopened.Name!="Nuovo 4" || reopened.ProjectId!="automatic-fourth") throw new Exception("Automatic project did not reopen.");
        if (File.ReadAllText(Path.Combine(projects,"Nuovo 2"))!="user-owned file" || Directory.EnumerateFileSystemEntries(Path.Combine(projects,"Nuovo 1")).Any()) throw new Exception("Existing user paths were modified.");
        // While the test holds the lock, CreateAsync must throw IOException before it picks "Nuovo
        // 5".
        await using (var held = new FileStream(Path.Combine(projects,".project-creation.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            try { await AutomaticProjectLocation.CreateAsync(projects,"collision",model.RootElement); throw new Exception("Reservation was ignored."); }
            catch (IOException) { }
        }
        if (Directory.Exists(Path.Combine(projects,"Nuovo 5"))) throw new Exception("Rejected concurrent creation left a project.");
        Console.WriteLine("Automatic project location: persistent workspace, preview without writes, unique names, occupied-path preservation, reopen and reservation passed. Evidence: " + root);
    }
}
