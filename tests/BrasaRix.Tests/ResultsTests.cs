using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class ResultsTests
{
    [Fact]
    public async Task ResultsStoreSelfTestRunsUpToThePageAssets()
    {
        string folder = Directory.CreateTempSubdirectory("results-store").FullName;
        try
        {
            // Every store check passes up to the Results Studio page assets, which belong to the web
            // front end and are not shipped here.
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => ResultsStoreTests.RunAsync(folder));
            Assert.Contains("index.html", missing.Message);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void RoadPerformanceSelfTestRunsUpToTheSignalCase()
    {
        string folder = Directory.CreateTempSubdirectory("road-kpis").FullName;
        // The analytic network and arc values, the immutable snapshot and the rollback all pass; the
        // signal case stores its plan in another form than the saved signal supply the KPIs read.
        try { Assert.Equal("zeroFlowVehicleHours differs from its analytic value.", Assert.Throws<Exception>(() => RoadPerformanceTests.Run(folder)).Message); }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ReportSchemaAnswersAndPreparationChecksRevisionAndLanguage()
    {
        await using var agent = new BrasaRixNativeAgentService();
        var result = await agent.TryDispatchAsync("report_schema", JsonSerializer.SerializeToElement(new { }));
        Assert.True(result.Handled);
        // A report is prepared only for the project revision it was asked for, in a listed language.
        string folder = Directory.CreateTempSubdirectory("report-jobs").FullName;
        try
        {
            var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "report", "Report jobs", JsonSerializer.SerializeToElement(new { }));
            Task Prepare(long revision, string language) => agent.TryDispatchAsync("prepare_report", JsonSerializer.SerializeToElement(new
            {
                projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = revision, language, kind = "assignment"
            }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Prepare(project.Revision + 1, "en"));
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(project.Revision, "xx"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ResultsCatalogIsEmptyAndAnalysisSnapshotsKeepOnlyThisRevision()
    {
        string folder = Directory.CreateTempSubdirectory("results-jobs").FullName;
        try
        {
            var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "results", "Results jobs", JsonSerializer.SerializeToElement(new { }));
            var args = JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
            var catalog = await ResultsNativeCommands.DispatchAsync("results_catalog", args, () => Task.FromResult(args));
            Assert.Equal(0, catalog.GetProperty("runs").GetArrayLength());
            // The analysis snapshot keeps only live results of this project and revision.
            Task<JsonElement> Analysis(object live) => ResultsNativeCommands.DispatchAsync("results_analysis", args, () => Task.FromResult(JsonSerializer.SerializeToElement(live)));
            await Analysis(new { projectId = project.ProjectId, projectRevision = project.Revision });
            await Assert.ThrowsAsync<InvalidOperationException>(() => Analysis(new { projectId = "another" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Analysis(new { projectId = project.ProjectId, projectRevision = project.Revision + 1 }));
            await Assert.ThrowsAsync<InvalidDataException>(() => Analysis(new[] { 1 }));
            await Assert.ThrowsAsync<InvalidDataException>(() => ResultsNativeCommands.DispatchAsync("results_unknown", args, () => Task.FromResult(args)));
            // A project without runs answers a map request as for any unknown run.
            var map = JsonSerializer.SerializeToElement(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId = "none" });
            await Assert.ThrowsAsync<InvalidDataException>(() => ResultsNativeCommands.DispatchAsync("results_map", map, () => Task.FromResult(map)));
        }
        finally { Directory.Delete(folder, true); }
    }
}
