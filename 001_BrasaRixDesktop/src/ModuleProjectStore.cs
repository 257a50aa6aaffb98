/*
 * Manages module projects: folders that each hold a module.msmodule JSON manifest, plus a catalog
 * JSON file listing up to 100 known folders with the most recently used first. One SemaphoreSlim
 * gate serializes manifest writes and every catalog read or write. Create, open and link calls
 * validate their paths, reject folders reached through links, and write through a temporary file
 * that is then moved into place. ListAsync merges the catalog with a disk scan under the gate,
 * then reads each manifest afterwards and checks every linked transport project through
 * BrasaRixProjectStore.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

// Keeps separately purposed tools in one self-describing project container.
internal sealed partial class ModuleProjectStore
{
  internal const string ContractVersion = "brasarix.linked-module-project.v1";
  internal const string ManifestFileName = "module.msmodule";
  internal const string PedestrianModule = "pedestrian_microsimulation";
  internal const string DemandCalibrationModule = "demand_calibration";
  internal const string SignalModule = "signal_design";
  internal const string ParkingModule = "parking_design";
  internal const string ObservatoryModule = "transit_observatory";
  /// <summary>
  /// Caps the catalog, the folders taken from a disk scan, and the merged list that ListAsync
  /// reads.
  /// </summary>
  private const int MaximumKnownProjects = 100;
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
  private readonly string rootDirectory;
  private readonly string catalogPath;
  /// <summary>
  /// Methods whose names end in Unsafe are only called while this gate is held.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1);

  internal ModuleProjectStore(string rootDirectory, string catalogPath)
  {
    this.rootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
    this.catalogPath = Path.GetFullPath(catalogPath);
  }

  internal static ModuleProjectStore ForCurrentUser()
  {
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix");
    return new ModuleProjectStore(Path.Combine(root, "Modules"), Path.Combine(root, "module-projects.json"));
  }

  internal async Task<ModuleProjectManifest> CreateAsync(string moduleProjectPath, string moduleType, string name, bool allowExistingArtifacts = false, CancellationToken cancellationToken = default)
  {
    // Path, type and name checks run before waiting on the gate, so invalid input fails without
    // blocking other callers.
    string directory = ResolveDirectory(moduleProjectPath, requireManifest: false);
    moduleType = ValidateModuleType(moduleType);
    name = ValidateName(name);
    await gate.WaitAsync(cancellationToken);
    try
    {
      string manifestPath = Path.Combine(directory, ManifestFileName);
      // An existing manifest of the same type is returned unchanged and only re-remembered in the
      // catalog, which makes repeat calls on one folder idempotent. A different type throws.
      if (File.Exists(manifestPath))
      {
        ModuleProjectManifest existing = ReadManifest(manifestPath);
        if (existing.ModuleType != moduleType) throw new InvalidDataException("The selected module project belongs to another module type.");
        await RememberUnsafeAsync(directory, cancellationToken);
        return existing;
      }
      // Unless allowExistingArtifacts is set, any entry already in the folder blocks creation, so
      // the manifest does not land in an unrelated folder.
      if (Directory.Exists(directory) && !allowExistingArtifacts && Directory.EnumerateFileSystemEntries(directory).Any())
        throw new InvalidDataException("Choose a new or empty folder for the module project.");
      // Checked again just before the folders are created: each existing ancestor must be an
      // ordinary folder, while ancestors not yet created are skipped.
      EnsureOrdinaryDirectory(directory);
      Directory.CreateDirectory(directory);
      DateTimeOffset now = DateTimeOffset.UtcNow;
      // The id is 32 hex digits without hyphens, the "N" form that ReadManifest requires. Both
      // timestamps start equal, and the project starts with no links.
      var manifest = new ModuleProjectManifest(
        ContractVersion,
        Guid.NewGuid().ToString("N"),
        moduleType,
        name,
        now,
        now,
        Array.Empty<ModuleProjectLink>());
      WriteManifest(manifestPath, manifest);
      await RememberUnsafeAsync(directory, cancellationToken);
      return manifest;
    }
    finally { gate.Release(); }
  }

  // Keeps a predictable project behind the generic Calibration or Pedestrian button.
  internal async Task<(string Directory, ModuleProjectManifest Manifest)> GetOrCreateDefaultAsync(string moduleType, CancellationToken cancellationToken = default)
  {
    moduleType = ValidateModuleType(moduleType);
    // The default folder is root/moduleType/default. Linked folders in that path are first
    // replaced by their targets, because ResolveDirectory inside CreateAsync rejects a path that
    // still passes through a link.
    string directory = ModuleStoragePath.ResolveConfigured(Path.Combine(rootDirectory, moduleType, "default"));
    string name = moduleType == PedestrianModule ? "Pedestrian microsimulation" : moduleType == SignalModule ? "Signal" : moduleType == ParkingModule ? "Parking" : moduleType == ObservatoryModule ? "Transit Manager" : "Demand calibration";
    ModuleProjectManifest manifest = await CreateAsync(directory, moduleType, name, allowExistingArtifacts: true, cancellationToken);
    return (directory, manifest);
  }

  internal async Task<(string Directory, ModuleProjectManifest Manifest)> OpenAsync(string moduleProjectPath, CancellationToken cancellationToken = default)
  {
    // The manifest is read and validated outside the gate. Only the catalog update, which moves
    // this folder to the front, runs under it.
    string directory = ResolveDirectory(moduleProjectPath, requireManifest: true);
    ModuleProjectManifest manifest = ReadManifest(Path.Combine(directory, ManifestFileName));
    await gate.WaitAsync(cancellationToken);
    try { await RememberUnsafeAsync(directory, cancellationToken); }
    finally { gate.Release(); }
    return (directory, manifest);
  }

  internal async Task<(string Directory, ModuleProjectManifest Manifest)> LinkAsync(string moduleProjectPath, string linkedProjectFile, string role, CancellationToken cancellationToken = default)
  {
    var opened = await OpenAsync(moduleProjectPath, cancellationToken);
    if (opened.Manifest.ModuleType == PedestrianModule)
      throw new InvalidDataException("Pedestrian modules import exported node-feed files; they do not keep a live link to a transport project.");
    role = ValidateRole(role);
    // The stored identity file is always project.sqlite in the inspected project's folder,
    // whichever file path the caller supplied.
    BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(linkedProjectFile, cancellationToken);
    string identityFile = Path.Combine(identity.ProjectDirectory, "project.sqlite");
    var link = new ModuleProjectLink(role, identityFile, identity.ProjectId, identity.Name, identity.Revision, DateTimeOffset.UtcNow);
    await gate.WaitAsync(cancellationToken);
    try
    {
      // The manifest is re-read under the gate so that links written by another call since
      // OpenAsync are kept.
      ModuleProjectManifest current = ReadManifest(Path.Combine(opened.Directory, ManifestFileName));
      // An old link is dropped only when both its role and its project id match the new one.
      // Example: with links (baseline, P1) and (scenario, P2), adding (baseline, P1) replaces the
      // first link with the fresh revision, while adding (baseline, P3) would keep both baseline
      // links. The result is sorted by role, then by project name ignoring case.
      ModuleProjectLink[] links = current.Links
        .Where(item => !string.Equals(item.Role, role, StringComparison.Ordinal) || !string.Equals(item.ProjectId, identity.ProjectId, StringComparison.Ordinal))
        .Append(link)
        .OrderBy(item => item.Role, StringComparer.Ordinal)
        .ThenBy(item => item.ProjectName, StringComparer.OrdinalIgnoreCase)
        .ToArray();
      // The count is checked after the merge, so replacing a link still succeeds at 32.
      // ReadManifest enforces the same cap.
      if (links.Length > 32) throw new InvalidDataException("A module project can keep at most 32 project links.");
      var updated = current with { UpdatedAtUtc = DateTimeOffset.UtcNow, Links = links };
      WriteManifest(Path.Combine(opened.Directory, ManifestFileName), updated);
      return (opened.Directory, updated);
    }
    finally { gate.Release(); }
  }

  internal async Task<(string Directory, ModuleProjectManifest Manifest)> CreatePedestrianStudyAsync(string name)
  {
    string directory = ModuleStoragePath.ResolveConfigured(Path.Combine(rootDirectory, PedestrianModule, "studies", Guid.NewGuid().ToString("N")));
    ModuleProjectManifest manifest = await CreateAsync(directory, PedestrianModule, name);
    return (directory, manifest);
  }

  internal async Task<IReadOnlyList<object>> ListAsync(CancellationToken cancellationToken = default)
  {
    List<string> candidates;
    await gate.WaitAsync(cancellationToken);
    try
    {
      // Catalog entries come first, in most-recent order, followed by folders found by a recursive
      // scan of the root.
      candidates = ReadCatalogUnsafe();
      if (Directory.Exists(rootDirectory))
        candidates.AddRange(Directory.EnumerateFiles(rootDirectory, ManifestFileName, SearchOption.AllDirectories)
          .Take(MaximumKnownProjects)
          .Select(Path.GetDirectoryName)
          .OfType<string>());
      // Duplicates are removed ignoring case, and the merged list is written back. Entries whose
      // manifest has disappeared stay in the catalog and are only skipped below.
      candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumKnownProjects).ToList();
      await WriteCatalogUnsafeAsync(candidates, cancellationToken);
    }
    finally { gate.Release(); }

    var result = new List<object>();
    foreach (string directory in candidates)
    {
      cancellationToken.ThrowIfCancellationRequested();
      string manifestPath = Path.Combine(directory, ManifestFileName);
      if (!File.Exists(manifestPath)) continue;
      try
      {
        ModuleProjectManifest manifest = ReadManifest(manifestPath);
        var links = new List<object>();
        foreach (ModuleProjectLink link in manifest.Links)
        {
          // A link is unavailable when its identity file is missing or cannot be inspected.
          // IdentityMatches reports whether that file still carries the linked project id.
          bool available = File.Exists(link.IdentityFile);
          bool identityMatches = false;
          long? currentRevision = null;
          if (available)
          {
            try
            {
              BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(link.IdentityFile, cancellationToken);
              identityMatches = identity.ProjectId == link.ProjectId;
              currentRevision = identity.Revision;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
              available = false;
            }
          }
          // CompatibilityRequired is true only when the current revision is known and differs from
          // the one recorded at link time, for example 7 at link and 9 now.
          links.Add(new
          {
            link.Role,
            link.IdentityFile,
            link.ProjectId,
            link.ProjectName,
            link.RevisionAtLink,
            link.LinkedAtUtc,
            Available = available,
            IdentityMatches = identityMatches,
            CurrentRevision = currentRevision,
            CompatibilityRequired = currentRevision.HasValue && currentRevision.Value != link.RevisionAtLink
          });
        }
        result.Add(new
        {
          manifest.Id,
          manifest.ModuleType,
          manifest.Name,
          ProjectDirectory = directory,
          ManifestPath = manifestPath,
          manifest.CreatedAtUtc,
          manifest.UpdatedAtUtc,
          Links = links
        });
      }
      catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
      {
        // An unreadable or invalid manifest becomes an error entry for its folder instead of
        // failing the whole list.
        result.Add(new { ProjectDirectory = directory, ManifestPath = manifestPath, Error = "The module project manifest is unreadable; its files were not changed." });
      }
    }
    return result;
  }

  // Opens one durable place for related node files without inventing a saved pedestrian network.
  internal async Task<(string Directory, ModuleProjectManifest Manifest)> GetOrCreateNodeFocusAsync(string projectPath, string projectId, string nodeId, string nodeName, CancellationToken cancellationToken = default)
  {
    // The node id is hashed with SHA-256, and the first 16 lowercase hex characters (8 bytes) name
    // the folder. Any node id therefore maps to the same fixed-length hex folder name every time.
    string nodeHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(nodeId))).ToLowerInvariant()[..16];
    string directory = Path.Combine(Path.GetFullPath(projectPath), "pedestrian-studies", "node-" + nodeHash);
    // The prefix is 19 characters long. A node name longer than 101 characters after trailing
    // whitespace is trimmed, or one containing control characters, makes ValidateName throw.
    ModuleProjectManifest manifest = await CreateAsync(directory, PedestrianModule, "Pedestrian focus · " + nodeName, allowExistingArtifacts: true, cancellationToken);
    return (directory, manifest);
  }

  private static string ValidateModuleType(string value) =>
    value == PedestrianModule || value == DemandCalibrationModule || value == SignalModule || value == ParkingModule || value == ObservatoryModule
      ? value : throw new InvalidDataException("moduleType must be pedestrian_microsimulation, demand_calibration, signal_design, parking_design or transit_observatory.");

  private static string ValidateName(string value)
  {
    value = value.Trim();
    // The trimmed text is returned, so ReadManifest's equality check rejects a stored name with
    // surrounding whitespace.
    if (value.Length is < 1 or > 120 || value.Any(char.IsControl))
      throw new InvalidDataException("The module project name must contain 1-120 ordinary characters.");
    return value;
  }

  private static string ValidateRole(string value)
  {
    // Example: " Baseline " normalizes to "baseline". The pattern then requires a letter or digit
    // first and at most 64 characters in all.
    value = value.Trim().ToLowerInvariant();
    if (!RolePattern().IsMatch(value)) throw new InvalidDataException("The link role must use 1-64 lowercase letters, numbers, dots, underscores, or hyphens.");
    return value;
  }

  // The frontend receives either the folder or the explicit manifest; neither path may become arbitrary.
  private static string ResolveDirectory(string path, bool requireManifest)
  {
    if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidDataException("Use an absolute module project folder or module.msmodule path.");
    string full = Path.GetFullPath(path);
    // A path ending in module.msmodule yields its parent folder; any other absolute path is taken
    // as the folder itself.
    string? parent = Path.GetFileName(full).Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase)
      ? Path.GetDirectoryName(full) : full;
    string directory = parent ?? throw new InvalidDataException("The module manifest has no parent folder.");
    if (requireManifest && !File.Exists(Path.Combine(directory, ManifestFileName)))
      throw new FileNotFoundException("The selected folder is not a BrasaRix module project.", Path.Combine(directory, ManifestFileName));
    EnsureOrdinaryDirectory(directory);
    return Path.TrimEndingDirectorySeparator(directory);
  }

  internal static void EnsureOrdinaryDirectory(string directory)
  {
    // Walks from the folder up to the filesystem root and throws at the first existing ancestor
    // marked as a reparse point, such as a junction or symbolic link. Ancestors that do not exist
    // yet are skipped.
    for (string? current = directory; current != null; current = Path.GetDirectoryName(current))
    {
      if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
        throw new InvalidDataException("Module projects cannot be stored through a redirected or linked folder.");
    }
  }

  private static ModuleProjectManifest ReadManifest(string path)
  {
    var file = new FileInfo(path);
    if (!file.Exists) throw new FileNotFoundException("The module project manifest does not exist.", path);
    // An empty file, or one over 256 KiB, is rejected before any text is read.
    if (file.Length <= 0 || file.Length > 256 * 1024) throw new InvalidDataException("The module project manifest has an invalid size.");
    ModuleProjectManifest manifest = JsonSerializer.Deserialize<ModuleProjectManifest>(File.ReadAllText(path), Json)
      ?? throw new InvalidDataException("The module project manifest is empty.");
    // The manifest must match what CreateAsync writes: the exact contract version, an id in "N"
    // form, a known module type, an already-trimmed name, and at most 32 links.
    if (manifest.ContractVersion != ContractVersion || !Guid.TryParseExact(manifest.Id, "N", out _) ||
        ValidateModuleType(manifest.ModuleType) != manifest.ModuleType || ValidateName(manifest.Name) != manifest.Name ||
        manifest.Links.Count > 32)
      throw new InvalidDataException("The module project manifest is invalid or unsupported.");
    foreach (ModuleProjectLink link in manifest.Links)
    {
      ValidateRole(link.Role);
      if (!Path.IsPathFullyQualified(link.IdentityFile) || string.IsNullOrWhiteSpace(link.ProjectId) || string.IsNullOrWhiteSpace(link.ProjectName) || link.RevisionAtLink < 0)
        throw new InvalidDataException("The module project contains an invalid project link.");
    }
    return manifest;
  }

  private static void WriteManifest(string path, ModuleProjectManifest manifest)
  {
    // The temporary file sits beside the manifest, and the move replaces the manifest only after
    // the new text is fully written. The finally removes the temporary file if writing or moving
    // fails.
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      File.WriteAllText(temporary, JsonSerializer.Serialize(manifest, Json));
      File.Move(temporary, path, overwrite: true);
    }
    finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }

  private List<string> ReadCatalogUnsafe()
  {
    // A missing, oversized (over 128 KiB), unreadable or malformed catalog yields an empty list
    // instead of an error. Only fully qualified entries are kept, normalized and capped at 100.
    if (!File.Exists(catalogPath)) return new List<string>();
    try
    {
      var file = new FileInfo(catalogPath);
      if (file.Length > 128 * 1024) return new List<string>();
      return (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(catalogPath), Json) ?? new List<string>())
        .Where(Path.IsPathFullyQualified)
        .Select(Path.GetFullPath)
        .Take(MaximumKnownProjects)
        .ToList();
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
    {
      return new List<string>();
    }
  }

  private async Task RememberUnsafeAsync(string directory, CancellationToken cancellationToken)
  {
    // The folder moves to the front, and any earlier copy compared ignoring case is removed. Past
    // 100 entries, the least recent one drops off the end.
    var catalog = ReadCatalogUnsafe()
      .Where(item => !string.Equals(item, directory, StringComparison.OrdinalIgnoreCase))
      .Prepend(directory)
      .Take(MaximumKnownProjects)
      .ToList();
    await WriteCatalogUnsafeAsync(catalog, cancellationToken);
  }

  private async Task WriteCatalogUnsafeAsync(IReadOnlyList<string> entries, CancellationToken cancellationToken)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(catalogPath)!);
    string temporary = catalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entries, Json), cancellationToken);
      File.Move(temporary, catalogPath, overwrite: true);
    }
    finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }

  /// <summary>
  /// The pattern allows one leading letter or digit plus up to 63 more letters, digits, dots,
  /// underscores or hyphens, so 1 to 64 characters in total.
  /// </summary>
  [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
  private static partial Regex RolePattern();
}
