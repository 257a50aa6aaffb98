/*
 * Loads every link's tail and head from SQLite into a set of directed pairs and adds the reverse
 * pair when a link's JSON marks it bidirectional. A link counts as one-way only when its own
 * direction is present and the reverse is not. Ids are compared as invariant-culture strings, so
 * numeric and text ids match.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
namespace BrasaRix.Desktop;

/// <summary>Stores each source direction once so mirroring does not require a synthetic JSON copy.</summary>
internal sealed class RoadDirectionPresence
{
    private readonly HashSet<(string Tail,string Head)> directions=new();
    internal static RoadDirectionPresence Read(SqliteConnection db,SqliteTransaction? transaction=null)
    {
        var result=new RoadDirectionPresence();
        // When the connection has a pending transaction, it must be passed here for the command to
        // run.
        using var command=db.CreateCommand();command.Transaction=transaction;
        command.CommandText="SELECT tail,head,json_extract(json,'$.properties.bidirectional') FROM links";
        using var r=command.ExecuteReader();
        while(r.Read())
        {
            if(r.IsDBNull(0)||r.IsDBNull(1))continue;
            string tail=Convert.ToString(r.GetValue(0),CultureInfo.InvariantCulture)!;
            string head=Convert.ToString(r.GetValue(1),CultureInfo.InvariantCulture)!;
            result.directions.Add((tail,head));
            // SQLite's json_extract turns JSON true into 1, so a bidirectional flag stored as true
            // is caught by this check.
            if(!r.IsDBNull(2)&&Convert.ToInt64(r.GetValue(2),CultureInfo.InvariantCulture)==1)
                result.directions.Add((head,tail));
        }
        return result;
    }
    /// <summary>Recognises an actual one-way link without allocating a candidate key.</summary>
    internal bool IsOneWay(object? tail,object? head)
    {
        if(tail is null or DBNull||head is null or DBNull)return false;
        string t=Convert.ToString(tail,CultureInfo.InvariantCulture)!,h=Convert.ToString(head,CultureInfo.InvariantCulture)!;
        // Self-loops and pairs stored in both directions are never one-way.
        return t!=h&&directions.Contains((t,h))&&!directions.Contains((h,t));
    }
}
