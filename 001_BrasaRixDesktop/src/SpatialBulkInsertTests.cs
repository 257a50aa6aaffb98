/*
 * Exercises spatial bulk insertion against project databases. RunAsync creates a fresh, uniquely
 * named directory and parses fixed seed and update JSON. It then awaits VerifyAsync once per
 * scenario, in sequence, with every scenario sharing that directory. Each helper opens its own
 * connection through BrasaRixProjectStore. SetKnownIdentitiesAsync pins identities and the
 * AUTOINCREMENT counter to known values, VerifyIdentitiesAsync checks whether they stayed put or
 * advanced, and ReadSpatialAsync renders the spatial tables as comparable text. Any failed
 * expectation throws through Require and ends the run.
 */
#pragma warning disable CA1416 // confined to Windows builds of the desktop-only executable.

using System.Data.Common;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static partial class SpatialBulkInsertTests
{
    internal static async Task RunAsync(string parentPath)
    {
        // The N format gives 32 hex digits without hyphens, so repeated runs under the same parent
        // never share a directory.
        string root = Path.Combine(parentPath, "spatial-bulk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using JsonDocument seed = JsonDocument.Parse(
            """
            {
              "nodes":[
                {"id":"a","geometry":{"type":"Point","coordinates":[12,41]}},
                {"id":"b","geometry":{"type":"Point","coordinates":[13,42]}},
                {"id":"no-geometry"}
              ],
              "zones":[{"id":"z","geometry":{"type":"Polygon","coordinates":[[[12,41],[13,41],[13,42],[12,41]]]}}]
            }
            """);
        using JsonDocument update = JsonDocument.Parse(
            """
            [
              {"id":"a","geometry":{"type":"Point","coordinates":[12.5,41.5]}},
              {"id":"b","geometry":{"type":"Point","coordinates":[13,42]}},
              {"id":"no-geometry"}
            ]
            """);
        // Scenarios run one after another, and the first exception stops the loop, so the pass
        // line is written only when all four complete.
        foreach (string scenario in new[] { "success", "second-statement-failure", "cancellation", "duplicate" })
            await VerifyAsync(root, scenario, seed.RootElement, update.RootElement);
        Console.WriteLine("Spatial bulk insert tests PASS: literal IDs, advanced AUTOINCREMENT, exact bounds, revisions, "
                          + "second-statement failure, cancellation and rollback.");
    }

    /// <summary>
    /// Rewrites each internal ID as prefix plus ordinal, so the node with ordinal 1 becomes
    /// nodes-1, and sets the spatial_entities sequence to 500. All of this happens in one
    /// transaction, so a failure before commit rolls every change back.
    /// </summary>
    private static async Task SetKnownIdentitiesAsync(string databasePath)
    {
        using SqliteConnection connection=BrasaRixProjectStore.OpenConnection(databasePath,SqliteOpenMode.ReadWrite);
        await connection.OpenAsync();
        using SqliteTransaction transaction=connection.BeginTransaction();
        foreach(string collection in new[]{"nodes","zones"}){
            using SqliteCommand command=connection.CreateCommand();
            command.Transaction=transaction;
            // spatial_entities must be rewritten first, because its subquery finds the ordinal by
            // matching the old internal_id in the collection table, which the second statement
            // then overwrites. Table names come only from the fixed array, while the values travel
            // as parameters.
            command.CommandText=$"""
                UPDATE spatial_entities SET internal_id=$prefix||(SELECT ordinal FROM {collection}
                                           WHERE {collection}.internal_id=spatial_entities.internal_id)
                 WHERE collection_name=$collection;
                UPDATE {collection} SET internal_id=$prefix||ordinal;
                """;
            command.Parameters.AddWithValue("$prefix",collection+"-");
            command.Parameters.AddWithValue("$collection",collection);
            await command.ExecuteNonQueryAsync();
        }
        using(SqliteCommand command=connection.CreateCommand()){
            command.Transaction=transaction;
            // Pinning seq to 500 gives a known baseline for counting the AUTOINCREMENT values that
            // later inserts consume.
            command.CommandText="UPDATE sqlite_sequence SET seq=500 WHERE name='spatial_entities';";
            await command.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    private static async Task VerifyIdentitiesAsync(string databasePath,bool committed)
    {
        using SqliteConnection connection=BrasaRixProjectStore.OpenConnection(databasePath,SqliteOpenMode.ReadOnly);
        await connection.OpenAsync();
        using SqliteCommand command=connection.CreateCommand();
        command.CommandText="PRAGMA integrity_check;";
        Require((string?)await command.ExecuteScalarAsync()=="ok","SQLite integrity failed.");
        command.CommandText="SELECT seq FROM sqlite_sequence WHERE name='spatial_entities';";
        // A committed run must have consumed exactly three sequence values (500 to 503), while a
        // rolled-back run must leave 500 untouched.
        Require(Convert.ToInt64(await command.ExecuteScalarAsync())==(committed?503L:500L),
                "AUTOINCREMENT sequence changed.");
        command.CommandText="SELECT internal_id,entity_revision FROM nodes ORDER BY ordinal;";
        using SqliteDataReader reader=await command.ExecuteReaderAsync();
        int expected=0;
        while(await reader.ReadAsync()){
            Require(reader.GetString(0)=="nodes-"+expected.ToString(),"Internal identity changed.");
            // Only the first node by ordinal expects revision 2 after a commit, which matches the
            // update data, where only the first node's coordinates differ from the seed.
            Require(reader.GetInt64(1)==(committed&&expected==0?2L:1L),"Entity revision changed.");
            expected++;
        }
        // The loop alone would pass on an empty table, so the row count is checked separately.
        Require(expected==3,"Entity count changed.");
    }

    private static async Task<string> ReadSpatialAsync(string databasePath)
    {
        using SqliteConnection connection=BrasaRixProjectStore.OpenConnection(databasePath,SqliteOpenMode.ReadOnly);
        await connection.OpenAsync();
        using SqliteCommand command=connection.CreateCommand();
        command.CommandText="""
            SELECT s.spatial_id,s.collection_name,s.internal_id,i.min_x,i.max_x,i.min_y,i.max_y
            FROM spatial_entities s JOIN spatial_index i ON i.spatial_id=s.spatial_id ORDER BY s.spatial_id;
            """;
        using SqliteDataReader reader=await command.ExecuteReaderAsync();
        // Each row becomes its fields joined by '|' and ended by a newline. The inner join leaves
        // out entities without an index row, NULL renders as empty text, and invariant culture
        // keeps a value like 12.5 stable for comparison.
        var text=new StringBuilder();
        while(await reader.ReadAsync()){
            for(int index=0;index<reader.FieldCount;index++){
                if(index>0) text.Append('|');
                text.Append(Convert.ToString(reader.GetValue(index),CultureInfo.InvariantCulture));
            }
            text.Append('\n');
        }
        return text.ToString();
    }

    private static void Require(bool condition,string message)
    {
        if(!condition) throw new InvalidOperationException(message);
    }
}
