/*
 * Rewrites JavaScript source text by splicing fixed fragments into known anchor strings and
 * appending scripts read from embedded assembly resources. ComposeStart, ComposeImporter and
 * ComposeConnections each take one script's text and return the patched text. All three route
 * their edits through Replace, which requires every anchor to exist, so any drift in the incoming
 * script raises an InvalidOperationException instead of returning a partly patched result.
 * Injected code uses names defined by the appended resources, such as brasaRixBoardingCatalog and
 * brasaRixBusMotorPolicy, so the splices and the appended scripts only work together. No state is
 * kept between calls.
 */
namespace BrasaRix.Desktop;

internal static class AutomaticImportPolicyResponse
{
    /// <summary>
    /// Loads a text resource under the Results prefix, e.g. "municipal-transit-display.js" resolves
    /// to BrasaRix.Desktop.Results.municipal-transit-display.js; a missing resource raises
    /// FileNotFoundException rather than yielding empty text.
    /// </summary>
    private static string ReadPolicy(string name)
    {
        using var resource = typeof(AutomaticImportPolicyResponse).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results." + name)
            ?? throw new FileNotFoundException("Automatic import policy resource is missing: " + name);
        using var reader = new StreamReader(resource);
        return reader.ReadToEnd();
    }

    internal static string ComposeStart(string source)
    {
        // Both projection branches end an object literal with a closing brace, and each gets the
        // same map coordination push appended after it; if either literal is absent, Replace
        // throws and the whole composition fails.
        foreach (var source_branch in new[] { "localProject", "newNativeProject" })
        {
            var before = source_branch == "localProject"
                ? """
                        revision: localProject.revision,
                        renderingProjection: localProject.renderingProjection
                      };
                """
                : """
                        revision: newNativeProject.revision
                      };
                """;
            // The appended raw literal begins with a line break, so the queue push and the
            // optional flush land on their own lines after the original closing brace.
            var after = before + """

                      (globalThis.brasaRixMapCoordinationQueue??=[]).push({map:workspace.map.obj,project:()=>workspace.map.brasaRixNativeProject?.projectPath});
                      globalThis.brasaRixMapCoordination?.flush();
                """;
            source = Replace(source, before, after);
        }
        // Puts the physical transit cordon check first, so a map that has such a cordon never has
        // its collections treated as transit display collections.
        source = Replace(
            source,
            "function isBrasaRixTransitDisplayCollection(map, collection) {",
            "function isBrasaRixTransitDisplayCollection(map, collection) {\n  if (hasBrasaRixPhysicalTransitCordon(map)) return false;");
        // The viewport listener is swapped for a camera subscription whose dispose becomes the old
        // remover; the next replacement refers to the cameraSubscription name introduced here.
        source = Replace(
            source,
            """
              const removeViewportListener = map.addViewportChangeListener(
                (_target, reason) => controller.schedule(reason)
              );
            """,
            """
              const cameraSubscription = brasaRixViewportSubscription(map, projection, controller);
              const removeViewportListener = cameraSubscription.dispose;
            """);
        // Every layer-visibility schedule call also refreshes the camera subscription first;
        // Replace rewrites all occurrences, not just the first.
        source = Replace(
            source,
            "controller.schedule(\"layer-visibility\");",
            "{ cameraSubscription.update(); controller.schedule(\"layer-visibility\"); }");
        // By this point the earlier Replace calls have reduced the text to LF line endings, which
        // the end marker's leading \n relies on.
        var start = source.IndexOf("function getBrasaRixTransitDisplayProjection(map, collection, features) {", StringComparison.Ordinal);
        // The end marker is searched only after the start, so an earlier
        // expandBrasaRixViewport cannot close the cut.
        var end = source.IndexOf("\nfunction expandBrasaRixViewport(", start < 0 ? 0 : start, StringComparison.Ordinal);
        // Both markers must be found; the cut spans from the start of the old projection function
        // up to the newline before expandBrasaRixViewport.
        if (start < 0 || end < 0) throw new InvalidOperationException("Municipal transit projection integration changed.");

        using var territory = typeof(AutomaticImportPolicyResponse).Assembly.GetManifestResourceStream("BrasaRix.Desktop.TransitTerritory.js")
            ?? throw new InvalidOperationException("Transit Manager territory resource is missing.");
        using var reader = new StreamReader(territory);
        // The old body becomes a stub delegating to brasaRixMunicipalDisplayProjection; the
        // territory script and then the municipal display policy are appended after the remaining
        // source.
        return source[..start]
            + """
            function getBrasaRixTransitDisplayProjection(map, collection, features) {
             return brasaRixMunicipalDisplayProjection(map, collection, features);
            }
            """
            + "\n" + source[end..] + "\n" + reader.ReadToEnd()
            + "\n" + ReadPolicy("municipal-transit-display.js");
    }

