using System.Text.Json;
using BrasaRix.Desktop;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrasaRix.Tests;

public sealed class DemandTests
{
    private static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "brasarix-demand-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A bare project database holding only the identity the matrix store checks.</summary>
    private static string BareProject(long revision = 4)
    {
        var folder = Folder();
        using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "project.sqlite")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE project_state(singleton INTEGER PRIMARY KEY,project_id TEXT,revision INTEGER);" +
            "INSERT INTO project_state VALUES(1,'demand-test',$revision)";
        command.Parameters.AddWithValue("$revision", revision);
        command.ExecuteNonQuery();
        return folder;
    }

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void MatrixRowEnvelopeSelfTestPasses()
    {
        MatrixRowCodecTests.Run();
        Assert.True(MatrixRowEnvelopeTests.Run() > 0);
    }

    [Fact]
    public void NativeMatrixModelAdmissionSelfTestPasses() => NativeMatrixModelAdmissionTests.Run();

    [Fact]
    public async Task MatrixRunPublishesOnlyCompleteConservedOrigins()
    {
        var project = BareProject();
        var zones = Json(new[] { new { id = "a", name = "Alpha" }, new { id = "b", name = "Beta" } });
        var layers = Json(new[] { new { id = "trips", unit = "trips/day", expectedTotal = 5.0 } });
        await Assert.ThrowsAsync<InvalidOperationException>(() => MatrixStore.BeginAsync(project, 5, zones, layers));
        var run = await MatrixStore.BeginAsync(project, 4, zones, layers);
        await MatrixStore.AppendAsync(project, run, Json(new object[]
        {
            new { layerId = "trips", origin = 0, destination = 1, value = 5.0 },
            new { layerId = "trips", origin = 0, destination = -1, status = "complete" }
        }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MatrixStore.CompleteAsync(project, run));
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => MatrixStore.AppendAsync(project, run,
            Json(new[] { new { layerId = "trips", origin = 0, destination = 0, value = 1.0 } })));
        await MatrixStore.AppendAsync(project, run, Json(new[] { new object[] { "trips", 1, -1, null!, "complete" } }), default, "tuple-v1");
        Assert.Empty((await MatrixStore.CatalogAsync(project)).Runs);
        await Assert.ThrowsAsync<InvalidDataException>(() => MatrixStore.CompleteAsync(project, run,
            Json(new { matrix_totals = new { trips = 6.0 } })));
        var published = await MatrixStore.CompleteAsync(project, run);
        Assert.Equal(5, published.Layers[0].Total);
        var window = await MatrixStore.WindowAsync(project, run, "trips", 0, 2, 0, 2);
        Assert.Equal("zero", window.Cells[0].Status);
        Assert.Equal(5, window.RowMargins[0].Total);
        Assert.Equal(5, window.ColumnMargins[1].Total);
        Assert.True(await MatrixStore.ValidateAxesAsync(project, run, zones));
        Assert.False(await MatrixStore.ValidateAxesAsync(project, run, Json(new[] { new { id = "b" }, new { id = "a" } })));
    }

    [Fact]
    public async Task MatrixAppendRejectsWholeBlocksAndStaleRuns()
    {
        var project = BareProject();
        var zones = Json(new[] { new { id = "a" }, new { id = "b" } });
        var run = await MatrixStore.BeginAsync(project, 4, zones, Json(new[] { new { id = "time", kind = "skim" } }));
        // The second record is out of range, so the valid first one must not persist either.
        await Assert.ThrowsAsync<InvalidDataException>(() => MatrixStore.AppendAsync(project, run, Json(new[]
        {
            new { layerId = "time", origin = 0, destination = 0, value = 1.0 },
            new { layerId = "time", origin = 2, destination = 0, value = 1.0 }
        })));
        await MatrixStore.AppendAsync(project, run, Json(new[] { new { layerId = "time", origin = 0, destination = 0, value = 1.0 } }));
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(project, "project.sqlite")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE project_state SET revision=revision+1";
            command.ExecuteNonQuery();
        }
        await Assert.ThrowsAsync<InvalidOperationException>(() => MatrixStore.AppendAsync(project, run,
            Json(new[] { new { layerId = "time", origin = 1, destination = 0, value = 1.0 } })));
        await MatrixStore.AbortAsync(project, run);
        var missing = Path.Combine(Folder(), "absent");
        await Assert.ThrowsAsync<FileNotFoundException>(() => MatrixStore.CatalogAsync(missing));
        Assert.False(Directory.Exists(missing));
    }
    private sealed class EchoRuntime : IBehaviouralRuntimeRunner
    {
        public Task<JsonElement> RunSyntheticValidationAsync(string projectId, long projectRevision, CancellationToken cancellationToken) =>
            Task.FromResult(Json(new { ok = true, operation = "synthetic-conditional-logit-validation" }));
        public Task<JsonElement> RunCalibrationAsync(string projectId, long projectRevision, string operation, JsonElement evidence, string sourceFileSha256, CancellationToken cancellationToken) =>
            Task.FromResult(Json(new { contractVersion = "brasarix.behavioural.v1", operation, calibrationStatus = "rejected", sourceFormat = evidence.GetProperty("source").GetProperty("format").GetString() }));
        public Task<JsonElement> InspectTabularSourceAsync(string projectId, long projectRevision, JsonElement source, string sourceFileSha256, CancellationToken cancellationToken) =>
            Task.FromResult(source);
    }

    [Fact]
    public async Task BehaviouralCalibrationSavesAReportAndAReviewedMappingProfile()
    {
        var project = Folder();
        var guard = new BehaviouralProjectGuard("behavioural-test", 3, project);
        await using var service = new BehaviouralAnalysisService(new EchoRuntime());
        var evidence = new BehaviouralCalibrationEvidence(default, new string('c', 64), "sources/interviews.csv", Json(new { chosen = "mode" }));
        Assert.False(service.StartDemandModelCalibration(guard, evidence, "calibrate-mode-choice-interviews", TimeSpan.FromSeconds(2)).GetProperty("ok").GetBoolean());
        var started = service.StartDemandModelCalibration(guard, evidence, "calibrate-mode-choice-interviews", TimeSpan.FromSeconds(30));
        string jobId = started.GetProperty("jobId").GetString()!;
        JsonElement job;
        do { await Task.Delay(20); job = service.Get(jobId, guard); } while (job.GetProperty("status").GetString() == "running");
        Assert.Equal("completed", job.GetProperty("status").GetString());
        Assert.Equal("csv", job.GetProperty("result").GetProperty("sourceFormat").GetString());
        Assert.False(service.Get(jobId, guard with { Revision = 4 }).GetProperty("ok").GetBoolean());
        var reports = await BehaviouralAnalysisService.ListSavedCalibrationReportsAsync(guard, default);
        string relative = reports.GetProperty("reports")[0].GetProperty("relativePath").GetString()!;
        var read = await BehaviouralAnalysisService.ReadSavedCalibrationReportAsync(guard, relative, default);
        Assert.Equal("rejected", read.GetProperty("result").GetProperty("calibrationStatus").GetString());
        Assert.False((await BehaviouralAnalysisService.ReadSavedCalibrationReportAsync(guard, "../outside.json", default)).GetProperty("ok").GetBoolean());
        Assert.True((await service.SaveMappingProfileAsync(jobId, guard, "survey-2026", "Survey 2026", default)).GetProperty("ok").GetBoolean());
        var profile = await service.ReadMappingProfileAsync(guard, "survey-2026", "mode_choice", default);
        Assert.Equal("mode", profile.Mapping!.Value.GetProperty("chosen").GetString());
        Assert.NotNull((await service.ReadMappingProfileAsync(guard, "survey-2026", "gravity", default)).Error);
    }
    [Fact]
    public async Task BehaviouralRuntimeStandInRunsTheSyntheticValidationAndAModeChoiceFit()
    {
        Assert.True(BehaviouralRuntimeRunner.IsAvailable(AppContext.BaseDirectory));
        var runner = BehaviouralRuntimeRunner.LoadFromInstallation(AppContext.BaseDirectory);
        var synthetic = await runner.RunSyntheticValidationAsync("runtime-test", 2, default);
        Assert.Equal("completed", synthetic.GetProperty("calibrationStatus").GetString());
        var evidence = Json(new { observations = new[] { new { chosen = "car" }, new { chosen = "car" }, new { chosen = "bus" } } });
        var fit = await runner.RunCalibrationAsync("runtime-test", 2, "calibrate-mode-choice-interviews", evidence, new string('d', 64), default);
        Assert.Equal(Math.Log(0.5), fit.GetProperty("model").GetProperty("coefficients")[0].GetProperty("value").GetDouble(), 12);
    }
    [Fact]
    public async Task OdColumnSelectionSavesOnlyDistinctKnownColumns()
    {
        var file = Path.Combine(Folder(), "od-columns.json");
        Environment.SetEnvironmentVariable("BRASARIX_OD_COLUMNS_SETTINGS", file);
        var shown = await AssignmentOdPreferences.DispatchAsync(Json(new { action = "get" }));
        Assert.Contains("demand", shown.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        var saved = await AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "origin", "demand" } }));
        Assert.Equal(2, saved.GetProperty("columns").GetArrayLength());
        Assert.Contains("demand", File.ReadAllText(file));
        await Assert.ThrowsAsync<InvalidDataException>(() => AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "demand", "demand" } })));
        await Assert.ThrowsAsync<InvalidDataException>(() => AssignmentOdPreferences.DispatchAsync(Json(new { action = "save", columns = new[] { "secret" } })));
    }
    [Fact]
    public async Task NativeDemandRowsPackPerLayerAndPromoteTheRunToPackedStorage()
    {
        var project = BareProject();
        var run = await MatrixStore.BeginAsync(project, 4, Json(new[] { new { id = "a" }, new { id = "b" } }),
            Json(new[] { new { id = "total" }, new { id = "car" } }));
        var records = new[]
        {
            new BaseModelNumerics_GPT.DemandRecord_GPT(0, 1, 0, 6, BaseModelNumerics_GPT.DemandCellState_GPT.Value),
            new BaseModelNumerics_GPT.DemandRecord_GPT(0, 1, -1, 0, BaseModelNumerics_GPT.DemandCellState_GPT.Complete),
            new BaseModelNumerics_GPT.DemandRecord_GPT(1, 1, 1, 0, BaseModelNumerics_GPT.DemandCellState_GPT.Unavailable),
            new BaseModelNumerics_GPT.DemandRecord_GPT(1, 1, -1, 0, BaseModelNumerics_GPT.DemandCellState_GPT.Complete)
        };
        var rows = MatrixStore.PackNativeDemandOrigin(new BaseModelNumerics_GPT.DemandRow_GPT(0, 1, records), 2, 2, ["total", "car"]);
        Assert.Equal(["total", "car"], rows.Select(r => r.LayerId));
        Assert.Equal(6, MatrixRowCodec.ReadCell(rows[0].Payload, 0).Value);
        Assert.Throws<InvalidDataException>(() => MatrixStore.PackNativeDemandOrigin(
            new BaseModelNumerics_GPT.DemandRow_GPT(0, 1, records[..2]), 2, 2, ["total", "car"]));
        await MatrixStore.AppendNativeOriginsAsync(project, run, rows);
        await Assert.ThrowsAsync<InvalidOperationException>(() => MatrixStore.AppendNativeOriginsAsync(project, run, rows[..1]));
        var empty = MatrixRowCodec.Create(2);
        await MatrixStore.AppendNativeOriginsAsync(project, run, [new NativeDemandOrigin("total", 0, empty), new NativeDemandOrigin("car", 0, empty)]);
        var published = await MatrixStore.CompleteAsync(project, run);
        Assert.Equal(3, published.StorageVersion);
        Assert.Equal(6, published.Layers[0].Total);
        Assert.Equal(1, published.Layers[1].UnavailableCells);
    }
}
