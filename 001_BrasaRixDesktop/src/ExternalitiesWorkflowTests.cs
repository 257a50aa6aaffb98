/*
 * Acceptance check of the externalities workflow against a prepared project database, driven
 * entirely through the service dispatcher. It copies the 'acceptance' assignment run into an
 * 'acceptance-half' run with half the served rate and half of every arc flow, analyses both runs,
 * and then asks for their comparison, which must show a 50% emission drop. It then starts a third
 * job, cancels it, and checks that nothing was published for it. Any failed expectation throws, so
 * the first mismatch is what the caller sees. The collected results are saved to
 * workflow-acceptance.json in the project directory.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ExternalitiesWorkflowTests
{
    // Drives the real service: two signed dispersions, a difference map, a cancellation.
    internal static async Task RunAsync(BrasaRixProjectIdentity p, string geometryId, string templateId)
    {
        // All fixture rows share one execution revision; advance it so comparison records differ.
        using (var c = BrasaRixProjectStore.OpenConnection(p.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            c.Open();
            using var u = c.CreateCommand();
            // The UPDATE runs first, so the copied row takes source_revision 1. Travel times are
            // copied unchanged, which keeps speeds equal and lets the comparison expect exactly
            // half the emissions.
            u.CommandText = """
UPDATE ms_assignment_runs SET source_revision=1 WHERE run_id='acceptance';
INSERT INTO ms_assignment_runs SELECT 'acceptance-half',project_id,source_revision,period_start,period_end,period_hours,relative_gap,served_vehicle_rate/2,unserved_vehicle_rate,intrazonal_vehicle_rate,road_arcs,matrix_run_id FROM ms_assignment_runs WHERE run_id='acceptance';
INSERT INTO ms_assignment_arcs SELECT 'acceptance-half',link_ordinal,flow_vehicles_per_hour/2,travel_time_seconds FROM ms_assignment_arcs WHERE run_id='acceptance';
""";
            u.ExecuteNonQuery();
        }
        var dispatch = await ExternalitiesService.DispatchAsync("externalities_analysis_options", TerrainService.Json(new { projectRoot = p.ProjectDirectory }));
        // Exactly two assignments are expected: the fixture run and the halved copy just inserted.
        Check(dispatch.GetProperty("ready").GetBoolean() && dispatch.GetProperty("assignments").GetArrayLength() == 2, "Traffic workflow options unavailable.");
        // Starts one analysis and checks that a second start with identical arguments is refused
        // with InvalidOperationException while the first is running. It then polls every 100 ms
        // for up to 60 s until the state leaves "running" and requires "completed". Clone lets the
        // returned element outlive the parsed job document.
        async Task<JsonElement> RunAss(string assignment, string label)
        {
            var args = TerrainService.Json(new { projectRoot = p.ProjectDirectory, projectId = p.ProjectId,
                expectedRevision = p.Revision, geometryId, templateId, assignment, label });
            var start = await ExternalitiesService.DispatchAsync("start_externalities_analysis", args);
            var id = start.GetProperty("jobId").GetString()!;
            try {
                await ExternalitiesService.DispatchAsync("start_externalities_analysis", args);
                // A plain Exception is not caught by the InvalidOperationException handler below,
                // so an accepted duplicate start escapes and fails the test.
                throw new Exception("Concurrent workflow accepted.");
            } catch (InvalidOperationException) { }
            var until = DateTime.UtcNow.AddSeconds(60);
            JsonElement job;
            do {
                await Task.Delay(100);
                job = await ExternalitiesService.DispatchAsync("externalities_analysis_job",
                    TerrainService.Json(new { projectRoot = p.ProjectDirectory, jobId = id }));
                // The deadline is checked after each poll, so a timeout always throws, even if
                // that poll returned a finished state.
                if (DateTime.UtcNow > until) throw new TimeoutException("Environmental workflow timed out.");
            } while (job.GetProperty("state").GetString() == "running");
            Check(job.GetProperty("state").GetString() == "completed", job.GetRawText());
            var analysis = job.GetProperty("result");
            // The result must use the selected traffic period weighted by climate; any other time
            // basis fails with the given message.
            Check(analysis.GetProperty("analysisContext").GetProperty("resultTimeBasis").GetString() == "climate_weighted_selected_traffic_period", "Peak traffic was annualized.");
            return analysis.Clone();
        }
        var traffic = await RunAss("acceptance", "Riferimento");
        var reduced = await RunAss("acceptance-half", "Traffico ridotto");
        var compared = await ExternalitiesService.DispatchAsync("externalities_comparison_view", TerrainService.Json(new {
            projectRoot = p.ProjectDirectory, baseGeometryId = geometryId,
            baseAssignmentRunId = traffic.GetProperty("runId").GetString(), alteredGeometryId = geometryId,
            alteredAssignmentRunId = reduced.GetProperty("runId").GetString(), pollutantId = "emissions"
        }));
        // Only the first feature of the difference map is inspected.
        var delta = compared.GetProperty("features")[0].GetProperty("properties");
        // With equal speeds the altered emissions are half the base: (0.5 − 1) × 100 = −50,
        // accepted within 1e-7.
        Check(Math.Abs(delta.GetProperty("comparisonPercent").GetDouble() - -50) < 1e-7, "Traffic halving must halve emissions on equal speeds.");
        Check(delta.GetProperty("mapValue").GetDouble() < 0, "Reduced traffic must produce a negative emission difference.");
        // Third job on the full run, with no label, is cancelled straight away to exercise
        // cancellation.
        var started = await ExternalitiesService.DispatchAsync("start_externalities_analysis", TerrainService.Json(new { projectRoot = p.ProjectDirectory, projectId = p.ProjectId, expectedRevision = p.Revision, geometryId, templateId, assignment = "acceptance" }));
        var cancellationId = started.GetProperty("jobId").GetString()!;
        await ExternalitiesService.DispatchAsync("cancel_externalities_analysis", TerrainService.Json(new { projectRoot = p.ProjectDirectory, jobId = cancellationId }));
        // Shorter 15 s deadline with 50 ms polls, since a cancelled job should stop quickly.
        var until = DateTime.UtcNow.AddSeconds(15);
        JsonElement cancelled;
        do
        {
            await Task.Delay(50);
            cancelled = await ExternalitiesService.DispatchAsync("externalities_analysis_job", TerrainService.Json(new { projectRoot = p.ProjectDirectory, jobId = cancellationId }));
            if (DateTime.UtcNow > until) throw new TimeoutException("Cancellation timed out.");
        } while (cancelled.GetProperty("state").GetString() == "running");
        Check(cancelled.GetProperty("state").GetString() == "cancelled", cancelled.GetRawText());
        // A cancelled job must leave no manifest under
        // externalities/<geometry>/dispersion/<jobId>.
        Check(!File.Exists(Path.Combine(p.ProjectDirectory, "externalities", geometryId, "dispersion", cancellationId, "manifest.json")), "Cancelled analysis must not be published.");
        // Written only after every check has passed, so the file's presence means the whole
        // workflow passed.
        await File.WriteAllTextAsync(Path.Combine(p.ProjectDirectory, "workflow-acceptance.json"), JsonSerializer.Serialize(new { valid = true, fullTraffic = traffic, reducedTraffic = reduced, comparison = compared }));
    }

    /// <summary>
    /// Reports failures as InvalidOperationException with the given message, which is the raw job
    /// JSON where state checks fail.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
