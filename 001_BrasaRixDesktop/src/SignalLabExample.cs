/*
 * Builds a signal-design example project in root from the signal-corridor.json recipe. The
 * recipe's study gets a fresh id, is validated and saved, and the recipe bytes are copied
 * alongside it. An evaluate job and then an optimize job run through SignalLabService, each polled
 * until it completes. EXAMPLE.json and example-provenance.json then record the study, the recipe
 * hash and both run ids.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop
{
    internal static class SignalLabExample
    {
        internal static async Task<String> CreateAsync(String root)
        {
            Byte[] bytes = await File.ReadAllBytesAsync(ModuleExamples.Recipe("signal-corridor.json"), CancellationToken.None);
            using JsonDocument recipe = JsonDocument.Parse(bytes);

            // Only recipe version 1 is understood; any other version stops the method before
            // anything is written under root.
            if (recipe.RootElement.GetProperty("version").GetInt32() != 1)
            {
                throw new InvalidDataException("Unsupported signal example recipe.");
            }

            // The with expression replaces the recipe's id with a new 32-character hex GUID, so
            // each created example has its own study id.
            SignalDesign_GPT.Study_GPT study = JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(recipe.RootElement.GetProperty("study"), SignalLabService.JsonOptions)
                with { Id = Guid.NewGuid().ToString("N") };
            SignalDesign_GPT.Engine_GPT.RequireValid_GPT(study);

            ModuleProjectStore store = new ModuleProjectStore(root, Path.Combine(root, "example-modules.json"));
            await store.CreateAsync(root, "signal_design", study.Name, false, CancellationToken.None);
            SignalLabService.Save(root, study, null);
            await File.WriteAllBytesAsync(Path.Combine(root, "example-recipe.json"), bytes, CancellationToken.None);

            // Starts a job for the given operation and polls every 40 ms. It returns the job id
            // once the state is completed and throws on any state other than running or completed.
            async Task<String> RunAsync(String operation)
            {
                JsonElement started = await SignalLabService.DispatchAsync(SignalLabService.Json(new
                {
                    operation,
                    root,
                    study,
                    search = recipe.RootElement.GetProperty("search")
                }));
                String id = started.GetProperty("jobId").GetString();

                while (true)
                {
                    await Task.Delay(40);
                    JsonElement job = await SignalLabService.DispatchAsync(SignalLabService.Json(new { operation = "job", root, id }));
                    String state = job.GetProperty("state").GetString();
                    if (state == "completed")
                    {
                        return id;
                    }
                    if (state != "running")
                    {
                        throw new InvalidOperationException("Example calculation failed: " + job.ToString());
                    }
                }
            }

            // The baseline evaluation finishes before the optimization starts, because each call
            // waits for its job to complete.
            String baselineRun = await RunAsync("evaluate");
            String optimizedRun = await RunAsync("optimize");

            // recipeSha256 hashes the exact bytes copied to example-recipe.json, so the copy can
            // be checked against it. studyHash comes from SignalLabService.Hash over the saved
            // study.
            var example = new
            {
                module = "signal",
                version = 1,
                evidence = study.Evidence,
                studyId = study.Id,
                recipeSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                createdAt = DateTimeOffset.UtcNow,
                studyHash = SignalLabService.Hash(study),
                baselineRun,
                optimizedRun,
                guide = recipe.RootElement.GetProperty("guide")
            };
            await File.WriteAllTextAsync(Path.Combine(root, "EXAMPLE.json"), JsonSerializer.Serialize(example, SignalLabService.JsonOptions), CancellationToken.None);

            var provenance = new { evidence = study.Evidence, recipe = "signal-corridor.json", version = 1 };
            await File.WriteAllTextAsync(Path.Combine(root, "example-provenance.json"), JsonSerializer.Serialize(provenance, SignalLabService.JsonOptions), CancellationToken.None);

            return root;
        }
    }
}
