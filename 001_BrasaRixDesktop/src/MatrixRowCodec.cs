/*
 * Encodes and checks one origin row of the matrix store as a flat byte array. Create writes the
 * header and leaves every cell unset. SetCell and ReadCell address destination d at byte 32 + 9·d.
 * Validate checks a whole row against the expected column count and counts the cells that are set.
 * SetCell takes the column count from the header, while ReadCell and Status trust the caller's
 * index and header.
 */
using System.Buffers.Binary;

namespace BrasaRix.Desktop;

/// <summary>Shape of a validated origin row: its column count and the number of set cells.</summary>
internal readonly record struct MatrixRowShape(int Columns, int Stored);

/// <summary>
/// Raw origin row of the matrix store: a 32-byte header (magic, codec version, column count, then
/// zeros) and 9 bytes a destination (status byte, then the little-endian binary64 value). Status 0
/// is an unset cell, 1 value, 2 zero, 3 missing, 4 unavailable; only value cells carry numbers.
/// </summary>
internal static class MatrixRowCodec
{
    internal const int HeaderBytes = 32;
    internal const int CellBytes = 9;
    internal const uint Magic = 0x57525842;
    internal const string Unset = "unset";

    internal readonly record struct RowCell(double? Value, string Status);

    internal static int Length(int columns)
    {
        // The bound keeps HeaderBytes + columns * CellBytes within Array.MaxLength, so the
        // multiplication cannot overflow an int. For example, 3 columns give 32 + 27 = 59 bytes.
        if (columns < 0 || columns > (Array.MaxLength - HeaderBytes) / CellBytes)
            throw new InvalidDataException("Matrix row column count is out of range.");
        return HeaderBytes + columns * CellBytes;
    }

    internal static byte[] Create(int columns)
    {
        var row = new byte[Length(columns)];
        BinaryPrimitives.WriteUInt32LittleEndian(row, Magic);
        // Codec version 1 goes at offset 4. Bytes 12 to 31 stay zero, which Validate requires.
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(8), columns);
        return row;
    }

    /// <summary>
    /// "unset" has no code here, so SetCell cannot write status 0; only a freshly created row holds
    /// unset cells.
    /// </summary>
    internal static byte StatusCode(string status) => status switch
    {
        "value" => 1, "zero" => 2, "missing" => 3, "unavailable" => 4,
        _ => throw new ArgumentException("Unknown matrix cell status: " + status)
    };

    internal static string StatusName(byte code) => code switch
    {
        0 => Unset, 1 => "value", 2 => "zero", 3 => "missing", 4 => "unavailable",
        _ => throw new InvalidDataException("Invalid matrix cell status.")
    };

    /// <summary>Writes one cell. Negative zero is stored as positive zero.</summary>
    internal static void SetCell(byte[] row, int destination, double? value, string status = "value")
    {
        int columns = Columns(row);
        // The unsigned compare rejects negative destinations and destinations at or past the
        // column count in one test.
        if ((uint)destination >= (uint)columns) throw new ArgumentOutOfRangeException(nameof(destination));
        byte code = StatusCode(status);
        double stored = 0;
        if (code == 1)
        {
            if (value is not { } number || !double.IsFinite(number))
                throw new ArgumentException("A value cell needs a finite number.");
            // -0.0 == 0 is true, so negative zero is stored with all-zero bits. Validate rejects
            // the negative-zero bit pattern.
            stored = number == 0 ? 0 : number;
        }
        else if (value is { } other && !(code == 2 && other == 0))
            throw new ArgumentException("Only value cells carry a number.");
        var span = row.AsSpan(HeaderBytes + destination * CellBytes, CellBytes);
        span[0] = code;
        BinaryPrimitives.WriteInt64LittleEndian(span[1..], BitConverter.DoubleToInt64Bits(stored));
    }

    internal static RowCell ReadCell(byte[] row, int destination)
    {
        // Out-of-range destinations fail only through span slicing, and status bytes above 4 fail
        // in StatusName.
        var span = row.AsSpan(HeaderBytes + destination * CellBytes, CellBytes);
        string status = StatusName(span[0]);
        double? value = span[0] switch
        {
            1 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(span[1..])),
            2 => 0d,
            _ => null
        };
        return new RowCell(value, status);
    }

    internal static byte Status(byte[] row, int destination) => row[HeaderBytes + destination * CellBytes];

    private static int Columns(byte[] row)
    {
        if (row.Length < HeaderBytes || BinaryPrimitives.ReadUInt32LittleEndian(row) != Magic)
            throw new InvalidDataException("Not a matrix row.");
        return BinaryPrimitives.ReadInt32LittleEndian(row.AsSpan(8));
    }

    /// <summary>Checks the header, every status and every number; throws on the first fault.</summary>
    internal static MatrixRowShape Validate(byte[] row, int columns)
    {
        if (row.Length != Length(columns) || BinaryPrimitives.ReadUInt32LittleEndian(row) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(row.AsSpan(4)) != 1 ||
            BinaryPrimitives.ReadInt32LittleEndian(row.AsSpan(8)) != columns ||
            row.AsSpan(12, HeaderBytes - 12).IndexOfAnyExcept((byte)0) >= 0)
            throw new InvalidDataException("Matrix row header is invalid.");
        int stored = 0;
        for (int destination = 0; destination < columns; destination++)
        {
            var span = row.AsSpan(HeaderBytes + destination * CellBytes, CellBytes);
            long bits = BinaryPrimitives.ReadInt64LittleEndian(span[1..]);
            if (span[0] > 4) throw new InvalidDataException("Matrix row status is invalid.");
            if (span[0] == 1)
            {
                // long.MinValue is the bit pattern of -0.0, which SetCell never writes for a value
                // cell.
                if (!double.IsFinite(BitConverter.Int64BitsToDouble(bits)) || bits == long.MinValue)
                    throw new InvalidDataException("Matrix row value is invalid.");
            }
            else if (bits != 0) throw new InvalidDataException("Matrix row holds bytes in a cell without a value.");
            // Zero, missing and unavailable cells count as stored along with value cells. For
            // example, statuses [0, 1, 3] give Stored 2.
            if (span[0] != 0) stored++;
        }
        return new MatrixRowShape(columns, stored);
    }
}
