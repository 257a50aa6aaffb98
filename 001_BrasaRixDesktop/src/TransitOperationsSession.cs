namespace BrasaRix.Desktop;

using System.Text.Json;
using BrasaRix.TransitOperations;

/// <summary>
/// Holds one imported study bound to the project id and revision it was imported under. Blocks from
/// the last run or opened result feed the next run.
/// </summary>
internal sealed class TransitOperationsSession
{
    private OperationalStudy? study;
    private string? projectId;
    private string? inputHash;
    private long revision;
    private AutomaticTransitDesign_GPT.VehicleBlock_GPT[]? blocks;
    /// <summary>
    /// Non-null only while Run is in progress. IsRunning and Cancel both depend on it.
    /// </summary>
    private CancellationTokenSource? running;
    internal JsonElement? LastSaved { get; private set; }

    internal bool IsRunning => running is not null;

    internal void Cancel() => running?.Cancel();

    internal void Reset()
    {
        // Clearing state mid-run would drop the study the running calculation was started with.
        if (IsRunning)
            throw new InvalidOperationException("Wait for the calculation to finish.");

        study = null;
        blocks = null;
        projectId = inputHash = null;
        LastSaved = null;
    }

    internal async Task<JsonElement> Import(string path, string file, JsonElement args)
    {
        // Reset comes first, so a failed import leaves no earlier study in place.
        this.Reset();

        var initial = await CivilScenarioStore.Project(path, args);
        var text = ReadBounded(file);
        var accepted = TransitOperationsEngine.Read(text);
        // The project is read again after the file. The study is stored only if this call returns.
        await CivilScenarioStore.Project(path, args);
        study = accepted;
        projectId = initial.ProjectId;
        revision = initial.Revision;
        // This hash is saved with every result, and Open compares it against the study it
        // rebuilds.
        inputHash = Hash(study);
        return View();
    }

    internal JsonElement View() => JsonSerializer.SerializeToElement(
        new { study, inputHash, hasBlocks = blocks is not null }, TransitOperationsEngine.Json);

    internal async Task<JsonElement> Run(string path, JsonElement args)
    {
        if (IsRunning)
            throw new InvalidOperationException("Wait for the calculation to finish.");

        using CancellationTokenSource cancel = new();
        // Set before the first await, so a second Run, Import or Open is refused while this one
        // reads the project. The finally block clears it on success, failure or cancel.
        running = cancel;
        try
        {
            var project = await CivilScenarioStore.Project(path, args);
            // A run needs a study imported for the same project id and the same revision.
            if (study is null || projectId != project.ProjectId || revision != project.Revision)
                throw new InvalidOperationException("Import the operational study for the current project revision.");

            var operation = args.GetProperty("operation").GetString();
            double seconds = args.GetProperty("seconds").GetDouble();
            if (operation is not ("vehicles" or "crew" or "joint"))
                throw new InvalidDataException("Unknown operational scheduling stage.");

            var result = await Task.Run(() =>
            {
                return TransitOperationsEngine.Run(study, operation!, seconds, blocks, cancel.Token);
            });
            // A cancel arriving after the engine has returned still discards the result, so
            // nothing is saved.
            cancel.Token.ThrowIfCancellationRequested();

            await CivilScenarioStore.Project(path, args);

            // The "N" format gives 32 hex digits without hyphens, which Folder accepts.
            string id = Guid.NewGuid().ToString("N");
            // List and Open read these property names back.
            var saved = JsonSerializer.SerializeToElement(new
            {
                version = 1, id, projectId, revision, createdUtc = DateTimeOffset.UtcNow, inputHash,
                study, operation, seconds, result
            }, TransitOperationsEngine.Json);
            string blobFolder = Folder(path, id);
            Directory.CreateDirectory(blobFolder);
            ModuleProjectStore.EnsureOrdinaryDirectory(blobFolder);
            ResultBlob.Write(Path.Combine(blobFolder, "result.json"), saved);
            // Blocks are replaced only after the blob write has succeeded.
            blocks = TransitOperationsEngine.Blocks(result);
            LastSaved = saved;
            return JsonSerializer.SerializeToElement(new { saved, view = View() }, TransitOperationsEngine.Json);
        }
        finally
        {
            running = null;
        }
    }

