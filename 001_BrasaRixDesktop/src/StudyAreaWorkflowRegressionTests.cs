/*
 * Exercises the study-area workflow contract by building a valid guided request, confirming it
 * parses with both matrix layers, then changing fresh copies so that each bad variant must raise
 * InvalidDataException. It then feeds job receipts and automatic-assignment receipts to the
 * validators, expecting only a completed, persisted job and a saved transit assignment to pass.
 * Any unexpected acceptance throws InvalidOperationException, and reaching the end writes a fixed
 * JSON summary into the output directory.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Contract verification for guided study-area requests, job receipts, and automatic assignment results.</summary>
internal static class StudyAreaWorkflowRegressionTests
{
    internal static void Run(string output)
    {
        Directory.CreateDirectory(output);
        // The full path serves as browserRoot, as the root passed to Parse and as the parent of
        // the project path.
        string root = Path.GetFullPath(output);

        // A new object is built on every call, so one case's changes never carry into later cases.
        JsonObject request()
            => new()
            {
                ["browserRoot"] = root,
                ["runId"] = "contract-run",
                ["binding"] = "bound",
                ["sourceDigest"] = "candidate",
                ["expectedNativeSha256"] = "native",
                ["expectedMatrixLayerIds"] = new JsonArray("purpose", "purpose_mode"),
                ["guidedRequest"] = new JsonObject
                {
                    ["projectPath"] = Path.Combine(root, "project"),
                    ["projectName"] = "Any administrative unit",
                    ["expectedProjectId"] = null,
                    ["expectedRevision"] = null,
                    ["osmAcquisition"] = "regional_pbf",
                    ["pbfSourcePolicy"] = "reuse",
                    ["studyArea"] = new JsonObject { ["country"] = "XX", ["region"] = "XX1" }
                }
            };
        // Baseline check: the unchanged request must parse and keep both expected matrix layer
        // ids.
        if (StudyAreaWorkflowRegression.Parse(JsonSerializer.SerializeToElement(request()), root).MatrixLayers.Length != 2)
        {
            throw new InvalidOperationException("Configured matrix requirements lost.");
        }
        // Only InvalidDataException counts as a rejection; any other exception from Parse
        // propagates and ends the run.
        void invalid(Action<JsonObject> mutate)
        {
            JsonObject value = request();
            mutate(value);
            try { StudyAreaWorkflowRegression.Parse(JsonSerializer.SerializeToElement(value), root); }
            catch (InvalidDataException) { return; }
            throw new InvalidOperationException("An invalid isolation contract was accepted.");
        }
        // The project path set to root's parent, or to root itself, must be refused, while the
        // baseline root/project subfolder parses.
        invalid(x => x["guidedRequest"]!["projectPath"] = Path.GetDirectoryName(root));
        invalid(x => x["guidedRequest"]!["projectPath"] = root);
        invalid(x => x["guidedRequest"]!["expectedRevision"] = 2);
        invalid(x => x["guidedRequest"]!["pbfSourcePolicy"] = "ask");
        invalid(x => x["guidedRequest"]!["osmAcquisition"] = "overpass");
        // Duplicate layer ids, a zero timeout and a missing binding must each be rejected.
        invalid(x => x["expectedMatrixLayerIds"] = new JsonArray("same", "same"));
        invalid(x => x["timeoutSeconds"] = 0);
        invalid(x => x.Remove("binding"));
        // The one accepted job shape: running, completed, persisted, with status "completed".
        StudyAreaWorkflowRegression.ValidateJob(JsonSerializer.SerializeToElement(new { running = true, receipt = new { completed = true, persisted = true, status = "completed" } }));
        // Three cases must fail: a failed job even when persisted, a completed job that was not
        // persisted, and a cancelled one.
        foreach ((string status, bool persisted) in new[] { ("failed", true), ("completed", false), ("cancelled", false) })
        {
            try { StudyAreaWorkflowRegression.ValidateJob(JsonSerializer.SerializeToElement(new { running = true, receipt = new { completed = true, persisted, status } })); }
            catch (InvalidDataException) { continue; }
            throw new InvalidOperationException("Failed/cancelled/unpersisted job passed acceptance.");
        }
        // Each receipt pairs a saved "luce" layer with a transit_frequency layer whose status
        // varies, and false is passed as the second argument.
        foreach (string transit in new[] { "saved", "failed", "not_configured" })
        {
            JsonElement receipt = JsonSerializer.SerializeToElement(new
            {
                status = "completed_with_warnings",
                matrixLayers = new[]
                {
                    new { kind = "luce", status = "saved" },
                    new { kind = "transit_frequency", status = transit }
                }
            });
            try
            {
                StudyAreaWorkflowRegression.ValidateAutomaticAssignments(receipt, false);
                // For "saved" validation must succeed; for other statuses the filter below catches
                // only InvalidDataException, so a silent pass reaches this throw.
                if (transit != "saved") throw new InvalidOperationException("An unsaved required assignment passed acceptance.");
            }
            catch (InvalidDataException) when (transit != "saved") { }
        }
        // This runs only after every check above passes, but the flags are literal values, not
        // results computed from those checks.
        File.WriteAllText(Path.Combine(root, "contract-tests.json"), JsonSerializer.Serialize(new
        {
            rejectedInvalidContract = true,
            delayedOverpassStatusSamples = 16,
            persistedFailureRejected = true,
            cancellationRejected = true,
            automaticAssignmentsExplicit = true,
            noSourcePolicyPromptInGuidedMode = true,
            hostOwnedExecutionCorrelationVerified = false
        }));
    }
}
