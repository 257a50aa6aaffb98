/*
 * Stores and checks the folder for standalone projects and persists it as a small JSON file under
 * local application data. Read falls back to a Documents folder when no setting exists. Save
 * writes the setting only after Validate accepts the folder and a write probe succeeds.
 */
using System.IO;
using System.Text;
namespace BrasaRix;

// One durable setting for the machine's standalone project archive.
internal static class ProjectWorkingDirectory
{
    internal static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Works", "BrasaRix", "workspace.json");

    internal static string Read(string? settingsPath = null)
    {
        string path = settingsPath ?? SettingsPath;
        if (!File.Exists(path)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaRix");
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        // A missing workingDirectory key throws, and a JSON null gives null, which Validate
        // rejects.
        return Validate(document.RootElement.GetProperty("workingDirectory").GetString());
    }

    internal static string Validate(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)) throw new InvalidDataException("Choose an absolute project working folder.");
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (path.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path)!), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a project folder, not the drive root.");
        string installation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BrasaRix");
        // The appended separator keeps a sibling like ...\Programs\BrasaRixData allowed while it
        // rejects ...\Programs\BrasaRix\Projects.
        if (path.Equals(installation, StringComparison.OrdinalIgnoreCase) || path.StartsWith(installation + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Projects must be outside the application installation.");
        return path;
    }

    internal static void Save(string directory, string? settingsPath = null)
    {
        string path = Validate(directory);
        Directory.CreateDirectory(path);
        // Creating a uniquely named file that is deleted on close proves the folder is writable;
        // if it is not, the exception leaves the setting unchanged.
        using (new FileStream(Path.Combine(path, ".brasarix-write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        string settings = settingsPath ?? SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        string temporary = settings + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move replaces the setting with a fully written file, and finally removes the
        // temporary file if the move did not happen.
        try { File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(new { workingDirectory=path })); File.Move(temporary, settings, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
