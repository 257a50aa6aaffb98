/*
 * Builds the catalogue of choice-study tools as JSON descriptors. Each descriptor pairs a name and
 * description with a closed input schema and a read-only hint. Tools builds the list through a
 * local helper that adds the shared study arguments, so each entry gives only its own properties
 * and required fields. Handles takes its name set once from that same list during type
 * initialization, so a new entry in Tools is recognized without any other change.
 */
using System.Text.Json.Nodes;
using System.Linq;
namespace BrasaRix;
internal static class ChoiceToolContract
{
    /// <summary>
    /// Calls Tools once and keeps only the names. Ordinal comparison makes matching exact and
    /// case-sensitive, so "Choice_job" is not handled.
    /// </summary>
    private static readonly HashSet<string> Commands = Tools().Select(t => t["name"]!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);

    internal static JsonArray Tools()
    {
        var r = new JsonArray();
        // Reads nothing from a study, so it is the only entry without studyPath and it takes no
        // arguments at all.
        Add("choice_templates", "Discover the native form, RP template, editable SP/starting examples and five model families. Examples are explicit assumptions, not empirical coefficients.", true, new(), []);
        // studyId and revision are listed but stay optional here, because create and open run
        // before the caller has them; the required list becomes studyPath then action.
        Add("choice_workspace", "Create/open a network-independent study; import an immutable local CSV/TSV/XLSX copy or save the reviewed complete form. Configure/import require studyId and revision. Reopen after writes. No source rows returned.", false, new()
        { ["action"]=Enum("create","open","import","configure"), ["sourcePath"]=S("string","Absolute source file for import; original remains unchanged."), ["form"]=S("object","Complete native form from choice_templates/open; preserve PascalCase property names. Review columns, units, availability, independent-person confirmation, nests and model toggles.") }, ["action"]);
        Add("choice_inspect", "Inspect the copied source: sheets, columns, missingness or recognized MobilityManager sites; no individual interview rows.", true, new(), []);
        Add("choice_prepare", "Validate reviewed saved form and common respondent-grouped train/validation/test partitions without fitting; no silent dropped rows.", true, new(), []);
        Add("choice_supply_catalog", "Read published native matrix runs, units and current supply project ID/revision. Requires an explicit saved project folder, no OTP.", true, new() { ["projectPath"]=S("string","Absolute selected BrasaRix supply project folder.") }, ["projectPath"]);
        // The required list ends up as studyPath, studyId, revision, requestId, operation;
        // specification stays optional at schema level.
        Add("choice_start", "Start a bounded local job: five-family comparison, historical questionnaire analysis, RP/SP design, assumed initial model, or supply join. Uses saved form. Poll returned jobId. Reuse identical requestId/arguments after uncertain delivery; change requestId for a new run. Never sends interviews to an LLM.", false, new()
        { ["requestId"]=S("string","Unique caller-generated request key; idempotent within this connection."),
          ["operation"]=Enum("compare","questionnaire","design","starting","supply"),
          ["specification"]=S("object","design/starting: edit choice_templates examples; design supports rpEdits [{code,prompt,enabled}] and excludeDominated. Supply: projectPath,projectId,revision,runId,originColumn,destinationColumn,scenario,period,bindings [{SourceValue,Layer,Column,TargetUnit,Factor}]. Use exact published identifiers and explicit conversion factors; never infer personal availability.") }, ["requestId", "operation"]);
        Add("choice_job", "Read job status. Only completed confirms selected persisted results. Failed/cancelled jobs do not select a new result; reopen study for its new revision.", true, new() { ["jobId"]=S("string","Job ID returned by choice_start.") }, ["jobId"]);
        Add("choice_cancel", "Cancel exactly the specified running job; completed jobs remain saved. Poll until terminal status.", false, new() { ["jobId"]=S("string","Job ID returned by choice_start.") }, ["jobId"]);
        Add("choice_results", "List up to 100 locally saved result paths and source revisions. Historical results are not refitted.", true, new(), []);
        Add("choice_result", "Read an aggregate report with specification, diagnostics and source revision; no HTML, source rows or person-level predictions. Incomplete data and synthetic validation are not empirical transfer evidence.", true, new() { ["resultPath"]=S("string","Optional project-relative path returned by choice_results; defaults to selected result.") }, []);
        Add("choice_export", "Export a saved report as HTML, JSON or its specification to a new immutable file within this study. Returns relative path and hash; does not publish externally.", false, new() { ["resultPath"]=S("string","Optional saved result path returned by choice_results."), ["format"]=Enum("html","json","specification") }, ["format"]);
        return r;
        // read becomes readOnlyHint. Every tool is marked non-destructive and closed-world, and
        // additionalProperties false makes a validating caller reject any argument not listed.
        void Add(string name, string description, bool read, JsonObject extra, string[] required)
        {
            var p = new JsonObject(); var req = new JsonArray();
            if (name != "choice_templates")
            {
                p["studyPath"]=S("string","Absolute user-selected standalone study folder, outside the application installation."); req.Add("studyPath");
                // choice_job and choice_cancel address a job by jobId alone, so they get neither
                // studyId nor revision; choice_cancel, for example, requires only studyPath and
                // jobId.
                if (name != "choice_job" && name != "choice_cancel") { p["studyId"]=S("string","Exact ID returned by open/create; required except for those two workspace actions."); p["revision"]=S("integer","Exact current study revision; required except for open/create."); if (name != "choice_workspace") { req.Add("studyId"); req.Add("revision"); } }
            }
            // Each value is still parented to extra, and a System.Text.Json node may have only one
            // parent, so assigning it directly would throw; the deep clone gives p its own copy.
            foreach (var property in extra) p[property.Key] = property.Value?.DeepClone();
            foreach (var field in required) req.Add(field);
            r.Add(new JsonObject { ["name"]=name, ["description"]=description,
                ["inputSchema"]=new JsonObject { ["type"]="object", ["properties"]=p, ["required"]=req, ["additionalProperties"]=false },
                ["annotations"]=new JsonObject { ["readOnlyHint"]=read, ["destructiveHint"]=false, ["openWorldHint"]=false } });
        }
    }
    internal static JsonObject S(string type, string description) => new() { ["type"]=type, ["description"]=description };
    /// <summary>
    /// Wraps each value as a JsonValue so the enum array holds plain strings; Enum("html","json")
    /// gives {type:"string", enum:["html","json"]}.
    /// </summary>
    internal static JsonObject Enum(params string[] values) => new() { ["type"]="string", ["enum"]=new JsonArray(values.Select(v => JsonValue.Create(v)!).ToArray()) };
    internal static bool Handles(string command) => Commands.Contains(command);
}
