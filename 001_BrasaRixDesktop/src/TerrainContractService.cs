using System.IO;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// The band format of a terrain source: its geographic edges and its grid size in cells.
/// </summary>
internal sealed record TerrainBandFormat(double WestLongitude, double EastLongitude, double NorthLatitude, double SouthLatitude, int Width, int Height);

/// <summary>
/// One decoded terrain window, row-major from north-west. Elevations are fixed-point
/// millimetres; DtmObservations holds the number of DTM observations per cell (0 = no data).
/// </summary>
internal sealed record TerrainTile(int Width, int Height, int[] Elevations, byte[] DtmObservations);

internal static class TerrainTileLimits
{
    /// <summary>Upper bound of the bytes one tile may decode (4 elevation bytes plus 1 observation byte a cell).</summary>
    internal const long MaximumSourceDecodeBytes = 256L * 1024 * 1024;
}

/// <summary>
/// Reads the terrain SQLite layout: one terrain_bands row with the edges, the grid size, an
/// elevations blob (int32 little-endian) and an observations blob (one byte a cell).
/// </summary>
internal static class TerrainContractService
{
    internal static async Task<TerrainBandFormat> TerrainBands(SqliteConnection terrain)
    {
        await using var command = terrain.CreateCommand();
        command.CommandText = "SELECT west_longitude,east_longitude,north_latitude,south_latitude,width,height FROM terrain_bands LIMIT 1";
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidDataException("The terrain source has no band format.");
        var format = new TerrainBandFormat(reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2), reader.GetDouble(3), reader.GetInt32(4), reader.GetInt32(5));
        if (format.Width <= 0 || format.Height <= 0) throw new InvalidDataException("The terrain band format has an empty grid.");
        return format;
    }

    /// <summary>
    /// Companions are the files beside the terrain that share its name stem (for example
    /// dtm.prj or dtm.licence.txt beside dtm.sqlite); SQLite's own -wal/-shm/-journal files are not.
    /// </summary>
    internal static Task<string[]> ReadCompanions(string folder, string terrainPath)
    {
        var stem = Path.GetFileNameWithoutExtension(terrainPath) + ".";
        var name = Path.GetFileName(terrainPath);
        return Task.FromResult(Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>()
            .Where(file => file.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && !file.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal).ToArray());
    }
}
