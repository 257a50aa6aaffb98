/*
 * Loads one presentation artifact from a project folder and returns it as JSON for the chat view,
 * together with the project id and revision it was read from. The project is inspected first, and
 * the call fails if its id or revision differs from what the caller expected, so the artifact
 * can't come from a project that changed in the meantime. The file extension then picks one of
 * three shapes: an image becomes a base64 data URL, HTML is returned as text, and JSON must form a
 * table of named columns and equally sized rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop
{
    internal static class ChatArtifact
    {
        internal static async Task<JsonElement> ReadAsync(JsonElement arguments)
        {
            var project = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(arguments, "projectPath"));
            // Both the project id and the revision must match; a revision bump alone is enough to
            // reject the request.
            if (project.ProjectId != MatrixNativeCommands.Required(arguments, "expectedProjectId") ||
                project.Revision != arguments.GetProperty("expectedRevision").GetInt64())
                throw new InvalidOperationException(StudioLocalization.Text("The selected project changed."));
            string requested = MatrixNativeCommands.Required(arguments, "artifactPath");
            // A relative artifactPath is resolved against the project directory, so
            // "charts/flow.png" becomes <projectDirectory>/charts/flow.png; a fully qualified path
            // is passed on unchanged.
            string path = ActivityDemandService.Contained(project.ProjectDirectory, Path.IsPathFullyQualified(requested)
                ? requested : Path.Combine(project.ProjectDirectory, requested));
            // 16 × 1024 × 1024 = 16,777,216 bytes, checked against the stream length before any
            // content is read.
            const long maximum = 16L * 1024 * 1024;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                64 * 1024, FileOptions.Asynchronous);
            if (stream.Length > maximum) throw new InvalidDataException(StudioLocalization.Text("The presentation file exceeds 16 MiB."));
            // The extension is lowercased, so ".PNG" and ".Html" are matched like ".png" and
            // ".html".
            string extension = Path.GetExtension(path).ToLowerInvariant();
            object content;
            string kind;
            string? mime = extension switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".svg" => "image/svg+xml",
                ".webp" => "image/webp",
                _ => null
            };
            if (mime != null)
            {
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                // The whole file is buffered in memory to build the data URL, which is why the
                // size cap above matters.
                content = "data:" + mime + ";base64," + Convert.ToBase64String(buffer.ToArray());
                kind = "image";
            }
            else if (extension == ".html" || extension == ".htm")
            {
                using var reader = new StreamReader(stream);
                content = await reader.ReadToEndAsync();
                kind = "html";
            }
            else if (extension == ".json")
            {
                // JSON text of null yields no node and is rejected with the same table message.
                JsonObject value = (await JsonNode.ParseAsync(stream))?.AsObject() ??
                    throw new InvalidDataException(StudioLocalization.Text("The table requires column names and equally sized rows."));
                // Columns must be a non-empty array of strings, and every row an array with
                // exactly one cell per column whose cells are not objects or arrays. For example,
                // columns ["a","b"] with rows [[1,"x"],[2,null]] passes, [[1]] fails, and an empty
                // rows array passes.
                if (value["columns"] is not JsonArray columns || columns.Count == 0 ||
                    columns.Any(column => column is not JsonValue text || !text.TryGetValue<string>(out _)) ||
                    value["rows"] is not JsonArray rows || rows.Any(row => row is not JsonArray cells ||
                    cells.Count != columns.Count || cells.Any(cell => cell is JsonObject or JsonArray)))
                    throw new InvalidDataException(StudioLocalization.Text("The table requires column names and equally sized rows."));
                content = value;
                kind = "table";
            }
            else throw new InvalidDataException(StudioLocalization.Text("Select an image, self-contained HTML or table JSON."));
            // A missing, empty or whitespace-only title falls back to the file name without its
            // extension, for example "flow" for flow.png.
            string? title = arguments.TryGetProperty("title", out JsonElement rawTitle) ? rawTitle.GetString() : null;
            return JsonSerializer.SerializeToElement(new { project.ProjectId, project.Revision, kind,
                title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title, content });
        }
    }
}
