/*
 * Keeps a set of local root folders that hold projects and turns them into a catalog of project
 * subfolders, each described by its project.sqlite. The working root is supplied on every call and
 * is never stored, while the custom roots live in a JSON settings file. Every read or write of
 * that file happens under one lock, because ReadCustom itself rewrites the file when migrating the
 * array format. List merges last-opened times from the opening history, and Add, RemoveFolder and
 * RequireFolder change or check roots. RequireRemoval checks a project before it goes to the
 * Recycle Bin, and EnsureInitialExamplesAsync seeds a reference project once, guarded by a marker
 * file and its own async gate.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal sealed class LocalProjectFolders(string settingsPath, Func<string> workingRoot,
    Func<string> examplesRoot,
    string installedExamples,
    Func<IReadOnlyList<RecentProjectDescriptor>> openingHistory = null) {
    /// <summary>
    /// Ordinal case-insensitive comparison is used for every path dedup, lookup and key, so
    /// "C:\Work" and "c:\work" count as one root.
    /// </summary>
    private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Guards the settings file; ReadCustom may write, so even read-only callers hold this.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// A lock cannot be held across await, so seeding uses this one-slot semaphore instead.
    /// </summary>
    private readonly SemaphoreSlim exampleSeedGate = new(1, 1);
    /// <summary>
    /// With no history source, List sees an empty history and no project gets a LastOpenedAt.
    /// </summary>
    private readonly Func<IReadOnlyList<RecentProjectDescriptor>> openingHistory = openingHistory ?? (static () => []);

    /// <summary>
    /// The roots are delegates, so the working root and examples root are re-read on every call
    /// rather than fixed at construction.
    /// </summary>
    internal static LocalProjectFolders ForCurrentUser() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix", "local-project-folders.json"),
        () => ProjectWorkingDirectory.Read(null),
        () => ProjectExamples.Root,
        Path.Combine(AppContext.BaseDirectory, "Examples"),
        () => RecentProjectCatalog.ForCurrentUser().OpeningHistory());

    internal Catalog List() {
        lock (gate) {
            var workingFolder = Normalize(workingRoot());
            // The working root comes first, and Distinct keeps that first occurrence if it also
            // appears among the custom roots.
            var folders = new[] { workingFolder }.Concat(ReadCustom()).Distinct(Paths).ToArray();
            var examplesFolder = Normalize(installedExamples);
            // Only the newest history entry per location survives; openings of D:\P at 9:00 and
            // 11:00 leave the 11:00 one.
            var activeProjects = openingHistory()
                .GroupBy(item => item.Location, Paths)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.LastOpenedAt).First(), Paths);
            var seen = new List<Folder>();
            var projects = new Dictionary<string, Project>(Paths);
            foreach (var root in folders) {
                // A root that is missing, or reached through a reparse point anywhere up its
                // ancestor chain, is reported but not scanned.
                var available = Directory.Exists(root) && IsUnlinked(root);
                seen.Add(new Folder(root, Paths.Equals(root, workingFolder), available));
                if (!available) continue;
                try {
                    foreach (var folder in Directory.EnumerateDirectories(root)) {
                        // Errors on one subfolder, including a locked or malformed database, skip
                        // just that folder.
                        try {
                            // Skips folders already collected, anything inside the installed
                            // examples, and linked subfolders, so no project is listed through a
                            // link.
                            if (projects.ContainsKey(folder) || IsWithin(folder, examplesFolder)
                                || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) continue;
                            var project = ReadProject(folder);
                            if (project is null) continue;
                            // The opening time carries over only when the ids match, so a
                            // different project now at the same path starts with no LastOpenedAt.
                            if (activeProjects.TryGetValue(folder, out var active) && active.Id == project.Id)
                                project = project with { LastOpenedAt = active.LastOpenedAt };
                            projects.Add(folder, project);
                        } catch (Exception exception) when (exception is IOException
                            or UnauthorizedAccessException or SqliteException) {
                        }
                    }
                } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    // seen[^1] is this root's entry, so a failed enumeration marks the root
                    // unavailable while keeping the projects already gathered from it.
                    seen[^1] = seen[^1] with { Available = false };
                }
            }
            // Sorted by name in the current culture ignoring case, with ties broken by location.
            return new Catalog([.. seen], [.. projects.Values.OrderBy(project => project.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(project => project.Location, Paths)]);
        }
    }

    internal async Task EnsureInitialExamplesAsync() {
        await exampleSeedGate.WaitAsync();
        try {
            // The marker is written only after seeding finishes, so any early return or exception
            // leaves seeding to be tried again on a later call.
            var marker = settingsPath + ".examples-initialized";
            if (File.Exists(marker)) return;
            var destination = Normalize(examplesRoot());
            // Nothing is seeded once the user has removed the examples root from the custom list.
            lock (gate) if (!ReadCustom().Contains(destination, Paths)) return;
            var source = Path.Combine(installedExamples, "ReferenceProject");
            if (!File.Exists(Path.Combine(source, "catalog.json"))) return;
            Directory.CreateDirectory(destination);
            // The default folder must remain one ordinary stable listing root;
            // a mounted share or mutable alias is not an appropriate catalog.
            if (!IsUnlinked(destination) || IsWithin(destination, Normalize(installedExamples)))
                throw new InvalidOperationException("The examples working folder is unavailable.");
            // The reference project is created only when no direct subfolder already holds a
            // project.sqlite, and the marker is written either way.
            if (!Directory.EnumerateDirectories(destination).Any(path =>
                    File.Exists(Path.Combine(path, "project.sqlite"))))
                await ReferenceProjectLibrary.CreateAsync(destination, null, source);
            await File.WriteAllTextAsync(marker, "1");
        } finally {
            exampleSeedGate.Release();
        }
    }

    internal void Add(string path) {
        var folder = Normalize(path);
        // The folder must exist, have no linked ancestor, and lie outside the installed examples.
        if (!Directory.Exists(folder) || !IsUnlinked(folder) || IsWithin(folder, Normalize(installedExamples)))
            throw new InvalidOperationException(StudioLocalization.Text("Choose an available local working folder."));
        // The working root is filtered out because List always adds it first.
        lock (gate) WriteCustom(ReadCustom().Append(folder).Where(root =>
            !Paths.Equals(root, Normalize(workingRoot()))).Distinct(Paths));
    }

    internal void RemoveFolder(string path) {
        var folder = Normalize(path);
        // No checks are made; an unknown path leaves the list unchanged, and a removed examples
        // root stays removed because version 2 files never re-add it.
        lock (gate) WriteCustom(ReadCustom().Where(root => !Paths.Equals(root, folder)));
    }

    internal string RequireFolder(string path) {
        var folder = Normalize(path);
        lock (gate) {
            // Only a known root that still exists unlinked passes; "D:\Work\" comes back as
            // "D:\Work".
            if (!new[] { Normalize(workingRoot()) }.Concat(ReadCustom()).Contains(folder, Paths)
                || !Directory.Exists(folder) || !IsUnlinked(folder))
                throw new InvalidOperationException(StudioLocalization.Text("The working folder is unavailable."));
            return folder;
        }
    }

    internal Project RequireRemoval(string path, string expectedId, long expectedRevision,
        IEnumerable<string> activePaths) {
        var folder = Normalize(path);
        lock (gate) {
            var roots = new[] { Normalize(workingRoot()) }.Concat(ReadCustom()).ToArray();
            // The parent must be a root, so D:\Work\Alpha needs D:\Work; IsWithin(root, folder)
            // rejects a folder that is a root or encloses one.
            if (!roots.Any(root => Paths.Equals(root, Path.GetDirectoryName(folder)))
                || roots.Any(root => IsWithin(root, folder))
                || IsWithin(folder, Normalize(installedExamples)) || !IsUnlinked(folder))
                throw new InvalidOperationException(StudioLocalization.Text("This folder is not a removable local project."));
            // The drive is taken from the path root, e.g. "D:\".
            if (new DriveInfo(Path.GetPathRoot(folder)!).DriveType != DriveType.Fixed)
                throw new InvalidOperationException(StudioLocalization.Text("The Recycle Bin action requires a local fixed drive."));
            if (activePaths.Any(active => IsWithin(Normalize(active), folder)))
                throw new InvalidOperationException(StudioLocalization.Text("Close this project before moving it to the Recycle Bin."));
            var project = ReadProject(folder);
            // The id and revision must match the caller's listing, which rejects a project
            // replaced or edited since then; nothing is deleted here.
            if (project is null || project.Id != expectedId || project.Revision != expectedRevision)
                throw new InvalidOperationException(StudioLocalization.Text("This project changed. Refresh the local project list and try again."));
            return project;
        }
    }

    private string[] ReadCustom() {
        string[] folders;
        if (File.Exists(settingsPath)) {
            // An object file is returned as stored, minus relative paths, without rewriting. A
            // missing or array file gets the examples root appended and is rewritten as version 2,
            // so that root is added only once.
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // Version 1 had a bare array; version 2 can carry future settings.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return JsonSerializer.Deserialize<string[]>(document.RootElement.GetProperty("folders"))!.Where(Path.IsPathFullyQualified)
                    .Select(Normalize).Distinct(Paths).ToArray();
            // A JSON null root yields an empty list.
            folders = JsonSerializer.Deserialize<string[]>(document.RootElement) ?? [];
        } else {
            folders = [];
        }
        folders = folders.Append(examplesRoot()).Where(Path.IsPathFullyQualified).Select(Normalize).Distinct(Paths).ToArray();
        WriteCustom(folders);
        return folders;
    }

    private void WriteCustom(IEnumerable<string> folders) {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // The file is written to a uniquely named temp file and then moved over the settings; the
        // finally removes the temp if the move failed.
        var path = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(path, JsonSerializer.Serialize(new { version = 2, folders = folders.ToArray() }));
            File.Move(path, settingsPath, overwrite: true);
        } finally {
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private static string Normalize(string path) {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("An absolute local folder is required.");
        // GetFullPath resolves "." and "..", then a trailing separator is removed except at a
        // drive root, so "C:\Work\..\Proj\" becomes "C:\Proj".
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// A separator is required after the root, so C:\Proj contains C:\Proj\A but not C:\Projects; a
    /// root already ending in one, like C:\, is used as is.
    /// </summary>
    private static bool IsWithin(string path, string root) => Paths.Equals(path, root)
        || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static bool IsUnlinked(string path) {
        // The walk goes from the path through every parent to the root and fails if any level is
        // missing or is a reparse point such as a symbolic link or junction.
        for (var item = new DirectoryInfo(path); item is not null; item = item.Parent)
            if (!item.Exists || (item.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    private static Project ReadProject(string folder) {
        var file = new FileInfo(Path.Combine(folder, "project.sqlite"));
        if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0) return null;
        // The database is opened read-only, with pooling off so disposal closes the file, and with
        // a one-second busy timeout.
        var builder = new SqliteConnectionStringBuilder {
            DataSource = file.FullName,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 1,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT project_id,name,revision,updated_utc FROM project_state WHERE singleton=1";
        using var reader = command.ExecuteReader();
        // There is no project without the singleton row, and the id "results-test" is excluded.
        if (!reader.Read() || reader.GetString(0) == "results-test") return null;
        // An unparseable timestamp leaves updated at default(DateTimeOffset); a value without an
        // offset is read as UTC.
        DateTimeOffset.TryParse(reader.GetString(3), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var updated);
        return new Project(reader.GetString(0), reader.GetString(1), folder, reader.GetInt64(2), updated);
    }

    /// <summary>
    /// Default is true only for the working root.
    /// </summary>
    internal sealed record Folder(string Path, bool Default, bool Available);
    /// <summary>
    /// LastOpenedAt stays null unless List matched a history entry with the same id.
    /// </summary>
    internal sealed record Project(string Id, string Name, string Location,
        long Revision, DateTimeOffset UpdatedAt, DateTimeOffset? LastOpenedAt = null);
    internal sealed record Catalog(Folder[] Folders, Project[] Projects);
}