    internal static async Task<JsonElement> List(string path, JsonElement args)
    {
        var project = await CivilScenarioStore.Project(path, args);
        // The results root is the parent of any folder Folder builds, so its checks apply here
        // too.
        string root = Path.GetDirectoryName(Folder(path, Guid.Empty.ToString("N")))!;
        var list = new List<object>();
        if (Directory.Exists(root))
            foreach (string folder in Directory.EnumerateDirectories(root).OrderDescending())
            {
                // Folders whose names are not "N"-format GUIDs are skipped, because Folder would
                // throw on them.
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _))
                    continue;
                string file = Path.Combine(Folder(path, Path.GetFileName(folder)), "result.json");
                if (!File.Exists(file))
                    continue;
                var saved = ResultBlob.Read(file, 64_000_000);
                // Results of other projects are hidden. Other revisions are listed but flagged
                // stale.
                if (saved.GetProperty("projectId").GetString() != project.ProjectId)
                    continue;
                list.Add(new
                {
                    id = saved.GetProperty("id").GetString(),
                    name = saved.GetProperty("study").GetProperty("name").GetString(),
                    operation = saved.GetProperty("operation").GetString(),
                    createdUtc = saved.GetProperty("createdUtc").GetString(),
                    stale = saved.GetProperty("revision").GetInt64() != project.Revision
                });
            }
        return JsonSerializer.SerializeToElement(list, TransitOperationsEngine.Json);
    }

    internal async Task<JsonElement> Open(string path, JsonElement args)
    {
        this.Reset();
        var project = await CivilScenarioStore.Project(path, args);
        string id = args.GetProperty("id").GetString()!;
        var saved = ResultBlob.Read(Path.Combine(Folder(path, id), "result.json"), 64_000_000);
        // Only results from the current revision can be opened.
        if (saved.GetProperty("projectId").GetString() != project.ProjectId ||
            saved.GetProperty("revision").GetInt64() != project.Revision)
            throw new InvalidOperationException("This calculation belongs to a different project revision.");

        string text = saved.GetProperty("study").GetRawText();
        // The stored study is parsed and hashed again. Any difference from the saved inputHash
        // rejects the file.
        var accepted = TransitOperationsEngine.Read(text);
        if (Hash(accepted) != saved.GetProperty("inputHash").GetString())
            throw new InvalidDataException("The saved input has changed.");

        var blocks = TransitOperationsEngine.Blocks(saved.GetProperty("result"));
        // Saved blocks must pass the vehicle audit before they can seed a later run.
        if (blocks is not null && !AutomaticTransitDesign_GPT.VehicleScheduleAudit_GPT.Verify_GPT(accepted.Operations.Vehicles, blocks).Valid)
            throw new InvalidDataException("The saved vehicle schedule failed verification.");

        await CivilScenarioStore.Project(path, args);
        // State is assigned only after every check has passed.
        study = accepted;
        projectId = project.ProjectId;
        revision = project.Revision;
        inputHash = Hash(study);
        this.blocks = blocks;
        LastSaved = saved;
        return JsonSerializer.SerializeToElement(new { saved, view = View() }, TransitOperationsEngine.Json);
    }

    /// <summary>
    /// SHA-256 over the UTF-8 JSON with the engine's options, as 64 hex characters. Changing those
    /// options makes older results fail Open.
    /// </summary>
    private static string Hash(OperationalStudy value) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(value, TransitOperationsEngine.Json))));

    private static string ReadBounded(string file, long maximum = 8_000_000)
    {
        using FileStream input = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The byte length is checked before any text is read; the limit is 8,000,000 bytes.
        if (input.Length > maximum)
            throw new InvalidDataException("The operational study exceeds the size limit.");
        using StreamReader reader = new(input);
        return reader.ReadToEnd();
    }

    private static string Folder(string path, string id)
    {
        // Only 32 hex digits pass, so the id is always a single path segment.
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("Invalid study identity.");
        string root = Path.Combine(path, "studies", "transit-operations");
        string folder = ActivityDemandService.Contained(path, Path.Combine(root, id));
        ModuleProjectStore.EnsureOrdinaryDirectory(folder);
        return folder;
    }
}
