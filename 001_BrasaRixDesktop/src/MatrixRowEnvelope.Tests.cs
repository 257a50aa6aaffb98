/*
 * Exercises the row envelope encoder and decoder, throwing on the first failed expectation and
 * returning how many checks passed. Random rows of 1 to 257 cells are round-tripped first. A fixed
 * 11-cell row is then encoded, and its bytes are corrupted, truncated, extended or decoded with
 * wrong arguments, each of which must raise InvalidDataException. Cancellation, the length bound
 * and the large-row fallback are checked last.
 */
using System.Buffers.Binary;

namespace BrasaRix.Desktop;

internal static class MatrixRowEnvelopeTests
{
    internal static int Run()
    {
        var assertions = 0;
        void Check(bool condition, string name) { assertions++; if (!condition) throw new Exception(name); }
        // Counts a check only when InvalidDataException is thrown; any other exception escapes and
        // fails the run.
        void Reject(Action action, string name)
        {
            try { action(); }
            catch (InvalidDataException) { assertions++; return; }
            throw new Exception("Accepted malformed input: " + name);
        }
        void RejectCancel(Action action)
        {
            try { action(); }
            catch (OperationCanceledException) { assertions++; return; }
            throw new Exception("Cancellation was ignored");
        }
        // Besides the packed form, the unencoded row must decode unchanged when versions 2 and 3
        // are allowed, and encoding twice must give identical bytes.
        void RoundTrip(byte[] raw, int n, string name)
        {
            var encoded = MatrixRowEnvelope.Encode(raw, n);
            Check(raw.SequenceEqual(MatrixRowEnvelope.Decode(encoded, n)), name);
            Check(raw.SequenceEqual(MatrixRowEnvelope.Decode(raw, n, 2)), name + " legacy");
            Check(raw.SequenceEqual(MatrixRowEnvelope.Decode(raw, n, 3)), name + " mixed");
            Check(encoded.SequenceEqual(MatrixRowEnvelope.Encode(raw, n)), name + " deterministic");
        }
        // The fixed seed makes every run build the same rows.
        var random = new Random(19032);
        for (var n = 1; n <= 257; n++)
        {
            var raw = MatrixRowCodec.Create(n);
            for (var i = 0; i < n; i++)
            {
                // Choice 0 leaves the cell as Create made it, 1 stores a number and 2 to 4 store
                // no number with a status word.
                var choice = random.Next(5);
                if (choice == 1) MatrixRowCodec.SetCell(raw, i, random.Next(6) switch { 0 => double.Epsilon, 1 => -double.Epsilon, 2 => double.MaxValue, 3 => double.MinValue, 4 => 1.25, _ => -3.5 }, "value");
                else if (choice != 0) MatrixRowCodec.SetCell(raw, i, null, choice switch { 1 => "", 2 => "zero", 3 => "missing", _ => "unavailable" });
            }
            RoundTrip(raw, n, "random-" + n);
        }

        var basis = MatrixRowCodec.Create(11);
        MatrixRowCodec.SetCell(basis, 0, 1.25, "value");
        MatrixRowCodec.SetCell(basis, 3, null, "missing");
        var encoded = MatrixRowEnvelope.Encode(basis, 11);
        Check(MatrixRowEnvelope.IsPacked(encoded), "packing active");
        // Flipping bit 0x40 at each four-byte step of the first 32 bytes must make decoding fail.
        foreach (var offset in new[] { 0, 4, 8, 12, 16, 20, 24, 28 })
        {
            var corrupt = (byte[])encoded.Clone();
            corrupt[offset] ^= 0x40;
            Reject(() => MatrixRowEnvelope.Decode(corrupt, 11), "header " + offset);
        }
        // Every proper prefix, the empty one included, is checked.
        for (var offset = 0; offset < encoded.Length; offset++)
        {
            var truncated = encoded[..offset];
            Reject(() => MatrixRowEnvelope.Decode(truncated, 11), "truncate " + offset);
        }
        Reject(() => MatrixRowEnvelope.Decode([.. encoded, 0], 11), "trailing");
        Reject(() => MatrixRowEnvelope.Decode(encoded, 11, 2), "old version");
        Reject(() => MatrixRowEnvelope.Decode(encoded, 11, 4), "unknown run version");
        Reject(() => MatrixRowEnvelope.Decode(encoded, 12), "axis mismatch");
        // Sets the top bit of byte 36, which the decoder must reject.
        var padding = (byte[])encoded.Clone(); padding[36] |= 1 << 7;
        Reject(() => MatrixRowEnvelope.Decode(padding, 11), "padding");
        foreach (var status in new byte[] { 5, 6, 7 })
        {
            // Keeps the high five bits of byte 32 and writes status 5, 6 or 7 into the low three.
            var corrupt = (byte[])encoded.Clone(); corrupt[32] = (byte)((corrupt[32] & ~7) | status);
            Reject(() => MatrixRowEnvelope.Decode(corrupt, 11), "status");
        }
        // Zero, negative zero, positive infinity and NaN written at bytes 37 to 44 must all be
        // refused.
        foreach (var bits in new[] { 0L, long.MinValue, 0x7FF0000000000000L, 0x7FF8000000000000L })
        {
            var corrupt = (byte[])encoded.Clone();
            BinaryPrimitives.WriteInt64LittleEndian(corrupt.AsSpan(37, 8), bits);
            Reject(() => MatrixRowEnvelope.Decode(corrupt, 11), "numeric bits");
        }
        var invalidRaw = (byte[])basis.Clone(); invalidRaw[51] = 1;
        Reject(() => MatrixRowEnvelope.Encode(invalidRaw, 11), "nonnumeric bytes");
        var cancelled = new CancellationToken(true);
        RejectCancel(() => MatrixRowEnvelope.Encode(basis, 11, cancelled));
        RejectCancel(() => MatrixRowEnvelope.Decode(encoded, 11, cancellationToken: cancelled));
        Reject(() => MatrixRowEnvelope.CheckStoredLength(40, int.MaxValue, 3), "allocation bound");
        var large = MatrixRowCodec.Create(466034);
        // Reference equality requires Encode to return the input array itself; (466034 - 32) / 9
        // gives 51778 cells.
        Check(large == MatrixRowEnvelope.Encode(large, (large.Length - 32) / 9), "large raw fallback");
        return assertions;
    }
}
