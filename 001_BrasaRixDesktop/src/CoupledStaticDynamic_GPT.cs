/*
 * Builds a dynamic-subnetwork plan from a static source, then runs a fixed-point loop against an
 * external assignment worker process. Each round sends the current cut costs to the worker as one
 * JSON line, reads back one line holding flows and an updated plan, simulates that plan to get new
 * per-ordinal costs, and records residuals. Run expects a plan shaped like Plan's output and, on
 * return, overwrites it in place with the worker's last plan. After the loop the worker gets a
 * stop message, the last plan is simulated once more to an archive, and its summary is annotated
 * with coupling metadata and history.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.SimulationMonitoring;

namespace BrasaRix.Desktop;

/// <summary>Fixed-point static–dynamic coupling: a static MSA worker supplies the subnetwork plan while the dynamic simulation feeds back period-averaged cut costs.</summary>
internal static class CoupledStaticDynamic_GPT
{
    internal static JsonObject Plan(WithinDayStaticSource.Source source, int[] members, double start, double end)
    {
        // Duplicate members collapse here, so a link is kept once when its sourceOrdinal is listed
        // at least once.
        var selected = members.ToHashSet();
        var links = source.Input["network"]!["links"]!.AsArray().Where(l => selected.Contains(l!["sourceOrdinal"]!.GetValue<int>())).Select(l => l!.DeepClone()).ToArray();
        // Only nodes that are an endpoint of a kept link survive into the plan.
        var nodes = links.SelectMany(l => new[] { l!["tail"]!.ToString(), l!["head"]!.ToString() }).ToHashSet();
        // sourceOrdinals is sorted ascending but keeps duplicates, so members [7,3,7] is stored as
        // [3,7,7].
        var plan = new JsonObject { ["network"] = new JsonObject { ["links"] = new JsonArray(links), ["nodes"] = new JsonArray(source.Input["network"]!["nodes"]!.AsArray().Where(n => nodes.Contains(n!["id"]!.ToString())).Select(n => n!.DeepClone()).ToArray()) },
            ["sourceOrdinals"] = JsonSerializer.SerializeToNode(members.Order()), ["visits"] = new JsonArray(), ["startSeconds"] = start, ["endSeconds"] = end, ["periodSeconds"] = source.PeriodSeconds,
            ["sourceStaticRunId"] = source.Id, ["sourceKey"] = source.Key, ["startTimeSeconds"] = source.OriginSeconds, ["coupledStaticDynamic"] = true, ["initialization"] = "Full-network MSA with period-averaged GLTM cut costs." };
        WithinDayDemandComponents.CopySource(plan, source);
        return plan;
    }

    internal static async Task<JsonObject> Run(BrasaRixProjectIdentity project, WithinDayStaticSource.Source source, JsonObject plan, string directory, CancellationToken token)
    {
        // The request file is written into the caller's directory, replacing any earlier one, and
        // its path is the worker's second argument.
        string requestPath = Path.Combine(directory, "coupled-request.json");
        File.WriteAllText(requestPath, new JsonObject
        {
            ["projectPath"] = project.ProjectDirectory, ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision,
            ["sourceStaticRunId"] = plan["sourceStaticRunId"]!.DeepClone(), ["plan"] = plan.DeepClone()
        }.ToJsonString());
        // A non-blank environment value replaces the bundled worker path and is resolved against
        // the current directory when relative.
        string? configured = Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER");
        var psi = new ProcessStartInfo(string.IsNullOrWhiteSpace(configured) ? Path.Combine(AppContext.BaseDirectory, "AssignmentWorker", "BrasaRix.AssignmentWorker.exe") : Path.GetFullPath(configured))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = project.ProjectDirectory };
        psi.ArgumentList.Add("--coupled-static-msa"); psi.ArgumentList.Add(requestPath);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Coupled assignment worker did not start.");
        // Standard error is read concurrently from the start so a full error pipe cannot stall the
        // worker while this loop waits on standard output.
        var active = SimulationActivity.Current; var stderr = active is null ? process.StandardError.ReadToEndAsync() : active.DrainAsync(process.StandardError, 65536);
        // cost starts as an empty object, so the worker's first input line is "{}".
        var history = new JsonArray(); JsonObject? cost = new JsonObject(), flow = null, lastPlan = null; Dictionary<int, double>? previous = null; double maximumDelta = double.PositiveInfinity; bool converged = false;
        Stopwatch wall = Stopwatch.StartNew(); long peak = 0;
        try
        {
            // The limit is read from the plan on each pass and defaults to 100 rounds.
            for (int iteration = 1; iteration <= (plan["couplingMaximumIterations"]?.GetValue<int>() ?? 100); iteration++)
            {
                token.ThrowIfCancellationRequested();
                SimulationActivity.Current?.Update(new SimulationProgressSample("assignment", iteration));
                await process.StandardInput.WriteLineAsync(cost!.ToJsonString());
                await process.StandardInput.FlushAsync(token);
                // A null line means the worker closed its output; awaiting stderr then collects
                // its error text for the exception.
                string line = await process.StandardOutput.ReadLineAsync(token) ?? throw new InvalidDataException("Coupled assignment worker stopped. " + await stderr);
                // The evaluation flag marks intermediate simulations and is removed before the
                // final archived run.
                flow = JsonNode.Parse(line)!.AsObject(); lastPlan = flow["plan"]!.DeepClone().AsObject(); lastPlan["couplingEvaluationOnly"] = true;
                cost = (await Task.Run(() => WithinDaySubnetworkSimulation.Run(lastPlan!, token), token)).AsObject();
                var costs = cost["costs"]!.AsArray().ToDictionary(c => c!["ordinal"]!.GetValue<int>(), c => c!["seconds"]!.GetValue<double>());
                // Relative change per ordinal, with the old value floored at 1: 50 to 51 gives
                // 0.02, while 0.5 to 0.6 gives 0.1. Every ordinal must also appear in the previous
                // round, or the lookup throws.
                maximumDelta = previous is null ? double.PositiveInfinity : costs.Max(c => Math.Abs(c.Value - previous[c.Key]) / Math.Max(1.0, previous[c.Key]));
                previous = costs;
                // peak is the largest combined private memory of the worker and this process seen
                // at any round.
                process.Refresh(); peak = Math.Max(peak, process.PrivateMemorySize64 + Process.GetCurrentProcess().PrivateMemorySize64);
                double gap = flow["relativeGap"]?.GetValue<double>() ?? 1, residual = flow["flowResidual"]!.GetValue<double>();
                // Both residuals are divided by total demand floored at 1, so a demand of zero
                // divides by 1.
                double physical = cost["physicalResidual"]!.GetValue<double>() / Math.Max(1, cost["totalDemand"]!.GetValue<double>());
                double remaining = cost["remainingVolume"]!.GetValue<double>() / Math.Max(1, cost["totalDemand"]!.GetValue<double>());
                // costResidual is null in the first round, when no earlier costs exist to compare.
                history.Add(new JsonObject { ["iteration"] = iteration, ["alpha"] = flow["alpha"]!.DeepClone(), ["relativeGap"] = gap, ["flowResidual"] = residual, ["aonFlowResidual"] = flow["aonFlowResidual"]?.DeepClone(), ["costResidual"] = double.IsFinite(maximumDelta) ? maximumDelta : null, ["physicalResidual"] = physical, ["remainingFraction"] = remaining, ["seconds"] = wall.Elapsed.TotalSeconds, ["privateMemoryBytes"] = peak });
                SimulationActivity.Current?.Update(new SimulationProgressSample("assignment", iteration, RelativeGap: gap));
                // Convergence needs all five thresholds met at once and at least one earlier cost
                // set to compare against.
                if (iteration > 1 && gap <= .0001 && residual <= .001 && maximumDelta <= .001 && physical <= .000001 && remaining <= .000001) { converged = true; break; }
            }
            // The stop message lets the worker exit on its own; a nonzero exit code is raised with
            // its error text.
            await process.StandardInput.WriteLineAsync("{\"stop\":true}"); await process.StandardInput.FlushAsync(token);
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0) throw new InvalidDataException(await stderr);
            lastPlan!.Remove("couplingEvaluationOnly"); var result = await Task.Run(() => WithinDaySubnetworkSimulation.RunToArchive(lastPlan!, token, project.ProjectDirectory, Path.Combine(directory, "native-curves.bin")), token);
            var summary = result["summary"]!.AsObject(); summary["coupledStaticDynamic"] = true; summary["equilibriumMethod"] = "MSA static–dynamic"; summary["calculationMethod"] = "coupled-msa";
            summary["converged"] = converged; summary["status"] = converged ? "CoupledMsaConverged" : "CoupledMsaIterationLimit"; summary["physicalLoadingOnly"] = false;
            summary["routingSource"] = "full-network-msa"; summary["routingMethod"] = "msa"; summary["equilibriumAdapter"] = "static-gltm-cut-feedback"; summary["relativeGap"] = flow!["relativeGap"]?.DeepClone();
            summary["convergenceHistory"] = history; summary["couplingCostConvention"] = "period-average cut residence time with source-queue delay; static exterior costs"; summary["couplingSeconds"] = wall.Elapsed.TotalSeconds; summary["couplingPeakPrivateBytes"] = peak;
            result["coupledStaticFlows"] = flow!["staticFlows"]!.DeepClone(); summary["odAttribution"] = new JsonObject { ["method"] = "not-retained-for-coupled-prototype" }; result["coupledCutCosts"] = cost["costs"]!.DeepClone();
            // The caller's plan object is cleared and refilled with deep copies, so references to
            // it now see the worker's final plan.
            plan.Clear(); foreach (var item in lastPlan!) plan[item.Key] = item.Value?.DeepClone(); plan["coupledStaticDynamic"] = true; return result;
        }
        finally { if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); } }
    }
}
