/*
 * Rebuilds one JSON document from text sent in numbered, checksummed chunks, then parses it as a
 * whole. Append takes chunks in order from sequence 0, buffers their strict UTF-8 bytes in memory
 * and advances NextSequence. ReadCompleted confirms the chunk count and byte total the sender
 * reports, then parses the buffer. Each check runs before any write, so a rejected chunk leaves
 * the buffer and the sequence unchanged. ProjectPath and ExpectedRevision are stored here only for
 * callers to read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed class WorkspaceMetadataTransfer : IDisposable
{
    /// <summary>
    /// Chunk limit of 786,432 bytes and total limit of 67,108,864 bytes, both counted after UTF-8
    /// encoding.
    /// </summary>
    internal const int MaximumChunkBytes = 768 * 1024;
    internal const int MaximumTotalBytes = 64 * 1024 * 1024;
    internal string ProjectPath { get; }
    internal long ExpectedRevision { get; }
    internal int NextSequence { get; private set; }
    internal long TotalBytes => stream.Length;
    private readonly MemoryStream stream = new();

    internal WorkspaceMetadataTransfer(string projectPath, long expectedRevision)
    {
        ProjectPath = projectPath;
        ExpectedRevision = expectedRevision;
    }
    internal object Append(int sequence, string text, string sha256)
    {
        // The encoder throws on invalid characters such as lone surrogates instead of substituting
        // them, so a checksum is never matched against altered bytes.
        var bytes = new UTF8Encoding(false, true).GetBytes(text);
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Every chunk must be the next in sequence, hold 1 to 786,432 bytes, keep the total within
        // 64 MiB, and match the lowercase hex SHA-256 exactly. For example, an 800,000-byte chunk
        // fails even with a correct sequence and hash.
        if (sequence != NextSequence || bytes.Length > MaximumChunkBytes || bytes.Length == 0 ||
            stream.Length + bytes.Length > MaximumTotalBytes || !string.Equals(actual, sha256, StringComparison.Ordinal))
            throw new InvalidDataException("Workspace metadata chunk sequence, size or checksum is invalid.");
        stream.Write(bytes);
        NextSequence++;
        return new { accepted = true, sequence, nextSequence = NextSequence, bytes = bytes.Length, totalBytes = stream.Length, sha256 = actual };
    }
    internal JsonDocument ReadCompleted(int chunks, long totalBytes)
    {
        // A zero chunk count is refused, so an empty transfer never reaches the parser.
        if (chunks != NextSequence || totalBytes != stream.Length || chunks == 0)
            throw new InvalidDataException("Workspace metadata transfer is incomplete.");
        // Writing leaves the position at the end, so the buffer is rewound before parsing.
        stream.Position = 0;
        return JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 128 });
    }
    public void Dispose() => stream.Dispose();
}
