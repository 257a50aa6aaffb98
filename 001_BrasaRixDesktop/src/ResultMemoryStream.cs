/*
 * Bytes are stored in a list of equal, fixed-size blocks, and every read or write splits the
 * position into a block index and an offset inside that block, copying at most up to the block's
 * end on each loop turn. Reserve appends zeroed blocks until the requested size is covered, so
 * Write and SetLength never index past the list. A view made by OpenRead shares the owner's block
 * list but has its own position and cannot write.
 */
namespace BrasaRix.Desktop;

/// <summary>
/// A growable in-memory result buffer kept in 1 MiB blocks, so results larger than one array (and
/// larger than 2 GiB) neither reallocate nor copy as they grow. OpenRead gives an independent
/// read-only view of the same bytes for concurrent readers.
/// </summary>
internal sealed class ResultMemoryStream : Stream
{
    private const int BlockBytes = 1 << 20;
    private readonly List<byte[]> blocks;
    private readonly bool writable;
    /// <summary>
    /// Set only in views; reads the owner's current length so a view can see how far the owner's
    /// data now reaches.
    /// </summary>
    private readonly Func<long>? sharedLength;
    private long length, position;
    private bool disposed;

    internal ResultMemoryStream() { blocks = []; writable = true; }

    private ResultMemoryStream(ResultMemoryStream owner)
    {
        blocks = owner.blocks; writable = false; length = owner.length; sharedLength = () => owner.length;
    }

    /// <summary>A read-only view from the start of the bytes written so far.</summary>
    internal ResultMemoryStream OpenRead() { ObjectDisposedException.ThrowIf(disposed, this); return new ResultMemoryStream(this); }

    public override bool CanRead => !disposed;
    public override bool CanSeek => !disposed;
    public override bool CanWrite => writable && !disposed;
    /// <summary>
    /// A view reports the smaller of the length captured at OpenRead and the owner's current
    /// length, so bytes the owner writes later stay outside the view.
    /// </summary>
    public override long Length { get { ObjectDisposedException.ThrowIf(disposed, this); return sharedLength is null ? length : Math.Min(length, sharedLength()); } }

    public override long Position
    {
        get => position;
        // Positions past the end are allowed; Read then returns 0 and Write fills the gap up to
        // the new position.
        set { ArgumentOutOfRangeException.ThrowIfNegative(value); position = value; }
    }

    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        ObjectDisposedException.ThrowIf(disposed, this);
        var available = Length - position;
        if (available <= 0) return 0;
        // The result fits in int because count does. Example: position 1,048,570 and count 10 copy
        // 6 bytes from block 0, then 4 from block 1.
        var total = (int)Math.Min(count, available);
        var done = 0;
        while (done < total)
        {
            var block = blocks[(int)(position / BlockBytes)];
            var within = (int)(position % BlockBytes);
            var chunk = Math.Min(total - done, BlockBytes - within);
            Buffer.BlockCopy(block, within, buffer, offset + done, chunk);
            done += chunk; position += chunk;
        }
        return done;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!writable) throw new NotSupportedException("This result view is read-only.");
        // Reserve runs before copying, so every block index reached in the loop already exists.
        Reserve(position + count);
        var done = 0;
        while (done < count)
        {
            var block = blocks[(int)(position / BlockBytes)];
            var within = (int)(position % BlockBytes);
            var chunk = Math.Min(count - done, BlockBytes - within);
            Buffer.BlockCopy(buffer, offset + done, block, within, chunk);
            done += chunk; position += chunk;
        }
        length = Math.Max(length, position);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        // SeekOrigin.End is measured from Length, so a view seeks relative to its own visible end.
        Position = origin switch { SeekOrigin.Begin => offset, SeekOrigin.Current => position + offset, _ => Length + offset };
        return position;
    }

    /// <summary>Shrinking forgets the tail; growing reads as zeros.</summary>
    public override void SetLength(long value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        if (!writable) throw new NotSupportedException("This result view is read-only.");
        // Shrinking can keep bytes of the last partial block, so the regrown range is cleared to
        // read as zeros.
        if (value > length) { Reserve(value); ClearRange(length, value); }
        else
        {
            // Rounds up to whole blocks: 0 keeps none, 1 keeps one, 1,048,577 keeps two.
            var keep = (int)((value + BlockBytes - 1) / BlockBytes);
            if (keep < blocks.Count) blocks.RemoveRange(keep, blocks.Count - keep);
        }
        length = value;
    }

    private void Reserve(long size)
    {
        while ((long)blocks.Count * BlockBytes < size) blocks.Add(new byte[BlockBytes]);
    }

    private void ClearRange(long from, long to)
    {
        for (var at = from; at < to;)
        {
            var within = (int)(at % BlockBytes);
            var chunk = (int)Math.Min(to - at, BlockBytes - within);
            Array.Clear(blocks[(int)(at / BlockBytes)], within, chunk);
            at += chunk;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the writable owner clears the shared list; disposing a view just marks that view
        // disposed.
        if (disposing && writable && !disposed) blocks.Clear();
        disposed = true;
        base.Dispose(disposing);
    }
}
