/*
 * Loads the managed behavioural runtime's JSON manifest from the BehaviouralRuntime folder under
 * an installation path and turns it into a record of absolute file paths and version strings. Load
 * deserializes runtime.json, checks the contract version, Python 3.12 and a 40-character source
 * commit, then resolves the interpreter and worker script through ResolveContainedFile, which
 * rejects rooted paths and paths that leave the runtime folder. Manifest and containment failures
 * are raised as InvalidDataException.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Canonical managed behavioural runtime discovered under the installation directory.</summary>
internal sealed record BehaviouralRuntimeConfiguration(string RuntimeDirectory, string PythonExecutable, string WorkerScript, string RuntimeVersion, string PythonVersion, string CanonicalPackage, string CanonicalSourceCommit)
{
    internal static BehaviouralRuntimeConfiguration Load(string installationPath)
    {
        // Normalising and trimming the trailing separator makes an installation path with or
        // without a final slash yield the same runtime folder.
        string runtime = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationPath)), "BehaviouralRuntime");
        string manifestPath = Path.Combine(runtime, "runtime.json");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("The managed behavioural runtime is not installed.");
        BehaviouralRuntimeManifest? manifest;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            // Only JsonException is converted below, so malformed JSON becomes
            // InvalidDataException while file read errors propagate unchanged.
            manifest = JsonSerializer.Deserialize<BehaviouralRuntimeManifest>(document.RootElement, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { throw new InvalidDataException("The managed behavioural runtime manifest is invalid."); }
        // Properties absent from the JSON deserialize as null, so these checks also reject missing
        // fields; the commit is checked only for length 40, not for its characters.
        if (manifest is null || manifest.ContractVersion != "brasarix.behavioural.runtime.v1" || string.IsNullOrWhiteSpace(manifest.PythonExecutable) || string.IsNullOrWhiteSpace(manifest.WorkerScript) || string.IsNullOrWhiteSpace(manifest.RuntimeVersion) || manifest.PythonVersion != "3.12" || string.IsNullOrWhiteSpace(manifest.CanonicalPackage) || manifest.CanonicalSourceCommit is null || manifest.CanonicalSourceCommit.Length != 40)
            throw new InvalidDataException("The managed behavioural runtime manifest is invalid.");
        string python = ResolveContainedFile(runtime, manifest.PythonExecutable), worker = ResolveContainedFile(runtime, manifest.WorkerScript);
        return new BehaviouralRuntimeConfiguration(runtime, python, worker, manifest.RuntimeVersion, manifest.PythonVersion, manifest.CanonicalPackage, manifest.CanonicalSourceCommit);
    }
    private static string ResolveContainedFile(string runtimeDirectory, string relativePath)
    {
        if (Path.IsPathRooted(relativePath)) throw new InvalidDataException("Behavioural runtime paths must be installation-relative.");
        string fullRuntime = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeDirectory));
        // For example, a runtime folder C:\App\BehaviouralRuntime with "..\x.exe" resolves to
        // C:\App\x.exe, which fails the prefix check below.
        string fullPath = Path.GetFullPath(Path.Combine(fullRuntime, relativePath));
        // Appending the separator stops a sibling folder such as BehaviouralRuntimeOld from
        // passing the case-insensitive prefix test.
        if (!fullPath.StartsWith(fullRuntime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath)) throw new InvalidDataException("The managed behavioural runtime is incomplete.");
        return fullPath;
    }
    /// <summary>
    /// Mirrors the manifest's JSON properties; property names match case-insensitively through the
    /// options used in Load.
    /// </summary>
    private sealed record BehaviouralRuntimeManifest(string ContractVersion, string PythonExecutable, string WorkerScript, string RuntimeVersion, string PythonVersion, string CanonicalPackage, string CanonicalSourceCommit);
}

internal sealed class BehaviouralRuntimeException : Exception { internal BehaviouralRuntimeException(string message, Exception? innerException = null) : base(message, innerException) { } }
