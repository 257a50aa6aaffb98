/*
 * Maps 64-bit OSM node ids to coordinates, optional tag JSON and a usage code, using flat parallel
 * arrays with open addressing instead of per-node objects. RegisterReference adds ids and updates
 * usage first; SetCoordinates later fills coordinates only for ids already registered. Lookups and
 * enumeration report a node only once its coordinates are set. FindSlot and EnsureCapacity share
 * the power-of-two arrays, which grow before they pass 70% occupancy.
 */
namespace BrasaRix.Desktop;

internal readonly record struct OsmNodeData(
    double Longitude,
    double Latitude,
    string? TagsJson,
    byte Usage);

// Stores only the selected 64-bit OSM node identifiers, usage codes and the
// coordinates/tags required to build display geometry.
internal sealed class CompactOsmNodeIndex : IDisposable
{
    /// <summary>
    /// NaN marks a registered node whose coordinates have not arrived yet.
    /// </summary>
    private const double MissingCoordinate = double.NaN;
    /// <summary>
    /// Id 0 marks an empty slot, which is why ids of zero or below are rejected. The length must
    /// stay a power of two for the probe mask.
    /// </summary>
    private long[] ids = new long[1 << 20];
    private double[] longitudes = CreateMissingCoordinates(1 << 20);
    private double[] latitudes = CreateMissingCoordinates(1 << 20);
    private byte[] usages = new byte[1 << 20];
    /// <summary>
    /// Created only when the first tag string is stored, so nodes without tags cost no dictionary.
    /// </summary>
    private Dictionary<long, string>? tags;
    /// <summary>
    /// count counts registered ids and drives growth; availableCount counts those that have
    /// coordinates.
    /// </summary>
    private int count;
    private int availableCount;

    internal int AvailableCount => availableCount;

    /// <summary>
    /// Registers a node referenced by a way and updates its usage code.
    /// </summary>
    internal void RegisterReference(long id, bool endpoint)
    {
        if (id <= 0) return;

        var slot = FindSlot(id);
        if (ids[slot] == 0)
        {
            // Growth rebuilds the arrays, so the slot must be searched again afterwards.
            EnsureCapacity();
            slot = FindSlot(id);
            ids[slot] = id;
            longitudes[slot] = MissingCoordinate;
            latitudes[slot] = MissingCoordinate;
            count++;
        }

        // An endpoint always gets 2; otherwise usage rises by one per reference and is capped at
        // 2. For example, a node referenced twice as an interior node reaches 2, and one
        // referenced once stays at 1.
        usages[slot] = endpoint ? (byte)2 : (byte)Math.Min(2, usages[slot] + 1);
    }

    internal bool ContainsKey(long id)
        => id > 0 && ids[FindSlot(id)] == id;

    internal bool HasCoordinates(long id)
    {
        if (id <= 0) return false;
        var slot = FindSlot(id);
        return ids[slot] == id && !double.IsNaN(longitudes[slot]);
    }

    internal bool TryGet(long id, out OsmNodeData node)
    {
        if (!HasCoordinates(id))
        {
            node = default;
            return false;
        }

        node = Get(id);
        return true;
    }

    internal byte GetUsage(long id)
    {
        var slot = FindSlot(id);
        if (ids[slot] != id) throw new KeyNotFoundException("The requested OSM node is not referenced by a staged way.");
        return usages[slot];
    }

    internal OsmNodeData Get(long id)
    {
        var slot = FindSlot(id);
        if (ids[slot] != id || double.IsNaN(longitudes[slot]))
            throw new KeyNotFoundException("The requested OSM node has no staged coordinates.");

        return new(
            longitudes[slot],
            latitudes[slot],
            tags?.GetValueOrDefault(id),
            usages[slot]);
    }

    internal void SetCoordinates(long id, double longitude, double latitude, string? tagsJson)
    {
        var slot = FindSlot(id);
        if (ids[slot] != id) return;
        // Counts a node only the first time its coordinates change from NaN, so repeated calls do
        // not inflate AvailableCount.
        if (double.IsNaN(longitudes[slot])) availableCount++;
        longitudes[slot] = longitude;
        latitudes[slot] = latitude;
        // A null tagsJson leaves any tags stored earlier for that id unchanged.
        if (tagsJson != null) (tags ??= [])[id] = tagsJson;
    }

    /// <summary>
    /// Yields nodes in slot order, which follows the hash rather than the order of insertion.
    /// </summary>
    internal IEnumerable<(long Id, OsmNodeData Node)> EnumerateAvailable()
    {
        for (var slot = 0; slot < ids.Length; slot++)
        {
            var id = ids[slot];
            if (id != 0 && !double.IsNaN(longitudes[slot]))
                yield return (id, new(longitudes[slot], latitudes[slot], tags?.GetValueOrDefault(id), usages[slot]));
        }
    }

    public void Dispose()
    {
        ids = [];
        longitudes = [];
        latitudes = [];
        usages = [];
        tags?.Clear(); tags = null; count = availableCount = 0;
    }

    /// <summary>
    /// Uses linear probing from the mixed hash. Growth keeps at least 30% of slots empty, so the
    /// loop always reaches either the id or an empty slot.
    /// </summary>
    private int FindSlot(long id)
    {
        var mask = ids.Length - 1;
        var slot = (int)(Mix((ulong)id) & (uint)mask);
        while (true)
        {
            var candidate = ids[slot];
            if (candidate == 0 || candidate == id) return slot;
            slot = (slot + 1) & mask;
        }
    }

    private void EnsureCapacity()
    {
        // Grows when the next insert would pass 70% occupancy. With 1,048,576 slots, (count + 1) *
        // 10 <= 7,340,032 holds up to count 734,002, so inserting at count 734,003 doubles the
        // table.
        if ((count + 1) * 10L <= ids.Length * 7L) return;
        var oldIds = ids; var oldLongitudes = longitudes; var oldLatitudes = latitudes; var oldUsages = usages;
        // checked makes an overflowing capacity throw instead of wrapping around.
        var newCapacity = checked(oldIds.Length * 2);
        ids = new long[newCapacity]; longitudes = CreateMissingCoordinates(newCapacity); latitudes = CreateMissingCoordinates(newCapacity); usages = new byte[newCapacity];
        for (var slot = 0; slot < oldIds.Length; slot++)
        {
            if (oldIds[slot] == 0) continue;
            var mask = ids.Length - 1;
            var replacement = (int)(Mix((ulong)oldIds[slot]) & (uint)mask);
            while (ids[replacement] != 0) replacement = (replacement + 1) & mask;
            ids[replacement] = oldIds[slot]; longitudes[replacement] = oldLongitudes[slot]; latitudes[replacement] = oldLatitudes[slot]; usages[replacement] = oldUsages[slot];
        }
    }

    private static double[] CreateMissingCoordinates(int capacity)
    {
        var values = new double[capacity];
        Array.Fill(values, MissingCoordinate);
        return values;
    }

    /// <summary>
    /// Xor-shift and multiply rounds spread the bits of nearby ids across all the low bits that the
    /// mask keeps.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value ^= value >> 33; value *= 0xff51afd7ed558ccdUL;
        value ^= value >> 33; value *= 0xc4ceb9fe1a85ec53UL;
        return value ^ (value >> 33);
    }
}
