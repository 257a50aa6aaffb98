/*
 * Exercises the automatic zoning service's guards as a self-check that throws
 * InvalidOperationException on the first expectation that fails. It covers runtime directory
 * selection, administrative codes, regional PBF source mapping, run identifiers, custom footprint
 * snapshots, project paths, input, capability and result shapes, and cancellation. RunAsync must
 * run first on the runtime fixture, then works through the pure validators. Only after those does
 * it create a project under parentPath, because the path checks before that point rely on the
 * project folder not existing yet. Every expected refusal goes through Reject, which accepts only
 * InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class AutomaticZoningServiceTests
{
    internal static async Task RunAsync(string parentPath)
    {
        VerifyRuntimeFamilyResolution(parentPath);
        if (!AutomaticZoningService.Handles("resolve_administrative_area"))
        {
            throw new InvalidOperationException("Administrative resolution is not routed before project creation.");
        }
        // A full Italian hierarchy must pass; the loop below does the same for one French, one
        // Spanish and one Portuguese selection.
        AutomaticZoningService.ValidateAdministrativeSelection(JsonSerializer.SerializeToElement(new { study = new { countryCode = "IT", regionCode = "ITI4", provinceCode = "ITI44", municipalityCode = "IT_059018" } }));
        foreach (var study in new object[]
        {
            new { countryCode = "FR", regionCode = "FRM0", provinceCode = "FRM02", municipalityCode = "FR_2B001" },
            new { countryCode = "ES", regionCode = "ES53", provinceCode = "ES533", municipalityCode = "ES_07032" },
            new { countryCode = "PT", regionCode = "PT11", provinceCode = "PT111", municipalityCode = "PT_1601" },
        })
        {
            AutomaticZoningService.ValidateAdministrativeSelection(JsonSerializer.SerializeToElement(new { study }));
        }
        // Each shape must be refused: an unlisted country, a path-like region, municipality codes
        // without or with a foreign country prefix, a number where a string is expected,
        // unexpected property names, and a Portuguese code longer than the accepted PT_1601 form.
        foreach (var study in new object[]
        {
            new { countryCode = "DE" },
            new { countryCode = "IT", regionCode = "../x" },
            new { countryCode = "IT", municipalityCode = "05901" },
            new { countryCode = "IT", municipalityCode = 59018 },
            new { countryCode = "FR", municipalityCode = "IT_059018" },
            new { countryCode = "FR", countryClass = "ITI4" },
            new { countryCode = "FR", departmentCode = "FRM0", regionCode = "FRI22" },
            new { countryCode = "PT", municipalityCode = "PT_160101" },
        })
        {
            Reject(() => AutomaticZoningService.ValidateAdministrativeSelection(JsonSerializer.SerializeToElement(new { study })));
        }
        // Region codes map to the cache name of their extract, so both FRM0 and FRI2 are checked
        // to tell the Corsican source apart from the general French one.
        foreach (var (code, cacheName) in new[]{("ITI1", "centro"),("FRM0", "france-corse"),("FRI2", "france"),("ES53", "spain-islas-baleares"),("PT1C", "portugal")})
        {
            if (RegionalPbfSources.ForRegion(code).CacheName != cacheName) throw new InvalidOperationException("Regional PBF source does not match its administrative region.");
        }
        // Region codes missing from the mapping must throw rather than fall back to some national
        // source.
        Reject(() => RegionalPbfSources.ForRegion("ES70"));
        Reject(() => RegionalPbfSources.ForRegion("PT30"));
        // A file name belonging to another region's source is refused even when it is a real
        // extract name.
        Reject(() => RegionalPbfSources.ValidateKnownFileName(RegionalPbfSources.ForRegion("FRM0"), "spain-islas-baleares-latest.osm.pbf"));
        Reject(() => AutomaticZoningService.ValidateAdministrativeSelection(JsonSerializer.SerializeToElement(new { })));
        // Each candidate is unsafe as a folder name: empty, dot segments, either separator, a
        // drive path, an extension, Windows reserved device names in any case, or whitespace.
        foreach (string unsafeId in new[] { "", "..", "../elsewhere", "a/b", "a\\b", "C:\\outside", "name.json", "CON", "lpt1", "a b" })
        {
            Reject(() => AutomaticZoningService.ValidateRunId(unsafeId));
        }
        // A valid identifier must come back unchanged, so callers can use the return value
        // directly.
        if (AutomaticZoningService.ValidateRunId("province-20261001_1") != "province-20261001_1") throw new InvalidOperationException("A safe zoning run identity was rejected.");
        // A one-degree square, closed by repeating its first vertex, written to disk and hashed
        // exactly as the service is expected to hash it: SHA-256 over the raw bytes as lowercase
        // hex.
        var footprint = JsonNode.Parse("{\"type\":\"Polygon\",\"coordinates\":[[[10,40],[11,40],[11,41],[10,41],[10,40]]]}")!;
        var sourceDir = Path.Combine(parentPath, "custom-area-fixture");
        Directory.CreateDirectory(sourceDir);
        string geometryFile = Path.Combine(sourceDir, "area.geojson");
        await File.WriteAllTextAsync(geometryFile, footprint.ToJsonString());
        var bytes = await File.ReadAllBytesAsync(geometryFile);
        string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var snapshot = await AutomaticZoningService.ReadCustomStudyAreaAsync(JsonSerializer.SerializeToElement(new { study = new { sourcePath = geometryFile, sha256 = hash } }));
        // Reading the file again proves the snapshot step did not rewrite or normalise the source.
        var afterBytes = await File.ReadAllBytesAsync(geometryFile);
        if (snapshot?["provenance"]?["sha256"]?.GetValue<string>() != hash || !JsonNode.DeepEquals(snapshot["geometry"], footprint) || !bytes.SequenceEqual(afterBytes)) throw new InvalidOperationException("Custom footprint must remain a read-only, hashed source snapshot.");
        // Each case must be refused: a relative path, a digest that does not match the file,
        // inline geometry together with a source path, and geometry that is a string rather than
        // an object.
        foreach (var custom in new object[]
        {
            new { sourcePath = "relative.geojson" },
            new { sourcePath = geometryFile, sha256 = new string('0', 64) },
            new { geometry = footprint, sourcePath = geometryFile },
            new { geometry = "invalid" },
        })
        {
            // GetResult rethrows the task's original exception instead of an AggregateException,
            // so Reject can still catch InvalidDataException.
            Reject(() => AutomaticZoningService.ReadCustomStudyAreaAsync(JsonSerializer.SerializeToElement(new { study = custom })).GetAwaiter().GetResult());
        }
        // With no geometry fields, the reader must return null rather than build a polygon from
        // the administrative codes.
        if (await AutomaticZoningService.ReadCustomStudyAreaAsync(JsonSerializer.SerializeToElement(new { study = new { countryCode = "IT" } })) is not null) throw new InvalidOperationException("Administrative-only calls cannot synthesize a custom polygon.");
        string root = Path.Combine(parentPath, "automatic-zoning-fixture");
        // The project folder has not been created at this point, so path validation must fail
        // until CreateAsync runs below.
        Reject(() => AutomaticZoningService.ValidateProjectPath(root));
        Reject(() => AutomaticZoningService.ValidateProjectPath("relative-project"));
        Reject(() => AutomaticZoningService.Contained(root, Path.Combine(root, "..", "outside.json")));
        // A sibling folder whose name starts with the root's name must not count as contained,
        // which a plain prefix comparison would allow.
        Reject(() => AutomaticZoningService.Contained(root, root + "-other\\data.json"));
        // The smallest input accepted: every section present, empty unit arrays, and targetZones 2
        // against maxZones 4.
        var okInput = JsonSerializer.SerializeToElement(new
        {
            study = new { }, administrativeArea = new { }, network = new { },
            demandUnits = Array.Empty<object>(), networkUnits = Array.Empty<object>(), supplyUnits = Array.Empty<object>(), settings = new { targetZones = 2, maxZones = 4 },
        });
        AutomaticZoningService.ValidateInput(okInput);
        // Only targetZones changes, to 1, so the refusal comes from that value alone.
        var badInput = JsonNode.Parse(okInput.GetRawText())!; badInput["settings"]!["targetZones"] = 1;
        Reject(() => AutomaticZoningService.ValidateInput(JsonSerializer.SerializeToElement<JsonNode?>(badInput)));
        AutomaticZoningService.ValidatePreparationInput(JsonSerializer.SerializeToElement(new { selectedStudy = new[] { "068028" } }));
        Reject(() => AutomaticZoningService.ValidatePreparationInput(JsonSerializer.SerializeToElement(new { selectedStudy = new[] { "../068028" } })));
        // One empty placeholder feature in each collection is enough for the shape check; feature
        // contents are not inspected here.
        var result = JsonObject.Parse("{\"ok\":true,\"method\":\"mass_network_homogeneity_v1\",\"quality\":{},\r\n \"zones\":{\"type\":\"FeatureCollection\",\"features\":[{}]},\r\n \"cells\":{\"type\":\"FeatureCollection\",\"features\":[{}]},\r\n \"coarseZones\":{\"type\":\"FeatureCollection\",\"features\":[{}]}}")!.AsObject();
        AutomaticZoningService.ValidateCapability(JsonSerializer.SerializeToElement(new { capabilityConfirmed = true, method = "mass_network_homogeneity_v1" }));
        Reject(() => AutomaticZoningService.ValidateCapability(JsonSerializer.SerializeToElement(new { capabilityConfirmed = false, method = "mass_network_homogeneity_v1" })));
        Reject(() => AutomaticZoningService.ValidateCapability(JsonSerializer.SerializeToElement(new { capabilityConfirmed = true, method = "error_budget_territorial_aggregation_v9" })));
        // Omitting the method must fail as well, so capability needs both the confirmation flag
        // and the known method.
        Reject(() => AutomaticZoningService.ValidateCapability(JsonSerializer.SerializeToElement(new { capabilityConfirmed = true })));
        AutomaticZoningService.ValidateResult(result);
        result["method"] = "error_budget_territorial_aggregation_v9"; Reject(() => AutomaticZoningService.ValidateResult(result));
        // The method is restored so the next refusal can only come from the empty zones
        // collection.
        result["method"] = "mass_network_homogeneity_v1";
        result["zones"]!["features"] = new JsonArray();
        Reject(() => AutomaticZoningService.ValidateResult(result));

        // CreateAsync writes a real project, after which ValidateProjectPath must return the full
        // path of the same folder.
        var emptyInput = JsonSerializer.SerializeToElement(new { demandUnits = Array.Empty<object>(), networkUnits = Array.Empty<object>(), supplyUnits = Array.Empty<object>() });
        await BrasaRixProjectStore.CreateAsync(root, "automatic-zoning-test", "Automatic zoning test", emptyInput);
        if (AutomaticZoningService.ValidateProjectPath(root) != Path.GetFullPath(root)) throw new InvalidOperationException("Saved zoning project path was not preserved.");
        // Cancelling a run that has no active worker is still a success, but it must report that
        // no cancellation was requested.
        var cancellation = await AutomaticZoningService.DispatchAsync("cancel_automatic_zoning", JsonSerializer.SerializeToElement(new { projectPath = root, runId = "inactive-run" }), parentPath);
        if (!cancellation.GetProperty("ok").GetBoolean() || cancellation.GetProperty("cancellationRequested").GetBoolean()) throw new InvalidOperationException("An inactive zoning worker cannot be cancelled.");
    }

    private static void VerifyRuntimeFamilyResolution(string parentPath)
    {
        // Writes every file in the family with placeholder content; resolution checks only that
        // the files exist.
        void Complete(string directory)
        {
            Directory.CreateDirectory(directory);
            foreach (string filename in new[]{"run_zoning.py","study_area.py","prepare_partition.py","refinement.py","adjacency_candidate.py","construction_checkpoint.py","administrative_registry.py","administrative-registry-2026.json",
                "administrative_providers.py","administrative_snapshot_io.py","french_administrative_provider.py","spanish_administrative_provider.py","portuguese_administrative_provider.py",
                "provider-FR.json","provider-ES.json","provider-PT.json"})
            {
                File.WriteAllText(Path.Combine(directory, filename), "fixture");
            }
        }
        // A fresh GUID folder keeps files left by earlier runs out of these precedence checks.
        string root = Path.Combine(parentPath, "runtime-family-" + Guid.NewGuid().ToString("N"));
        string install = Path.Combine(root, "installation");
        string city = Path.Combine(root, "EvteRiaRoot");
        string primary = Path.Combine(install, "ZoningRuntime");
        string secondary = Path.Combine(city, "TransportModel", "ZoningRuntime");
        Complete(primary); Directory.CreateDirectory(secondary);
        // One file on its own makes the source-tree candidate partial, so it must not win.
        File.WriteAllText(Path.Combine(secondary, "study_area.py"), "partial browser source");
        if (AutomaticZoningService.ResolveRuntimeDirectory(install, city) != primary) throw new InvalidOperationException("A partial browser source must not shadow the packaged runtime.");
        Complete(secondary);
        if (AutomaticZoningService.ResolveRuntimeDirectory(install, city) != primary) throw new InvalidOperationException("The complete packaged runtime must take precedence over source checkout files.");
        // Removing one file from the packaged copy makes it incomplete, so resolution falls back
        // to the complete source tree.
        File.Delete(Path.Combine(primary, "administrative_registry.py"));
        if (AutomaticZoningService.ResolveRuntimeDirectory(install, city) != secondary) throw new InvalidOperationException("A complete source family must remain available for development fallback.");
        // With both candidates incomplete, resolution must throw.
        File.Delete(Path.Combine(secondary, "run_zoning.py"));
        Reject(() => AutomaticZoningService.ResolveRuntimeDirectory(install, city));
        // The packaged copy is repaired and then loses provider-FR.json instead, so the provider
        // JSON files also count toward completeness.
        File.WriteAllText(Path.Combine(primary, "administrative_registry.py"), "fixture");
        File.Delete(Path.Combine(primary, "provider-FR.json"));
        Reject(() => AutomaticZoningService.ResolveRuntimeDirectory(install, city));
    }
    private static void Reject(Action action)
    {
        // Any other exception type propagates, and a call that does not throw at all is reported
        // as a validator that let bad input through.
        try { action(); } catch (InvalidDataException) { return; }
        throw new InvalidOperationException("Invalid automatic zoning input unexpectedly passed validation.");
    }
}
