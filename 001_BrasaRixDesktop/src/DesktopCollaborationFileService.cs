/*
 * Routes collaboration file actions by name. native-sync- actions and native-auto-folder go to
 * ProjectCollaborationPeer, other native- actions go to NativePeerFileService, and the remaining
 * three names go to the local handlers here. Those handlers read, overwrite or create JSON copies
 * that must pass ValidateCopy, and they write through a temporary file that is then moved into
 * place. Results are JSON elements shaped as {ok:true, value} or {ok:false, error:{code,message}}.
 * Expected file, argument and JSON failures become error results instead of exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

/// <summary>
/// Native file access for serverless collaboration. Reads and writes of shared
/// working copies and recovery copies occur in this .NET process.
/// </summary>
internal static class DesktopCollaborationFileService
{
    internal const string WorkingCopyName = "brasarix-shared.json";
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. The limit is checked against the file length before parsing and
    /// against the UTF-8 byte count of the JSON text.
    /// </summary>
    private const long MaximumCopyBytes = 64L * 1024L * 1024L;

    internal static async Task<JsonElement> DispatchAsync(
        string action, JsonElement payload, CancellationToken cancellationToken = default)
    {
        // The narrower native-sync- prefix must be tested before the general native- prefix. These
        // delegated calls sit outside the try, so their exceptions are not turned into error
        // results.
        if (action.StartsWith("native-sync-", StringComparison.Ordinal) ||
            action == "native-auto-folder")
            return await ProjectCollaborationPeer.DispatchAsync(action, payload);
        if (action.StartsWith("native-", StringComparison.Ordinal))
            return await NativePeerFileService.DispatchAsync(action, payload);
        try
        {
            // An unknown action returns an error result instead of throwing.
            return action switch
            {
                "read-working-copy" => await ReadWorkingCopyAsync(payload, cancellationToken),
                "write-working-copy" => await WriteWorkingCopyAsync(payload, cancellationToken),
                "export-recovery-copy" => await ExportRecoveryCopyAsync(payload, cancellationToken),
                _ => Error("unknown_file_operation",
                    "Unknown collaboration file operation: " + action)
            };
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or
            NotSupportedException or JsonException)
        {
            // Only the listed exception types become error results. Any other type, including
            // cancellation, propagates to the caller.
            return Error("collaboration_file_operation_failed", exception.Message);
        }
    }

    /// <summary>
    /// No expected project id is passed, so a valid copy of any project is returned. A missing file
    /// is an error result, not an exception.
    /// </summary>
    private static async Task<JsonElement> ReadWorkingCopyAsync(
        JsonElement payload, CancellationToken cancellationToken)
    {
        var path = ResolveWorkingCopyPath(payload);
        if (!File.Exists(path))
            return Error("working_copy_not_found",
                "No brasarix-shared.json file exists in the selected folder.");
        var value = await ReadAndValidateAsync(path, null, cancellationToken);
        return Success(new { path, value });
    }

    /// <summary>
    /// The new value is checked against its own projectId, and an existing file must parse as a
    /// copy of that same project. For example, writing project A over a file that holds project B
    /// throws JsonException and leaves the file untouched.
    /// </summary>
    private static async Task<JsonElement> WriteWorkingCopyAsync(
        JsonElement payload, CancellationToken cancellationToken)
    {
        var path = ResolveWorkingCopyPath(payload);
        var projectId = RequiredString(payload, "projectId");
        var value = RequiredObject(payload, "value");
        ValidateCopy(value, projectId);
        if (File.Exists(path))
            await ReadAndValidateAsync(path, projectId, cancellationToken);
        // The folder is created if absent, and then the existing copy is replaced atomically.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await WriteAtomicallyAsync(path, value.GetRawText(), true, cancellationToken);
        return Success(new { path });
    }

    /// <summary>
    /// Export never replaces a file. The existence check gives a clear error, and Move with
    /// overwrite false throws IOException if a file appears at the path after the check.
    /// </summary>
    private static async Task<JsonElement> ExportRecoveryCopyAsync(
        JsonElement payload, CancellationToken cancellationToken)
    {
        var path = ResolveJsonFilePath(RequiredString(payload, "filePath"));
        var projectId = RequiredString(payload, "projectId");
        var value = RequiredObject(payload, "value");
        ValidateCopy(value, projectId);
        if (File.Exists(path))
            return Error("recovery_copy_exists",
                "The recovery file already exists. Choose a new path; agent-driven " +
                "recovery export never overwrites a file.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await WriteAtomicallyAsync(path, value.GetRawText(), false, cancellationToken);
        return Success(new { path });
    }

    private static string ResolveWorkingCopyPath(JsonElement payload)
    {
        // GetFullPath resolves a relative folder against the process's current directory.
        var folder = Path.GetFullPath(RequiredString(payload, "folderPath"));
        RejectInstallationPath(folder);
        return Path.Combine(folder, WorkingCopyName);
    }

    private static string ResolveJsonFilePath(string value)
    {
        var path = Path.GetFullPath(value);
        RejectInstallationPath(path);
        // The extension is compared without regard to case, so copy.JSON is accepted and copy.txt
        // throws.
        if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Recovery copies must use a .json file path.");
        if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(path)))
            throw new ArgumentException("The recovery file must have a parent folder.");
        return path;
    }

    /// <summary>
    /// Trailing separators are trimmed from both paths, and the installation path gets one
    /// separator appended before the prefix test. So if the installation is C:\App, then
    /// C:\App\data is rejected but C:\App2 is allowed.
    /// </summary>
    private static void RejectInstallationPath(string path)
    {
        var installation = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(AppContext.BaseDirectory));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (target.Equals(installation, StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith(installation + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Collaboration copies must be stored outside the BrasaRix installation folder.");
    }

    private static async Task<JsonElement> ReadAndValidateAsync(
        string path, string? expectedProjectId, CancellationToken cancellationToken)
    {
        // The length is checked before the file is opened, so an oversized file is never parsed.
        var info = new FileInfo(path);
        if (info.Length > MaximumCopyBytes)
            throw new IOException(
                "The collaboration copy exceeds the 64 MiB desktop safety limit.");
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.Asynchronous);
        using var document = await JsonDocument.ParseAsync(
            stream, cancellationToken: cancellationToken);
        // Clone keeps the element usable after the document is disposed at the end of the method.
        var value = document.RootElement.Clone();
        ValidateCopy(value, expectedProjectId);
        return value;
    }

    private static void ValidateCopy(JsonElement value, string? expectedProjectId)
    {
        // A copy needs format brasarix-local-relay-v1, a non-blank string projectId and an
        // object content.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("format", out var format) ||
            format.GetString() != "brasarix-local-relay-v1" ||
            !value.TryGetProperty("projectId", out var projectId) ||
            projectId.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(projectId.GetString()) ||
            !value.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.Object)
            throw new JsonException(
                "The file is not a valid BrasaRix local collaboration copy.");
        // A null expectedProjectId skips this match, which happens when the working copy is read.
        if (expectedProjectId is not null &&
            !string.Equals(expectedProjectId, projectId.GetString(), StringComparison.Ordinal))
            throw new JsonException(
                "The collaboration copy belongs to another project and was not changed.");
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > MaximumCopyBytes)
            throw new IOException(
                "The collaboration copy exceeds the 64 MiB desktop safety limit.");
    }

    private static async Task WriteAtomicallyAsync(
        string path, string json, bool overwrite, CancellationToken cancellationToken)
    {
        // The random 32-hex-digit suffix keeps concurrent writes from sharing a temporary file,
        // and CreateNew fails rather than reuse an existing file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(true); // Flush to the filesystem before the atomic replace.
            }
            // The move happens only after the stream is closed, so the target path never holds a
            // partly written copy.
            File.Move(temporaryPath, path, overwrite);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure or
            // cancellation, the leftover file is removed here.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Whitespace-only strings count as missing and throw ArgumentException, which DispatchAsync
    /// turns into an error result.
    /// </summary>
    private static string RequiredString(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new ArgumentException(propertyName + " is required.");
        return value.GetString()!;
    }

    private static JsonElement RequiredObject(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException(propertyName + " must be an object.");
        return value;
    }

    /// <summary>
    /// Success and Error give every local result the same envelope, with the payload under value or
    /// the code and message under error.
    /// </summary>
    private static JsonElement Success(object value) => JsonSerializer.SerializeToElement(
        new { ok = true, value });

    private static JsonElement Error(string code, string message) =>
        JsonSerializer.SerializeToElement(new
        {
            ok = false,
            error = new { code, message }
        });
}
