/*
 * Routes named agent commands to native desktop services and returns every outcome as a JSON
 * element. TryDispatchAsync offers each command first to the choice, simulation,
 * transit-simulation and transport-method contracts, then to a fixed switch, and reports unknown
 * names as unhandled so the caller can route them elsewhere. Behavioural and demand-model commands
 * share one sequence: confirm the runtime exists, verify projectPath, expectedProjectId and
 * expectedRevision against the project store, then read evidence or a tabular source confined to
 * the project folder, size-limited and SHA-256 hashed. Folder inspection builds a bounded,
 * read-only inventory with no identity precondition. The instance owns the choice service and the
 * optional analysis service, and releases both in DisposeAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using BrasaRix.SimulationTools;

namespace BrasaRix.Desktop;

/// <summary>
/// Native semantic commands that must not be implemented by browser page reconstruction.
/// The web-hosted UI retains the common workspace, while its browser-side agent is bypassed
/// for these desktop-owned capabilities.
/// </summary>
internal sealed class BrasaRixNativeAgentService : IAsyncDisposable
{
    /// <summary>
    /// Echoed as the "contract" field of both the capabilities response and the folder inspection
    /// response.
    /// </summary>
    internal const string ContractVersion = "brasarix.agent.v1";
    /// <summary>
    /// Only this exact name at the project root is read as the manifest; nested copies in
    /// subfolders are counted as ordinary files.
    /// </summary>
    internal const string ProjectManifestName = "brasarix.project.json";
    /// <summary>
    /// Upper bound on inventoried files. The enumeration takes one entry beyond this so the caller
    /// can tell a full folder from a truncated one.
    /// </summary>
    internal const int MaximumInventoryFiles = 5000;
    /// <summary>
    /// 1 MiB. A manifest larger than this is reported as "too_large" without its text being read.
    /// </summary>
    internal const long MaximumManifestBytes = 1_048_576;
    /// <summary>
    /// 8 MiB, 8 × 1024 × 1024 bytes. The same limit applies to JSON evidence files and to CSV, TSV
    /// or XLSX sources.
    /// </summary>
    internal const long MaximumBehaviouralEvidenceBytes = 8_388_608;
    /// <summary>
    /// These names are the keys of the area counters and the list checked for missing areas.
    /// ClassifyProjectArea must return only one of them or "other", because the inventory loop
    /// increments the counter through the dictionary indexer, which throws for an unknown key.
    /// </summary>
    private static readonly string[] ExpectedProjectAreas = ["model", "demand", "transit", "sources", "scenarios", "results", "reports", "revisions"];
    /// <summary>
    /// Null when no runtime was found. Every behavioural or demand-model command tests this field
    /// first and returns behavioural_runtime_unavailable.
    /// </summary>
    private readonly BehaviouralAnalysisService? behaviouralAnalysis;
    /// <summary>
    /// Only read when building the capabilities response, where it appears as host.behavioural.
    /// </summary>
    private readonly bool behaviouralRuntimeAvailable;
    /// <summary>
    /// Built from the installation directory when the instance is created and disposed together
    /// with it in DisposeAsync.
    /// </summary>
    private readonly ChoiceAgentService choice = new(AppContext.BaseDirectory);

    /// <summary>
    /// Probes the installation directory. The analysis service exists only when the runtime is
    /// present there.
    /// </summary>
    internal BrasaRixNativeAgentService()
    {
        behaviouralRuntimeAvailable = BehaviouralRuntimeRunner.IsAvailable(AppContext.BaseDirectory);
        if (behaviouralRuntimeAvailable)
        {
            // The runner is loaded only after the availability probe succeeds, so a missing
            // runtime leaves the field null rather than failing construction.
            behaviouralAnalysis = new BehaviouralAnalysisService(
                BehaviouralRuntimeRunner.LoadFromInstallation(AppContext.BaseDirectory));
        }
    }

    /// <summary>
    /// Takes the analysis service directly instead of probing the installation. The capability flag
    /// is set to true regardless of the argument, and each behavioural command still checks the
    /// field itself for null.
    /// </summary>
    internal BrasaRixNativeAgentService(BehaviouralAnalysisService? behaviouralAnalysis)
    {
        this.behaviouralAnalysis = behaviouralAnalysis;
        behaviouralRuntimeAvailable = true;
    }

    /// <summary>
    /// Tries handlers in a fixed order, and the first one that claims the command wins. A name
    /// claimed by an earlier contract never reaches the switch. A result of (false, default) means
    /// no native handler matched.
    /// </summary>
    internal async Task<NativeAgentDispatchResult> TryDispatchAsync(
        string command,
        JsonElement arguments)
    {
        // Choice commands take their arguments as a mutable JsonObject rather than a JsonElement,
        // so the element is re-parsed from its raw text.
        if (ChoiceToolContract.Handles(command))
        {
            try
            {
                // Throws when the arguments are not a JSON object, including the JSON literal null
                // or an undefined element. The catch below turns that into the generic rejection.
                JsonObject request = JsonNode.Parse(arguments.GetRawText())!.AsObject();
                JsonObject result = await choice.CallAsync(command, request);
                return Handled(JsonSerializer.SerializeToElement(result));
            }
            catch (Exception)
            {
                // Any failure in parsing or in the choice call becomes this fixed error, and the
                // exception text is not returned. A caller sees the same code for malformed input
                // and for a failed operation.
                return Handled(Error(
                    "choice_operation_rejected",
                    "Reopen the study for its current identity and revision; review source, mapping and specification. No successful completion is claimed."));
            }
        }

        // Task.Run starts the dispatch on a thread-pool thread, so any synchronous work it does
        // before its first await does not run on the caller's thread.
        if (SimulationToolContract.Handles(command))
            return Handled(await Task.Run(() => SimulationNativeTools.DispatchAsync(command, arguments)));

        // Checked after the simulation contract, so a name claimed by both goes to the simulation
        // tools.
        if (TransitSimulationAgent_GPT.Handles_GPT(command))
            return Handled(await TransitSimulationAgent_GPT.Dispatch_GPT(command, arguments));

        // The last external contract. Names it does not claim fall through to the fixed switch
        // below.
        if (TransportMethodsService.Handles(command))
            return Handled(await TransportMethodsService.DispatchAsync(command, arguments));

        // Most cases await an async service. report_schema, get_native_capabilities and
        // run_trajectory_link_experiment return synchronously. export_assignment_report passes
        // projectPath as its own argument, extracted before the call, alongside the full
        // arguments. The discard arm marks the command as unhandled.
        return command switch
        {
            "report_schema" => Handled(ProjectReportService.Contract()),
            "begin_intervention" => Handled(await ProjectInterventionReport.BeginAsync(arguments)),
            "prepare_report" => Handled(await ProjectReportService.PrepareAsync(arguments)),
            "render_report" => Handled(await ProjectReportService.RenderAsync(arguments)),
            "capture_map" => Handled(await MapScreenshotService.CaptureAsync(arguments)),
            "export_assignment_report" => Handled(await AssignmentReport.ExportAsync(
                MatrixNativeCommands.Required(arguments, "projectPath"), arguments)),
            "model_table_catalog" or "model_table_query" => Handled(await ModelTableCommands.DispatchAsync(command, arguments)),
            "signal_lab" => Handled(await SignalLabService.DispatchAsync(arguments)),
            "parking_lab" => Handled(await ParkingLabService.DispatchAsync(arguments)),
            "get_native_capabilities" => Handled(GetCapabilities()),
            "inspect_project_folder" => Handled(await InspectProjectFolderAsync(arguments)),
            "start_behavioural_synthetic_validation" =>
                Handled(await StartBehaviouralSyntheticValidationAsync(arguments)),
            "start_behavioural_mode_choice_calibration" =>
                Handled(await StartBehaviouralModeChoiceCalibrationAsync(arguments)),
            "inspect_demand_model_source" =>
                Handled(await InspectDemandModelSourceAsync(arguments)),
            "start_demand_model_calibration" =>
                Handled(await StartDemandModelCalibrationAsync(arguments)),
            "list_demand_model_mapping_profiles" =>
                Handled(await ListDemandModelMappingProfilesAsync(arguments)),
            "save_demand_model_mapping_profile" =>
                Handled(await SaveDemandModelMappingProfileAsync(arguments)),
            "list_demand_model_reports" =>
                Handled(await ListDemandModelReportsAsync(arguments)),
            "get_demand_model_report" =>
                Handled(await GetDemandModelReportAsync(arguments)),
            "get_behavioural_analysis" =>
                Handled(await GetBehaviouralAnalysisAsync(arguments)),
            "cancel_behavioural_analysis" =>
                Handled(await CancelBehaviouralAnalysisAsync(arguments)),
            "run_trajectory_link_experiment" =>
                Handled(BrasaRixTrafficFlowService.RunTrajectoryLink(arguments)),
            _ => new NativeAgentDispatchResult(false, default)
        };
    }

    /// <summary>
    /// Assembles a fixed description of the native contract. Only host.behavioural, which follows
    /// the runtime probe, and host.apps, taken from the choice contract, vary between instances.
    /// The localStudios, desktopExclusiveCommands and constraints lists are static text. Adding or
    /// removing a case in TryDispatchAsync does not change them, so the two must be edited
    /// together. None of the desktopExclusiveCommands names has a case in the switch. Property
    /// names are serialized exactly as written, since no naming policy is passed.
    /// </summary>
    private JsonElement GetCapabilities() => JsonSerializer.SerializeToElement(new
    {
        ok = true,
        contract = ContractVersion,
        host = new
        {
            kind = "native_desktop",
            projectStorage = "local_project_folder",
            requiresWebView2 = true,
            primaryInteraction = "projection_and_manual_interaction",
            remoteAgentSurface = false,
            remoteAgentAccess = "desktop_only",
            behavioural = behaviouralRuntimeAvailable,
            activeApp = "native_desktop",
            apps = ChoiceToolContract.Tools(),
            projectManifestSchema = "brasarix.linked-module-project.v1"
        },
        localStudios = new object[]
        {
            new { kind = "model_table_catalog", headlessSupport = true, purpose = "Read saved-model table counts and exact field names/types without loading the model." },
            new { kind = "model_table_query", headlessSupport = true, purpose = "Read scalar table pages with full-collection filtering and sorting; require project identity/revision." },
            new { kind = "report_schema", headlessSupport = true, purpose = "Read the common customizable report schema and supported languages." },
            new { kind = "begin_intervention", headlessSupport = false, purpose = "Preserve the saved before state for an authorized intervention and its paired comparison report." },
            new { kind = "prepare_report", headlessSupport = false, purpose = "Freeze native model-creation or assignment evidence for a language-selected report." },
            new { kind = "render_report", headlessSupport = false, purpose = "Render a customized evidence-backed document to PDF, HTML and JSON." },
            new { kind = "export_assignment_report", headlessSupport = false, purpose = "Export a standard PDF and exact evidence JSON for a selected saved road or transit assignment without running a solver." },
            new { kind = "present_artifact", headlessSupport = true, purpose = "Present a project image, self-contained interactive HTML or table JSON beside ChatGPT without moving the model editor." },
            new { kind = "capture_map", headlessSupport = false, purpose = "Save native map screenshots with the Home background and legends, using the shared map screenshot exporter." },
            new { kind = "workspace_catalog", headlessSupport = true, purpose = "Discover all current workspace controllers, stable session IDs, available opening routes and lifecycle policy." },
            new { kind = "workspace_open", headlessSupport = false, purpose = "Open or switch to an existing product workspace through its original controller; no numerical execution." },
            new { kind = "workspace_action", headlessSupport = false, purpose = "Activate, detach, dock or request guarded closure of one exact open workspace." },
            new { kind = "workspace_close_status", headlessSupport = true, purpose = "Verify a session close receipt; only a Closed event confirms closure." },
            new { kind = "workspace_close_project", headlessSupport = false, purpose = "Release the exact clean current project after tools close; retains saved data and supports a pristine legacy empty startup." },
            new { kind = "saved_dynamic_catalog", headlessSupport = true, purpose = "Inspect saved Within-day definitions and their pinned static reference without road geometry." },
            new { kind = "day_study_catalog", headlessSupport = true, purpose = "Read named Day-to-day studies and their current run." },
            new { kind = "day_study_run", headlessSupport = false, purpose = "Run an exact saved Day-to-day definition with its fingerprint precondition and replace its current result." },
            new { kind = "saved_dynamic_rename", headlessSupport = false, purpose = "Rename an exact saved dynamic definition with project, revision and definition-version checks; preserve numerical inputs and saved results." },
            new { kind = "saved_dynamic_launch", headlessSupport = false, purpose = "Select and launch an exact saved Within-day definition through its existing visible Run action; return an idempotent session receipt." },
            new { kind = "saved_dynamic_status", headlessSupport = true, purpose = "Inspect that session launch and its actual native status-bar progress without restarting the solver." },
            new { kind = "native_base_model_capability", headlessSupport = true, purpose = "Inspect desktop native routing and demand capability and bounded transport limits." },
            new { kind = "native_base_model_skims", headlessSupport = false, purpose = "Stage ordered graph inputs and start a cancellable native skim job." },
            new { kind = "native_base_model_demand", headlessSupport = false, purpose = "Run ordered native demand arithmetic, with direct writes to the caller-owned staging matrix run." },
            new { kind = "native_base_model_status", headlessSupport = true, purpose = "Read bounded progress for an owned native numerical job." },
            new { kind = "native_base_model_result", headlessSupport = true, purpose = "Read bounded aggregate numerical result pages; never dense OD or skim arrays." },
            new { kind = "native_base_model_abort", headlessSupport = false, purpose = "Cancel an owned native numerical session or release one after confirmed matrix publication." },
            new { kind = "list_module_projects", headlessSupport = true, purpose = "List independent laboratories and verify their linked project.sqlite identities without loading a map workspace." },
            new { kind = "create_module_project", headlessSupport = false, purpose = "Create a separate pedestrian or demand-calibration project with its own manifest and artifacts." },
            new { kind = "link_module_project", headlessSupport = false, purpose = "Link a module to a project identity file without opening or selecting that project." },
            new { kind = "open_module", headlessSupport = false, purpose = "Open an independent pedestrian or demand-calibration module directly." },
            new { kind = "export_pedestrian_node_feed", headlessSupport = false, purpose = "Write a versioned node/stop timetable and passenger-results snapshot for later import by the independent pedestrian module." },
            new { kind = "signal_lab", headlessSupport = false, purpose = "Independent signal study: example, validate, read, save with expectedHash, evaluate/optimize/micro jobs, job and cancel; finite-storage fixed-time corridor analysis, not full HCM." },
            new { kind = "parking_lab", headlessSupport = false, purpose = "Independent parking study: project-catalog, project-preview and project-import with reviewed previewHash into an empty module; read-only source network/matrices, explicit facilities/walks and person-day conversion. Save with expectedHash, capacitated equilibrium, finite tariff/space alternatives, durable jobs and cancellation. Independent steady-state periods. Within-day occupancy and stochastic search: day-example/read/save/evaluate/job/cancel. Additive neighbourhood and multiclass curb plan: city-example/read/save/evaluate/compare/job/cancel; study is CurbPlan, compare takes plans and common seeds. Physical pools, property-linked permits, disability/loading entitlements, time rules and local-access routing; no dynamic equilibrium or automatic imagery recognition." },
            new { kind = "show_evteria_lab", headlessSupport = true, purpose = "Open an existing EvteRia application linked to projectPath; lab is accessibility, bikes or road-safety." },
            new { kind = "show_terrain_studio", headlessSupport = true, purpose = "Open internal terrain diagnostics only for an explicitly requested technical verification; not an ordinary project workflow." },
            new { kind = "terrain_catalog", headlessSupport = true, purpose = "Inspect the study extent and project-local terrain runs." },
            new { kind = "externalities_analysis_options", headlessSupport = true, purpose = "List saved traffic and prepared environmental settings without weather parameters." },
            new { kind = "start_externalities_analysis", headlessSupport = false, purpose = "Compute selected traffic-period impacts using the saved climate and fleet setup; not annual exposure." },
            new { kind = "externalities_analysis_job", headlessSupport = true, purpose = "Read environmental analysis progress and publication status." },
            new { kind = "cancel_externalities_analysis", headlessSupport = false, purpose = "Cancel an unpublished environmental analysis." },
            new { kind = "externalities_comparison_view", headlessSupport = true, purpose = "Read compatible scenario-minus-reference emission or concentration changes." },
            new { kind = "externalities_catalog", headlessSupport = true, purpose = "List derived urban geometry for the project's environmental analysis." },
            new { kind = "start_externalities_geometry", headlessSupport = false, purpose = "Prepare building height evidence, road cross-sections and facade receptors in the background; not concentration or ventilation." },
            new { kind = "externalities_job", headlessSupport = true, purpose = "Read an urban geometry preparation job." },
            new { kind = "cancel_externalities_job", headlessSupport = false, purpose = "Cancel an unpublished urban geometry preparation." },
            new { kind = "externalities_view", headlessSupport = true, purpose = "Read bounded buildings, street sections or facade receptors from a prepared run." },
            new { kind = "compute_externalities_emissions", headlessSupport = false, purpose = "Account for road emissions from explicit fleet activity and supplied factors; no implicit COPERT or dispersion." },
            new { kind = "start_externalities_dispersion", headlessSupport = false, purpose = "Run prepared EPA, directional canyon, territorial screening or connected street-volume references with qualified historical wind, hex exchange, chemistry or deposition extensions; not validated personal exposure." },
            new { kind = "externalities_dispersion_view", headlessSupport = true, purpose = "Read bounded receptor reference concentrations with explicit method limitations." },
            new { kind = "start_terrain_build", headlessSupport = false, purpose = "Prepare a project-local DEM and Sentieri contours from local elevation GeoTIFFs." },
            new { kind = "start_terrain_elevation", headlessSupport = false, purpose = "Assign missing model Z from terrain in a recoverable native transaction." },
            new { kind = "terrain_job", headlessSupport = true, purpose = "Read terrain preparation or Z assignment progress." },
            new { kind = "cancel_terrain_job", headlessSupport = false, purpose = "Cancel an unpublished terrain operation." },
            new { kind = "terrain_sample", headlessSupport = true, purpose = "Query original project DEM elevations at geographic points." },
            new { kind = "terrain_coverage", headlessSupport = true, purpose = "Measure DEM coverage at every network node and link vertex, separately from raster rectangular coverage." },
            new { kind = "terrain_view", headlessSupport = true, purpose = "Read bounded contours and a terrain preview mesh." },
            new { kind = "terrain_restore", headlessSupport = false, purpose = "Restore geometry immediately after a terrain Z assignment." },
            new { kind = "show_hydraulic_studio", headlessSupport = false, purpose = "Show project-bound Hydraulic water networks, with access to floods and drainage." },
            new { kind = "show_flood_studio", headlessSupport = false, purpose = "Show Hydraulic flood exposure and EPA SWMM drainage for the selected project." },
            new { kind = "hydraulic_catalog", headlessSupport = true, purpose = "List immutable EPANET sources in the selected project." },
            new { kind = "hydraulic_import", headlessSupport = false, purpose = "Preserve and inspect an EPANET source with declared coordinate reference." },
            new { kind = "hydraulic_run", headlessSupport = false, purpose = "Run source-defined steady or extended-period EPANET and persist results; bounded to 45 seconds." },
            new { kind = "hydraulic_read", headlessSupport = true, purpose = "Read one hydraulic time step with source IDs, units and geometry." },
            new { kind = "simulation_inspect", headlessSupport = true, purpose = "Discover and inspect the native Road Sim and Public Transport Sim study controls and saved map styles." },
            new { kind = "simulation_configure", headlessSupport = false, purpose = "Configure and execute the existing native simulation studies or save versioned map styles." },
            new { kind = "results_present", headlessSupport = false, purpose = "Select an exact saved road or transit simulation and show its native result view without executing a solver." },
            new { kind = "show_results_studio", headlessSupport = false, purpose = "Show the independent native results window for a saved local project." },
            new { kind = "show_calendar_multimodal_studio", headlessSupport = false, purpose = "Show Calendar Multimodal for dated scenarios and joint road/TPL equilibrium; does not start a calculation." },
            new { kind = "show_externalities_studio", headlessSupport = false, purpose = "Show the separate environmental planning window for saved typical-day emission and concentration maps." },
            new { kind = "results_catalog", headlessSupport = true, purpose = "List compatible saved static results, named corridors and current-revision analysis snapshots." },
            new { kind = "results_convergence", headlessSupport = true, purpose = "Read bounded per-iteration convergence evidence for one compatible saved static assignment." },
            new { kind = "results_map", headlessSupport = true, purpose = "Read a bounded page of saved directed result geometry and link KPIs." },
            new { kind = "results_analysis", headlessSupport = false, purpose = "Capture and persist the current bounded dynamic/microscopic analysis snapshot, or return the latest compatible saved snapshot." },
            new { kind = "results_save_corridor", headlessSupport = false, purpose = "Save a named ordered connected directed-link monitoring corridor on the pinned revision." },
            new { kind = "show_freight_studio", headlessSupport = false, purpose = "Project freight study: show studio; reviewed activities, CityGoods and native road assignment." },
            new { kind = "show_activity_demand", headlessSupport = false, purpose = "Show project ABM demand: prepare a network scenario, generate demand, run external macro feedback and publish validated timed matrices." },
            new { kind = "activity_demand_scenario", headlessSupport = true, purpose = "Inspect prepared ABM assumptions and source revision; person records remain local." },
            new { kind = "activity_demand_result", headlessSupport = true, purpose = "Inspect published ABM aggregate audits and external-loop certificate." },
            new { kind = "activity_demand_import", headlessSupport = false, purpose = "Audit and publish existing project-contained ABM results through the native workflow." },
            new { kind = "activity_demand_catalog", headlessSupport = true, purpose = "Activity demand: catalog; shared native ABM workflow, aggregate results only." },
            new { kind = "activity_demand_prepare", headlessSupport = false, purpose = "Activity demand: prepare; shared native ABM workflow, aggregate results only." },
            new { kind = "activity_demand_generate", headlessSupport = false, purpose = "Activity demand: generate; shared native ABM workflow, aggregate results only." },
            new { kind = "activity_demand_loop", headlessSupport = false, purpose = "Activity demand: loop; shared native ABM workflow, aggregate results only." },
            new { kind = "activity_demand_job", headlessSupport = true, purpose = "Activity demand: job; shared native ABM workflow, aggregate results only." },
            new { kind = "activity_demand_cancel", headlessSupport = false, purpose = "Activity demand: cancel; shared native ABM workflow, aggregate results only." },
            new { kind = "transit_simulation_inspect_gtfs", headlessSupport = false, purpose = "Transit preparation/report inspect_gtfs: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_gtfs_catalog", headlessSupport = true, purpose = "Transit preparation/report gtfs_catalog: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_prepare_gtfs", headlessSupport = false, purpose = "Transit preparation/report prepare_gtfs: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_import", headlessSupport = false, purpose = "Transit preparation/report import: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_report", headlessSupport = true, purpose = "Transit preparation/report report: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_inspect_csv", headlessSupport = true, purpose = "Transit preparation/report inspect_csv: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transit_simulation_convert_csv", headlessSupport = false, purpose = "Transit preparation/report convert_csv: reuse reviewed native inputs, project identity and source preservation." },
            new { kind = "transport_methods_catalog", headlessSupport = true, purpose = "Discover MRIO, CityGoods, routing, OSM, native TPL and multiclass elastic-demand methods and saved runs." },
            new { kind = "transport_methods_example", headlessSupport = false, purpose = "Create an explicitly synthetic freight scenario for review inside the project." },
            new { kind = "transport_methods_prepare", headlessSupport = true, purpose = "Check project-contained scenario identity and input hash before execution." },
            new { kind = "transport_methods_start", headlessSupport = false, purpose = "Run a reviewed freight, native transit or multimodal scenario in a managed background worker." },
            new { kind = "transport_methods_job", headlessSupport = true, purpose = "Inspect durable execution and publication status; completion is separate from numerical convergence." },
            new { kind = "transport_methods_cancel", headlessSupport = false, purpose = "Stop an unpublished method worker; completed publication remains available." },
            new { kind = "transport_methods_result", headlessSupport = true, purpose = "Read bounded pages of saved method results, costs, flow ledgers and convergence history." },
            new { kind = "transport_methods_publish_matrices", headlessSupport = false, purpose = "Publish MRIO or CityGoods vehicle demand and assigned skims to Matrix Studio, with source identity, component accounting and convergence evidence." },
            new { kind = "freight_catalog", headlessSupport = true, purpose = "Project freight study: catalog; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_source", headlessSupport = true, purpose = "Project freight study: source; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_prepare", headlessSupport = true, purpose = "Project freight study: prepare; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_start", headlessSupport = false, purpose = "Project freight study: start; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_job", headlessSupport = true, purpose = "Project freight study: job; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_cancel", headlessSupport = false, purpose = "Project freight study: cancel; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_result", headlessSupport = true, purpose = "Project freight study: result; reviewed activities, CityGoods and native road assignment." },
            new { kind = "freight_matrix", headlessSupport = true, purpose = "Project freight study: matrix; reviewed activities, CityGoods and native road assignment." },
            new { kind = "show_luti_studio", headlessSupport = false, purpose = "Show single-scenario fixed-use territorial evolution." },
            new { kind = "luti_prepare", headlessSupport = false, purpose = "Prepare a reviewed LUTI scenario from project network, ISTAT and optional OMI; asynchronous, source zones unchanged." },
            new { kind = "luti_catalog", headlessSupport = true, purpose = "List immutable project LUTI runs and their source revision." },
            new { kind = "luti_acquire_istat", headlessSupport = false, purpose = "Acquire official 2021 sections and optional 2011 employment, with edition and fingerprints." },
            new { kind = "luti_start", headlessSupport = false, purpose = "Run a reviewed fixed-use scenario with optional annual static equilibrium and independent annual calendar; publish atomically." },
            new { kind = "luti_job", headlessSupport = true, purpose = "Read annual LUTI progress and durable completion." },
            new { kind = "luti_cancel", headlessSupport = false, purpose = "Cancel unpublished LUTI computation." },
            new { kind = "luti_result", headlessSupport = true, purpose = "Read one saved year and a zone time series." },
            new { kind = "show_matrix_studio", headlessSupport = false, purpose = "Show the native matrix viewer for a saved local project without modifying its data." },
            new { kind = "matrix_catalog", headlessSupport = true, purpose = "List published disk-backed matrix runs and layers." },
            new { kind = "demand_model_prepare_road", headlessSupport = false, purpose = "Preview or prepare hourly road matrices and canonical users from explicit daily car-person sources; preserve authored demand and original publications." },
            new { kind = "matrix_window", headlessSupport = true, purpose = "Read a bounded origin/destination window, stateful cells and full margins." },
            new { kind = "matrix_pairs", headlessSupport = true, purpose = "Query a bounded filtered and sorted OD record page." },
            new { kind = "assignment_supply_read", headlessSupport = true, purpose = "Read static signal models, timings and configuration hash." },
            new { kind = "assignment_supply_approaches", headlessSupport = true, purpose = "List incoming roads at a signal node." },
            new { kind = "assignment_supply_save", headlessSupport = false, purpose = "Save reviewed static signal supply with project and configuration preconditions." },
            new { kind = "assignment_methods", headlessSupport = true, purpose = "List MSA, LUCE, TAPAS and Algorithm B with qualified profiles and convergence controls." },
            new { kind = "assignment_catalog", headlessSupport = true, purpose = "List saved 07:00-09:00 static assignment runs with method identity and convergence certificates." },
            new { kind = "calendar_catalog", headlessSupport = true, purpose = "List saved calendars, worker availability, project zones and immutable transit configurations." },
            new { kind = "transit_design_calendar_catalog", headlessSupport = true, purpose = "List calendars for static public transport design." },
            new { kind = "transit_design_calendar_times", headlessSupport = true, purpose = "Derive bus running times from static calendar road costs, explicit priority-lane assumptions and reviewed alignment; return a draft pattern." },
            new { kind = "calendar_preview", headlessSupport = true, purpose = "Validate a dated event calendar without execution." },
            new { kind = "calendar_start", headlessSupport = false, purpose = "Run static day-to-day road, frequency-transit or joint adaptation with explicit person population, modal learning and original Research route learning; save checkpoints." },
            new { kind = "calendar_status", headlessSupport = true, purpose = "Read daily completion, cancellation or failure." },
            new { kind = "calendar_cancel", headlessSupport = false, purpose = "Cancel between days while retaining completed checkpoints." },
            new { kind = "calendar_resume", headlessSupport = false, purpose = "Resume with matching source and behavioural state." },
            new { kind = "calendar_day", headlessSupport = true, purpose = "Read a bounded page of one computed day." },
            new { kind = "calendar_series", headlessSupport = true, purpose = "Read daily project or selected corridor indicators." },
            new { kind = "worksites_catalog", headlessSupport = true, purpose = "List saved worksite plans and revision compatibility." },
            new { kind = "worksites_save", headlessSupport = false, purpose = "Validate and save calendar events grouped by worksite phase." },
            new { kind = "worksites_read", headlessSupport = true, purpose = "Read a compatible saved worksite plan." },
            new { kind = "worksites_schedule", headlessSupport = true, purpose = "Preview finish-to-start phase scheduling with explicit dependencies and lag; preserve event durations and offsets." },
            new { kind = "drainage_catalog", headlessSupport = true, purpose = "List saved EPA SWMM calculations." },
            new { kind = "drainage_read", headlessSupport = true, purpose = "Read a completed SWMM report and provenance." },
            new { kind = "drainage_run", headlessSupport = false, purpose = "Run a standalone SWMM INP with the bundled EPA 5.2.4 solver." },
            new { kind = "drainage_runoff", headlessSupport = false, purpose = "Run explicit exploratory rainfall/catchment assumptions with EPA SWMM; no road water-depth calculation." },
            new { kind = "flood_catalog", headlessSupport = true, purpose = "List saved flood exposure screenings." },
            new { kind = "flood_import", headlessSupport = false, purpose = "Preserve WGS84 flood polygons and screen candidate roads; no road water-depth calculation." },
            new { kind = "flood_read", headlessSupport = true, purpose = "Read saved flood exposure and provenance." },
            new { kind = "flood_calendar_draft", headlessSupport = false, purpose = "Save explicit reviewed road closures as a validated calendar draft." },
            new { kind = "run_peak_assignment", headlessSupport = false, purpose = "Assign explicit morning-peak car demand with Research 2025 and save arc flows." },
            new { kind = "get_native_capabilities", headlessSupport = true, purpose = "Discover the installed semantic contract and project-folder expectations." },
            new { kind = "show_interface", headlessSupport = false, purpose = "Present the desktop window on request without changing project data; model commands remain independent." },
            new { kind = "set_interface_mode", headlessSupport = false, purpose = "Show or hide the same desktop instance without interrupting model work." },
            new { kind = "inspect_project_folder", headlessSupport = true, purpose = "Inspect project identity and a bounded local-file inventory without loading the model into the UI." },
            new
            {
                kind = "start_behavioural_synthetic_validation",
                headlessSupport = true,
                purpose = "Start the bounded synthetic behavioural validation job in the application-managed local runtime."
            },
            new
            {
                kind = "start_behavioural_mode_choice_calibration",
                headlessSupport = false,
                purpose = "Calibrate a local mode-choice model from identifier-free project interview evidence and persist an aggregate project report."
            },
            new
            {
                kind = "inspect_demand_model_source",
                headlessSupport = true,
                purpose = "Inspect a project-contained CSV, TSV or XLSX source and suggest editable demand-model field roles without returning source rows."
            },
            new
            {
                kind = "start_demand_model_calibration",
                headlessSupport = false,
                purpose = "Calibrate a Category Index trip-generation model, an origin-constrained gravity distribution model, or a mode-choice model from project-contained JSON evidence or a reviewed mapping over existing CSV, TSV or XLSX data."
            },
            new
            {
                kind = "list_demand_model_mapping_profiles",
                headlessSupport = true,
                purpose = "List sanitized metadata for reusable project-contained mappings without returning mapping contents or source rows."
            },
            new
            {
                kind = "save_demand_model_mapping_profile",
                headlessSupport = false,
                purpose = "Save a new immutable mapping profile from a completed and validated tabular calibration job."
            },
            new
            {
                kind = "list_demand_model_reports",
                headlessSupport = true,
                purpose = "List bounded sanitized metadata for local stage-specific calibration reports in the selected project."
            },
            new
            {
                kind = "get_demand_model_report",
                headlessSupport = true,
                purpose = "Read one listed aggregate project calibration report for review and compatible local application."
            },
            new
            {
                kind = "get_behavioural_analysis",
                headlessSupport = true,
                purpose = "Read aggregate status or results for a behavioural job in this desktop session."
            },
            new
            {
                kind = "cancel_behavioural_analysis",
                headlessSupport = false,
                purpose = "Cancel a running behavioural job without changing project data."
            },
            new
            {
                kind = "run_trajectory_link_experiment",
                headlessSupport = true,
                purpose = "Run the verified trajectory-based link transmission kernel for explicit boundary profiles without changing a project."
            }
        },
        desktopExclusiveCommands = new string[]
        {
            "get_status",
            "get_workspace_safety",
            "save_current_workspace",
            "preview_design",
            "open_model_workspace",
            "navigate",
            "open_local_project",
            "show_peak_assignment",
            "list_simulation_models",
            "get_simulation_status",
            "run_simulation",
            "create_project_model",
            "list_study_areas",
            "start_study_area_model",
            "get_study_area_job",
            "cancel_study_area_job",
            "list_layers",
            "add_layer",
            "import_geojson",
            "set_layer_visibility",
            "focus_layer",
            "get_collaboration_status",
            "publish_project",
            "open_shared_project",
            "save_shared_version",
            "list_collaborators",
            "invite_collaborator",
            "change_collaborator_role",
            "remove_collaborator",
            "accept_invitation",
            "export_recovery_copy"
        },
        recommendedProjectArtifacts = new
        {
            manifest = ProjectManifestName,
            modelStore = "project.sqlite",
            expectedAreas = ExpectedProjectAreas,
            transactionalModelStore = true,
            modelExchangeFormat = "sqlite"
        },
        moduleProject = new
        {
            manifest = "module.msmodule",
            schemaVersion = "brasarix.linked-module-project.v1",
            supportedModules = new[] { "pedestrian_microsimulation", "demand_calibration", "signal_design", "parking_design" },
            identityArtifact = "project.sqlite",
            linkedProjectReferences = false,
            integrationMethod = "exported_node_feed_file",
            feedSchemaVersion = "brasarix.pedestrian-node-feed.v1",
            connectionKind = "headless_project_identity_link"
        },
        constraints = new[]
        {
            "Treat the selected local project folder, not the BrasaRix installation directory or user interface, as the project boundary.",
            "Treat a module.msmodule laboratory as its own project boundary. Demand calibration may keep a verified project.sqlite reference and read travel times headlessly. Pedestrian microsimulation never keeps that link: export a brasarix.pedestrian-node-feed.v1 file from one selected node or stop and import the snapshot later.",
            "Read capabilities and project identity before issuing project-changing commands.",
            "Use semantic project and model operations; do not encode mouse, DOM, menu, or browser procedures.",
            "Use project.sqlite as the authoritative transactional model store; JSON and GeoJSON are interchange formats.",
            "Use the simulation catalogue, status, and run commands for TRE/DUE, point-queue, GLTM, temporal-profile, and road-microsimulation workflows; never implement a second simulation path in the agent.",
            "Use the results catalog, convergence, map, analysis and corridor commands to inspect the same native result store and bounded live capture used by Results Studio. Analysis snapshots are aggregate summaries, not full vehicle trajectories or raw per-link temporal tensors; never start a second solver to reconstruct them.",
            "Use collaboration commands with explicit local paths. Never place a working copy or recovery copy inside the BrasaRix installation, and treat invitation links and recovery copies as secrets.",
            "Create a structured model only in a fresh empty workspace with explicit null project and revision preconditions; persist it through the native project store before claiming durable project creation.",
            "Create technical reports and supporting documents inside the project folder with explicit source revision and provenance.",
            "Demand-model estimation is a desktop-only local capability. Inspect an existing project-contained CSV, TSV or XLSX source, review the suggested editable mapping, then calibrate Category Index generation, origin-constrained gravity distribution or wide/long-format mode choice without renaming source columns. Prepared identifier-free or aggregate JSON evidence remains accepted.",
            "Tabular inspection returns column metadata and suggestions, not row values. Calibration preserves the source file, reports unused columns and assumptions, and returns aggregate diagnostics, never source rows or individual probabilities. A completed tabular calibration can be saved as a new immutable project mapping profile and reused against a compatible source.",
            "Calibrated artifacts are local and stage-specific. Fresh and historical project reports can be reviewed in the shared result card and applied to a compatible current demand user with explicit assumptions. Cross-project population transfer, licensed reuse, and causal policy claims remain unavailable."
        }
    });

    /// <summary>
    /// Runs the common gate in a fixed order: runtime present, then project guard, then timeout. A
    /// bad timeout is therefore reported only after the project identity has been verified.
    /// </summary>
    private async Task<JsonElement> StartBehaviouralSyntheticValidationAsync(JsonElement arguments)
    {
        // Returned before the arguments are read, so a missing runtime takes precedence over every
        // argument error.
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");

        // Reads the project files to confirm identity and revision. A stale revision stops the job
        // before it starts.
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null)
            return guarded.Error.Value;

        // Used when timeoutSeconds is omitted. The calibration path uses 120 instead.
        var timeoutSeconds = 45;
        if (arguments.TryGetProperty("timeoutSeconds", out JsonElement timeout))
        {
            // Rejects strings such as "30" and values that are not integers or do not fit in an
            // Int32, such as 12.5. An accepted value overwrites the 45-second default through the
            // out parameter.
            if (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out timeoutSeconds))
                return Error("invalid_timeout", "timeoutSeconds must be an integer between 5 and 120.");
        }

        // The service call is synchronous. Its JSON result, such as a started-job receipt or an
        // error, is returned unchanged.
        return behaviouralAnalysis.StartSyntheticValidation(
            guarded.Guard,
            TimeSpan.FromSeconds(timeoutSeconds));
    }

    /// <summary>
    /// Fixes the operation to interview mode choice, so modelFamily is neither read nor required
    /// for this command.
    /// </summary>
    private async Task<JsonElement> StartBehaviouralModeChoiceCalibrationAsync(JsonElement arguments) =>
        await StartDemandModelCalibrationAsync(arguments, "calibrate-mode-choice-interviews");

    /// <summary>
    /// Inspects a tabular source without a mapping. Rows are never read here; the runtime receives
    /// the source description and its digest, bounded by a 30-second timeout.
    /// </summary>
    private async Task<JsonElement> InspectDemandModelSourceAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        // requireMapping is false, so neither mapping nor mappingProfileId is needed, and any
        // mapping that is supplied is not read on this path.
        BehaviouralEvidenceRead evidence = await ReadTabularEvidenceAsync(arguments, guarded.ProjectPath!, false);
        if (evidence.Error is not null) return evidence.Error.Value;

        // Disposed when the method returns, which also ends the timer if the inspection finishes
        // early.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // ReadTabularEvidenceAsync has already set the path inside this source node to the
        // absolute file path.
        JsonElement source = evidence.Evidence!.Evidence.GetProperty("source");
        try
        {
            // The project id and revision come from the verified guard, not from the raw
            // arguments, so the runtime sees values read from the store.
            return await behaviouralAnalysis.InspectTabularSourceAsync(
                guarded.Guard.ProjectId,
                guarded.Guard.Revision,
                source,
                evidence.Evidence.SourceFileSha256,
                timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // A token cancelled by the 30-second timer surfaces here. Other exception types, apart
            // from the runtime's own, propagate to the caller.
            return Error("source_inspection_timed_out", "Demand-model source inspection exceeded its bounded timeout.");
        }
        catch (BehaviouralRuntimeException)
        {
            // The runtime's failure detail is replaced by a fixed message, so none of its text
            // reaches the caller.
            return Error("source_inspection_failed", "Demand-model source inspection failed without returning source rows.");
        }
    }

    /// <summary>
    /// Maps the public modelFamily name to a runtime operation. For example, "gravity" becomes
    /// "calibrate-origin-constrained-gravity". Matching is ordinal and case-sensitive, so "Gravity"
    /// is rejected.
    /// </summary>
    private async Task<JsonElement> StartDemandModelCalibrationAsync(JsonElement arguments)
    {
        if (!arguments.TryGetProperty("modelFamily", out JsonElement family) || family.ValueKind != JsonValueKind.String)
            return Error("invalid_model_family", "modelFamily must be category_index, gravity, or mode_choice.");
        string operation = family.GetString() switch
        {
            "category_index" => "calibrate-category-index",
            "gravity" => "calibrate-origin-constrained-gravity",
            "mode_choice" => "calibrate-mode-choice-interviews",
            _ => ""
        };
        // An empty operation string marks an unknown family. The same error is returned for a
        // missing, non-string or unrecognised value.
        return operation.Length > 0
            ? await StartDemandModelCalibrationAsync(arguments, operation)
            : Error("invalid_model_family", "modelFamily must be category_index, gravity, or mode_choice.");
    }

    /// <summary>
    /// Shared calibration path. The checks run in this order: runtime present, exactly one input
    /// path, project guard, evidence read, timeout parse, then job start. Each check returns its
    /// own error code.
    /// </summary>
    private async Task<JsonElement> StartDemandModelCalibrationAsync(
        JsonElement arguments,
        string operation)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");

        // Only the presence of these properties is tested here. Their types and values are checked
        // later by the evidence readers.
        bool hasEvidencePath = arguments.TryGetProperty("evidencePath", out _);
        bool hasSourcePath = arguments.TryGetProperty("sourcePath", out _);
        // Equality covers both failures: both properties present, or neither present.
        if (hasEvidencePath == hasSourcePath)
            return Error("invalid_demand_source_selection", "Provide exactly one of evidencePath or sourcePath with a reviewed mapping.");

        // The guard is read only after the argument shape is accepted, so a malformed request does
        // not touch the project store.
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null)
            return guarded.Error.Value;

        BehaviouralEvidenceRead evidence;
        // JSON evidence is read whole and parsed, unlike tabular sources, which are only hashed.
        if (hasEvidencePath)
        {
            evidence = await ReadBehaviouralEvidenceAsync(arguments, guarded.ProjectPath!);
        }
        else
        {
            // An inline mapping counts only when it is a JSON object. A profile id counts only
            // when it is a non-blank string.
            bool hasInline = arguments.TryGetProperty("mapping", out JsonElement inline) && inline.ValueKind == JsonValueKind.Object;
            bool hasProfile = arguments.TryGetProperty("mappingProfileId", out JsonElement profileId) && profileId.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(profileId.GetString());
            // As with the input path, both present or both absent is rejected. An inline mapping
            // of the wrong type counts as absent.
            if (hasInline == hasProfile)
                return Error("invalid_source_mapping_selection", "Provide exactly one reviewed mapping or mappingProfileId with sourcePath.");
            JsonElement? mapping = null;
            JsonElement? profile = null;
            // Reverses the family-to-operation mapping of the one-argument overload. Any operation
            // other than the two named ones, including interview mode choice, resolves to
            // "mode_choice".
            if (hasProfile)
            {
                // The saved profile is looked up by its id together with the model family of this
                // operation.
                string modelFamily = operation switch
                {
                    "calibrate-category-index" => "category_index",
                    "calibrate-origin-constrained-gravity" => "gravity",
                    _ => "mode_choice"
                };
                // No cancellation token bounds this read, unlike the list, save and report calls,
                // which use a 30-second timer.
                DemandMappingProfileRead read = await behaviouralAnalysis.ReadMappingProfileAsync(
                    guarded.Guard,
                    profileId.GetString()!,
                    modelFamily,
                    CancellationToken.None);
                // A failed profile lookup returns before the source file is opened or hashed.
                if (read.Error is not null) return read.Error.Value;
                // The stored mapping is passed on as the override, so the reader below does not
                // look for an inline mapping.
                mapping = read.Mapping; profile = read.Profile;
            }
            // With a profile, the override is non-null and the inline check is skipped. With an
            // inline mapping, the override is null and the reader takes "mapping" from the
            // arguments itself.
            evidence = await ReadTabularEvidenceAsync(arguments, guarded.ProjectPath!, true, mapping, profile);
        }
        // One check covers both branches, because each reader reports failure through the same
        // Error field.
        if (evidence.Error is not null)
            return evidence.Error.Value;

        // The default here is 120 seconds, longer than the 45-second synthetic validation default.
        var timeoutSeconds = 120;
        if (arguments.TryGetProperty("timeoutSeconds", out JsonElement timeout))
        {
            // Same integer-only parsing as synthetic validation. A rejected value stops the
            // request after the evidence has been read.
            if (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out timeoutSeconds))
                return Error("invalid_timeout", "timeoutSeconds must be an integer between 5 and 120.");
        }

        // Evidence is non-null once Error is null; the readers set exactly one of the two.
        return behaviouralAnalysis.StartDemandModelCalibration(
            guarded.Guard,
            evidence.Evidence!,
            operation,
            TimeSpan.FromSeconds(timeoutSeconds));
    }

    /// <summary>
    /// Read-only listing under the project guard, limited to 30 seconds.
    /// </summary>
    private async Task<JsonElement> ListDemandModelMappingProfilesAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Only a timeout is mapped to an error. Any other exception from the service propagates to
        // the caller.
        try { return await behaviouralAnalysis.ListMappingProfilesAsync(guarded.Guard, timeout.Token); }
        catch (OperationCanceledException) { return Error("mapping_profiles_timed_out", "Listing project mapping profiles exceeded its bounded timeout."); }
    }

    /// <summary>
    /// Saves a mapping profile from a finished job. Project guard and job id are both required, so
    /// a profile is tied to the revision the caller last saw.
    /// </summary>
    private async Task<JsonElement> SaveDemandModelMappingProfileAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        // Null for a missing, non-string or blank jobId. That case is folded into the combined
        // error below.
        string? jobId = ReadJobId(arguments);
        // profileId and name are checked only for string kind. Empty strings pass through to the
        // service unchanged.
        if (jobId is null || !arguments.TryGetProperty("profileId", out JsonElement profile) || profile.ValueKind != JsonValueKind.String || !arguments.TryGetProperty("name", out JsonElement name) || name.ValueKind != JsonValueKind.String)
            return Error("invalid_mapping_profile_request", "jobId, profileId, and name are required to save a validated mapping profile.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The id and name are passed exactly as given; no trimming or normalising happens here.
        try { return await behaviouralAnalysis.SaveMappingProfileAsync(jobId, guarded.Guard, profile.GetString()!, name.GetString()!, timeout.Token); }
        catch (OperationCanceledException) { return Error("mapping_profile_save_timed_out", "Saving the project mapping profile exceeded its bounded timeout."); }
    }

    /// <summary>
    /// Lists calibration reports for the verified project within a 30-second timeout.
    /// </summary>
    private async Task<JsonElement> ListDemandModelReportsAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Only OperationCanceledException is translated. Other failures propagate.
        try { return await behaviouralAnalysis.ListCalibrationReportsAsync(guarded.Guard, timeout.Token); }
        catch (OperationCanceledException) { return Error("calibration_reports_timed_out", "Listing project calibration reports exceeded its bounded timeout."); }
    }

    /// <summary>
    /// Reads one report by the relative path a listing returned. The path is not resolved or
    /// checked against the file system here; the service receives the text as given.
    /// </summary>
    private async Task<JsonElement> GetDemandModelReportAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        // Rejects a missing, non-string or whitespace-only path before any call to the service.
        if (!arguments.TryGetProperty("reportRelativePath", out JsonElement path) || path.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(path.GetString()))
            return Error("invalid_calibration_report_path", "reportRelativePath must identify a listed project calibration report.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Same 30-second timeout and error mapping as the listing commands.
        try { return await behaviouralAnalysis.ReadCalibrationReportAsync(guarded.Guard, path.GetString()!, timeout.Token); }
        catch (OperationCanceledException) { return Error("calibration_report_timed_out", "Reading the project calibration report exceeded its bounded timeout."); }
    }

    /// <summary>
    /// Even reading a job's status requires a current project guard, so a job is only shown while
    /// the project identity and revision still match.
    /// </summary>
    private async Task<JsonElement> GetBehaviouralAnalysisAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        // The job id is read after the guard, so an invalid id is reported only for a verified
        // project.
        string? jobId = ReadJobId(arguments);
        return jobId is null
            ? Error("invalid_behavioural_job", "jobId must identify a behavioural job in this desktop session.")
            : behaviouralAnalysis.Get(jobId, guarded.Guard);
    }

    /// <summary>
    /// Cancelling also passes the guard to the service, which receives the verified identity
    /// alongside the job id.
    /// </summary>
    private async Task<JsonElement> CancelBehaviouralAnalysisAsync(JsonElement arguments)
    {
        if (behaviouralAnalysis is null)
            return Error("behavioural_runtime_unavailable", "The application-managed behavioural runtime is not installed in this BrasaRix build.");
        BehaviouralGuardRead guarded = await ReadBehaviouralProjectGuardAsync(arguments);
        if (guarded.Error is not null) return guarded.Error.Value;
        string? jobId = ReadJobId(arguments);
        return jobId is null
            ? Error("invalid_behavioural_job", "jobId must identify a behavioural job in this desktop session.")
            : behaviouralAnalysis.Cancel(jobId, guarded.Guard);
    }

    /// <summary>
    /// Returns null for non-object arguments, or for a missing, non-string or whitespace-only
    /// jobId. A value with surrounding spaces, such as " j1 ", is returned untrimmed.
    /// </summary>
    private static string? ReadJobId(JsonElement arguments)
    {
        return arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("jobId", out JsonElement jobIdValue)
            && jobIdValue.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(jobIdValue.GetString())
                ? jobIdValue.GetString()
                : null;
    }

    /// <summary>
    /// Builds the project precondition that every behavioural command uses. It requires a path, a
    /// non-blank expected id and a non-negative Int64 revision, then compares the id and revision
    /// with what the project store reports. For example, expectedRevision -1 or the string "3"
    /// fails the shape check, and revision 4 against a stored 5 fails the comparison.
    /// </summary>
    private static async Task<BehaviouralGuardRead> ReadBehaviouralProjectGuardAsync(JsonElement arguments)
    {
        // Checks object shape, property kinds and numeric range together. A failure on any one
        // returns the same invalid_project_precondition error.
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty("projectPath", out JsonElement projectPathValue)
            || projectPathValue.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(projectPathValue.GetString())
            || !arguments.TryGetProperty("expectedProjectId", out JsonElement projectIdValue)
            || projectIdValue.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(projectIdValue.GetString())
            || !arguments.TryGetProperty("expectedRevision", out JsonElement revisionValue)
            || revisionValue.ValueKind != JsonValueKind.Number
            || !revisionValue.TryGetInt64(out long expectedRevision)
            || expectedRevision < 0)
        {
            // On every failure, Guard and ProjectPath are null despite their non-nullable types.
            // Callers must test Error before touching them, and all callers here do.
            return new(null!, null!, Error(
                "invalid_project_precondition",
                "projectPath, expectedProjectId, and a nonnegative expectedRevision are required."));
        }

        string projectPath;
        try
        {
            // A relative path is resolved against the process working directory, not against any
            // project or installation folder.
            projectPath = Path.GetFullPath(projectPathValue.GetString()!);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            // Path-format failures return a fixed message. The exception text is dropped here,
            // unlike in folder inspection.
            return new(null!, null!, Error("invalid_project_path", "projectPath is not a valid local path."));
        }

        // Overlap is tested in both directions. A project inside the installation and an
        // installation inside the project are both refused; for example, a project at a drive root
        // contains any installation on that drive.
        if (PathsOverlap(projectPath, AppContext.BaseDirectory))
        {
            return new(
                null!,
                null!,
                Error(
                    "project_overlaps_installation",
                    "Select a project folder outside the BrasaRix installation."));
        }

        try
        {
            // Reads the stored identity. The store errors caught below all map to
            // project_unavailable.
            BrasaRixProjectIdentity identity =
                await BrasaRixProjectStore.InspectAsync(projectPath);
            // The id comparison is ordinal and exact; the revision must match exactly, so an older
            // or newer stored revision both fail.
            if (identity.ProjectId != projectIdValue.GetString()
                || identity.Revision != expectedRevision)
            {
                return new(
                    null!,
                    null!,
                    Error(
                        "project_precondition_failed",
                        "The project identity or revision changed. Refresh it before analysis."));
            }

            // The guard carries the store's values and the normalised full path, which later
            // commands use instead of the raw arguments.
            return new(new BehaviouralProjectGuard(
                identity.ProjectId,
                identity.Revision,
                projectPath), projectPath, null);
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException
            or SqliteException
            or UnauthorizedAccessException)
        {
            // I/O, format, SQLite and access errors share one message, and no exception detail is
            // returned. Any other exception type propagates.
            return new(null!, null!, Error(
                "project_unavailable",
                "The native BrasaRix project could not be verified for analysis."));
        }
    }

    /// <summary>
    /// Loads a project-contained JSON evidence file. It checks containment, extension, existence,
    /// reparse points and size in that order, then parses it with a depth limit and returns a
    /// detached copy of the root together with a lowercase SHA-256 digest and a forward-slash
    /// relative path.
    /// </summary>
    private static async Task<BehaviouralEvidenceRead> ReadBehaviouralEvidenceAsync(
        JsonElement arguments,
        string projectPath)
    {
        // Rejects a missing, non-string or blank evidencePath with the same error used for a path
        // outside the project.
        if (!arguments.TryGetProperty("evidencePath", out JsonElement value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            return new(null!, Error("invalid_evidence_path", "evidencePath must identify a JSON file inside the selected project."));
        }
        try
        {
            // Trimming a trailing separator keeps the root comparable by prefix. A drive root
            // keeps its separator, and IsPathWithin handles that case.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath));
            // Resolved on its own, so a relative evidencePath is taken against the process working
            // directory, not against the project folder. It must still resolve inside the root.
            string evidencePath = Path.GetFullPath(value.GetString()!);
            // The extension test is case-insensitive, so "Survey.JSON" is accepted. Existence is
            // checked before the reparse walk, which would throw on a missing file.
            if (!IsPathWithin(evidencePath, root)
                || !Path.GetExtension(evidencePath).Equals(".json", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(evidencePath))
            {
                return new(null!, Error("invalid_evidence_path", "evidencePath must identify a JSON file inside the selected project."));
            }
            // Runs after File.Exists, because File.GetAttributes in the walk requires the file to
            // exist.
            if (HasReparsePoint(root, evidencePath))
                return new(null!, Error("unsafe_evidence_path", "Behavioural evidence cannot be read through a reparse point."));
            // An empty file is rejected as well as an oversized one, so the minimum accepted size
            // is 1 byte.
            var info = new FileInfo(evidencePath);
            if (info.Length <= 0 || info.Length > MaximumBehaviouralEvidenceBytes)
                return new(null!, Error("invalid_evidence_size", "Behavioural evidence must be a non-empty JSON file no larger than 8 MiB."));

            // The bytes are read once and both parsed and hashed, so the digest always describes
            // exactly the content that was parsed.
            byte[] bytes = await File.ReadAllBytesAsync(evidencePath);
            using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            // A valid JSON array or scalar at the root is refused; only an object is accepted.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new(null!, Error("invalid_evidence", "Behavioural evidence must contain one JSON object."));
            // For a root C:\p and a file C:\p\evidence\survey.json, this yields
            // "evidence/survey.json".
            string relativePath = Path.GetRelativePath(root, evidencePath)
                .Replace(Path.DirectorySeparatorChar, '/');
            // Clone detaches the root from the JsonDocument, which is disposed when the method
            // returns. The digest is 64 lowercase hex characters.
            return new(new BehaviouralCalibrationEvidence(
                document.RootElement.Clone(),
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                relativePath), null);
        }
        catch (JsonException)
        {
            // Also catches documents nested deeper than the 64-level limit, because exceeding
            // MaxDepth raises a JsonException.
            return new(null!, Error("invalid_evidence", "Behavioural evidence must contain valid bounded JSON."));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException)
        {
            // Covers files deleted or locked after the existence check, and malformed path text.
            // Other exception types propagate.
            return new(null!, Error("evidence_unavailable", "The project-contained behavioural evidence could not be read."));
        }
    }

    /// <summary>
    /// Validates a tabular source and wraps it as calibration evidence without parsing its rows.
    /// When requireMapping is true, the mapping comes from the override (a saved profile) or,
    /// failing that, from the inline "mapping" argument. The evidence keeps the relative path and
    /// digest, and its source node is given the absolute path.
    /// </summary>
    private static async Task<BehaviouralEvidenceRead> ReadTabularEvidenceAsync(
        JsonElement arguments,
        string projectPath,
        bool requireMapping,
        JsonElement? mappingOverride = null,
        JsonElement? mappingProfile = null)
    {
        // A missing, non-string or blank sourcePath is rejected before any path resolution.
        if (!arguments.TryGetProperty("sourcePath", out JsonElement sourceValue)
            || sourceValue.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(sourceValue.GetString()))
        {
            return new(null!, Error("invalid_demand_source_path", "sourcePath must identify a CSV, TSV, or XLSX file inside the selected project."));
        }
        try
        {
            // Same containment basis as the JSON evidence reader: a trimmed full root and an
            // independently resolved source path.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath));
            string sourcePath = Path.GetFullPath(sourceValue.GetString()!);
            // Short-circuit order matters: HasReparsePoint runs only after containment and
            // existence have passed, since it reads file attributes.
            if (!IsPathWithin(sourcePath, root) || !File.Exists(sourcePath) || HasReparsePoint(root, sourcePath))
                return new(null!, Error("invalid_demand_source_path", "sourcePath must identify an existing project-contained CSV, TSV, or XLSX file without a reparse point."));
            // Extension matching is case-insensitive, so ".XLSX" is accepted, while ".xls" and
            // ".txt" are not.
            string extension = Path.GetExtension(sourcePath);
            if (!extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".tsv", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                return new(null!, Error("unsupported_demand_source", "Supported tabular sources are CSV, TSV, and XLSX."));
            // An override from a profile skips this lookup, so a stray inline mapping beside a
            // profile id is ignored here; the caller has already rejected that combination.
            if (requireMapping && mappingOverride is null)
            {
                if (!arguments.TryGetProperty("mapping", out JsonElement inlineMapping) || inlineMapping.ValueKind != JsonValueKind.Object)
                    return new(null!, Error("invalid_source_mapping_selection", "Provide exactly one reviewed mapping with sourcePath."));
                // An inline mapping is used only when it is a JSON object, matching the caller's
                // check.
                mappingOverride = inlineMapping;
            }
            FileInfo source = new(sourcePath);
            // The same 1 byte to 8 MiB bounds as JSON evidence apply, checked before the file is
            // read into memory.
            if (source.Length <= 0 || source.Length > MaximumBehaviouralEvidenceBytes)
                return new(null!, Error("invalid_demand_source_size", "The tabular demand source must be non-empty and no larger than 8 MiB."));
            // The tabular file is read only to hash it. Its rows are not parsed here: the source is
            // passed on by relative path and digest, and by the full path where the runtime reads it.
            byte[] bytes = await File.ReadAllBytesAsync(sourcePath);
            // Gives a forward-slash project-relative path, for example "sources/survey.csv".
            string relativePath = Path.GetRelativePath(root, sourcePath).Replace(Path.DirectorySeparatorChar, '/');
            // The record is built with a default evidence element, and the next steps read that
            // element's raw text and index its source node. The mapping and profile are stored
            // alongside the digest and relative path.
            BehaviouralCalibrationEvidence read = new(default, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), relativePath, mappingOverride, mappingProfile);
            // Re-parsed into a mutable JsonNode, because a JsonElement cannot be edited.
            JsonNode evidence = JsonNode.Parse(read.Evidence.GetRawText())!;
            // The absolute path replaces the path in the source node so the runtime can open the
            // file, while the record still holds the relative path.
            evidence["source"]!["path"] = sourcePath;
            // The with expression copies the record and swaps in the edited evidence, keeping the
            // digest, relative path, mapping and profile.
            return new(read with { Evidence = JsonSerializer.SerializeToElement(evidence) }, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Access, I/O and path-format errors all map to one message. Nothing from the file is
            // returned.
            return new(null!, Error("demand_source_unavailable", "The project-contained tabular demand source could not be read."));
        }
    }

    /// <summary>
    /// Returns true if the file, or any directory from its parent up to and including root, is a
    /// reparse point. If the upward walk leaves root or runs out of parents without reaching root,
    /// it also returns true. For C:\p\a\b\x.csv under root C:\p, it checks x.csv, C:\p\a\b, C:\p\a
    /// and C:\p, and returns false only if none is flagged.
    /// </summary>
    private static bool HasReparsePoint(string root, string filePath)
    {
        // Throws if the file is missing. Both callers check existence first, and their catch
        // blocks handle a file removed in between.
        FileAttributes fileAttributes = File.GetAttributes(filePath);
        if ((fileAttributes & FileAttributes.ReparsePoint) != 0)
            return true;

        DirectoryInfo? directory = new(Path.GetDirectoryName(filePath)!);
        // The containment test stops the walk at the root boundary, so folders above the project
        // are never examined.
        while (directory is not null && IsPathWithin(directory.FullName, root))
        {
            // The root itself is tested before the equality exit below, so a linked project root
            // is also reported.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
            // Case-insensitive equality matches the containment test, so the walk ends at root
            // regardless of letter case.
            if (directory.FullName.Equals(root, StringComparison.OrdinalIgnoreCase))
                return false;
            directory = directory.Parent;
        }
        // Reached only if the walk left root without meeting it, which is treated as unsafe.
        return true;
    }

    /// <summary>
    /// Describes a project folder without opening it in the UI and without an identity
    /// precondition. It collects a bounded file inventory with per-area and per-extension counts, a
    /// manifest summary and the SQLite identity status. Unlike the behavioural guard, several of
    /// its errors include the exception message.
    /// </summary>
    private static async Task<JsonElement> InspectProjectFolderAsync(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty("projectPath", out JsonElement pathValue)
            || pathValue.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(pathValue.GetString()))
        {
            // Any non-object argument or blank path is treated as an invalid project path rather
            // than a malformed request.
            return Error("invalid_project_path", "projectPath must identify an existing local project folder.");
        }

        string projectPath;
        try
        {
            projectPath = Path.GetFullPath(pathValue.GetString()!);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            // The framework's exception message is returned as the error text.
            return Error("invalid_project_path", exception.Message);
        }

        // Existence is checked after normalisation, so a relative path is looked up against the
        // process working directory.
        if (!Directory.Exists(projectPath))
        {
            return Error("project_folder_not_found", "The selected local project folder does not exist.");
        }

        // Recurses into subfolders but skips entries marked System or ReparsePoint, so linked
        // folders are not followed. Inaccessible entries are silently skipped.
        EnumerationOptions enumerationOptions = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
        };

        List<FileInfo> files;
        try
        {
            // Take stops the lazy enumeration after 5001 files, so a very large folder is not
            // walked completely.
            files = new DirectoryInfo(projectPath)
                .EnumerateFiles("*", enumerationOptions)
                .Take(MaximumInventoryFiles + 1)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only errors raised while enumerating reach this catch; inaccessible subfolders are
            // already skipped by the options.
            return Error("project_folder_unreadable", exception.Message);
        }

        // With 7000 files, 5001 are collected, truncated is true and 5000 are kept. With exactly
        // 5000, truncated is false.
        bool truncated = files.Count > MaximumInventoryFiles;
        if (truncated)
            files.RemoveAt(files.Count - 1);

        // Every expected area starts at zero, so an area with no files shows up in missingAreas
        // rather than being absent from the counts.
        Dictionary<string, int> areaCounts = ExpectedProjectAreas
            .ToDictionary(area => area, _ => 0, StringComparer.Ordinal);
        // Catch-all bucket for root-level files and unrecognised first folders.
        areaCounts["other"] = 0;
        // Keys are already lowercased in the loop, so the case-insensitive comparer changes
        // nothing for them.
        var extensionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A long avoids overflow when the sizes of up to 5000 large files are summed.
        long totalBytes = 0;

        try
        {
            // FileInfo.Length can throw if a file is deleted after enumeration.
            // FileNotFoundException derives from IOException, so that case reaches the "changed"
            // error below.
            foreach (FileInfo file in files)
            {
                totalBytes += file.Length;
                // Paths are relative to the project folder, so classification depends only on the
                // first folder inside the project.
                string relativePath = Path.GetRelativePath(projectPath, file.FullName);
                areaCounts[ClassifyProjectArea(relativePath)]++;

                // A file with no extension, such as "Makefile", is grouped under "[no extension]".
                string extension = string.IsNullOrWhiteSpace(file.Extension)
                    ? "[no extension]"
                    : file.Extension.ToLowerInvariant();
                // GetValueOrDefault starts a new extension at 0 before adding one.
                extensionCounts[extension] = extensionCounts.GetValueOrDefault(extension) + 1;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // One vanished or unreadable file fails the whole inspection rather than producing a
            // partial inventory.
            return Error(
                "project_folder_changed",
                $"The project folder changed or became unreadable during inspection: {exception.Message}");
        }

        // Read after the inventory. The manifest's own failures are reported in manifestStatus
        // rather than as an error.
        ProjectManifestSummary manifest = await ReadManifestSummaryAsync(
            Path.Combine(projectPath, ProjectManifestName));

        string databasePath = Path.Combine(projectPath, "project.sqlite");
        BrasaRixProjectIdentity? identity = null;
        // The status starts as "missing" or "invalid" depending on whether the file exists, and is
        // upgraded to "valid" only when the identity read succeeds.
        string sqliteStatus = File.Exists(databasePath) ? "invalid" : "missing";
        if (File.Exists(databasePath))
        {
            try
            {
                // The same store inspection the behavioural guard uses, but here a failure becomes
                // a status string instead of stopping the command.
                identity = await BrasaRixProjectStore.InspectAsync(projectPath);
                sqliteStatus = "valid";
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
            {
                // The exception message is embedded in the status, for example "invalid: "
                // followed by the SQLite error text.
                sqliteStatus = $"invalid: {exception.Message}";
            }
        }

        string installationDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        // Overlap in either direction makes this false, and the response then carries a warning
        // instead of an error.
        bool outsideInstallation = !PathsOverlap(projectPath, installationDirectory);

        // The first 100 relative paths in case-insensitive alphabetical order, taken from the
        // already bounded list, so they may omit files beyond the 5000 inventoried.
        string[] topFiles = files
            .Select(file => Path.GetRelativePath(projectPath, file.FullName))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();

        // Identity fields prefer the SQLite store, then the manifest. The name falls back to the
        // folder name as a last resort, so it is never null. Revision and schema version are
        // strings in both cases: the store's numbers are formatted with ToString, and the manifest
        // values are already strings.
        return JsonSerializer.SerializeToElement(new
        {
            ok = true,
            contract = ContractVersion,
            project = new
            {
                path = projectPath,
                name = identity?.Name ?? manifest.Name ?? new DirectoryInfo(projectPath).Name,
                projectId = identity?.ProjectId ?? manifest.ProjectId,
                revision = identity?.Revision.ToString() ?? manifest.Revision,
                schemaVersion = identity?.SchemaVersion.ToString() ?? manifest.SchemaVersion,
                sqliteStatus,
                manifestStatus = manifest.Status,
                outsideInstallation
            },
            inventory = new
            {
                fileCount = files.Count,
                totalBytes,
                truncated,
                maximumFiles = MaximumInventoryFiles,
                areaCounts,
                missingAreas = ExpectedProjectAreas.Where(area => areaCounts[area] == 0).ToArray(),
                extensionCounts,
                files = topFiles
            },
            warnings = outsideInstallation
                ? Array.Empty<string>()
                : new[]
                {
                    "The project folder overlaps the BrasaRix installation. Select a separate working folder before project writes are enabled."
                }
        });
    }

    /// <summary>
    /// Summarises the manifest. The status is one of missing, too_large, invalid, unreadable or
    /// valid, and the identity fields are filled only when the status is valid. A valid manifest
    /// may still leave any field null if it is absent or not a scalar.
    /// </summary>
    private static async Task<ProjectManifestSummary> ReadManifestSummaryAsync(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            return new ProjectManifestSummary("missing", null, null, null, null);

        try
        {
            var manifestInfo = new FileInfo(manifestPath);
            // The size check happens before the text is read, so an oversized manifest is never
            // loaded into memory.
            if (manifestInfo.Length > MaximumManifestBytes)
                return new ProjectManifestSummary("too_large", null, null, null, null);

            // The whole file is read as text and parsed with default options, so the default
            // nesting limit of 64 applies.
            string text = await File.ReadAllTextAsync(manifestPath);
            using JsonDocument document = JsonDocument.Parse(text);
            // A valid JSON array or scalar is reported as invalid, the same as malformed text.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new ProjectManifestSummary("invalid", null, null, null, null);

            // Each field is read independently; a missing projectId still produces status "valid".
            return new ProjectManifestSummary(
                "valid",
                ReadScalar(document.RootElement, "projectId"),
                ReadScalar(document.RootElement, "name"),
                ReadScalar(document.RootElement, "revision"),
                ReadScalar(document.RootElement, "schemaVersion"));
        }
        catch (JsonException)
        {
            return new ProjectManifestSummary("invalid", null, null, null, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Access and I/O failures are reported as unreadable, kept apart from malformed
            // content.
            return new ProjectManifestSummary("unreadable", null, null, null, null);
        }
    }

    /// <summary>
    /// Strings return their value; numbers and booleans return their JSON text, so revision 7
    /// becomes "7" and true becomes "true". Objects, arrays, null and missing properties return
    /// null.
    /// </summary>
    private static string? ReadScalar(JsonElement root, string propertyName) =>
        root.TryGetProperty(propertyName, out JsonElement property)
        && property.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
            ? property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : property.GetRawText()
            : null;

    /// <summary>
    /// Maps a project-relative path to an area by its first segment, lowercased, with several
    /// folder aliases per area. For example "Public-Transport\gtfs.zip" maps to transit, and
    /// "outputs/run1.csv" maps to results. The root-level "project.sqlite" maps to model; every
    /// other root file uses its whole name as the segment and lands in "other".
    /// </summary>
    private static string ClassifyProjectArea(string relativePath)
    {
        // Exact match only. A project.sqlite inside a subfolder is classified by that folder
        // instead.
        if (relativePath.Equals("project.sqlite", StringComparison.OrdinalIgnoreCase))
            return "model";

        // Both separators are accepted, so the result does not depend on which one a path uses.
        int separatorIndex = relativePath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        string firstSegment = (separatorIndex < 0
            ? relativePath
            : relativePath[..separatorIndex]).ToLowerInvariant();

        // Every result must be an expected area name or "other", because the caller indexes the
        // counters with it.
        return firstSegment switch
        {
            "model" or "network" => "model",
            "demand" => "demand",
            "transit" or "public-transport" => "transit",
            "sources" or "imports" or "data" => "sources",
            "scenarios" or "configuration" => "scenarios",
            "results" or "outputs" => "results",
            "reports" or "documents" or "documentation" => "reports",
            "history" or "revisions" or "checkpoints" => "revisions",
            _ => "other"
        };
    }

    /// <summary>
    /// True when either path contains the other. For example, C:\App and C:\App\data overlap, while
    /// C:\App and C:\App2 do not.
    /// </summary>
    private static bool PathsOverlap(string left, string right)
    {
        string a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left));
        string b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right));
        return IsPathWithin(a, b) || IsPathWithin(b, a);
    }

    /// <summary>
    /// A text-only comparison, case-insensitive, that does not look at the file system. Equal paths
    /// count as contained.
    /// </summary>
    private static bool IsPathWithin(string candidate, string root)
    {
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase))
            return true;

        // The appended separator stops sibling prefixes from matching: C:\proj2 is not within
        // C:\proj. A root that already ends in a separator, such as the drive root C:\, is used as
        // it is.
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Marks a result as handled by this service, including results that report an error.
    /// </summary>
    private static NativeAgentDispatchResult Handled(JsonElement result) => new(true, result);

    /// <summary>
    /// Every error shares the shape { ok: false, error: { code, message } }, so callers can branch
    /// on ok before reading anything else.
    /// </summary>
    private static JsonElement Error(string code, string message) => JsonSerializer.SerializeToElement(new
    {
        ok = false,
        error = new { code, message }
    });

    /// <summary>
    /// Disposes the choice service synchronously first, then awaits the analysis service if one
    /// exists.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        choice.Dispose();
        if (behaviouralAnalysis is not null)
            await behaviouralAnalysis.DisposeAsync();
    }
    /// <summary>
    /// Status plus manifest values as strings. Only the "valid" status fills the other fields.
    /// </summary>
    private sealed record ProjectManifestSummary(
        string Status,
        string? ProjectId,
        string? Name,
        string? Revision,
        string? SchemaVersion);
    /// <summary>
    /// Exactly one outcome is meaningful: either Error is set, or Guard and ProjectPath are. On
    /// error the other two hold null.
    /// </summary>
    private sealed record BehaviouralGuardRead(BehaviouralProjectGuard Guard, string ProjectPath, JsonElement? Error);
    /// <summary>
    /// Evidence is null whenever Error is set, and callers read Evidence only after Error is null.
    /// </summary>
    private sealed record BehaviouralEvidenceRead(BehaviouralCalibrationEvidence? Evidence, JsonElement? Error);
}
