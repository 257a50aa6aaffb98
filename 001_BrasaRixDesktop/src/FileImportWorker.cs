/*
 * Accepts same-origin multipart file imports on the local server, stages them in a private
 * temporary folder, and pipes them through a Node worker script whose NDJSON output is streamed
 * straight back as the response. StageAsync keeps a staged upload under a random token for ten
 * minutes so a later request can Take it. StreamAsync stages and processes in one request, and
 * ReadLabArchiveAsync feeds an existing file. All processing goes through RunAsync, where the
 * Capacity semaphore allows one importer process at a time. Whichever of Take or ExpireAsync
 * removes a token first owns the upload and must dispose it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace BrasaRix.Desktop;

internal static class FileImportWorker
{
    /// <summary>
    /// Path is the manifest JSON and Parts are the numbered part files in the same temporary
    /// folder. File.Delete ignores missing files, so even a half-written upload reaches the folder
    /// deletion, which is non-recursive and therefore needs every file gone first.
    /// </summary>
    internal sealed record Upload(string Path, string ContentType) : IDisposable
    {
        internal List<string> Parts { get; } = [];
        public void Dispose()
        {
            foreach (var part in Parts) File.Delete(part);
            File.Delete(Path); Directory.Delete(System.IO.Path.GetDirectoryName(Path)!);
        }
    }
    private static readonly ConcurrentDictionary<string, Upload> Uploads = new();
    /// <summary>
    /// One slot: concurrent imports wait here rather than starting a second Node process.
    /// </summary>
    private static readonly SemaphoreSlim Capacity = new(1, 1);

    /// <summary>
    /// Removing the entry makes each token single-use, and it also stops ExpireAsync from disposing
    /// an upload that has been taken.
    /// </summary>
    internal static Upload Take(string token) => Uploads.TryRemove(token, out var value)
        ? value : throw new InvalidDataException("The selected import files expired or were already used.");

    // Streams the package to a private temporary directory (paths and FileStream are
    // server-side only; nothing reaches the browser).
    internal static async Task StageAsync(HttpContext context)
    {
        if (!AcceptUpload(context)) return;
        var token = Guid.NewGuid().ToString("N");
        var upload = await ReadUploadAsync(context);
        // The upload is registered before the token is sent. If writing the response fails, for
        // example because the client aborted, it is unregistered and deleted. The expiry timer is
        // started only after a successful write.
        try { Uploads[token] = upload; await context.Response.WriteAsJsonAsync(new { token }, context.RequestAborted); _ = ExpireAsync(token); }
        catch { Uploads.TryRemove(token, out _); upload.Dispose(); throw; }
    }

    private static async Task<Upload> ReadUploadAsync(HttpContext context)
    {
        // AcceptUpload has already required a multipart content type. A boundary that is empty or
        // longer than 128 characters is rejected.
        var boundary = HeaderUtilities.RemoveQuotes(
            MediaTypeHeaderValue.Parse(context.Request.ContentType).Boundary).Value;
        if (string.IsNullOrEmpty(boundary) || boundary.Length > 128) throw new InvalidDataException("Invalid import boundary.");
        var reader = new MultipartReader(boundary, context.Request.Body);
        var cancellation = context.RequestAborted;
        var folder = Directory.CreateTempSubdirectory("brasarix-import-").FullName;
        // "desktop-files-v1" becomes the input-type argument that StreamAsync passes to the
        // worker.
        var upload = new Upload(System.IO.Path.Combine(folder, "manifest.json"), "desktop-files-v1");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            for (;;)
            {
                var section = await reader.ReadNextSectionAsync(cancellation);
                if (section is null) break;
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    throw new InvalidDataException("Invalid file import section.");
                var name = HeaderUtilities.RemoveQuotes(disposition.Name).Value;
                if (name == "file")
                {
                    // Parts are named by their order of arrival: 0, 1, 2 and so on. CreateNew
                    // fails rather than overwrite.
                    var part = System.IO.Path.Combine(folder, upload.Parts.Count.ToString(CultureInfo.InvariantCulture));
                    upload.Parts.Add(part);
                    await using var destination = new FileStream(part, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 81_920, useAsync: true);
                    await section.Body.CopyToAsync(destination, cancellation);
                }
                else if (name is "format" or "operation" or "names" or "options" or "folder")
                {
                    // Each named text field is accepted at most once, and any other section name
                    // is rejected with the same message.
                    if (fields.ContainsKey(name)) throw new InvalidDataException("Unexpected or duplicate import field.");
                    // leaveOpen is true, so disposing the reader does not close the multipart
                    // section body.
                    using var text = new StreamReader(section.Body, Encoding.UTF8, true, 4096, true);
                    var value = new StringBuilder();
                    var buffer = new char[4096]; int count;
                    while ((count = await text.ReadAsync(buffer.AsMemory(), cancellation)) > 0)
                    {
                        // The cap counts characters and is checked before appending, so a field
                        // may reach exactly 16 × 1024 × 1024 = 16,777,216 characters and no more.
                        if (value.Length + count > 16 * 1024 * 1024) throw new InvalidDataException("Import options are too large.");
                        value.Append(buffer, 0, count);
                    }
                    fields.Add(name, value.ToString());
                }
                else throw new InvalidDataException("Unexpected or duplicate import field.");
            }
            // The manifest lists the text fields and the part paths in upload order. It is what
            // the worker receives when StreamAsync runs it.
            await File.WriteAllTextAsync(upload.Path, JsonSerializer.Serialize(new { fields, files = upload.Parts }), cancellation);
            return upload;
        }
        catch { upload.Dispose(); throw; }
    }

    internal static async Task StreamAsync(HttpContext context, string cityRoot)
    {
        if (!AcceptUpload(context)) return;
        // Disposing after RunAsync removes the staged files even when the import fails.
        using var upload = await ReadUploadAsync(context);
        await using var manifest = File.OpenRead(upload.Path);
        await RunAsync(context, cityRoot, manifest, upload.ContentType);
    }

    internal static async Task ReadLabArchiveAsync(HttpContext context, string cityRoot, string file)
    {
        await using var input = File.OpenRead(file);
        await RunAsync(context, cityRoot, input, "lab-archive");
    }

    private static async Task RunAsync(HttpContext context, string cityRoot, Stream source, string inputType)
    {
        var cancellation = context.RequestAborted;
        // If the request is cancelled while waiting, the exception is raised before the try, so
        // Release is correctly skipped.
        await Capacity.WaitAsync(cancellation);
        try
        {
            // An environment variable overrides the bundled Node runtime path.
            var node = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE")
                ?? Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe");
            var child = new System.Diagnostics.ProcessStartInfo(node)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // This sets the heap in MiB to one third of available memory, clamped to 512–16384.
            // For example, 16 GiB gives 17,179,869,184 / 3,145,728 = 5461, 1 GiB gives 341 and is
            // raised to 512, and 64 GiB gives 21845 and is lowered to 16384.
            var heap = Math.Clamp(totalMemory / (3L * 1024 * 1024), 512, 16_384);
            child.ArgumentList.Add($"--max-old-space-size={heap}");
            child.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FileImportWorker.cjs"));
            child.ArgumentList.Add(cityRoot);
            child.ArgumentList.Add(inputType);
            // The worker also receives the request's own scheme and host as an origin URL.
            child.ArgumentList.Add(context.Request.Scheme + "://" + context.Request.Host);
            using var importer = System.Diagnostics.Process.Start(child) ?? throw new IOException("Could not start the file importer.");
            // Aborting the request kills the whole worker process tree. InvalidOperationException
            // is swallowed for a process that is already gone.
            using var _ = cancellation.Register(() => {
                try { if (!importer.HasExited) importer.Kill(entireProcessTree: true); } catch (InvalidOperationException) {}
            });
            // Disposing the stdin stream closes the pipe, which is how the worker sees the end of
            // its input.
            async Task WriteInputAsync() { using var input = importer.StandardInput.BaseStream; await source.CopyToAsync(input, cancellation); }
            // Stderr is drained concurrently so a full stderr pipe cannot stall the child while
            // stdout is being copied.
            var stderr = importer.StandardError.ReadToEndAsync();
            try {
            context.Response.ContentType = "application/x-ndjson; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            // Feeding input and relaying output run together, because the worker may emit lines
            // before it has read all of its input.
            await Task.WhenAll(
                WriteInputAsync(),
                importer.StandardOutput.BaseStream.CopyToAsync(context.Response.Body, cancellation));
            await importer.WaitForExitAsync(cancellation);
            // The response body may already be partly sent when this throws, and the stderr text
            // is included in the message.
            if (importer.ExitCode != 0) throw new InvalidDataException("File import failed: " + await stderr);
            }
            finally { try { if (!importer.HasExited) importer.Kill(entireProcessTree: true); } catch (InvalidOperationException) {} await importer.WaitForExitAsync(CancellationToken.None); await stderr; }
        }
        finally { Capacity.Release(); }
    }

    // Accepts only same-origin multipart uploads and lifts the request body size limit.
    private static bool AcceptUpload(HttpContext context)
    {
        // A missing Origin header gives an empty string that fails TryCreate, so a request must
        // carry an Origin whose scheme and authority match this server, plus a multipart content
        // type with parameters, or it gets 403.
        if (!Uri.TryCreate(context.Request.Headers.Origin.ToString(), UriKind.Absolute, out var origin) ||
            origin.Authority != context.Request.Host.Value ||
            origin.Scheme != context.Request.Scheme ||
            context.Request.ContentType?.StartsWith("multipart/form-data;", StringComparison.OrdinalIgnoreCase) != true)
        {
            context.Response.StatusCode = 403;
            return false;
        }
        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The limit is lifted only when the server still allows changing it; otherwise the
        // server's default limit stays in force.
        if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = null;
        return true;
    }

    private static async Task ExpireAsync(string token)
    {
        // Ten minutes after staging, an upload that has not been taken is deleted. A token already
        // removed by Take is left alone.
        await Task.Delay(TimeSpan.FromMinutes(10));
        if (Uploads.TryRemove(token, out var value)) value.Dispose();
    }
}
