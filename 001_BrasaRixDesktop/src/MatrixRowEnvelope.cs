/*
 * Converts raw origin rows in the MatrixRowCodec layout to and from the packed form, and bounds
 * the lengths a stored payload may have. Encode validates the raw row and decides whether packing
 * is allowed and smaller. It then writes the status bits, the value doubles and, last, the header
 * with a hash of the body. Decode accepts a raw payload of exactly the raw length under versions 1
 * to 3, and a packed payload only under version 3. Before rebuilding a fresh raw row it checks
 * every header field, the padding, each status and the value count. Packed bodies may not hold a
 * zero value, so Encode keeps rows that contain one raw.
 */
using System.Buffers.Binary;

namespace BrasaRix.Desktop;

/// <summary>
/// Compact envelope of a raw origin row, used by storage version 3. Header: eight little-endian
/// words (magic, envelope version, columns, value count, status bytes, total length, body hash,
/// reserved zero); body: 3 status bits a cell, zero padding, then the binary64 of each value cell.
/// Rows that cannot be packed smaller, hold a value cell of zero, or exceed 4 MiB stay raw.
/// </summary>
internal static class MatrixRowEnvelope
{
    /// <summary>
    /// First little-endian word that IsPacked looks for, to tell a packed payload from a raw row.
    /// </summary>
    internal const uint Magic = 0x50525842;
    /// <summary>
    /// Raw rows longer than this are returned unchanged by Encode.
    /// </summary>
    private const int MaximumPackedSource = 4 * 1024 * 1024;

    /// <summary>
    /// Only the first word is examined here; Decode checks everything else.
    /// </summary>
    internal static bool IsPacked(byte[] payload) =>
        payload.Length >= MatrixRowCodec.HeaderBytes && BinaryPrimitives.ReadUInt32LittleEndian(payload) == Magic;

