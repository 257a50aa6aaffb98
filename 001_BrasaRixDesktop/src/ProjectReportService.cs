/*
 * Turns saved project data into hashed report evidence, then renders an authored report from that
 * evidence into HTML and PDF. PrepareAsync checks the expected project identity and revision and
 * gathers evidence by kind: comparisons go to ProjectInterventionReport, assignments to
 * AssignmentReport with map captures, and model creation to a direct read of the project database.
 * It checks the revision again, and SaveEvidenceAsync writes evidence.json into a fresh folder and
 * returns its SHA-256 with the authoring contract. RenderAsync accepts a document only with that
 * same hash, schema, project and language. RenderDocument then builds encoded HTML that
 * ReportPdfWriter turns into a PDF.
 */
#nullable enable
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ProjectReportService
{
    /// <summary>
    /// RenderAsync rejects any authored document whose schema differs from this value, and the
    /// rendered footer prints it.
    /// </summary>
    internal const string Schema = "brasarix.project-report.v1";

    /// <summary>
    /// Built again on every call and returned with each prepared evidence set, so the author
    /// receives the kinds, section names and an example alongside the evidence. Anonymous member
    /// names serialize exactly as written.
    /// </summary>
    internal static JsonElement Contract() => JsonSerializer.SerializeToElement(new
    {
        schema = Schema,
        languages = Languages,
        kinds = new[] { "model_creation", "assignment", "comparison" },
        workflow = new[]
        {
            "Select language and case questions",
            "Prepare native evidence",
            "Author sections from the evidence",
            "Render and inspect the PDF"
        },
        requiredSections = new[]
        {
            "summary", "scope", "sources", "method", "results", "interpretation", "limitations"
        },
        optionalCreationSections = new[]
        {
            "study_area", "network", "zoning", "demand", "transit", "construction_checks"
        },
        optionalAssignmentSections = new[]
        {
            "assigned_demand", "performance", "flows", "high_load_areas", "critical_arcs"
        },
        optionalComparisonSections = new[]
        {
            "intervention", "comparison_basis", "changes", "kpis",
            "comparison_maps", "interpretation", "limitations"
        },
        authoringGuidance =
            "Keep the common evidence envelope. Adapt headings, paragraphs, tables and relevant sections to the case and questions. Distinguish saved observations, assumptions and interpretations. Use evidencePaths on factual sections. Additional sections are allowed.",
        example = new
        {
            schema = Schema,
            language = "en",
            title = "Case-specific title",
            sections = new[]
            {
                new
                {
                    // The example's evidence path "project" resolves in RenderDocument because the
                    // saved envelope has a top-level "project" object.
                    id = "summary",
                    title = "Summary",
                    paragraphs = new[] { "Evidence-backed prose in the selected language." },
                    evidencePaths = new[] { "project" }
                }
            }
        }
    });

    /// <summary>
    /// Reads the required "language" property and accepts only exact matches from Languages, so
    /// "EN" or "en-US" is rejected.
    /// </summary>
    private static string Language(JsonElement args)
    {
        var value = MatrixNativeCommands.Required(args, "language"); if (!Languages.Contains(value)) throw new InvalidDataException("Select a supported report language."); return value;
    }

    /// <summary>
    /// Concurrency guard: re-inspects the project on disk and requires both its ID and revision to
    /// equal expectedProjectId and expectedRevision from the arguments. A missing or non-numeric
    /// expectedRevision throws from GetProperty or GetInt64.
    /// </summary>
    private static async Task<BrasaRixProjectIdentity> CheckAsync(string path, JsonElement args)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        // Any revision difference fails, whether the project moved ahead or the caller holds a
        // newer number.
        if (identity.ProjectId != MatrixNativeCommands.Required(args, "expectedProjectId") || identity.Revision != args.GetProperty("expectedRevision").GetInt64())
            throw new InvalidOperationException("The project changed. Refresh before preparing the report.");
        return identity;
    }

    internal static async Task<JsonElement> PrepareAsync(JsonElement args)
    {
        var path = MatrixNativeCommands.Required(args, "projectPath");
        // The identity check runs before the language and kind are validated, so a stale project
        // is reported first.
        var project = await CheckAsync(path, args);
        var language = Language(args);
        var kind = MatrixNativeCommands.Required(args, "kind");
        // Comparisons return whatever ProjectInterventionReport produces, and the second revision
        // check below is not run on this path.
        if (kind == "comparison") return await ProjectInterventionReport.PrepareAsync(args);
        JsonObject evidence;
        if (kind == "assignment")
        {
            var source = args.GetProperty("assignment");
            // Copies the assignment arguments into a mutable node and stamps the verified
            // identity, so the assignment read is bound to the revision just checked.
            var root = JsonNode.Parse(source.GetRawText())!.AsObject();
            root["expectedProjectId"] = project.ProjectId;
            root["expectedRevision"] = project.Revision;
            evidence = await AssignmentReport.ReadAsync(path, JsonSerializer.SerializeToElement(root));
            evidence["language"] = language;
            // RenderDocument later resolves a section's mapId against an evidence "mapSnapshots"
            // array whose entries carry "id" and "path".
            await MapScreenshotService.CaptureReportAsync(evidence, path, await MapScreenshotService.ReadHomePresentationAsync());
        }
        else if (kind == "model_creation")
        {
            // The creation read is synchronous SQLite and file work, so it runs off the calling
            // thread.
            evidence = await Task.Run(() => ReadCreationEvidence(project));
        }
        else throw new InvalidDataException("Unsupported report kind.");
        // Catches a save made while evidence was being gathered; if the revision moved, nothing is
        // written.
        await CheckAsync(path, args);
        return await SaveEvidenceAsync(project, kind, language, evidence);
    }

    /// <summary>
    /// Shared save step: it adds element analyses, wraps the evidence in a versioned envelope with
    /// project identity and time, and writes it once to a new folder.
    /// </summary>
    internal static async Task<JsonElement> SaveEvidenceAsync(
        BrasaRixProjectIdentity project, string kind, string language, JsonObject evidence)
    {
        // Added to every evidence set saved here, replacing any existing "elementAnalyses" key.
        evidence["elementAnalyses"] = await CriticalLinkReportEvidence.ReadAsync(project);
        // Each preparation gets its own folder named by a 32-hex-digit GUID, so earlier evidence
        // files are never overwritten.
        var folder = ActivityDemandService.Contained(project.ProjectDirectory,
            Path.Combine(project.ProjectDirectory, "reports", "documents", Guid.NewGuid().ToString("N")));
        var envelope = new JsonObject
        {
            ["schema"] = "brasarix.report-evidence.v1",
            ["kind"] = kind,
            ["language"] = language,
            ["preparedUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["project"] = new JsonObject
            {
                ["id"] = project.ProjectId, ["name"] = project.Name, ["revision"] = project.Revision
            },
            ["evidence"] = evidence
        };
        var evidencePath = Path.Combine(folder, "evidence.json");
        var json = envelope.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await Task.Run(() => Directory.CreateDirectory(folder));
        // Written as UTF-8 without a byte order mark.
        await File.WriteAllTextAsync(evidencePath, json, new UTF8Encoding(false));
        // The hash comes from the bytes read back from disk, so it is computed the same way
        // RenderAsync recomputes it. It is lowercase hex, 64 characters.
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(evidencePath))).ToLowerInvariant();
        // availableEvidence lists the evidence's top-level keys, such as "inventory" or
        // "elementAnalyses", so the author knows which evidence paths exist.
        return JsonSerializer.SerializeToElement(new
        {
            reportEvidenceReady = true, evidencePath, evidenceSha256 = hash, language, kind,
            expectedProjectId = project.ProjectId, expectedRevision = project.Revision,
            availableEvidence = evidence.Select(item => item.Key).ToArray(), contract = Contract(),
            instruction = "Read the project-contained evidence.json, author a document in the selected language, then call brasarix_render_report with its unchanged evidence hash. Use native map snapshots for assignment figures."
        });
    }

    /// <summary>
    /// Reads the creation evidence inside one read-only, deferred transaction, so all queries see
    /// the same saved state.
    /// </summary>
    internal static JsonObject ReadCreationEvidence(BrasaRixProjectIdentity project)
    {
        using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open(); using var transaction = connection.BeginTransaction(true); using var command = connection.CreateCommand(); command.Transaction = transaction;
        // A missing or NULL infos row becomes an empty object, and later lookups then yield null.
        command.CommandText = "SELECT json FROM project_fields WHERE name='infos'"; var infos = JsonNode.Parse((string?)command.ExecuteScalar() ?? "{}")!.AsObject();
        var result = new JsonObject();
        // "persistence" is added only when the singleton state row exists.
        command.CommandText = "SELECT created_utc,updated_utc,revision FROM project_state WHERE singleton=1"; using (var reader = command.ExecuteReader()) if (reader.Read()) result["persistence"] = new JsonObject { ["createdUtc"] = reader.GetString(0), ["updatedUtc"] = reader.GetString(1), ["revision"] = reader.GetInt64(2) };
        foreach (var name in new[] { "study_area", "osm_import_conversion", "network_construction_report",
            "model_construction", "osm_selected_zoning", "osm_demand", "public_transport", "osm_cordon" })
            result[name] = infos[name]?.DeepClone();
        command.CommandText = "SELECT collection_name,entity_count FROM collection_statistics ORDER BY collection_name";
        // Keyed by collection name; a repeated name keeps the last count read.
        var counts = new JsonObject(); using (var reader = command.ExecuteReader()) while (reader.Read()) counts[reader.GetString(0)] = reader.GetInt64(1);
        result["inventory"] = counts;
        // The first 20 journal entries in sequence order, which is why the key is
        // "initialHistory".
        command.CommandText = "SELECT revision,operation,created_utc FROM change_journal ORDER BY sequence LIMIT 20"; var history = new JsonArray();
        using (var reader = command.ExecuteReader()) while (reader.Read()) history.Add(new JsonObject { ["revision"] = reader.GetInt64(0), ["operation"] = reader.GetString(1), ["createdUtc"] = reader.GetString(2) });
        result["initialHistory"] = history;
        // The matrix tables are optional, so sqlite_master is checked first. Without them,
        // "matrixRuns" and "matrixLayers" are simply absent.
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='ms_matrix_runs'";
        if (Convert.ToInt32(command.ExecuteScalar()) != 0)
        {
            // Only published runs, the 20 with the earliest created_utc.
            command.CommandText = "SELECT run_id,source_revision,created_utc,zone_count,report_json FROM ms_matrix_runs WHERE state='published' ORDER BY created_utc LIMIT 20";
            var runs = new JsonArray();
            // A NULL report_json becomes JSON null rather than a parse error.
            using (var reader = command.ExecuteReader()) while (reader.Read()) runs.Add(new JsonObject { ["runId"] = reader.GetString(0), ["sourceRevision"] = reader.GetInt64(1), ["createdUtc"] = reader.GetString(2), ["zoneCount"] = reader.GetInt64(3), ["report"] = reader.IsDBNull(4) ? null : JsonNode.Parse(reader.GetString(4)) });
            result["matrixRuns"] = runs;
            // Layers are not limited to the runs selected above. The first 500 by run_id and
            // layer_id are taken.
            command.CommandText = "SELECT run_id,layer_id,name,unit,total,stored_cells,missing_cells,unavailable_cells FROM ms_matrix_layers ORDER BY run_id,layer_id LIMIT 500";
            var layers = new JsonArray(); using (var reader = command.ExecuteReader()) while (reader.Read()) layers.Add(new JsonObject { ["runId"] = reader.GetString(0), ["id"] = reader.GetString(1), ["name"] = reader.GetString(2), ["unit"] = reader.GetString(3), ["total"] = reader.GetDouble(4), ["storedCells"] = reader.GetInt64(5), ["missingCells"] = reader.GetInt64(6), ["unavailableCells"] = reader.GetInt64(7) });
            result["matrixLayers"] = layers;
        }
        // The transaction ends here; retained reports are read afterwards from files, outside the
        // database snapshot.
        transaction.Commit();
        result["retainedReports"] = ReadRetainedReports(project.ProjectDirectory, infos);
        // The bounds stated here match the LIMIT clauses above: 20, 20 and 500.
        result["coverage"] = "Initial history is bounded to 20 entries, published matrix runs to 20 and layers to 500. Inventory describes the captured saved revision. Historical metadata retains its own source revision and limitations.";
        return result;
    }

    /// <summary>
    /// Collects candidate report file paths from infos and from the latest automatic-assignment
    /// marker, then reads each as parsed JSON with its SHA-256.
    /// </summary>
    private static JsonObject ReadRetainedReports(string projectPath, JsonObject infos)
    {
        var paths = new List<string>();
        var transitPath = infos["public_transport"]?["report_path"]?.ToString();
        if (!string.IsNullOrEmpty(transitPath)) paths.Add(transitPath);
        // A zoning artifact path contributes two files, the status and the quality result.
        var zoningPath = infos["osm_selected_zoning"]?["artifact_path"]?.ToString();
        if (!string.IsNullOrEmpty(zoningPath))
        {
            paths.Add(Path.Combine(zoningPath, "status.json"));
            paths.Add(Path.Combine(zoningPath, "result-artifacts", "quality.json"));
        }
        // The marker's jobId is used only if it parses as a 32-hex-digit GUID, so the job folder
        // name holds nothing but hex digits.
        var marker = ActivityDemandService.Contained(projectPath, Path.Combine(projectPath, "reports", "automatic-assignment", "latest.json"));
        if (File.Exists(marker))
        {
            var id = JsonNode.Parse(File.ReadAllText(marker))?["jobId"]?.ToString();
            if (id != null && Guid.TryParseExact(id, "N", out _))
            {
                paths.Add(Path.Combine("reports", "automatic-assignment", id, "manifest.json"));
                paths.Add(Path.Combine("reports", "automatic-assignment", id, "transit-preparation.json"));
            }
        }
        var result = new JsonObject();
        // Distinct drops repeated paths. Each result key is the path string as collected;
        // Path.Combine returns a rooted second argument unchanged, so absolute paths from infos
        // are used as they are.
        foreach (var relative in paths.Distinct())
        {
            var path = ActivityDemandService.Contained(projectPath, Path.Combine(projectPath, relative));
            // A missing file is recorded as unavailable instead of failing the preparation.
            if (!File.Exists(path)) { result[relative] = new JsonObject { ["available"] = false }; continue; }
            // One file over 16 MiB aborts the whole preparation.
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("A construction report exceeds the evidence size limit.");
            // The raw bytes are hashed, while the data is parsed from a separate text read of the
            // same file.
            var bytes = File.ReadAllBytes(path);
            result[relative] = new JsonObject
            {
                ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
                ["data"] = JsonNode.Parse(File.ReadAllText(path))
            };
        }
        return result;
    }


    /// <summary>
    /// Renders a report only against evidence unchanged since preparation, and writes report.json,
    /// report.html and report.pdf into a new subfolder beside the evidence.
    /// </summary>
    internal static async Task<JsonElement> RenderAsync(JsonElement args)
    {
        var path = MatrixNativeCommands.Required(args, "projectPath");
        var project = await CheckAsync(path, args);
        var evidencePath = ActivityDemandService.Contained(path, MatrixNativeCommands.Required(args, "evidencePath"));
        // The evidence file is limited to 64 MiB before it is read.
        if (new FileInfo(evidencePath).Length > 64 * 1024 * 1024) throw new InvalidDataException("The report evidence is too large.");
        var evidenceBytes = await File.ReadAllBytesAsync(evidencePath);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(evidenceBytes)).ToLowerInvariant();
        // Compared case-sensitively with the lowercase hex that SaveEvidenceAsync returned, so any
        // edit to evidence.json after preparation is rejected.
        if (hash != MatrixNativeCommands.Required(args, "evidenceSha256")) throw new InvalidDataException("The report evidence changed. Prepare it again.");
        var evidence = JsonNode.Parse(await File.ReadAllTextAsync(evidencePath))!.AsObject();
        // The revision is not compared here. Both the evidence revision and the current revision
        // are returned so the caller can see any drift.
        if (evidence["schema"]?.ToString() != "brasarix.report-evidence.v1" ||
            evidence["project"]?["id"]?.ToString() != project.ProjectId) throw new InvalidDataException("Select prepared report evidence from this project.");
        if (evidence["kind"]?.ToString() == "comparison")
            await ProjectInterventionReport.VerifyPreparedAsync(path, evidence["evidence"]!.AsObject());
        // The document's language must be supported and equal to the language stored in the
        // prepared evidence.
        var document = args.GetProperty("document"); var language = Language(document);
        if (document.GetProperty("schema").GetString() != Schema || language != evidence["language"]?.ToString())
            throw new InvalidDataException("Use the prepared report schema and selected language.");
        // Each render gets a new GUID subfolder next to evidence.json, so repeated renders of one
        // evidence set keep separate outputs.
        var folder = ActivityDemandService.Contained(path, Path.Combine(Path.GetDirectoryName(evidencePath)!, Guid.NewGuid().ToString("N")));
        // HTML is built and validated before any output is written, so a rejected document leaves
        // no folder behind.
        var html = await Task.Run(() => RenderDocument(document, evidence, path));
        await Task.Run(() => Directory.CreateDirectory(folder));
        var htmlPath = Path.Combine(folder, "report.html"); var pdfPath = Path.Combine(folder, "report.pdf"); var documentPath = Path.Combine(folder, "report.json");
        // Records the authored document with the evidence hash and the evidence's own revision,
        // not the current project revision.
        await File.WriteAllTextAsync(documentPath, JsonSerializer.Serialize(new
        {
            projectId = project.ProjectId,
            projectRevision = evidence["project"]!["revision"]!.GetValue<long>(), method = evidence["evidence"]?["method"]?.ToString(),
            selection = evidence["evidence"]?["selection"]?.DeepClone(), document, evidencePath, evidenceSha256 = hash,
            exportedUtc = DateTimeOffset.UtcNow
        }, new JsonSerializerOptions { WriteIndented = true }));
        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8);
        await ReportPdfWriter.WriteAsync(htmlPath, pdfPath);
        // The URI carries the escaped project ID and the PDF path relative to the project.
        var uri = "brasarix://report?project=" + Uri.EscapeDataString(project.ProjectId) + "&path=" + Uri.EscapeDataString(Path.GetRelativePath(path, pdfPath));
        return JsonSerializer.SerializeToElement(new { reportReady = true, pdfPath, pdfUri = uri, htmlPath, documentPath, evidencePath, language, evidenceRevision = evidence["project"]!["revision"]!.GetValue<long>(), currentRevision = project.Revision });
    }

    /// <summary>
    /// Requires a non-blank string of at most limit characters, checked before encoding, and
    /// returns it HTML-encoded. A JSON null becomes "" and is rejected.
    /// </summary>
    private static string Text(JsonElement value, string name, int limit)
    {
        var text = value.GetProperty(name).GetString() ?? "";
        if (string.IsNullOrWhiteSpace(text) || text.Length > limit) throw new InvalidDataException($"Invalid report {name}.");
        return WebUtility.HtmlEncode(text);
    }

    /// <summary>
    /// Builds one self-contained HTML page. Every authored string is HTML-encoded, and images are
    /// embedded as data URIs, which matches the page's Content-Security-Policy.
    /// </summary>
    private static string RenderDocument(JsonElement document, JsonObject envelope, string projectPath)
    {
        var title = Text(document, "title", 300); var language = Language(document);
        // A document needs one to fifty sections.
        var sections = document.GetProperty("sections"); if (sections.GetArrayLength() is < 1 or > 50) throw new InvalidDataException("Use one to fifty report sections.");
        // The $$ raw string keeps single braces in the CSS literal and interpolates only {{...}}.
        // The language value is one of the fixed codes, and the title is already encoded.
        var html = new StringBuilder($$"""<!doctype html><html lang="{{language}}"><meta charset="utf-8"><meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; img-src data:"><title>{{title}}</title><style>@page{size:A4;margin:19mm 20mm}body{font:11pt 'Segoe UI',sans-serif;color:#243d49;line-height:1.48}h1,h2{font-family:Georgia,serif;line-height:1.2}h1{font-size:25pt}h2{font-size:18pt;margin-top:9mm;break-after:avoid}p{white-space:pre-wrap}table{border-collapse:collapse;width:100%;font-size:9pt}td,th{padding:6px;border-bottom:1px solid #d8e1e4;text-align:left;vertical-align:top;overflow-wrap:anywhere}tr{break-inside:avoid}img{max-width:100%;max-height:150mm;object-fit:contain}.source{font-size:8pt;color:#53666f;overflow-wrap:anywhere}.page{break-before:page}</style><body><h1>{{title}}</h1>""");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in sections.EnumerateArray())
        {
            // Section IDs must be unique under ordinal comparison.
            var id = section.GetProperty("id").GetString(); if (!ids.Add(id!)) throw new InvalidDataException("Report section IDs must be unique.");
            // pageBreak true starts the section on a new page through the .page class.
            html.Append(section.TryGetProperty("pageBreak", out var breakElement) && breakElement.GetBoolean() ? "<section class='page'>" : "<section>");
            html.Append($"<h2>{Text(section, "title", 300)}</h2>");
            // Paragraph count is unbounded, but each paragraph is limited to 20000 characters; a
            // null paragraph renders empty.
            if (section.TryGetProperty("paragraphs", out var paragraphs)) foreach (var paragraph in paragraphs.EnumerateArray())
                { var value = paragraph.GetString() ?? ""; if (value.Length > 20000) throw new InvalidDataException("A report paragraph is too long."); html.Append($"<p>{WebUtility.HtmlEncode(value)}</p>"); }
            if (section.TryGetProperty("table", out var table))
            {
                // Tables allow 1 to 12 columns and at most 500 rows, and every row must have as
                // many cells as there are columns.
                var columns = table.GetProperty("columns"); if (columns.GetArrayLength() is < 1 or > 12 || table.GetProperty("rows").GetArrayLength() > 500) throw new InvalidDataException("The report table exceeds the supported size.");
                html.Append("<table><thead><tr>"); foreach (var column in columns.EnumerateArray()) html.Append($"<th>{WebUtility.HtmlEncode(column.GetString())}</th>"); html.Append("</tr></thead><tbody>");
                foreach (var row in table.GetProperty("rows").EnumerateArray()) { if (row.GetArrayLength() != columns.GetArrayLength()) throw new InvalidDataException("Report table rows must match their columns."); html.Append("<tr>"); foreach (var cell in row.EnumerateArray()) html.Append($"<td>{WebUtility.HtmlEncode(cell.GetString())}</td>"); html.Append("</tr>"); }
                html.Append("</tbody></table>");
            }
            if (section.TryGetProperty("mapId", out var mapId))
            {
                // SingleOrDefault throws if two snapshots share the requested ID, and AsArray
                // throws if mapSnapshots is not an array.
                var item = envelope["evidence"]?["mapSnapshots"]?.AsArray().SingleOrDefault(item => item?["id"]?.ToString() == mapId.GetString()); if (item == null) throw new InvalidDataException("Use a native map ID from the prepared evidence.");
                // Snapshot images are capped at 64 MiB and embedded as base64 PNG, with the
                // encoded section title as alt text.
                var image = ActivityDemandService.Contained(projectPath, item["path"]!.ToString()); if (new FileInfo(image).Length > 64 * 1024 * 1024) throw new InvalidDataException("The report image is too large.");
                html.Append($"<img alt=\"{Text(section, "title", 300)}\" src=\"data:image/png;base64,{Convert.ToBase64String(File.ReadAllBytes(image))}\">");
            }
            // Each evidence path is a dot-separated walk from the envelope root, for example
            // "evidence.inventory". Only objects can be walked, so array indices never resolve,
            // and a key holding JSON null counts as unknown. Only the path text is printed.
            if (section.TryGetProperty("evidencePaths", out var paths)) { html.Append("<p class='source'>"); foreach (var pathValue in paths.EnumerateArray()) { var pointer = pathValue.GetString() ?? ""; JsonNode? node = envelope; foreach (var name in pointer.Split('.')) node = node is JsonObject obj ? obj[name] : null; if (node == null) throw new InvalidDataException($"Unknown report evidence path: {pointer}"); html.Append($"{WebUtility.HtmlEncode(pointer)} "); } html.Append("</p>"); }
            html.Append("</section>");
        }
        // Critical-link content is appended after all authored sections.
        CriticalLinkReportEvidence.AppendHtml(html, envelope["evidence"]!.AsObject(), language);
        // The footer shows the project identity, the preparation time and the schema.
        html.Append($"<p class='source'>{WebUtility.HtmlEncode(envelope["project"]!.ToJsonString())}<br>{WebUtility.HtmlEncode(envelope["preparedUtc"]!.ToString())}<br>{Schema}</p></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// The report language codes that Language accepts; they also serve as the page's lang
    /// attribute.
    /// </summary>
    internal static readonly string[] Languages = { "it", "en", "fr", "de", "es", "nl", "pt", "ru", "ja", "zh", "ko", "tr" };
}
