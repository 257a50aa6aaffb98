/*
 * Downloads a regional OSM PBF extract into a ".partial" file beside the destination and reports
 * progress after each chunk. When that file already has bytes and the server answers with a
 * matching byte range, the download resumes from where it stopped. Once the stream ends, the file
 * length is checked against the expected byte count and its MD5 against a ".md5" manifest fetched
 * from the same URL. Only a file that passes both checks is moved onto the destination, so an
 * existing destination is left untouched when any step throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private static async Task DownloadRegionalPbfAsync(string destination, string url, CancellationToken cancellationToken, IProgress<BrasaRixProjectWriteProgress> progress)
    {
        string partialPath = destination + ".partial";
        long existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;

        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("BrasaRix/1.0 (regional OSM project import)");
        if (existingLength > 0L)
        {
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        }

        using HttpResponseMessage response = await RegionalPbfClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Resume only on a 206 whose range starts exactly at the partial file's length. A 200 or a
        // different offset means the body starts at byte zero, so the partial file is recreated.
        bool resume = existingLength > 0L
            && response.StatusCode == HttpStatusCode.PartialContent
            && response.Content.Headers.ContentRange != null
            && response.Content.Headers.ContentRange.From == existingLength;
        if (!resume)
        {
            existingLength = 0L;
        }

        // Example: 400 bytes on disk and a 206 body of 600 bytes gives 1000. Without a
        // Content-Length header, only the bytes already on disk are counted.
        long expectedLength = existingLength + response.Content.Headers.ContentLength.GetValueOrDefault();

        await using (FileStream output = new FileStream(partialPath, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
        {
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                byte[] buffer = new byte[1048576];
                long written = existingLength;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;
                    progress?.Report(new BrasaRixProjectWriteProgress("pbf-download", "Downloading regional OSM extract", written, expectedLength, 0d));
                }

                await output.FlushAsync(cancellationToken);
            }
        }

        // A short file is kept so the next call can resume from its length.
        if (expectedLength > 0L && new FileInfo(partialPath).Length != expectedLength)
        {
            throw new InvalidDataException("The regional PBF download ended before the expected byte count.");
        }

        string manifest = await RegionalPbfClient.GetStringAsync(url + ".md5", cancellationToken);
        // The first whitespace-separated token of the manifest is taken as the hex digest.
        string expectedHash = manifest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (expectedHash == null || expectedHash.Length != 32 || !expectedHash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The regional PBF provider did not return a valid MD5 manifest.");
        }

        byte[] actualHash;
        await using (FileStream verify = new FileStream(partialPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
        {
            actualHash = await MD5.HashDataAsync(verify, cancellationToken);
        }

        if (!Convert.ToHexString(actualHash).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            // Deleting the file makes a retry start from zero instead of resuming from bytes that
            // failed the hash.
            File.Delete(partialPath);
            throw new InvalidDataException("Regional PBF checksum mismatch. The previous shared copy was preserved; retry the download.");
        }

        // The earlier destination copy is replaced only after both checks have passed.
        File.Move(partialPath, destination, overwrite: true);
    }
}
