/*
 * Checks that two trigram FTS5 indexes over the same lowercased corpus return the same match
 * counts as plain ordinal substring search. The corpus mixes accented and non-Latin scripts,
 * emoji, quotes, FTS operator words and a long string. full_search keeps full detail and is
 * queried with BuildFtsPhrase. compact_search stores no positions or sizes, so its trigram
 * candidates are filtered with instr. Any difference in counts throws.
 */
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class CompactStoreSearchTests
{
    internal static void Run()
    {
        // The corpus is lowercased here, so the expected counts can be computed with a plain
        // ordinal Contains against the lowercased query.
        var texts = new[]
        {
            "Città Straße ΑΘΉΝΑ İSTANBUL", "AB😀é\"_ %[]- *+ OR NOT NEAR", "abc | bcd", "abcd", "Café é test",
            "東京大阪道路 🚌🚲🚶 rete", "\"\"\" abc\"def", new string('a', 180) + "unique ending", "spaces   and\ttabs"
        }.Select(text => text.ToLowerInvariant()).ToArray();
        using var connection = BrasaRixProjectStore.OpenConnection(":memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        // Both indexes take their text from the content table, so they stay empty until the
        // rebuild commands below run.
        command.CommandText = @"CREATE TABLE content(search_text TEXT);
CREATE VIRTUAL TABLE full_search USING fts5(search_text,content='content',tokenize='trigram');
CREATE VIRTUAL TABLE compact_search USING fts5(search_text,content='content',tokenize='trigram',detail=none,columnsize=0);";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO content VALUES($text);";
        // The parameter is added once with a placeholder value and reused for each insert by
        // changing only its value.
        command.Parameters.AddWithValue("$text", "");
        foreach (var text in texts) { command.Parameters[0].Value = text; command.ExecuteNonQuery(); }
        command.Parameters.Clear(); command.CommandText = "INSERT INTO full_search(full_search) VALUES('rebuild'); INSERT INTO compact_search(compact_search) VALUES('rebuild');";
        command.ExecuteNonQuery();
        // Compare every 3-, 4- and 7-rune window of the corpus with the original literal substring results.
        var queries = new HashSet<string>(StringComparer.Ordinal) { "abcd", "not present", "CITTÀ", new string('a', 180) + "unique ending" };
        foreach (var text in texts)
        {
            var runes = text.EnumerateRunes().ToArray();
            // Windows are cut by runes, so emoji and other surrogate pairs are never split. For
            // example, "abcd" yields "abc", "abcd" and "bcd".
            for (var start = 0; start < runes.Length - 2; start++)
                foreach (var length in new[] { 3, 4, 7 })
                    if (start + length <= runes.Length) queries.Add(string.Concat(runes.Skip(start).Take(length).Select(rune => rune.ToString())));
        }
        foreach (var query in queries)
        {
            var lower = query.ToLowerInvariant();
            var expected = texts.Count(text => text.Contains(lower, StringComparison.Ordinal));
            command.Parameters.Clear();
            command.CommandText = "SELECT count(*) FROM content WHERE rowid IN (SELECT rowid FROM full_search WHERE full_search MATCH $match);";
            command.Parameters.AddWithValue("$match", BrasaRixProjectStore.BuildFtsPhrase(query));
            if (Convert.ToInt64(command.ExecuteScalar()) != expected)
                throw new InvalidOperationException($"Full-detail phrase search changed literal substring results for '{query}'.");
            command.Parameters.Clear();
            // detail=none keeps no positions, so the trigram match only narrows the candidates,
            // and instr keeps rows that contain the exact lowercased text.
            command.CommandText = "SELECT count(*) FROM content WHERE rowid IN (SELECT rowid FROM compact_search WHERE compact_search MATCH $match) AND instr(search_text,$text)>0;";
            command.Parameters.AddWithValue("$match", BrasaRixProjectStore.BuildTrigramCandidates(query));
            command.Parameters.AddWithValue("$text", lower);
            if (Convert.ToInt64(command.ExecuteScalar()) != expected)
                throw new InvalidOperationException($"Compact candidate search changed literal substring results for '{query}'.");
        }
        Console.WriteLine($"Full/compact search parity: {queries.Count} Unicode/punctuation/long-string queries");
    }
}
