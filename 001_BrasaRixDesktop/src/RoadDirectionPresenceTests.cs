/*
 * Builds an in-memory links table covering a pair stored in both directions, a single direction, a
 * JSON bidirectional flag, a self-loop and a null tail, then checks the one-way result for each
 * case.
 */
namespace BrasaRix.Desktop;

/// <summary>Checks complete-supply direction inference from the source environment's two storage forms.</summary>
internal static class RoadDirectionPresenceTests
{
    internal static void Run()
    {
        static void Check(bool condition){if(!condition)throw new InvalidOperationException("Road direction-presence regression.");}
        using var db=new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        db.Open();
        using(var command=db.CreateCommand())
        {
            command.CommandText=
                "CREATE TABLE links(tail TEXT,head TEXT,json TEXT);\n"+
                "INSERT INTO links VALUES('a','b','{}'),('b','a','{}'),\n"+
                "  ('c','d','{}'),('e','f','{\"properties\":{\"bidirectional\":true}}'),\n"+
                "  ('x','x','{}'),(NULL,'z','{}');";
            command.ExecuteNonQuery();
        }
        var presence=RoadDirectionPresence.Read(db);
        Check(!presence.IsOneWay("a","b"));
        Check(!presence.IsOneWay("b","a"));
        // Only c→d is stored, so c→d is one-way and its reverse, which is absent, is not.
        Check(presence.IsOneWay("c","d"));
        Check(!presence.IsOneWay("d","c"));
        // The bidirectional flag adds f→e, so e→f has its reverse and is not one-way.
        Check(!presence.IsOneWay("e","f"));
        Check(!presence.IsOneWay("x","x"));
        // The row with a null tail is skipped on read, and a null argument returns false before
        // any lookup.
        Check(!presence.IsOneWay(null,"z"));
        Check(!presence.IsOneWay("missing","z"));
        Console.WriteLine("Passed 8 complete-supply one-way classification checks.");
    }
}