    /// <summary>
    /// C# raw literals take this file's line endings, so source, anchor and replacement are all
    /// reduced to LF before matching. Every occurrence of the anchor is replaced and zero
    /// occurrences throw, so the returned text is always LF-only.
    /// </summary>
    private static string Replace(string source, string before, string after)
    {
        source = source.Replace("\r\n", "\n", StringComparison.Ordinal);
        before = before.Replace("\r\n", "\n", StringComparison.Ordinal);
        after = after.Replace("\r\n", "\n", StringComparison.Ordinal);
        return source.Contains(before, StringComparison.Ordinal)
            ? source.Replace(before, after, StringComparison.Ordinal)
            : throw new InvalidOperationException("Automatic import policy integration changed.");
    }

    internal static string ComposeImporter(string source)
    {
        // Extends the import call's arguments so it prepares a rail reference and receives the
        // study area region and local PBF path; a later splice reads result.railReference.
        source = Replace(
            source,
            "      country, geometry, runId,",
            "      country, geometry, runId, prepareRailReference: true, region: source.study_area?.region, localPbfSourcePath: source.pbf_local_source_path,");
        // The automatic import is begun on map.file as the first statement of the guided model
        // run.
        source = Replace(
            source,
            "async function executeGuidedOsmModel(map, sourceOptions, run, resolutionSettings = {}) {",
            "async function executeGuidedOsmModel(map, sourceOptions, run, resolutionSettings = {}) {\n  beginBrasaRixAutomaticImport(map.file);");
        // Bus permissions are applied only after the import succeeded and the cancellation check
        // passed, before rail cordon ways are computed.
        source = Replace(
            source,
            "  if (!imported) return false;\n  run.throwIfCancelled();\n  const railCordonWays",
            "  if (!imported) return false;\n  run.throwIfCancelled();\n  applyBrasaRixAutomaticBusPermissions(map.file);\n  const railCordonWays");
        // Road turns are required before the zoning phase begins.
        source = Replace(
            source,
            """
              run.beginPhase?.("zoning", "#Building zones and checking territorial coverage");
            """,
            """
              requireBrasaRixAutomaticRoadTurns(map.file);
              run.beginPhase?.("zoning", "#Building zones and checking territorial coverage");
            """);
        // Replaces the single GTFS import with a sequence. It imports the rail reference, applies
        // reviewed boarding points from the appended catalog, builds the physical reference,
        // identities and cordon context, and then imports GTFS and finalizes the territory.
        // Receipt fields record each stage, and the cancellation check sits between building the
        // cordon context and the import.
        source = Replace(
            source,
            "    await importTransitFromScheduleGTFS(map, gtfs);",
            """
                await importBrasaRixAutomaticRailReference(map.file, result.railReference, run.controller?.signal);
                receipt.reviewed_boarding_points = applyReviewedBoardingPoints(gtfs, brasaRixBoardingCatalog);
                const physicalReference = await prepareBrasaRixAutomaticPhysicalReference(map, gtfs, source, result, run, runId);
                brasaRixPrepareReferenceIdentities(map.file);
                const physicalContext = await prepareGtfsPhysicalCordonContext(gtfs, map.file.infos.study_area.geometry, {network: map.file, sourceSha256: result.sha256, referenceFingerprint: physicalReference.fingerprint, referenceEligible: (link,mode,level) => brasaRixTransitReferenceEligible(map.file,link,mode,null,level)});
                receipt.road_reference = physicalReference.roadReference;
                run.throwIfCancelled();
                receipt.rail_reference = result.railReference ?? null;
                requireBrasaRixAutomaticTransitReference(gtfs);
                await importTransitFromScheduleGTFS(map, gtfs);
                receipt.territorial_projection = await finalizePhysicalTerritory(map.file, physicalContext);
                receipt.network_quality = finishBrasaRixAutomaticTransit(map.file);
            """);
        // Networks marked automatic_network_v1 skip this guarded access preparation.
        source = Replace(
            source,
            "if (netw.links?.length && typeof prepareNetworkAccessConnections === \"function\")",
            "if (netw.infos?.automatic_import_policy?.method !== 'automatic_network_v1' && netw.links?.length && typeof prepareNetworkAccessConnections === 'function')");
        // When no public transport service was imported, an OSM fallback is attempted and its
        // status decides whether the warning is the fixed text or the fallback's own message.
        source = Replace(
            source,
            """
                receipt.warnings.push("No current public transport service was imported for the study area; coverage remains incomplete.");
            """,
            """
                receipt.osm_fallback = await importBrasaRixOsmTransitFallback(map.file, source, run);
                receipt.warnings.push(receipt.osm_fallback.status === 'imported' ? 'Mapped OpenStreetMap routes and stops were retained without timetables.' : receipt.osm_fallback.message);
            """);
        // freshSkimZones is a WeakSet of the current zones only when the desktop model process
        // exists, demand timings completed and no link is an OSM cordon connector; otherwise it is
        // undefined. The access splice below passes it on.
        source = Replace(
            source,
            "  if (retainedZoning) return true;",
            """
              if (retainedZoning) return true;
              const freshSkimZones = globalThis.brasaRixDesktopModelProcess && map.brasaRixDemandTimings?.completed &&
                !map.file.links.some(link => link.properties.osm_cordon_connector)
                  ? new WeakSet(map.file.zones) : undefined;
            """);
        // Passes freshSkimZones as the fifth argument, with undefined filling the fourth, and then
        // records the returned report.
        source = Replace(
            source,
            "  const accessReport = await prepareNetworkAccessConnections(map.file, {connection_role: \"all\"}, null);",
            "  const accessReport = await prepareNetworkAccessConnections(map.file, {connection_role: \"all\"}, null, undefined, freshSkimZones);\n  recordBrasaRixConstruction(map.file, accessReport);");
        using var shared = typeof(AutomaticImportPolicyResponse).Assembly.GetManifestResourceStream("BrasaRix.Desktop.TransitReferenceModalPolicy.js")
            ?? throw new InvalidOperationException("Shared physical traversal policy is missing.");
        using var reader = new StreamReader(shared);
        using var turnsResource = typeof(AutomaticImportPolicyResponse).Assembly.GetManifestResourceStream("BrasaRix.Desktop.TransitReferenceRoadRules.js")
            ?? throw new InvalidOperationException("Shared OSM turn conversion is missing.");
        using var turnsReader = new StreamReader(turnsResource);
        var turns = turnsReader.ReadToEnd();
        var policy = reader.ReadToEnd();
        // Hashes the whole policy and the whole turn file joined by a newline, not just the
        // extracted slice, and embeds the lowercase hex digest as sourceIdentity.
        var source_identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(policy + "\n" + turns))).ToLowerInvariant();
        // The slice runs from isOSMTurnRestriction up to, but excluding, getActiveMobilityTags;
        // the end must come after the start, or the turn file's layout is rejected.
        var turnStart = turns.IndexOf("function isOSMTurnRestriction(", StringComparison.Ordinal);
        var turnEnd = turns.IndexOf("function getActiveMobilityTags(", StringComparison.Ordinal);
        if (turnStart < 0 || turnEnd <= turnStart) throw new InvalidOperationException("Shared OSM turn conversion boundaries changed.");
        // The policy and turn code run inside an arrow-function IIFE, so their top-level
        // declarations stay local. Only the returned object escapes as brasaRixBusMotorPolicy.
        return source
            + "\nconst brasaRixBoardingCatalog="
            + ReadPolicy("reviewed-boarding-points.json")
            + ";\n"
            + ReadPolicy("transit-territorial-projection.js")
            + "\nconst brasaRixBusMotorPolicy = (() => {\n"
            + policy
            + "\n"
            + turns[turnStart..turnEnd]
            + "\nreturn {resolve: resolveOSMModalTraversal, turnScope: getOSMTurnScope, isControl: isOSMModalControlNode, version: OSM_MODAL_POLICY.version, sourceIdentity: \"" + source_identity + "\", convertTurns: convertOSMTurnRestrictions, appendTurns: appendOSMTurnRestrictions};\n})();\n"
            + ReadPolicy("automatic-import-policy.js");
    }

    /// <summary>
    /// Restricts stop access for automatic networks. Stops must belong to retained routes, boundary
    /// cordon stops are skipped, and stops outside the radius get no fallback target.
    /// </summary>
    internal static string ComposeConnections(string source)
    {
        // Example: an automatic network with stop_access_order after_territorial_projection, three
        // routes, and neither a projection nor an imported OSM fallback makes the injected code
        // throw. With zero routes it passes, but retainedStopIds is then an empty set, so every
        // stop is later excluded as not_on_retained_route. Route stop ids are added as strings.
        source = Replace(
            source,
            "  return {...options, connection_role: role,",
            """
              const automaticStops = role === "stop" && netw.infos?.automatic_import_policy?.method === "automatic_network_v1";
              const projection = netw.infos?.public_transport?.territorial_projection;
              const routes = netw.transit_routes ?? netw.lines ?? [];
              const ordered = automaticStops && netw.infos.automatic_import_policy.stop_access_order === "after_territorial_projection";
              const osmFallback = netw.infos?.public_transport?.osm_fallback?.status === 'imported';
              if (ordered && !projection && !osmFallback && Object.keys(routes).length)
                throw new Error("Finalize the territorial transit projection before building stop access.");
              const retainedStopIds = automaticStops && (ordered || projection) ? new Set() : null;
              if (retainedStopIds) for (const route of Object.values(routes))
                for (const id of route.properties.stops ?? []) retainedStopIds.add(String(id));
              return {...options, allow_stop_outside_radius: automaticStops ? false : options.allow_stop_outside_radius, automaticStopInventory: automaticStops ? netw.stops : null, retainedStopIds, connection_role: role,
            """);
        // automaticStopInventory holds netw.stops, so a connection matches by array identity when
        // elements is that inventory; otherwise the element id is compared as a string.
        source = Replace(
            source,
            "elementIds.has(link.properties.connection.element) && modes.includes(link.properties.connection.mode)",
            "(options.automaticStopInventory === elements || elementIds.has(String(link.properties.connection.element))) && modes.includes(link.properties.connection.mode)");
        // This splice and the next both anchor on the same osm_cordon_zone line, and each re-emits
        // it. The final order is therefore the retained-route check, then the boundary check, then
        // the original zone branch.
        source = Replace(
            source,
            "if (element.properties.osm_cordon_zone) {",
            "if (options.retainedStopIds && !options.retainedStopIds.has(id)) { (report.excluded ??= []).push({element:id,node:source,mode,reason:'not_on_retained_route'}); continue; }\n        if (element.properties.osm_cordon_zone) {");
        // Cordon stops are reported as boundary_nonboarding and skipped, but only for the stop
        // role.
        source = Replace(
            source,
            "if (element.properties.osm_cordon_zone) {",
            "if (role === \"stop\" && element.properties.transit_cordon_stop) { (report.excluded ??= []).push({element:id,node:source,mode,reason:\"boundary_nonboarding\"}); continue; }\n        if (element.properties.osm_cordon_zone) {");
        // Automatic stops set allow_stop_outside_radius to false, which disables this no-target
        // fallback; other callers keep the fallback unless they passed false themselves.
        return Replace(source, "if (!target && role === \"stop\") {", "if (!target && role === \"stop\" && options.allow_stop_outside_radius !== false) {");
    }
}
