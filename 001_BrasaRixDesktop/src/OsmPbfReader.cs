/*
 * Reads an OpenStreetMap PBF file as a series of length-prefixed blocks, inflates each OSMData
 * blob, and parses it as a primitive block whose nodes, dense nodes, ways and relations are passed
 * to caller callbacks in file order. ReadBlocks handles the outer framing, and ReadPrimitiveBlock
 * gathers the block's string table, granularity and coordinate offsets before decoding its groups.
 * Every decode step uses the span-based ProtoReader cursor. Each element keeps tag and role
 * indexes into its own block's string table, and these are resolved to strings before the callback
 * runs. Malformed input stops the read with InvalidDataException, EndOfStreamException or
 * OverflowException rather than yielding partial elements.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrasaRix.Desktop;

internal static class OsmPbfReader
{
    /// <summary>
    /// Opens the file and joins ReadBlocks to ReadPrimitiveBlock, so every callback runs
    /// synchronously on the calling thread. A null onRelation makes relations be skipped.
    /// </summary>
    internal static void Read(
        string sourcePath,
        Action<OsmPbfWay> onWay,
        Action<OsmPbfNode> onNode,
        Func<long, bool> nodeFilter,
        Action<long, long> onProgress,
        CancellationToken cancellationToken,
        Action<OsmPbfRelation>? onRelation = null)
    {
        // A large buffer and the sequential-scan hint suit the single forward pass that ReadBlocks
        // makes over the file.
        using var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan);
        ReadBlocks(stream, data => ReadPrimitiveBlock(data, onWay, onNode, nodeFilter, cancellationToken, onRelation), onProgress, cancellationToken);
    }

    /// <summary>Hands the decompressed bytes of every OSMData block to onData, in file order.</summary>
    internal static void ReadBlocks(Stream stream, Action<byte[]> onData, Action<long, long>? onProgress, CancellationToken cancellationToken)
    {
        // The four-byte prefix buffer is allocated once on the stack and reused for every block.
        Span<byte> header = stackalloc byte[4];
        // The loop stops only at exactly the stream's end, so a truncated last block makes
        // ReadExactly throw instead of ending quietly.
        while (stream.Position < stream.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.ReadExactly(header);
            var headerSize = BinaryPrimitives.ReadInt32BigEndian(header);
            // The prefix is a big-endian byte count of the following blob header, and anything
            // outside 1 to 64 KiB is refused before allocating.
            if (headerSize <= 0 || headerSize > 64 * 1024)
                throw new InvalidDataException("Invalid OSM PBF block header size.");

            var headerData = GC.AllocateUninitializedArray<byte>(headerSize, pinned: false);
            stream.ReadExactly(headerData);
            var (blockType, dataSize) = ReadBlobHeader(headerData);
            // A missing size field leaves dataSize at 0, so a header without it is rejected here
            // as well.
            if (dataSize <= 0 || dataSize > 64 * 1024 * 1024)
                throw new InvalidDataException("Invalid OSM PBF block size.");

            var blobData = GC.AllocateUninitializedArray<byte>(dataSize, pinned: false);
            stream.ReadExactly(blobData);
            // Blobs of any other type are still read in full, because their bytes must be consumed
            // to reach the next prefix.
            if (blockType == "OSMData")
                onData(ReadBlob(blobData));
            // Progress is reported in bytes after each block, including blocks that were skipped.
            onProgress?.Invoke(stream.Position, stream.Length);
        }
    }

    /// <summary>
    /// Each packed value is a zigzag delta from the previous one, so deltas 10, 2, -5 give 10, 12,
    /// 7. Empty input gives an empty array, and a running sum that overflows throws.
    /// </summary>
    internal static long[] DecodeReferenceDeltas(byte[] packed)
    {
        var reader = new ProtoReader(packed);
        long current = 0;
        var refs = new List<long>();
        while (!reader.End)
        {
            current = checked(current + reader.ReadSInt64());
            refs.Add(current);
        }
        return refs.ToArray();
    }


    /// <summary>
    /// Reads field 1 as the block type and field 3 as the blob length. Every other field is skipped
    /// by wire type.
    /// </summary>
    private static (string Type, int DataSize) ReadBlobHeader(byte[] data)
    {
        var reader = new ProtoReader(data);
        string? type = null;
        var dataSize = 0;
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: type = System.Text.Encoding.UTF8.GetString(reader.ReadBytes()); break;
                // The checked cast makes a length above int.MaxValue throw rather than wrap to a
                // negative size.
                case 3: dataSize = checked((int)reader.ReadVarint()); break;
                default: reader.Skip(tag); break;
            }
        }
        return (type ?? throw new InvalidDataException("OSM PBF block type is missing."), dataSize);
    }

    /// <summary>
    /// Field 1 holds uncompressed bytes and field 3 holds zlib data, with field 2 as the declared
    /// inflated size. A blob that uses any other compression field reaches the exception below.
    /// </summary>
    private static byte[] ReadBlob(byte[] data)
    {
        var reader = new ProtoReader(data);
        byte[]? raw = null, compressed = null;
        var rawSize = 0;
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: raw = reader.ReadBytes().ToArray(); break;
                case 2: rawSize = checked((int)reader.ReadVarint()); break;
                case 3: compressed = reader.ReadBytes().ToArray(); break;
                default: reader.Skip(tag); break;
            }
        }
        // Raw data wins if a blob carries both forms.
        if (raw != null) return raw;
        if (compressed == null) throw new InvalidDataException("Unsupported OSM PBF blob compression.");

        using var source = new MemoryStream(compressed, writable: false);
        using var inflater = new ZLibStream(source, CompressionMode.Decompress);
        // When the inflated size is declared, the buffer is sized up front so it never has to
        // grow.
        using var destination = rawSize > 0 ? new MemoryStream(rawSize) : new MemoryStream();
        inflater.CopyTo(destination);
        // The size check runs only when a size was declared, and a declared size of 0 is treated
        // as absent.
        if (rawSize > 0 && destination.Length != rawSize)
            throw new InvalidDataException("OSM PBF blob decompressed to an unexpected size.");
        return destination.ToArray();
    }

    /// <summary>
    /// Field number of the first element of the block's first group: 1 or 2 for nodes, 3 ways,
    /// 4 relations, 5 changesets, 0 for a block without elements.
    /// </summary>
    internal static int FirstElementField(byte[] data)
    {
        var reader = new ProtoReader(data);
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            // Only field 2, the primitive groups, is examined. An empty group is passed over and
            // the search moves on to the next one.
            if (tag >> 3 != 2) { reader.Skip(tag); continue; }
            var group = new ProtoReader(reader.ReadBytes());
            if (!group.End) return (int)(group.ReadTag() >> 3);
        }
        return 0;
    }

    internal static void ReadPrimitiveBlock(byte[] data, Action<OsmPbfWay>? onWay, Action<OsmPbfNode>? onNode, Func<long, bool>? nodeFilter, CancellationToken cancellationToken, Action<OsmPbfRelation>? onRelation)
    {
        // Groups are recorded as ranges and decoded only after the whole block is read, because
        // the string table and coordinate settings may follow the groups in the byte stream.
        var reader = new ProtoReader(data);
        var strings = Array.Empty<string>();
        var groups = new List<(int Offset, int Length)>();
        // If the block omits field 17, a granularity of 100 applies, and Coordinate multiplies
        // each stored value by it.
        var granularity = 100;
        long latitudeOffset = 0, longitudeOffset = 0;
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: strings = ReadStringTable(reader.ReadBytes()); break;
                // A span cannot go into a List, so each group is kept as an offset and length into
                // data. This is valid because the reader covers the whole array.
                case 2: groups.Add(reader.ReadBytesRange()); break;
                case 17: granularity = checked((int)reader.ReadVarint()); break;
                // Casting the unsigned varint to long restores negative offsets that were written
                // as ten-byte two's-complement varints.
                case 19: latitudeOffset = (long)reader.ReadVarint(); break;
                case 20: longitudeOffset = (long)reader.ReadVarint(); break;
                default: reader.Skip(tag); break;
            }
        }

        foreach (var group in groups)
        {
            // Cancellation is checked per group here, as well as per block in ReadBlocks.
            cancellationToken.ThrowIfCancellationRequested();
            ReadPrimitiveGroup(data.AsSpan(group.Offset, group.Length), strings, granularity, latitudeOffset, longitudeOffset, onWay, onNode, nodeFilter, onRelation);
        }
    }

    private static string[] ReadStringTable(ReadOnlySpan<byte> data)
    {
        // Strings are kept in field order, because elements refer to them by index.
        var strings = new List<string>();
        var reader = new ProtoReader(data);
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            if (tag >> 3 == 1) strings.Add(System.Text.Encoding.UTF8.GetString(reader.ReadBytes()));
            else reader.Skip(tag);
        }
        return strings.ToArray();
    }

    /// <summary>
    /// The when guards send a kind with no callback to the default branch, where it is skipped
    /// without decoding. nodeFilter applies only to nodes.
    /// </summary>
    private static void ReadPrimitiveGroup(
        ReadOnlySpan<byte> data,
        string[] strings,
        int granularity,
        long latitudeOffset,
        long longitudeOffset,
        Action<OsmPbfWay>? onWay,
        Action<OsmPbfNode>? onNode,
        Func<long, bool>? nodeFilter,
        Action<OsmPbfRelation>? onRelation)
    {
        var reader = new ProtoReader(data);
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1 when onNode != null:
                {
                    var parsed = ReadNode(reader.ReadBytes(), strings, granularity, latitudeOffset, longitudeOffset);
                    // Comparing with false means a null filter accepts every node. A plain node is
                    // fully parsed before the filter sees its id.
                    if (nodeFilter?.Invoke(parsed.Id) == false) break;
                    onNode(parsed);
                    break;
                }
                case 2 when onNode != null: ReadDenseNodes(reader.ReadBytes(), strings, granularity, latitudeOffset, longitudeOffset, onNode, nodeFilter); break;
                case 3 when onWay != null: onWay(ReadWay(reader.ReadBytes(), strings)); break;
                case 4 when onRelation != null: onRelation(ReadRelation(reader.ReadBytes(), strings)); break;
                default: reader.Skip(tag); break;
            }
        }
    }

    /// <summary>
    /// Node references in field 8 stay as packed zigzag-delta bytes, concatenated if the field
    /// repeats, and DecodeReferenceDeltas can turn them into ids.
    /// </summary>
    private static OsmPbfWay ReadWay(ReadOnlySpan<byte> data, string[] strings)
    {
        var reader = new ProtoReader(data);
        long id = 0;
        var keys = Array.Empty<uint>();
        var values = Array.Empty<uint>();
        using var geometry = new MemoryStream();
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: id = (long)reader.ReadVarint(); break;
                case 2: keys = ReadPackedUInt32(reader.ReadBytes()); break;
                case 3: values = ReadPackedUInt32(reader.ReadBytes()); break;
                case 8:
                    var packed = reader.ReadBytes();
                    geometry.Write(packed);
                    break;
                default: reader.Skip(tag); break;
            }
        }
        return new OsmPbfWay(id, ReadTags(keys, values, strings), geometry.ToArray());
    }


    private static OsmPbfRelation ReadRelation(ReadOnlySpan<byte> data, string[] strings)
    {
        var reader = new ProtoReader(data);
        long id = 0;
        var keys = Array.Empty<uint>();
        var values = Array.Empty<uint>();
        var roleIds = Array.Empty<uint>();
        var types = Array.Empty<uint>();
        using var memberIds = new MemoryStream();
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: id = (long)reader.ReadVarint(); break;
                case 2: keys = ReadPackedUInt32(reader.ReadBytes()); break;
                case 3: values = ReadPackedUInt32(reader.ReadBytes()); break;
                case 8: roleIds = ReadPackedUInt32(reader.ReadBytes()); break;
                // Member ids are delta-encoded, so all chunks are joined before decoding to keep a
                // single running sum.
                case 9: memberIds.Write(reader.ReadBytes()); break;
                case 10: types = ReadPackedUInt32(reader.ReadBytes()); break;
                default: reader.Skip(tag); break;
            }
        }

        var referenceValues = DecodeReferenceDeltas(memberIds.ToArray());
        // Ids, roles and types are parallel arrays. A length mismatch would pair members with the
        // wrong role or type.
        if (referenceValues.Length != roleIds.Length || referenceValues.Length != types.Length)
            throw new InvalidDataException("OSM PBF relation member arrays have different lengths.");
        var members = new OsmPbfRelationMember[referenceValues.Length];
        for (var index = 0; index < referenceValues.Length; index++)
        {
            // Member types 0, 1 and 2 map to node, way and relation. Higher types and out-of-range
            // role indexes are rejected before the string lookup.
            if (roleIds[index] >= strings.Length || types[index] > 2)
                throw new InvalidDataException("OSM PBF relation role or member type is invalid.");
            members[index] = new OsmPbfRelationMember(referenceValues[index], types[index] switch { 0 => "node", 1 => "way", _ => "relation" }, strings[(int)roleIds[index]]);
        }
        return new OsmPbfRelation(id, ReadTags(keys, values, strings), members);
    }

    /// <summary>
    /// Unlike dense nodes, the id and coordinates here are absolute zigzag values, not deltas.
    /// </summary>
    private static OsmPbfNode ReadNode(ReadOnlySpan<byte> data, string[] strings, int granularity, long latitudeOffset, long longitudeOffset)
    {
        var reader = new ProtoReader(data);
        long id = 0, latitude = 0, longitude = 0;
        var keys = Array.Empty<uint>();
        var values = Array.Empty<uint>();
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: id = reader.ReadSInt64(); break;
                case 2: keys = ReadPackedUInt32(reader.ReadBytes()); break;
                case 3: values = ReadPackedUInt32(reader.ReadBytes()); break;
                case 8: latitude = reader.ReadSInt64(); break;
                case 9: longitude = reader.ReadSInt64(); break;
                default: reader.Skip(tag); break;
            }
        }
        // The node is built with longitude before latitude, and dense nodes follow the same order.
        return new OsmPbfNode(id, Coordinate(longitudeOffset, granularity, longitude), Coordinate(latitudeOffset, granularity, latitude), ReadTags(keys, values, strings));
    }

    /// <summary>
    /// Ids and coordinates are parallel delta arrays. Field 10 is one flat list of key and value
    /// string indexes, with each node's pairs ended by a 0.
    /// </summary>
    private static void ReadDenseNodes(
        ReadOnlySpan<byte> data,
        string[] strings,
        int granularity,
        long latitudeOffset,
        long longitudeOffset,
        Action<OsmPbfNode> onNode,
        Func<long, bool>? nodeFilter)
    {
        var reader = new ProtoReader(data);
        ReadOnlySpan<byte> ids = default, keysValues = default, latitudes = default, longitudes = default;
        while (!reader.End)
        {
            var tag = reader.ReadTag();
            switch (tag >> 3)
            {
                case 1: ids = reader.ReadBytes(); break;
                case 8: latitudes = reader.ReadBytes(); break;
                case 9: longitudes = reader.ReadBytes(); break;
                case 10: keysValues = reader.ReadBytes(); break;
                default: reader.Skip(tag); break;
            }
        }

        var idReader = new ProtoReader(ids);
        var latitudeReader = new ProtoReader(latitudes);
        var longitudeReader = new ProtoReader(longitudes);
        var tagReader = new ProtoReader(keysValues);

        long id = 0, latitude = 0, longitude = 0;
        while (!idReader.End)
        {
            // Running sums rebuild absolute values, so id deltas 100, 1, 1 give ids 100, 101, 102.
            // A coordinate array shorter than the id array makes ReadSInt64 throw.
            id = checked(id + idReader.ReadSInt64());
            latitude = checked(latitude + latitudeReader.ReadSInt64());
            longitude = checked(longitude + longitudeReader.ReadSInt64());
            // The tag stream is consumed even for nodes the filter rejects, so later nodes still
            // read their own tags.
            var includeTags = nodeFilter?.Invoke(id) != false;
            Dictionary<string, string>? tags = null;
            // When the block has no field 10, tagReader starts at End and each node gets
            // EmptyTags.
            while (!tagReader.End)
            {
                var keyValue = checked((int)tagReader.ReadVarint());
                // A 0 ends this node's pairs, so string index 0 can never serve as a key.
                if (keyValue == 0) break;
                var value = checked((int)tagReader.ReadVarint());
                if ((uint)keyValue >= (uint)strings.Length || (uint)value >= (uint)strings.Length)
                    throw new InvalidDataException("OSM PBF dense-node tag index is invalid.");
                if (includeTags)
                    (tags ??= new Dictionary<string, string>(StringComparer.Ordinal))[strings[keyValue]] = strings[value];
            }
            if (includeTags)
                onNode(new OsmPbfNode(
                    id,
                    Coordinate(longitudeOffset, granularity, longitude),
                    Coordinate(latitudeOffset, granularity, latitude),
                    tags ?? EmptyTags));
        }

        // Coordinates left over after the ids run out are caught here, while shorter arrays have
        // already thrown.
        if (!latitudeReader.End || !longitudeReader.End)
            throw new InvalidDataException("OSM PBF dense-node coordinate arrays have different lengths.");
    }

    private static uint[] ReadPackedUInt32(ReadOnlySpan<byte> data)
    {
        var values = new List<uint>();
        var reader = new ProtoReader(data);
        while (!reader.End) values.Add(checked((uint)reader.ReadVarint()));
        return values.ToArray();
    }

    /// <summary>
    /// Keys and values are parallel index arrays. A repeated key keeps its last value, and a
    /// tagless element shares EmptyTags instead of allocating.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadTags(uint[] keys, uint[] values, string[] strings)
    {
        if (keys.Length != values.Length)
            throw new InvalidDataException("OSM PBF tag arrays have different lengths.");
        if (keys.Length == 0) return EmptyTags;
        var result = new Dictionary<string, string>(keys.Length, StringComparer.Ordinal);
        for (var index = 0; index < keys.Length; index++)
        {
            if (keys[index] >= strings.Length || values[index] >= strings.Length)
                throw new InvalidDataException("OSM PBF tag index is invalid.");
            result[strings[(int)keys[index]]] = strings[(int)values[index]];
        }
        return result;
    }

    /// <summary>
    /// The result is offset plus granularity times the value, in nanodegrees, scaled to degrees.
    /// Offset 0, granularity 100 and value 515000000 give 51.5. The multiplication is done in
    /// double, so it cannot overflow a long.
    /// </summary>
    private static double Coordinate(long offset, int granularity, long value) =>
        (offset + granularity * (double)value) * 1e-9;

    private static readonly IReadOnlyDictionary<string, string> EmptyTags = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// A ref struct reader keeps a position over a span and cannot live on the heap, which is why
    /// groups are stored as ranges.
    /// </summary>
    private ref struct ProtoReader
    {
        private readonly ReadOnlySpan<byte> data;
        private int position;

        internal ProtoReader(ReadOnlySpan<byte> data)
        {
            this.data = data;
            position = 0;
        }

        /// <summary>
        /// End is true only at exactly the end of the span. ReadBytes and Skip throw before the
        /// position can pass it.
        /// </summary>
        internal bool End => position == data.Length;

        internal uint ReadTag() => checked((uint)ReadVarint());

        internal ulong ReadVarint()
        {
            ulong value = 0;
            // At most ten bytes are accepted, covering shifts 0 to 63, and an eleventh
            // continuation byte throws.
            for (var shift = 0; shift < 70; shift += 7)
            {
                if ((uint)position >= data.Length)
                    throw new EndOfStreamException("Unexpected end of protocol-buffer value.");
                var octet = data[position++];
                value |= (ulong)(octet & 0x7f) << shift;
                if ((octet & 0x80) == 0) return value;
            }
            throw new InvalidDataException("Protocol-buffer varint is too long.");
        }

        internal long ReadSInt64()
        {
            var value = ReadVarint();
            // Zigzag decoding maps 0, 1, 2, 3 to 0, -1, 1, -2.
            return (long)(value >> 1) ^ -(long)(value & 1);
        }

        internal ReadOnlySpan<byte> ReadBytes()
        {
            var length = checked((int)ReadVarint());
            // Comparing against data.Length minus length avoids the overflow that position plus
            // length could cause.
            if (length < 0 || position > data.Length - length)
                throw new EndOfStreamException("Invalid protocol-buffer length.");
            var result = data.Slice(position, length);
            position += length;
            return result;
        }

        /// <summary>
        /// The offset is relative to this reader's span, so it is meaningful only to the code
        /// holding that same span.
        /// </summary>
        internal (int Offset, int Length) ReadBytesRange()
        {
            var length = checked((int)ReadVarint());
            if (length < 0 || position > data.Length - length)
                throw new EndOfStreamException("Invalid protocol-buffer length.");
            var result = (position, length);
            position += length;
            return result;
        }

        internal void Skip(uint tag)
        {
            // Only wire types 0, 1, 2 and 5 can be skipped. Group wire types and unknown types
            // throw.
            switch (tag & 7)
            {
                case 0: ReadVarint(); break;
                case 1: position = checked(position + 8); break;
                case 2: ReadBytes(); break;
                case 5: position = checked(position + 4); break;
                default: throw new InvalidDataException("Unsupported protocol-buffer wire type.");
            }
            // Fixed-width skips move the position without a bounds check, so overruns are caught
            // afterwards.
            if (position > data.Length)
                throw new EndOfStreamException("Protocol-buffer field exceeds its message.");
        }
    }
}
