/*
 * Rewrites two JavaScript startup sources by exact-text substitution so that an already loaded
 * workspace can be reused when starting a study-area model. ComposeStart swaps one safety call for
 * an awaited one. ComposeAgent applies a chain of replacements in which later anchors and inserted
 * code rely on earlier ones, notably the reusable variable that the guard patch introduces and the
 * job then receives. A missing anchor throws, so no partially patched text is returned.
 */
#pragma warning disable CA1416 // confined to Windows builds of the desktop-only executable.

namespace BrasaRix.Desktop;

/// <summary>Adapts only loaded-project/cache startup entry points to the installed workspace application.</summary>
internal static class StartupImportResponse
{
    /// <summary>
    /// Throws if the anchor is absent; otherwise every occurrence becomes the awaited finishing
    /// call.
    /// </summary>
    internal static string ComposeStart(string source)
    {
        if(!source.Contains("installBrasaRixWorkspaceSafety(workspace.map, home.projectLibrary);",StringComparison.Ordinal))
            throw new InvalidOperationException("Loaded workspace safety integration changed.");
        return source.Replace("installBrasaRixWorkspaceSafety(workspace.map, home.projectLibrary);",
                              "await finishBrasaRixLoadedWorkspaceSafety(workspace.map, home.projectLibrary);",
                              StringComparison.Ordinal);
    }

    internal static string ComposeAgent(string source)
    {
        // Must become async because the inserted guard awaits getBrasaRixReusableStartup.
        source=Replace(source,
           "function startBrasaRixStudyAreaModel(input = {}) {",
           "async function startBrasaRixStudyAreaModel(input = {}) {");
        // Putting roadOnly into the attempt key means a retry with a different road-only choice no
        // longer matches a prior attempt, so it is not resumed.
        source=Replace(source,
           "let attemptKey = \"guided-study-area-v2:\" + JSON.stringify({name: input.projectName,",
           "let attemptKey = \"guided-study-area-v2:\" + JSON.stringify({name: input.projectName, roadOnly: input.roadOnly === true,");
        source=Replace(source,"[\"IT\", \"FR\", \"ES\", \"PT\"].includes(input.studyArea.country)","[\"IT\", \"FR\", \"ES\", \"PT\", \"BG\"].includes(input.studyArea.country)");
        // roadOnly may be omitted, but any non-boolean value throws, and road_only is true only
        // for a literal true.
        source=Replace(source,
           "const sourceOptions = {...BASE_NETWORK_SOURCE, ...area, runAutomaticSimulations: input.runAutomaticSimulations};",
           "if (input.roadOnly !== undefined && typeof input.roadOnly !== 'boolean') throw new Error('roadOnly must be a boolean.');\n    const sourceOptions = {...BASE_NETWORK_SOURCE, ...area, road_only: input.roadOnly === true, runAutomaticSimulations: input.runAutomaticSimulations};");
        // When a map exists, its reusable startup is fetched first. The request is refused while a
        // study-area job or popup procedure runs or is queued. An existing map also blocks the
        // request unless it is reusable and carries the same project name.
        source=Replace(source,
           "if (input.expectedProjectId !== null || input.expectedRevision !== null || getBrasaRixMap()) {",
           "const existing = getBrasaRixMap();\n  const reusable = existing ? await getBrasaRixReusableStartup(input.projectPath) : null;\n  if (isBrasaRixStudyAreaJobActive() || getPopupProcedureExecution().active || getPopupProcedureExecution().queue.length) return brasaRixAgentError(\"operation_in_progress\", \"Wait for the current operation before creating another model.\");\n  if (input.expectedProjectId !== null || input.expectedRevision !== null || existing && (!reusable || input.projectName !== reusable.projectName)) {");
        source=Replace(source,
           "const home = app.temp?.brasaRixHome?.home;\n  if (!home)",
           "const home = app.temp?.brasaRixHome?.home ?? (reusable ? showBrasaRixProjectHome(reusable.workspace) : null);\n  if (!home)");
        source=Replace(source,
           "void executeBrasaRixStudyAreaJob(job, request, home);",
           "void executeBrasaRixStudyAreaJob(job, request, home, reusable);");
        source=Replace(source,
           "async function executeBrasaRixStudyAreaJob(job, input, home) {",
           "async function executeBrasaRixStudyAreaJob(job, input, home, reusable = null) {");
        // Re-reads the reusable startup before anything is created, and a different map, project
        // ID or revision aborts. The non-reuse path keeps the plain no-map check.
        source=Replace(source,
           "if (getBrasaRixMap()) throw new Error(\"The workspace changed while resolving the study area; no project was created.\");",
           "if (reusable) {\n      const checked = await getBrasaRixReusableStartup(input.projectPath, true);\n      if (!checked || checked.map !== reusable.map || checked.projectId !== reusable.projectId || checked.revision !== reusable.revision) throw new Error(\"The workspace changed while resolving the study area; no project was created.\");\n    } else if (getBrasaRixMap()) throw new Error(\"The workspace changed while resolving the study area; no project was created.\");");
        // A reused workspace is never resumed from a prior attempt; instead, the next patch
        // supplies it directly as the workspace.
        source=Replace(source,
           "const resume = prior?.guidedAttemptKey === attemptKey && prior?.completed !== true;",
           "const resume = !reusable && prior?.guidedAttemptKey === attemptKey && prior?.completed !== true;");
        source=Replace(source,
           "const workspace = resume\n      ? await home.openExistingProject",
           "const workspace = reusable ? reusable.workspace : resume\n      ? await home.openExistingProject");
        // On every terminal status the progress display and busy flag are cleared, and when hosted
        // in WebView2 the host receives a status message. Failed and cancelled pass through
        // unchanged, and any other status reports completed.
        source=Replace(source,
           "job.status = terminalStatus;",
           "job.status = terminalStatus;\n    home.hideProjectProgress();\n    home.setBusy(false);\n    globalThis.chrome?.webview?.postMessage(\"desktop-activity-status:\" + JSON.stringify({id:\"project_progress\",title:job.projectName ?? \"Creazione del modello\",message:job.error ?? terminalStatus,state:terminalStatus === \"failed\" ? \"failed\" : terminalStatus === \"cancelled\" ? \"cancelled\" : \"completed\"}));");
        // Reused workspaces, like resumed ones, require persistBrasaRixProject.
        return Replace(source,
           "if (resume && typeof map.persistBrasaRixProject !== \"function\")",
           "if ((resume || reusable) && typeof map.persistBrasaRixProject !== \"function\")");
    }

    /// <summary>
    /// Uses the same CRLF adaptation and all-occurrence replacement as the overview patcher, but
    /// with its own error message.
    /// </summary>
    internal static string Replace(string text,string before,string after)
    {
        string newline=text.Contains("\r\n",StringComparison.Ordinal)?"\r\n":"\n";
        before=before.Replace("\n",newline,StringComparison.Ordinal);
        after=after.Replace("\n",newline,StringComparison.Ordinal);
        if(!text.Contains(before,StringComparison.Ordinal)) throw new InvalidOperationException("Startup import integration changed.");
        return text.Replace(before,after,StringComparison.Ordinal);
    }
}
