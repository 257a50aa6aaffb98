/*
 * Keeps the user's project folder in a small JSON settings file under local application data. Read
 * returns a Documents subfolder when no settings file exists; otherwise it parses the file and
 * re-checks the stored path. Validate accepts only an absolute path that is neither a drive root
 * nor inside the installation folder, and returns it normalized. Save validates, proves the folder
 * is writable, then writes the setting through a temporary file.
 */
using System.Text.Json;

namespace BrasaRix;

internal static class ProjectWorkingDirectory
{
    internal static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Moving Projects", "BrasaRix", "workspace.json");

    internal static string Read(string? settingsPath = null)
    {
        string path = settingsPath ?? SettingsPath;
        if (!File.Exists(path)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaRix");
        using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(path));
        // A settings file without this property makes GetProperty throw instead of falling back.
        return Validate(settings.RootElement.GetProperty("workingDirectory").GetString());
    }

    internal static string Validate(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)) throw new InvalidDataException("Choose an absolute project working folder.");
        // GetFullPath resolves ".." first, so "C:\Work\.." becomes "C:\" and fails the root test.
        string fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (fullDirectory.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullDirectory)!), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a project folder, not the drive root.");
        string installationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BrasaRix");
        // Appending the separator keeps a sibling such as "BrasaRix2" from counting as inside.
        if (fullDirectory.Equals(installationDirectory, StringComparison.OrdinalIgnoreCase) || fullDirectory.StartsWith(installationDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Projects must be outside the application installation.");
        return fullDirectory;
    }

    internal static void Save(string directory, string? settingsPath = null)
    {
        string workingDirectory = Validate(directory);
        Directory.CreateDirectory(workingDirectory);
        // The probe file is deleted on close; if it can't be created, Save throws before touching
        // settings.
        using (new FileStream(Path.Combine(workingDirectory, ".brasarix-write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
        {
        }

        string path = settingsPath ?? SettingsPath, temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new { workingDirectory }));
            // Replacing the target in one move avoids half-written JSON; finally removes the
            // temporary file if writing or moving fails.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
