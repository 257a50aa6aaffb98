/*
 * Reads a project's road-only construction flag from its SQLite store, and patches browser
 * JavaScript sources by exact text substitution so that a guided study-area import can exclude
 * public transport. The script patches add a "Road only" checkbox and an options button to the OSM
 * form, then make the importer drop transit demand, persist the flag and return a disabled transit
 * result. RoadOnlyConstructionTests runs related suites and writes the composed scripts. It builds
 * an ordinary and a road-only fixture project and checks that each flag survives reopening; for
 * the road-only one it also checks that the transit bootstrap still runs the road step. It returns
 * 0 on success or 1 after printing the exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class RoadOnlyConstruction
{
    /// <summary>
    /// Opens the store read-only and returns true only when json_extract yields the integer 1,
    /// which is how SQLite returns JSON true; a missing row or path gives null, and JSON false
    /// gives 0, both read as false.
    /// </summary>
    internal static bool Read(BrasaRixProjectIdentity project)
    {
        using var connection=BrasaRixProjectStore.OpenConnection(project.DatabasePath,SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command=connection.CreateCommand();
        command.CommandText="SELECT json_extract(json, '$.automatic_import_policy.road_only') FROM project_fields WHERE name = 'infos'";
        return command.ExecuteScalar() is long enabled && enabled is 1;
    }

    /// <summary>
    /// Line endings in the source are normalised to LF before matching, so every anchor must be
    /// written with \n only. The CRLF text that a replacement inserts is normalised again by the
    /// next chained call.
    /// </summary>
    private static string Replace(string source,string before,string after)
    {
        source=source.Replace("\r\n","\n",StringComparison.Ordinal);
        // A missing anchor throws instead of returning unpatched script; an anchor that occurs
        // more than once is replaced at every occurrence.
        if(!source.Contains(before,StringComparison.Ordinal)) throw new InvalidOperationException("Road-only construction integration changed.");
        return source.Replace(before,after,StringComparison.Ordinal);
    }

    /// <summary>
    /// The inner patch inserts the checkbox entry before the osmTransportNetwork entry, and only
    /// when guidedStudyArea is set; ticking it hides six transit-demand fields. The outer patch
    /// puts an Options button first. That button hides the modal, waits for the construction
    /// options dialog, copies the zoning and cordon values from osm_demand back into the form and
    /// shows the modal again, also after an error, which it rethrows.
    /// </summary>
    internal static string ComposeOptions(string source)=>Replace(Replace(source,
        "      {\n        id: \"osmTransportNetwork\",",
        "      ...(guidedStudyArea ? [{id: \"osmRoadOnly\", input_type: \"checkbox\",\r\n        checks: [{id: \"enabled\", label: \"#Road only\"}], default: [],\r\n        onchange: event => {\r\n          const form = get_form(event);\r\n          const enabled = form.blocks.osmRoadOnly.getInput()?.enabled === true;\r\n          for (const id of ['osmTransitDemandSource','osmTransitDemandSha256','osmTransitAccessMode',\r\n            'osmTransitAccessMinutes','osmTransitDemandAsc','osmTransitDemandBeta']) form.blocks[id]?.setHidden(enabled);\r\n        }}] : []),\r\n      {\r\n        id: \"osmTransportNetwork\","),
        "buttons: guidedStudyArea ? [{","buttons: guidedStudyArea ? [{\r\n          text: \"#Options\", bi_class: \"bi-sliders\",\r\n          onclick: async event => {\r\n            const popup = get_popup(event), form = get_form(event), map = get_map(event);\r\n            popup.hideModal();\r\n            try {\r\n              await globalThis.openBrasaRixConstructionOptions(() => {\r\n                const demand = map.file.infos.params.osm_demand;\r\n                if (demand) {\r\n                  for (const [field, key] of [['osmZoningDetail','zoning_target_zones'],['osmCordonMergeDistance','osm_cordon_merge_metres']]) {\r\n                    const input = form.blocks[field]?.group?.input;\r\n                    if (input && demand[key] != null) input.value = demand[key];\r\n                  }\r\n                }\r\n                popup.showModal();\r\n              });\r\n            } catch (error) { popup.showModal(); throw error; }\r\n          }\r\n        }, {");

    /// <summary>
    /// Applies five patches in order. At run time, the later patches read sourceOptions.road_only,
    /// which only the first patch sets from the checkbox.
    /// </summary>
    internal static string ComposeImporter(string source)
    {
        source=Replace(source,"    sourceOptions = await resolveOpenStreetMapStudyAreaOptions(b, createOpenStreetMapOptionsSchema(b));",
            "    sourceOptions = await resolveOpenStreetMapStudyAreaOptions(b, createOpenStreetMapOptionsSchema(b));\n    if (guidedStudyArea) sourceOptions.road_only = get_form(b).blocks.osmRoadOnly?.getInput()?.enabled === true;");
        source=Replace(source,"const sourcePath = String(blocks.osmTransitDemandSource?.getInput() ?? \"\").trim();",
            "const sourcePath = sourceOptions.road_only ? '' : String(blocks.osmTransitDemandSource?.getInput() ?? \"\").trim();");
        source=Replace(source,"  beginBrasaRixAutomaticImport(map.file);",
            "  beginBrasaRixAutomaticImport(map.file);\n  map.file.infos.automatic_import_policy.road_only = sourceOptions.road_only === true;");
        // The modes object is shallow-copied before transit is deleted, so the object that
        // getSelectedOsmDemandSettings returned keeps its transit entry.
        source=Replace(source,"  const demandSettings = {...getSelectedOsmDemandSettings(), ...resolutionSettings};",
            "  const demandSettings = {...getSelectedOsmDemandSettings(), ...resolutionSettings};\r\n  if (sourceOptions.road_only === true) {\r\n    delete demandSettings.transit_source;\r\n    demandSettings.modes = {...demandSettings.modes};\r\n    delete demandSettings.modes.transit;\r\n  }");
        return Replace(source,"async function buildSelectedBaseModelTransit(map, source, run) {",
            "async function buildSelectedBaseModelTransit(map, source, run) {\r\n  if (source.road_only === true) {\r\n    run.throwIfCancelled();\r\n    return map.file.infos.public_transport = {available:false, status:'disabled', reason:'road_only',\r\n      sources:[], warnings:[], summary:{sourcesConsidered:0, sourcesSelected:0, routes:0, journeys:0, stops:0}};\r\n  }");
    }
}

internal static class RoadOnlyConstructionTests
{
    internal static async Task<int> Run(string assets,string output)
    {
        try
        {
            await RegionalPbfTransitTests.Run();
            Directory.CreateDirectory(output);
            await AdministrativeAreaCacheTests.Run(output);
            File.WriteAllText(Path.Combine(output,"options.js"),RoadOnlyConstruction.ComposeOptions(File.ReadAllText(Path.Combine(assets,"GIS","DataSources","OSM.js"))));
            File.WriteAllText(Path.Combine(output,"importer.js"),OsmImportResponse.Compose(File.ReadAllText(Path.Combine(assets,"TransportModel","ImportOSM.js")),Array.Empty<string>()));
            // The ordinary project runs first and only checks that its false flag persists. The
            // road-only project also exercises the transit bootstrap.
            foreach(bool roadOnly in new[]{false,true})
            {
                // The flag is stored both under Infos.automatic_import_policy, which Read queries,
                // and under Inputs.osm_demand.
                var payload=JsonSerializer.SerializeToElement(new{Algorithms=Array.Empty<object>(),Infos=new{automatic_import_policy=new{road_only=roadOnly}},Networks=Array.Empty<object>(),Inputs=new{osm_demand=new{road_only=roadOnly}}});
                string folder=Path.Combine(output,roadOnly?"road-project":"ordinary-project");
                await BrasaRixProjectStore.CreateAsync(folder,Guid.NewGuid().ToString("N"),"Scope fixture",payload);
                var project=await BrasaRixProjectStore.InspectAsync(folder);
                if(RoadOnlyConstruction.Read(project)!=roadOnly) throw new Exception("Construction scope did not survive reopening.");
                if(!roadOnly) continue;
                var manifest=new JsonObject();
                int executions=0,completions=0;
                var settings=new AutomaticAssignmentJobs_GPT.Settings_GPT(true,0.15,1.2,1000,8,1e-08,180d,100,1500d,null,100,300d,14400d,900,1800,300d,0.0001,1000,10d,60d,null,null,900,"region",false,1d,true);
                // The two callbacks only count their calls: the first returns a completed task,
                // the second increments completions.
                await AutomaticTransitBootstrap.RunAsync(project,settings,CancellationToken.None,Path.Combine(output,"must-not-prepare-transit"),manifest,new List<AutomaticAssignmentJobs_GPT.TransitInput_GPT>(),()=>{executions++;return Task.CompletedTask;},()=>completions++);
                // A pass needs exactly one call to each callback, a manifest state of "disabled",
                // and no transit preparation folder on disk.
                if(executions!=1||completions!=1||manifest["automaticTransitPreparation"]?["state"]?.ToString()!="disabled"||Directory.Exists(Path.Combine(output,"must-not-prepare-transit"))) throw new Exception("Road-only construction attempted passenger preparation or lost the road portfolio.");
            }
            // The summary file is written only after both projects have passed every check.
            File.WriteAllText(Path.Combine(output,"native-checks.json"),"{\"passed\":true,\"checks\":[\"persisted-road-scope\",\"ordinary-scope-preserved\",\"no-transit-bootstrap\",\"road-portfolio-executed\"]}");
            return 0;
        }
        catch(Exception exception){Console.Error.WriteLine(exception);return 1;}
    }
}
