/*
 * Finds example projects on disk and turns a chosen one into a new project in the working
 * directory. The examples root comes from a small JSON settings file, written atomically by
 * SetRoot, or falls back to an Examples folder under the working directory. List scans that root,
 * plus the Examples folder next to the application when no folder is given, and gives each example
 * an id derived from its path. CreateAsync looks the id up again through List, so ids only stay
 * valid while the folder stays where it is.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class ProjectExamples
{
    /// <summary>
    /// The environment variable, when set, replaces the default settings location under local
    /// application data.
    /// </summary>
    internal static string SettingsPath=>
        Environment.GetEnvironmentVariable("BRASARIX_EXAMPLES_SETTINGS")
        ??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Moving Projects","BrasaRix","examples-folder.json");
    internal static string Root
    {
        get
        {
            try
            {
                // The file holds a single JSON string. A missing or unreadable file, malformed
                // JSON, a JSON null, blank text or a relative path all fall through to the default
                // root. Exceptions of other types still propagate.
                var configured=JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsPath));
                if(!string.IsNullOrWhiteSpace(configured)&&Path.IsPathFullyQualified(configured))
                    return Path.GetFullPath(configured);
            }catch(Exception exception)when(exception is IOException or UnauthorizedAccessException
                 or JsonException or ArgumentException){}
            return Path.Combine(ProjectWorkingDirectory.Read(),"Examples");
        }
    }
    internal static void SetRoot(string folder)
    {
        if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathFullyQualified(folder)||!Directory.Exists(folder))
            throw new InvalidDataException("Choose an existing examples folder.");
        // Trailing separators are trimmed so the stored value compares equal to the same folder
        // typed without one.
        var normalised=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var path=SettingsPath;Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The value is written to a uniquely named temporary file and then moved over the settings
        // file, so Root never reads a half-written file. The finally block removes the temporary
        // file if the move did not happen.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.WriteAllText(temporary,JsonSerializer.Serialize(normalised));
            File.Move(temporary,path,overwrite:true);
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    internal static Example[] List(string? folder=null)
    {
        var result=new List<Example>();
        var defaultRoot=folder??Root;
        // With no folder argument, both the configured root and the bundled Examples folder are
        // scanned. Distinct, which ignores case, stops the same folder from being scanned twice
        // when the two coincide.
        var roots=folder is null?new[]{defaultRoot,Path.Combine(AppContext.BaseDirectory,"Examples")}:new[]{folder};
        foreach(var current in roots.Distinct(StringComparer.OrdinalIgnoreCase)){
            if(!Directory.Exists(current))continue;
            // At most 200 subdirectories per root are examined. Reparse points such as symbolic
            // links and junctions are skipped.
            foreach(var directory in Directory.EnumerateDirectories(current).Take(200)){
                if(File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))continue;
                try{
                    var catalog=Path.Combine(directory,"catalog.json");var database=Path.Combine(directory,"project.sqlite");
                    string? name;bool packaged=false;
                    // A packaged example needs both catalog.json and project.zip, and its catalog
                    // must be no larger than 1 MiB. A missing "name" property throws
                    // KeyNotFoundException, which is caught below, so that directory is skipped.
                    if(File.Exists(catalog)&&File.Exists(Path.Combine(directory,"project.zip"))){
                        if(new FileInfo(catalog).Length>1_048_576)continue;
                        using var document=JsonDocument.Parse(File.ReadAllText(catalog));
                        name=document.RootElement.GetProperty("name").GetString();packaged=true;
                    }else if(File.Exists(database)){
                        // The database is opened read-only with pooling off, so the file handle is
                        // released when the connection is disposed.
                        var builder=new SqliteConnectionStringBuilder{DataSource=database,
                            Mode=SqliteOpenMode.ReadOnly,Pooling=false};
                        using var connection=new SqliteConnection(builder.ToString());connection.Open();
                        using var command=connection.CreateCommand();
                        command.CommandText="SELECT name FROM project_state WHERE singleton=1";
                        // If no name row exists or it is not text, the directory name is used
                        // instead.
                        name=command.ExecuteScalar() as string??Path.GetFileName(directory);
                    }else continue;
                    // The id is the lowercase hex SHA-256 of the full directory path, 64
                    // characters. BuiltIn is true only for entries found outside defaultRoot, so
                    // it is always false when a folder is passed in.
                    var bytes=SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory)));
                    result.Add(new Example(Convert.ToHexString(bytes).ToLowerInvariant(),name!,
                        directory,packaged,!current.Equals(defaultRoot,StringComparison.OrdinalIgnoreCase)));
                }catch(Exception exception)when(exception is IOException or JsonException or
                     SqliteException or KeyNotFoundException or UnauthorizedAccessException){continue;}
            }
        }
        return result.OrderBy(item=>item.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    internal static async Task<BrasaRixProjectIdentity>CreateAsync(string id)
    {
        // The list is rebuilt on every call, so an example that was removed or moved since it was
        // listed fails here with a user-facing message.
        var example=List().SingleOrDefault(item=>item.Id==id)??
            throw new InvalidOperationException("The example project is no longer available.");
        return example.Packaged
            ?await ReferenceProjectLibrary.CreateAsync(ProjectWorkingDirectory.Read(),null,example.Path)
            :await ReferenceProjectLibrary.CreateFromProjectAsync(example.Path,ProjectWorkingDirectory.Read());
    }
    internal sealed record Example(string Id,string Name,string Path,bool Packaged,bool BuiltIn=false);
}
