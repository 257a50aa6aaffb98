/*
 * Installs one release update offer in two phases: it streams the package into a fresh temporary
 * staging folder while checking it against the manifest's byte count and SHA-256, then installs
 * it. A Codex offer is unpacked into a shared release folder named by its content id, and a
 * "current" file is switched to that id. Every other offer has its setup executable and payload
 * zip pulled out of the package, and the setup is run with an install flag. A non-zero exit is
 * turned into an exception. The staging folder is removed afterwards, and if cleanup fails only a
 * warning is traced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

/// <summary>Downloads, validates and installs one release package atomically.</summary>
internal static class StudioUpdateInstallation
{
    /// <summary>
    /// One client is shared by every download. Redirects are not followed, so a 3xx reply fails at
    /// EnsureSuccessStatusCode instead of fetching from another host.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false
    });

    internal static async Task InstallAsync(
        Uri downloads,
        StudioReleaseUpdates.Offer offer,
        string installation,
        string version,
        Action<long> progress,
        Action installing,
        CancellationToken token)
    {
        // Each call gets its own uniquely named staging folder, so concurrent or leftover installs
        // do not share files.
        string stage = Directory.CreateTempSubdirectory("brasarix-update-").FullName;
        try
        {
            string package = Path.Combine(stage, offer.Package.File);
            // Progress<long> is built here on the caller's thread so that reports made from the
            // thread-pool download are posted back to the caller's synchronization context.
            IProgress<long> downloaded = new Progress<long>(progress);
            await Task.Run(
                () => DownloadAsync(new(downloads, offer.Package.File), offer.Package,
                                    package, downloaded.Report, token));
            // This is the last point where the token is honoured. Extraction, the Codex install
            // and the setup process below are not given the token and run to completion.
            token.ThrowIfCancellationRequested();
            installing();
            // The Codex path returns early, but the finally block still deletes the staging
            // folder.
            if (offer.Component == StudioReleaseUpdates.Component.Codex)
            {
                await Task.Run(
                    () => InstallCodex(package, installation, version, offer.ContentId));
                return;
            }
            // A Torch offer selects the CUDA setup and bundle. Every other non-Codex component
            // uses the main setup.
            bool runtime = offer.Component == StudioReleaseUpdates.Component.Torch;
            string executable = runtime ? "BrasaRixCudaSetup.exe" : "BrasaRixSetup.exe";
            string bundle = runtime ? "BrasaRix.Cuda.zip" : "BrasaRix.Payload.zip";
            await Task.Run(() => ExtractSetup(package, stage, executable, bundle));
            ProcessStartInfo startup = new(Path.Combine(stage, executable))
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = stage, RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startup.ArgumentList.Add(runtime ? "--install-cuda" : "--install");
            using Process process = Process.Start(startup)
                ?? throw new IOException("BrasaRix setup did not start.");
            // Both pipes are drained at the same time as the wait, so the child cannot stall on a
            // full output buffer before it exits.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output;
            // The setup's stderr text becomes the exception message.
            if (process.ExitCode != 0) throw new IOException(await error);
            await error;
        }
        finally
        {
            try { await Task.Run(() => Directory.Delete(stage, true)); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("Could not remove update staging: {0}", exception.Message);
            }
        }
    }

    private static async Task DownloadAsync(
        Uri url,
        StudioReleaseUpdates.Package package,
        string path,
        Action<long> progress,
        CancellationToken token)
    {
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a two-hour ceiling on top of the caller's token. Whichever fires
        // first cancels the request and the read loop.
        deadline.CancelAfter(TimeSpan.FromHours(2));
        CancellationToken cancellation = deadline.Token;
        using HttpResponseMessage response = await Http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // The declared length is checked only when the server sends one. Without it, the loop and
        // the final check still enforce the manifest size.
        if (response.Content.Headers.ContentLength is long actual &&
            actual != package.Bytes)
        {
            throw new InvalidDataException(
                "The update download size differs from the release manifest.");
        }
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
        // CreateNew throws if the file already exists.
        await using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write,
                                          FileShare.None, 128 * 1024, useAsync: true);
        using IncrementalHash checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] block = new byte[128 * 1024];
        long total = 0;
        Stopwatch shown = Stopwatch.StartNew();
        int count;
        while ((count = await source.ReadAsync(block, cancellation)) != 0)
        {
            total += count;
            // Reading stops as soon as the running total passes the manifest size, so an oversized
            // stream is never fully written.
            if (total > package.Bytes)
            {
                throw new InvalidDataException("The update download exceeds the expected size.");
            }
            checksum.AppendData(block, 0, count);
            await file.WriteAsync(block.AsMemory(0, count), cancellation);
            // Progress is reported at most once every 150 ms, with the cumulative byte count.
            if (shown.ElapsedMilliseconds >= 150)
            {
                progress(total);
                shown.Restart();
            }
        }
        // Both the exact size and the SHA-256 must match. The hash is hex-encoded and compared
        // case-insensitively.
        if (total != package.Bytes ||
            !Convert.ToHexString(checksum.GetHashAndReset()).Equals(
                package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update download does not match its published checksum.");
        }
    }

    internal static void ExtractSetup(string package, string directory,
                                      string executable, string payload)
    {
        using ZipArchive archive = ZipFile.OpenRead(package);
        // Entries must sit in a folder named after the package file, e.g. "release.zip" gives
        // "release/BrasaRixSetup.exe".
        string root = Path.GetFileNameWithoutExtension(package);
        // The combined compressed size of the two entries may not exceed the downloaded archive
        // size. For a 100 MB package with a 30 MB compressed setup, the compressed payload may be
        // at most 70 MB.
        long outputBudget = new FileInfo(package).Length;
        foreach (string name in new[] { executable, payload })
        {
            string entryName = root + "/" + name;
            ZipArchiveEntry[] selected = archive.Entries
                .Where(entry => entry.FullName == entryName).ToArray();
            // Each name must match exactly one entry with a non-zero uncompressed length and a
            // compressed length within the remaining budget.
            if (selected.Length != 1 || selected[0].Length <= 0 ||
                selected[0].CompressedLength > outputBudget)
            {
                throw new InvalidDataException(
                    "The update bundle does not contain the expected setup and payload.");
            }
            outputBudget -= selected[0].CompressedLength;
            // This overload does not overwrite, so an existing file with that name makes
            // extraction throw.
            selected[0].ExtractToFile(Path.Combine(directory, name));
        }
    }

    internal static void InstallCodex(string package, string installation,
                                      string version, string contentId)
    {
        // The version and content id are validated before either is used to build paths.
        if (!StudioReleaseUpdates.TryVersion(version, out _) ||
            !StudioReleaseUpdates.IsHash(contentId, 64))
        {
            throw new InvalidDataException("Invalid Codex release identity.");
        }
        string releases = StudioCodexRuntime.SharedDirectory(installation, version);
        Directory.CreateDirectory(releases);
        // Releases are stored by content id, so an identical runtime already in place is reused
        // instead of being unpacked again.
        string release = Path.Combine(releases, contentId);
        // A random temporary folder and a sibling pointer file keep half-written output away from
        // the final names.
        string installing = Path.Combine(releases, ".install-" + Guid.NewGuid().ToString("N"));
        string pointer = installing + ".current";
        try
        {
            // An interrupted install after the atomic rename can leave a complete runtime behind.
            if (StudioCodexRuntime.ContentId(release) != contentId)
            {
                using ZipArchive archive = ZipFile.OpenRead(package);
                // An archive is rejected if it has more than 4096 entries, more than 4 GiB of
                // uncompressed data, or any entry name that contains a colon or a backslash.
                if (archive.Entries.Count > 4096 ||
                    archive.Entries.Sum(entry => entry.Length) > 4L * 1024 * 1024 * 1024 ||
                    archive.Entries.Any(
                        entry => entry.FullName.Contains(':') || entry.FullName.Contains('\\')))
                {
                    throw new InvalidDataException("Invalid Codex runtime archive.");
                }
                archive.ExtractToDirectory(installing);
                // The extracted tree must hash to the manifest content id before it is given its
                // final name.
                if (StudioCodexRuntime.ContentId(installing) != contentId)
                {
                    throw new InvalidDataException(
                        "The Codex runtime identity differs from the release manifest.");
                }
                // If the rename fails because a matching runtime already sits at the target, that
                // runtime is accepted.
                try { Directory.Move(installing, release); }
                catch (IOException) when (StudioCodexRuntime.ContentId(release) == contentId) { }
            }
            // The id is written to a temporary file and then moved over "current" with overwrite,
            // so "current" is replaced in one rename rather than being rewritten in place.
            File.WriteAllText(pointer, contentId);
            File.Move(pointer, Path.Combine(releases, "current"), overwrite: true);
        }
        finally
        {
            // The temporary folder remains only when the rename did not happen. The pointer
            // remains only when the final move did not happen.
            if (Directory.Exists(installing)) Directory.Delete(installing, true);
            if (File.Exists(pointer)) File.Delete(pointer);
        }
    }
}
