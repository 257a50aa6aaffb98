/*
 * Runs a self-check of RecentProjectCatalog and LocalProjectFolders inside a throwaway folder tree
 * under the system temp directory, and throws InvalidOperationException with a message at the
 * first unmet expectation. Run puts legacy recent entries into a browser Local Storage log, then
 * checks that they are recovered and that they persist across fresh catalog instances. It then
 * passes the same catalog to CheckLocalWorkingFolders, whose folder catalogue reads last-opening
 * times from its OpeningHistory. The finally block deletes the tree only after checking where it
 * is and what it is called.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class RecentProjectCatalogTests
{
    internal static void Run()
    {
        // The "N" GUID format gives 32 hex digits with no hyphens, so repeated runs never share a
        // root.
        string root = Path.Combine(Path.GetTempPath(), "brasarix-recent-test-" + Guid.NewGuid().ToString("N"));
        string browserSessions = Path.Combine(root, "WebView2", "Sessions");
        string location = Path.Combine(root, "Project");
        string missingLocation = Path.Combine(root, "Missing");
        try
        {
            Directory.CreateDirectory(location);
            // The file is empty, but its folder exists, unlike missingLocation; the recovery check
            // below expects only this entry to survive.
            File.WriteAllBytes(Path.Combine(location, "project.sqlite"), []);
            // This mirrors a WebView2 profile layout under session "123" beneath the
            // browserSessions folder that the catalog is given.
            string localStorage = Path.Combine([browserSessions, "123", "EBWebView", "Default", "Local Storage", "leveldb"]);
            Directory.CreateDirectory(localStorage);
            // The two entries differ in id, name, location, one number and timestamp, so an
            // entry's folder on disk is the only property that can decide which is kept.
            string legacy = JsonSerializer.Serialize(new LegacyRecent[]
            {
                new("saved", "Saved project", location, true, false, "owner", 2, "2026-09-27T10:00:00Z"),
                new("missing", "Missing project", missingLocation, true, false, "owner", 1, "2026-09-27T11:00:00Z")
            });
            // The JSON is embedded in raw log bytes after a NUL-prefixed key and marker bytes and
            // is followed by a NUL, so the catalog has to find it inside the surrounding binary
            // data.
            File.WriteAllBytes(
                Path.Combine(localStorage, "000003.log"),
                Encoding.UTF8.GetBytes("\0brasaRix.project-library.v1\uFFFD\u0002\u0001" + legacy + "\0"));

            RecentProjectCatalog catalog = new(root, browserSessions);
            IReadOnlyList<RecentProjectDescriptor> recovered = catalog.List();
            Check(recovered.Count == 1 && recovered[0].Id == "saved", "Legacy local project was not recovered.");

            // The list is read back through a brand-new catalog so that it comes from persisted
            // data rather than this instance's memory.
            catalog.Remember("saved", "Saved project", location, 3);
            IReadOnlyList<RecentProjectDescriptor> reopened = new RecentProjectCatalog(root, browserSessions).List();
            Check(reopened.Count == 1 && reopened[0].Revision == 3L, "The recent project was not persisted across application launches.");
            Check(reopened[0].LastOpenedAt == reopened[0].UpdatedAt, "An actual opening must record its own timestamp.");
            // recovered was captured before Remember, so it still shows the legacy-only state.
            Check(recovered[0].LastOpenedAt is null, "Legacy history must not invent a last-opening time.");
            CheckLocalWorkingFolders(root, catalog);
        }
        finally
        {
            string fullRoot = Path.GetFullPath(root);
            // Trimming and then appending the separator leaves exactly one trailing separator, so
            // a sibling such as a temp-named folder outside temp cannot match the prefix.
            string temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (fullRoot.StartsWith(temporaryRoot, StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(fullRoot).StartsWith("brasarix-recent-test-", StringComparison.Ordinal) &&
                Directory.Exists(fullRoot))
            {
                Directory.Delete(fullRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Every project and folder is created under root, so the deletion in Run also cleans up this
    /// pass.
    /// </summary>
    private static void CheckLocalWorkingFolders(string root, RecentProjectCatalog recents)
    {
        string working = Path.Combine(root, "Working");
        string otherFolder = Path.Combine(root, "Other");
        string examples = Path.Combine(working, "Examples");
        string configurationPath = Path.Combine(root, "working-folders.json");
        Directory.CreateDirectory(working);
        Directory.CreateDirectory(otherFolder);
        Directory.CreateDirectory(examples);

        Func<string> workingResolver =
            () => working;
        Func<string> examplesResolver =
            () => examples;
        // Examples sits inside the working folder, and the folder check below expects three
        // folders: working, examples and the added otherFolder.
        LocalProjectFolders projects = new(
            configurationPath,
            workingResolver,
            examplesResolver,
            Path.Combine(root, "Installed examples"),
            recents.OpeningHistory);

        string saved = Create(working, "Survey", "survey");
        string copy = Create(otherFolder, "Survey", "survey");
        string bundled = Create(examples, "Example", "example");
        Directory.CreateDirectory(Path.Combine(working, "Ordinary folder"));
        projects.Add(otherFolder);
        // A second instance over the same configuration file proves that Add persisted the
        // registration.
        LocalProjectFolders reopened = new(
            configurationPath,
            workingResolver,
            examplesResolver,
            Path.Combine(root, "Installed examples"),
            recents.OpeningHistory);
        LocalProjectFolders.Catalog catalog = reopened.List();
        // Three projects are expected: two "survey" copies and the example; "Ordinary folder" has
        // no project.sqlite and is not listed.
        Check(
            catalog.Folders.Length == 3 && catalog.Projects.Length == 3 &&
            catalog.Projects.Count(item => item.Id == "survey") == 2,
            "The local catalogue must keep same-ID copies and include the ordinary Examples working folder.");
        Check(
            reopened.RequireFolder(working) == working &&
            reopened.RequireFolder(otherFolder) == otherFolder,
            "The folder action must resolve a registered working folder.");
        Check(recents.List().All(item => item.Id != "survey"), "Discovery must not add unopened projects to Recent.");
        // The project's own location appears in the open-paths list, so removal must be refused.
        Reject(
            () => reopened.RequireRemoval(
                saved,
                "survey",
                1L,
                new[] { saved }),
            "An open project was treated as removable.");
        // Revision 2 does not match the revision 1 stored by Create, so the request counts as
        // stale.
        Reject(
            () => reopened.RequireRemoval(
                saved,
                "survey",
                2L,
                Array.Empty<string>()),
            "A stale catalogue row was treated as removable.");
        if (new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Fixed)
        {
            Check(
                reopened.RequireRemoval(bundled, "example", 1L, Array.Empty<string>()).Location == bundled,
                "A closed example project uses ordinary removal guards.");
        }
        if (new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Fixed)
        {
            // The open path is the other "survey" copy, so the refusal must depend on location,
            // not on the shared ID.
            LocalProjectFolders.Project removed = reopened.RequireRemoval(
                copy, "survey", 1L, new[] { saved });
            Check(removed.Location == copy, "The intended closed copy must stay removable when another copy is open.");
        }
        reopened.RemoveFolder(otherFolder);
        // Only otherFolder's copy leaves the list (three projects become two) while its directory
        // stays on disk.
        Check(reopened.List().Projects.Length == 2 && Directory.Exists(copy), "Removing a registered folder must only change catalogue membership.");

        recents.Remember("survey", "Survey", saved, 1L);
        LocalProjectFolders.Project opened = reopened.List().Projects.Single(item => item.Location == saved);
        // Create stores a fixed updated_utc value, and the opening time is expected to be later
        // than it and kept separate from it.
        Check(
            opened.LastOpenedAt is { } openedAt && openedAt > opened.UpdatedAt,
            "Last opening must be separate from the project's last modification.");
        Check(
            reopened.List().Projects.Single(item => item.Location == bundled).LastOpenedAt is null,
            "An unopened project must not inherit another project's timestamp.");
        // Thirty-two more openings, on top of "saved" and "survey", push "survey" out of the
        // capped Recent list.
        for (int index = 0; index < 32; index++)
        {
            string extra = Create(otherFolder, "Recent " + index, "recent-" + index);
            recents.Remember("recent-" + index, "Recent " + index, extra, 1L);
        }
        Check(
            recents.List().Count == 30 &&
            reopened.List().Projects.Single(item => item.Location == saved).LastOpenedAt == opened.LastOpenedAt,
            "A project keeps its opening history after leaving the thirty-item Recent view.");

        reopened.RemoveFolder(examples);
        Check(
            reopened.List().Folders.All(item => item.Path != examples) && Directory.Exists(bundled),
            "The Examples entry can be removed without being reinserted or deleting its projects.");

        // Pooling is off so that disposing the connection releases the database file, which lets
        // the tree be deleted afterwards.
        string Create(string parent, string name, string id)
        {
            string project = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
            using SqliteConnection connection = new(new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(project, "project.sqlite"),
                Pooling = false
            }.ToString());
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // The single untyped row supplies the ID, name, revision 1 and update time that the
            // listing and removal checks rely on.
            command.CommandText = "CREATE TABLE project_state(singleton,project_id,name,revision,updated_utc); " +
                "INSERT INTO project_state VALUES(1,$id,$name,1,'2026-11-16T10:00:00Z')";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$name", name);
            command.ExecuteNonQuery();
            return project;
        }

        // Only InvalidOperationException counts as a rejection; any other exception propagates,
        // and normal completion is reported as a failure.
        static void Reject(Action action, string message)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Every failed expectation is raised as InvalidOperationException carrying the given message.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
