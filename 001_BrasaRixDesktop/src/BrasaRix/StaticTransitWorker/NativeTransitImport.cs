using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.StaticTransitWorker;

/// <summary>
/// Builds the frequency network of one saved transit design version for one period: the
/// patterns with a positive frequency in the period, timed by the reviewed segment seconds (plus
/// the alighting seconds per segment), joined to zones by the reviewed access and to each other by
/// the reviewed walks. The version must belong to the expected project id and revision.
/// </summary>
public static class NativeTransitImport
{
    public static NativeTransitSnapshot Load(NativeTransitRequest request)
    {
        if (request.WaitingAssumption != "exponential")
            throw new InvalidDataException("Transit uses explicit exponential waiting.");
        string directory = Directory.Exists(request.ProjectPath) ? Path.GetFullPath(request.ProjectPath) : Path.GetDirectoryName(Path.GetFullPath(request.ProjectPath))!;
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "project.sqlite"), Mode = SqliteOpenMode.ReadOnly }.ToString());
        db.Open();
        string document;
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT v.document FROM ms_transit_design_versions v JOIN project_state s ON s.project_id=v.project_id AND s.revision=v.source_revision WHERE v.id=$id AND v.project_id=$p AND v.source_revision=$r";
            command.Parameters.AddWithValue("$id", request.VersionId);
            command.Parameters.AddWithValue("$p", request.ExpectedProjectId);
            command.Parameters.AddWithValue("$r", request.ExpectedRevision);
            document = command.ExecuteScalar() as string ?? throw new InvalidOperationException("The saved design must belong to this exact project and revision.");
        }
        using var parsed = JsonDocument.Parse(document);
        var plan = parsed.RootElement.GetProperty("plan");
        var period = plan.GetProperty("periods").EnumerateArray().SingleOrDefault(p => p.GetProperty("id").GetString() == request.PeriodId);
        if (period.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("Unknown transit service period.");
        var patterns = new List<FrequencyPattern_GPT>();
        foreach (var pattern in plan.GetProperty("patterns").EnumerateArray())
        {
            double perHour = pattern.GetProperty("frequencies").TryGetProperty(request.PeriodId, out var value) ? value.GetDouble() : 0;
            if (perHour <= 0) continue;
            string id = pattern.GetProperty("id").GetString()!;
            string[] stops = pattern.GetProperty("stopIds").EnumerateArray().Select(s => s.GetString()!).ToArray();
            var times = request.Times.SingleOrDefault(t => t.PatternId == id)
                ?? throw new InvalidDataException("Supply segment times for exactly the active transit patterns.");
            if (times.SegmentSeconds.Length != stops.Length - 1 || times.SegmentSeconds.Any(s => !double.IsFinite(s) || s <= 0))
                throw new InvalidDataException("Active patterns require one positive time per segment.");
            patterns.Add(new FrequencyPattern_GPT(id, stops, times.SegmentSeconds.Select(s => s + request.AlightSeconds).ToArray(), perHour));
        }
        if (patterns.Count == 0) throw new InvalidDataException("No transit pattern runs in this period.");
        string[] stopIds = patterns.SelectMany(p => p.Stops).Distinct(StringComparer.Ordinal).ToArray();
        var network = FrequencyGraph_GPT.Build_GPT(stopIds, patterns.ToArray(), request.Access, request.Walks, 0);
        static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        return new NativeTransitSnapshot("native-design", request.ExpectedProjectId, request.ExpectedRevision, request.VersionId, request.PeriodId,
            period.GetProperty("startMinute").GetInt32(), period.GetProperty("endMinute").GetInt32(), Hash(document),
            Hash(JsonSerializer.Serialize(request with { ProjectPath = directory })), network);
    }
}
