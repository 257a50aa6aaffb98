/*
 * Drives MatrixRowCodec through a four-column row. It stores a value, a negative zero and an
 * unavailable cell, then checks the stored count and the cells read back. It then expects refusals
 * for NaN, for a value marked missing, for a wrong column count and for a corrupted cell byte.
 */
namespace BrasaRix.Desktop;

/// <summary>Raw origin row codec checks: cell round trip, canonical zero and refused rows.</summary>
internal static class MatrixRowCodecTests
{
    internal static void Run()
    {
        var row = MatrixRowCodec.Create(4);
        MatrixRowCodec.SetCell(row, 0, 2.5);
        // Negative zero with an explicit value status; it must read back with every bit of the
        // double clear.
        MatrixRowCodec.SetCell(row, 1, -0.0, "value");
        MatrixRowCodec.SetCell(row, 2, null, "unavailable");
        Check(MatrixRowCodec.Validate(row, 4) == new MatrixRowShape(4, 3), "Stored cells are counted.");
        Check(MatrixRowCodec.ReadCell(row, 0) == new MatrixRowCodec.RowCell(2.5, "value") &&
            BitConverter.DoubleToInt64Bits(MatrixRowCodec.ReadCell(row, 1).Value!.Value) == 0 &&
            MatrixRowCodec.ReadCell(row, 2).Value == null && MatrixRowCodec.ReadCell(row, 3).Status == MatrixRowCodec.Unset,
            "Cells read back with canonical zero.");
        Reject(() => MatrixRowCodec.SetCell(row, 3, double.NaN));
        Reject(() => MatrixRowCodec.SetCell(row, 3, 1, "missing"));
        Reject(() => MatrixRowCodec.Validate(row, 5));
        // A copy with one byte overwritten at the offset where cell 3, an unset cell, begins;
        // Validate must refuse the row.
        var broken = (byte[])row.Clone(); broken[MatrixRowCodec.HeaderBytes + 3 * MatrixRowCodec.CellBytes] = 9;
        Reject(() => MatrixRowCodec.Validate(broken, 4));
    }

    private static void Check(bool passed, string message) { if (!passed) throw new InvalidOperationException(message); }

    /// <summary>
    /// Passes only when the action throws ArgumentException or InvalidDataException; any other
    /// exception propagates, and a call that succeeds throws.
    /// </summary>
    private static void Reject(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException) { return; }
        throw new InvalidOperationException("The invalid matrix row was accepted.");
    }
}