    /// <summary>
    /// Returns a packed copy when packing is allowed and smaller, else the raw array itself; either
    /// way Decode gives back an equal raw row.
    /// </summary>
    internal static byte[] Encode(byte[] raw, int columns, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The raw row is validated first, so a malformed row is never packed; cancellation is
        // checked here and again every 4096 columns.
        var shape = MatrixRowCodec.Validate(raw, columns);
        if (raw.Length > MaximumPackedSource) return raw;
        int values = 0;
        for (int destination = 0; destination < columns; destination++)
        {
            if ((destination & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (MatrixRowCodec.Status(raw, destination) != 1) continue;
            // Decode refuses zero in a packed body, so a single value cell equal to 0 or -0.0
            // keeps the whole row raw.
            if (MatrixRowCodec.ReadCell(raw, destination).Value == 0) return raw;
            values++;
        }
        // Three bits a column, rounded up to whole bytes; for example 5 columns take 15 bits and
        // so 2 bytes.
        int statusBytes = (int)((3L * columns + 7) / 8);
        long length = MatrixRowCodec.HeaderBytes + statusBytes + 8L * values;
        // Packing must save space; with 0 columns both forms are one header long, so the raw row
        // is kept.
        if (length >= raw.Length) return raw;
        var packed = new byte[length];
        // Value doubles follow the status bytes, in column order.
        int offset = MatrixRowCodec.HeaderBytes + statusBytes;
        for (int destination = 0; destination < columns; destination++)
        {
            byte status = MatrixRowCodec.Status(raw, destination);
            long bit = 3L * destination;
            // The 3 bits of column d start at bit 3d; column 2 starts at bit 6, so status 4 shifts
            // to 256 and spills into the next byte.
            int word = (status << (int)(bit & 7));
            packed[MatrixRowCodec.HeaderBytes + (int)(bit >> 3)] |= (byte)word;
            // Only shifts of 6 or 7 can carry bits past the first byte.
            if (word > 255) packed[MatrixRowCodec.HeaderBytes + (int)(bit >> 3) + 1] |= (byte)(word >> 8);
            if (status != 1) continue;
            // Values are written in the order their status bits appear, which is the order Decode
            // reads them in.
            BinaryPrimitives.WriteDoubleLittleEndian(packed.AsSpan(offset), MatrixRowCodec.ReadCell(raw, destination).Value!.Value);
            offset += 8;
        }
        // The header is written last because it hashes the finished body; the reserved word at
        // offset 28 stays zero from the new array.
        var header = packed.AsSpan(0, MatrixRowCodec.HeaderBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], columns);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], values);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], statusBytes);
        // The cast stays in range because length is already below the raw row's length.
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], (int)length);
        // The hash covers everything after the header: status bytes, padding and values.
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], Hash(packed.AsSpan(MatrixRowCodec.HeaderBytes)));
        _ = shape;
        return packed;
    }

    /// <summary>Returns the raw row; raw rows pass unchanged under storage versions 2 and 3.</summary>
    internal static byte[] Decode(byte[] payload, int columns, int storageVersion = 3, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Versions 1 and 2 accept only raw rows; version 3 also accepts packed ones.
        if (storageVersion is not (1 or 2 or 3)) throw new InvalidDataException("Unknown matrix storage version.");
        if (!IsPacked(payload))
        {
            // A raw payload must have exactly the raw length for these columns; its cells are not
            // checked here, which is what DecodeForValidation adds.
            if (payload.Length != MatrixRowCodec.Length(columns)) throw new InvalidDataException("Matrix row length is invalid.");
            return payload;
        }
        if (storageVersion != 3) throw new InvalidDataException("Packed rows need storage version 3.");
        var header = payload.AsSpan(0, MatrixRowCodec.HeaderBytes);
        int values = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        // The expected status size is recomputed from the caller's column count rather than taken
        // from the header.
        int statusBytes = (int)((3L * columns + 7) / 8);
        // Every header field must agree: version 1, and the caller's column count. The value count
        // must lie within 0 to columns, and the status size must match. The length must equal both
        // the payload length and what the value count implies. The body hash must match, and the
        // reserved word must be zero.
        if (BinaryPrimitives.ReadInt32LittleEndian(header[4..]) != 1 || BinaryPrimitives.ReadInt32LittleEndian(header[8..]) != columns ||
            values < 0 || values > columns || BinaryPrimitives.ReadInt32LittleEndian(header[16..]) != statusBytes ||
            (long)MatrixRowCodec.HeaderBytes + statusBytes + 8L * values != payload.Length ||
            BinaryPrimitives.ReadInt32LittleEndian(header[20..]) != payload.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(header[24..]) != Hash(payload.AsSpan(MatrixRowCodec.HeaderBytes)) ||
            BinaryPrimitives.ReadInt32LittleEndian(header[28..]) != 0)
            throw new InvalidDataException("Packed matrix row header is invalid.");
        long usedBits = 3L * columns;
        // Bits above 3 × columns in the last status byte must be zero, so each row has one packed
        // form; with 5 columns 15 bits are used and the top bit of byte 2 must be clear.
        if (usedBits % 8 != 0 && (payload[MatrixRowCodec.HeaderBytes + statusBytes - 1] >> (int)(usedBits % 8)) != 0)
            throw new InvalidDataException("Packed matrix row padding is not zero.");
        var raw = MatrixRowCodec.Create(columns);
        int offset = MatrixRowCodec.HeaderBytes + statusBytes, seen = 0;
        for (int destination = 0; destination < columns; destination++)
        {
            if ((destination & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            long bit = 3L * destination;
            int at = MatrixRowCodec.HeaderBytes + (int)(bit >> 3);
            // The following byte is read only while it lies inside the status area, so a status
            // near the end never reads into the values.
            int word = payload[at] | (at + 1 < MatrixRowCodec.HeaderBytes + statusBytes ? payload[at + 1] << 8 : 0);
            int status = (word >> (int)(bit & 7)) & 7;
            // Codes 5 to 7 never come from Encode and are refused; code 0 leaves the cell unset.
            if (status > 4) throw new InvalidDataException("Packed matrix row status is invalid.");
            if (status == 0) continue;
            if (status != 1) { MatrixRowCodec.SetCell(raw, destination, null, MatrixRowCodec.StatusName((byte)status)); continue; }
            // Stops before reading past the value area that the header's count reserved.
            if (++seen > values) throw new InvalidDataException("Packed matrix row holds too many values.");
            long bits = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset));
            double value = BitConverter.Int64BitsToDouble(bits);
            // Non-finite and zero values are refused, matching what Encode is willing to pack.
            if (!double.IsFinite(value) || value == 0) throw new InvalidDataException("Packed matrix row value is invalid.");
            MatrixRowCodec.SetCell(raw, destination, value);
            offset += 8;
        }
        // Fewer value statuses than the header's count is refused as well.
        if (seen != values) throw new InvalidDataException("Packed matrix row value count differs.");
        return raw;
    }

    /// <summary>
    /// Decode checks only the length of a raw payload; the extra Validate checks its cells too, and
    /// checks a decoded packed row once more.
    /// </summary>
    internal static byte[] DecodeForValidation(byte[] payload, int columns, int storageVersion, CancellationToken cancellationToken = default)
    {
        var raw = Decode(payload, columns, storageVersion, cancellationToken);
        MatrixRowCodec.Validate(raw, columns);
        return raw;
    }

    /// <summary>Refuses a stored payload length that no row of this axis and version can have.</summary>
    internal static void CheckStoredLength(long length, int columns, int storageVersion)
    {
        // Columns are capped so a raw row still fits in an array; unknown versions and negative
        // counts are refused.
        if (storageVersion is not (1 or 2 or 3) || columns < 0 || columns > (Array.MaxLength - MatrixRowCodec.HeaderBytes) / MatrixRowCodec.CellBytes)
            throw new InvalidDataException("Matrix row bound is invalid.");
        long raw = MatrixRowCodec.HeaderBytes + (long)columns * MatrixRowCodec.CellBytes;
        // The smallest version 3 payload is a packed row with no values, a header plus status
        // bytes; other versions store raw rows only. For 10 columns the status part is (30 + 7) /
        // 8 = 4 bytes.
        long smallest = storageVersion == 3 ? MatrixRowCodec.HeaderBytes + (3L * columns + 7) / 8 : raw;
        // Accepted lengths lie between that minimum and the raw length.
        if (length < Math.Min(smallest, raw) || length > raw) throw new InvalidDataException("Stored matrix row length is invalid.");
    }

    /// <summary>
    /// 32-bit FNV-1a over the body bytes; Decode uses it to detect a changed body.
    /// </summary>
    private static uint Hash(ReadOnlySpan<byte> body)
    {
        uint hash = 2166136261;
        foreach (byte b in body) hash = (hash ^ b) * 16777619;
        return hash;
    }
}
