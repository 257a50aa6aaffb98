namespace BrasaRix.Desktop;

using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

/// <summary>Streams only committed project rows and blobs; runtime sidecars and caches stay outside the copy.</summary>
internal static class ProjectPackageService {
    /// <summary>
    /// Directory or file names dropped wherever they appear in a path, matched case-insensitively;
    /// a match on a folder skips its whole subtree.
    /// </summary>
    private static readonly HashSet<string> Transient = new(StringComparer.OrdinalIgnoreCase) {
        "cache",
        ".brasarix-peer"
    };

    /// <summary>
    /// Suffix test on the bare file name, e.g. "project.sqlite-wal" or "index.lock" count as
    /// sidecars while "project.sqlite" does not.
    /// </summary>
    private static bool Sidecar(string name) =>
        new[] { ".sqlite-wal", ".sqlite-shm", ".sqlite-journal", ".db-wal", ".db-shm", ".db-journal", ".lock" }
            .Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Intervention preview inputs are retained, excluding generated caches and database sidecars.</summary>
    internal static bool IsRetainedFile(string relative) =>
        !relative.Split('/', '\\').Any(Transient.Contains) && !Sidecar(Path.GetFileName(relative));

    /// <summary>
    /// Normalizes to an absolute path without a trailing separator, so prefix and equality checks
    /// compare like with like.
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static void NoLinks(string path) {
        // walk up from the path to its root, skipping parts that do not exist yet,
        // so a symlink ancestor above the copy root is still caught
        string current = Path.GetFullPath(path);
        // Path.GetDirectoryName returns null once the root is reached, which ends the walk.
        while (!string.IsNullOrEmpty(current)) {
            if (Path.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Project copy paths must not traverse symbolic links.");
            current = Path.GetDirectoryName(current);
        }
    }

    private static void Outside(string source, string target) {
        // Appending the separator keeps a sibling such as "C:\Proj2" from matching the source
        // "C:\Proj"; the comparison ignores case.
        if (target.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a destination outside the current project.");
    }

    private static void EmptyDestination(string path) {
        NoLinks(path);
        // A missing path or an existing empty directory passes; an existing file or any directory
        // with entries is refused.
        if (File.Exists(path) || Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            throw new InvalidOperationException("The destination folder must be empty.");
        if (Directory.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Choose a destination outside the current project.");
    }

    /// <summary>
    /// Reads the single project_state row and throws unless it still holds the expected id and
    /// revision; callers run it before and after copying to detect a save made in between.
    /// </summary>
    private static void Check(string source, string id, long revision) {
        using SqliteConnection connection = Open(Path.Combine(source, "project.sqlite"), readOnly: true);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1";
        using SqliteDataReader reader = command.ExecuteReader();
        // Fails on a missing row as well as on a different id or revision.
        if (!reader.Read() || reader.GetString(0) != id || reader.GetInt64(1) != revision)
            throw new InvalidOperationException("The project changed during copying. Save it and try again.");
    }

    private static SqliteConnection Open(string path, bool readOnly) {
        // Pooling is off so that disposing the connection releases the database file before the
        // staged folder is moved or deleted.
        SqliteConnection connection = new(new SqliteConnectionStringBuilder {
            DataSource = BrasaRixProjectStore.SqliteFilePath(path),
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Recursive copy that rebuilds the tree under destination, skipping the excluded absolute
    /// path, transient names and sidecars, and throwing on any link.
    /// </summary>
    private static void CopyTree(string source, string destination, string? excluded = null) {
        Directory.CreateDirectory(destination);
        foreach (FileSystemInfo entry in new DirectoryInfo(source).EnumerateFileSystemInfos()) {
            // excluded must already be a normalized full path, as produced by Full, for this
            // equality to match.
            if (excluded is not null && Full(entry.FullName).Equals(excluded, StringComparison.OrdinalIgnoreCase))
                continue;
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Project links must be resolved before making a portable copy.");
            if (Transient.Contains(entry.Name) || Sidecar(entry.Name)) continue;
            string target = Path.Combine(destination, entry.Name);
            // Databases go through SQLite backup, every other file through a plain copy that
            // refuses to overwrite.
            if (entry is DirectoryInfo)
                CopyTree(entry.FullName, target, excluded);
            else if (entry.Extension.Equals(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                     entry.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase)) {
                // per-database backup captures the committed snapshot without touching sidecars
                using SqliteConnection sourceDatabase = Open(entry.FullName, readOnly: true);
                using SqliteConnection targetDatabase = Open(target, readOnly: false);
                sourceDatabase.BackupDatabase(targetDatabase);
            } else
                File.Copy(entry.FullName, target, overwrite: false);
        }
    }

    /// <summary>
    /// Returns a uniquely named private folder beside the destination, creating the parent if
    /// needed but not the folder itself.
    /// </summary>
    private static string Stage(string destination) {
        string parent = Path.GetDirectoryName(destination) ?? throw new IOException("A destination folder is required.");
        Directory.CreateDirectory(parent);
        // Being a sibling of destination, the stage reaches its final name with a single
        // Directory.Move inside the same parent.
        return Path.Combine(parent, ".brasarix-copy-" + Guid.NewGuid().ToString("N"));
    }

    private static void RemoveStage(string stage) {
        // Refuses to recursively delete anything whose name was not produced by Stage.
        if (!Path.GetFileName(stage).StartsWith(".brasarix-copy-", StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid private staging directory.");
        // After a successful move the stage no longer exists, so this only removes a partial copy
        // left by a failure.
        if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
    }

    /// <summary>
    /// Full project copy whose stored name is then set to the destination folder's name.
    /// </summary>
    internal static Task<BrasaRixProjectIdentity> CopyAsync(string source, string id, long revision, string destination) =>
        CopyCoreAsync(source, id, revision, destination, rename: true);

    /// <summary>
    /// Same copy as CopyAsync but the stored project name is left unchanged.
    /// </summary>
    internal static Task<BrasaRixProjectIdentity> CopySnapshotAsync(string source, string id, long revision, string destination) =>
        CopyCoreAsync(source, id, revision, destination, rename: false);

    /// <summary>Copies only one saved project's retained intervention inputs into a disposable folder.</summary>
    internal static Task<BrasaRixProjectIdentity> CopyInterventionAsync(string source, string id, long revision, string destination) =>
        Task.Run(async () => {
            source = Full(source); destination = Full(destination);
            // The destination must lie below this folder, and this folder is excluded from the
            // copy, so earlier snapshots and the stage itself (also below it) are never copied.
            string origins = Full(Path.Combine(source, "reports", "interventions"));
            if (!destination.StartsWith(origins + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Intervention snapshots belong in the project's intervention report folder.");
            // Outside is not applied because the destination sits inside the source by design.
            NoLinks(source); EmptyDestination(destination); string stage = Stage(destination);
            try {
                Check(source, id, revision);
                CopyTree(source, stage, origins);
                Check(source, id, revision);
                // EmptyDestination permits an existing empty folder; removing it lets
                // Directory.Move take its name.
                if (Directory.Exists(destination)) Directory.Delete(destination);
                Directory.Move(stage, destination);
                return await BrasaRixProjectStore.InspectAsync(destination);
            } finally { RemoveStage(stage); }
        });

    private static Task<BrasaRixProjectIdentity> CopyCoreAsync(string source, string id, long revision, string destination, bool rename) =>
        Task.Run(async () => {
            source = Full(source); destination = Full(destination);
            // The destination may not be the project or lie inside it, and must be missing or
            // empty.
            Outside(source, destination); EmptyDestination(destination);
            string stage = Stage(destination);
            try {
                Check(source, id, revision);
                CopyTree(source, stage);
                Check(source, id, revision);
                if (rename) {
                    using SqliteConnection connection = Open(Path.Combine(stage, "project.sqlite"), readOnly: false);
                    using SqliteCommand command = connection.CreateCommand();
                    // Both the project_state name and the "name" key inside the 'infos' JSON are
                    // set, e.g. destination "D:\Work\Kiln2" gives "Kiln2".
                    command.CommandText = "UPDATE project_state SET name=$name; UPDATE project_fields SET json=json_set(json,'$.name',$name) WHERE name='infos';";
                    command.Parameters.AddWithValue("$name", Path.GetFileName(destination));
                    command.ExecuteNonQuery();
                }
                // The staged copy is inspected before the move, so a copy that fails inspection
                // never appears at the destination.
                await BrasaRixProjectStore.InspectAsync(stage);
                if (Directory.Exists(destination)) Directory.Delete(destination);
                Directory.Move(stage, destination);
                return await BrasaRixProjectStore.InspectAsync(destination);
            } finally { RemoveStage(stage); }
        });

    internal static Task ExportAsync(string source, string id, long revision, string archivePath) =>
        Task.Run(async () => {
            // The archive may not be placed inside the project, and no part of its path may be a
            // link.
            source = Full(source); archivePath = Path.GetFullPath(archivePath); Outside(source, archivePath); NoLinks(archivePath);
            // The ZIP is written to a uniquely named temporary file beside the target and only
            // replaces the target once complete.
            string stage = Stage(archivePath), temporaryArchive = archivePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Check(source, id, revision);
                CopyTree(source, stage);
                Check(source, id, revision);
                await BrasaRixProjectStore.InspectAsync(stage);
                using (ZipArchive archive = ZipFile.Open(temporaryArchive, ZipArchiveMode.Create)) {
                    foreach (string file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories)) {
                        // Sidecars present in the stage when zipping are left out of the archive.
                        if (Sidecar(Path.GetFileName(file))) continue;
                        // Entry names always use forward slashes, which is the only separator
                        // ImportAsync accepts.
                        archive.CreateEntryFromFile(file, Path.GetRelativePath(stage, file).Replace('\\', '/'), CompressionLevel.Fastest);
                    }
                }
                File.Move(temporaryArchive, archivePath, overwrite: true);
            } finally {
                RemoveStage(stage);
                // Removes the temporary ZIP when the final move did not happen.
                if (File.Exists(temporaryArchive)) File.Delete(temporaryArchive);
            }
        });

    internal static Task<BrasaRixProjectIdentity> ImportAsync(string archivePath, string destination) =>
        Task.Run(async () => {
            // Import never touches the destination until the archive has been fully extracted and
            // inspected in the stage.
            destination = Full(destination); EmptyDestination(destination); string stage = Stage(destination);
            try {
                Directory.CreateDirectory(stage);
                using (ZipArchive archive = ZipFile.OpenRead(archivePath)) {
                    // Sums the declared uncompressed sizes; checked arithmetic throws
                    // OverflowException rather than wrapping to a small total.
                    long total = archive.Entries.Aggregate(0L, (sum, entry) => checked(sum + entry.Length));
                    if (total > new DriveInfo(Path.GetPathRoot(stage)!).AvailableFreeSpace)
                        throw new IOException("There is not enough disk space for the project ZIP.");
                    HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        string name = entry.FullName.TrimEnd('/'); if (string.IsNullOrEmpty(name)) continue;
                        // Rejects backslashes, drive colons, rooted names, empty, "." or ".."
                        // segments, and entries whose Unix mode bits mark a symbolic link (0xa000
                        // under the 0xf000 type mask).
                        if (name.Contains('\\') || name.Contains(':') || Path.IsPathRooted(name) ||
                            name.Split('/').Any(part => part is "" or "." or "..") ||
                            (entry.ExternalAttributes >> 16 & 0xf000) == 0xa000)
                            throw new InvalidDataException("The project ZIP contains an invalid path.");
                        string target = Path.GetFullPath(Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar)));
                        // The resolved path must stay under the stage, and a second entry with the
                        // same name ignoring case, e.g. "a/B.txt" after "A/b.txt", is refused.
                        if (!target.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                            !names.Add(name))
                            throw new InvalidDataException("The project ZIP contains an invalid path.");
                        // Transient and sidecar entries are dropped only after validation, so they
                        // still count toward the path and duplicate checks.
                        if (name.Split('/').Any(Transient.Contains) || Sidecar(Path.GetFileName(name))) continue;
                        // Names ending in "/" are directory entries.
                        if (entry.FullName.EndsWith('/'))
                            Directory.CreateDirectory(target);
                        else {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            // ExtractToFile does not overwrite, so an existing file at target
                            // makes it throw.
                            entry.ExtractToFile(target);
                        }
                    }
                }
                // The archive must carry project.sqlite at its root, not inside a subfolder.
                if (!File.Exists(Path.Combine(stage, "project.sqlite")))
                    throw new InvalidDataException("The ZIP does not contain a native BrasaRix project.");
                // validate the staged project before moving it into place
                await BrasaRixProjectStore.InspectAsync(stage);
                if (Directory.Exists(destination)) Directory.Delete(destination);
                Directory.Move(stage, destination);
                return await BrasaRixProjectStore.InspectAsync(destination);
            } finally { RemoveStage(stage); }
        });
}
