/*
 * Hosts EvteRia laboratory pages and their data endpoints inside the desktop's ASP.NET Core app.
 * OpenAsync checks any existing lab manifest against the project, then registers a session under
 * its token in a shared concurrent dictionary. The routes in MapRoutes look sessions up by that
 * token to serve the rewritten index.html, saved or imported files, and the project model, and to
 * accept saves. After Close, the token's routes answer 404. A save compares the manifest text on
 * disk with the text the session last saw, writes a new artifact, checks its type, and then
 * replaces the manifest.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

internal static class EvteRiaLabs
{
    /// <summary>
    /// Id, Name, Configuration and Initializer are read from these entries elsewhere in this file,
    /// and the ids are the values matched by Find and by the bikes-only branches of the save route.
    /// </summary>
    internal static readonly EvteRiaLab[] Catalog =
    [
        new("accessibility", "Accessibility", "results", "Configurations/Experimental/CONFIGURATION_ACCESSIBILITY.js", "initAccessibilityPlatform"),
        new("bikes", "Bikes", "supply", "Configurations/CONFIGURATION_THEBIKENET.js", "InitBike"),
        new("road-safety", "Road Safety", "supply", "Configurations/CONFIGURATION_ROAD_SAFETY.js", "init_roadSafety")
    ];
    /// <summary>
    /// Holds every open session keyed by its token. Entries are added only by OpenAsync and removed
    /// only by Close, and all route requests share this map.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EvteRiaLabSession> Sessions = new();

    /// <summary>
    /// SingleOrDefault also throws if two catalog entries ever share an id. An unknown id becomes
    /// an InvalidDataException.
    /// </summary>
    internal static EvteRiaLab Find(string id) =>
        Catalog.SingleOrDefault(x => x.Id == id) ?? throw new InvalidDataException("Unknown EvteRia laboratory.");

    internal static async Task<EvteRiaLabSession> OpenAsync(string projectPath, string id)
    {
        var lab = Find(id);
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        var s = new EvteRiaLabSession { Lab = lab, Project = project };
        ModuleProjectStore.EnsureOrdinaryDirectory(s.Root);
        if (File.Exists(s.Manifest))
        {
            // The raw manifest text is kept, not just the parsed values. A later save compares it
            // byte for byte with the file on disk, so any rewrite by another window counts as a
            // conflicting save.
            s.ManifestVersion = await File.ReadAllTextAsync(s.Manifest);
            var node = JsonNode.Parse(s.ManifestVersion)!;
            // A missing lab or projectId field reads as null and fails this check just like a
            // mismatched one.
            if (node["lab"]?.GetValue<string>() != id || node["projectId"]?.GetValue<string>() != s.Project.ProjectId)
                throw new InvalidDataException("The laboratory belongs to a different project or module.");
            var artifact = node["artifact"]?.GetValue<string>();
            // The artifact must be a bare file name with no colon, so Path.Combine(session.Root,
            // artifact) stays inside the lab folder. For example, "../x.zip" gives GetFileName
            // "x.zip", which differs, so it is rejected.
            if (artifact is not null && (Path.GetFileName(artifact) != artifact || artifact.Contains(':')))
                throw new InvalidDataException("Invalid laboratory artifact path.");
            s.Artifact = artifact;
        }
        // The indexer overwrites any session already stored under the same token.
        Sessions[s.Token] = s;
        return s;
    }

    /// <summary>
    /// TryRemove ignores a token that is already gone, so closing twice does nothing more.
    /// </summary>
    internal static void Close(EvteRiaLabSession session) => Sessions.TryRemove(session.Token, out _);

    internal static string ReadAsset(string name)
    {
        // Resource names follow the pattern BrasaRix.Desktop.Results.evteria-{name}.js. A missing
        // resource throws FileNotFoundException carrying the requested name.
        using var stream = typeof(EvteRiaLabs).Assembly.GetManifestResourceStream($"BrasaRix.Desktop.Results.evteria-{name}.js") ?? throw new FileNotFoundException(name);
        using var reader = new StreamReader(stream); return reader.ReadToEnd();
    }

    internal static string BuildHtml(string cityRoot, EvteRiaLabSession session)
    {
        // The template is read from disk on every call, so edits to index.html show up on the next
        // page load.
        var html = File.ReadAllText(Path.Combine(cityRoot, "index.html"));
        var configuration = $"src=\"{session.Lab.Configuration}\"";
        // Every configuration script tag, including an optional ?v= query, is pointed at this
        // lab's script. For example, src="Configurations/CONFIGURATION_CITY.js?v=3" becomes
        // src="Configurations/CONFIGURATION_ROAD_SAFETY.js" for road-safety. The Experimental path
        // of the accessibility lab is inserted as is.
        html = Regex.Replace(html, "src=\"Configurations/CONFIGURATION_[A-Z_]+\\.js(?:\\?v=[^\"]*)?\"", configuration);
        // apiBase points at the token route mapped in MapRoutes. artifact is null until the lab
        // has a saved manifest.
        var payload = JsonSerializer.Serialize(new { id = session.Lab.Id, label = session.Lab.Name, initializer = session.Lab.Initializer, apiBase = $"/evteria-labs/{session.Token}", artifact = session.Artifact });
        // The base href makes the lab's relative URLs resolve under the /evteria-apps static
        // mount. The payload is set before evteria-lab.js reads it.
        return html.Replace("<head>", "<head><base href=\"/evteria-apps/\">", StringComparison.OrdinalIgnoreCase)
            .Replace("</head>", $$"""
            <style id="brasarix-map-layout-style">
              .cm-map-layout-controls button:is(.bi-arrow-left-square,.bi-arrow-right-square),
              .cm-map-layout-controls button:has(:is(.bi-arrow-left-square,.bi-arrow-right-square)) { display: none !important; }
              .brasarix-table-toolbar { width: 100%; max-width: none; right: 0; box-sizing: border-box; }
              .brasarix-table-window-button { width: 28px; height: 28px; min-height: 28px; font-size: 0.8rem; }
              .brasarix-table-toolbar > .d-flex > :first-child { flex-shrink: 0; }
              .brasarix-table-toolbar > .d-flex > :last-child { min-width: 0; }
              .brasarix-table-toolbar > .d-flex .input-group { flex-wrap: nowrap; }
            </style><link rel="stylesheet" href="/results-studio/lab-workspace.css"><script src="/results-studio/lab-menus.js"></script><script src="/results-studio/lab-city-navigation.js"></script><script src="/results-studio/simulation-lab-icons.js"></script><script>globalThis.brasaRixLab={{payload}};</script><script src="/results-studio/evteria-lab.js"></script></head>
            """, StringComparison.OrdinalIgnoreCase)
            .Replace("<script src=\"/results-studio/evteria-lab.js\">", "<script src=\"/results-studio/file-import.js\"></script><script src=\"/results-studio/evteria-lab.js\">", StringComparison.Ordinal)
            .Replace("initApp(APP_CONFIG)", "initApp(APP_CONFIG, {environment:'dev',desktop:true})", StringComparison.Ordinal)
            .Replace("__BUILD_TAG__", "brasarix-evteria-labs-v1");
    }

    internal static void MapRoutes(WebApplication app, string cityRoot)
    {
        // The lab root is chosen once, when the routes are mapped, not per request.
        var archiveRoot = Path.Combine(Path.GetDirectoryName(cityRoot)!, "EvteRiaLabsRoot");
        // A sibling EvteRiaLabsRoot, when present, takes precedence for both static files and
        // index.html.
        var labRoot = Directory.Exists(archiveRoot) ? archiveRoot : cityRoot;
        // Unknown file extensions are still served, as application/octet-stream.
        app.UseStaticFiles(new StaticFileOptions { RequestPath = "/evteria-apps", FileProvider = new PhysicalFileProvider(labRoot), ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream" });
        app.Map("/evteria-labs/{token}/{operation}", async context =>
        {
            // A missing token becomes an empty string, which never matches a session and so yields
            // 404.
            var token = context.Request.RouteValues["token"]?.ToString() ?? "";
            if (!Sessions.TryGetValue(token, out var session)) { context.Response.StatusCode = 404; return; }
            context.Response.Headers.CacheControl = "no-store";
            try
            {
                var operation = context.Request.RouteValues["operation"]?.ToString();
                if (context.Request.Method == "GET" && operation == "index.html")
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.WriteAsync(BuildHtml(labRoot, session));
                }
                else if (context.Request.Method == "GET" && (operation == "artifact" || operation == "import"))
                {
                    // import serves the session's ImportPath. artifact serves the saved file under
                    // the lab root, or 404 if nothing has been saved or the file is gone.
                    var file = operation == "import" ? session.ImportPath : session.Artifact is null ? null : Path.Combine(session.Root, session.Artifact);
                    if (file is null || !File.Exists(file)) { context.Response.StatusCode = 404; return; }
                    context.Response.ContentType = "application/octet-stream"; await context.Response.SendFileAsync(file);
                }
                else if (context.Request.Method == "GET" && (operation == "artifact-zip" || operation == "import-zip"))
                {
                    var file = operation == "import-zip" ? session.ImportPath : session.Artifact is null ? null : Path.Combine(session.Root, session.Artifact);
                    // The zip variants add a .zip extension check, so a bikes .sqlite or
                    // .link.json artifact answers 404 here.
                    if (file is null || !File.Exists(file) || !string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase)) { context.Response.StatusCode = 404; return; }
                    await FileImportWorker.ReadLabArchiveAsync(context, labRoot, file);
                }
                else if (context.Request.Method == "GET" && operation == "project")
                {
                    // The project must still have the id and revision captured at open. Otherwise
                    // the exception below is turned into a 409 by the catch at the end.
                    var snapshot = await BrasaRixProjectStore.LoadAsync(session.Project.ProjectDirectory);
                    if (snapshot.ProjectId != session.Project.ProjectId || snapshot.Revision != session.Project.Revision)
                        throw new InvalidDataException("The source project changed. Close and reopen this laboratory before importing its model.");
                    await context.Response.WriteAsJsonAsync(snapshot.Model);
                }
                else if (context.Request.Method == "POST" && operation == "save")
                {
                    // A save must echo the session token in this header, or it gets 403.
                    if (context.Request.Headers["X-BrasaRix-Lab"] != token) { context.Response.StatusCode = 403; return; }
                    var bodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                    // 512L * 1024 * 1024 = 536,870,912 bytes. The limit is raised only when the
                    // server exposes a writable size feature.
                    if (bodySize is not null && !bodySize.IsReadOnly) bodySize.MaxRequestBodySize = 512L * 1024 * 1024;
                    // The gate lets only one save run at a time per session. If the request is
                    // cancelled while waiting, the exception is thrown before the try block, so
                    // Release is not called for a slot that was never taken.
                    await session.Gate.WaitAsync(context.RequestAborted);
                    try
                    {
                        var project = await BrasaRixProjectStore.InspectAsync(session.Project.ProjectDirectory);
                        if (project.ProjectId != session.Project.ProjectId) throw new InvalidDataException("The linked project identity changed.");
                        ModuleProjectStore.EnsureOrdinaryDirectory(session.Root); Directory.CreateDirectory(session.Root);
                        // FileShare.None makes any other open of save.lock fail while this save
                        // holds it. That failure surfaces as a 409. The lock is released when this
                        // block ends.
                        await using var saveLock = new FileStream(Path.Combine(session.Root, "save.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                        var current = File.Exists(session.Manifest) ? await File.ReadAllTextAsync(session.Manifest) : null;
                        // This is an optimistic concurrency check. current is null when no
                        // manifest exists, so the first save passes only if the session also saw
                        // no manifest.
                        if (current != session.ManifestVersion) throw new InvalidDataException("Another window saved this laboratory. Reopen it before saving again.");
                        // Only the bikes lab with this exact content type stores a link
                        // descriptor. Otherwise bikes saves a .sqlite file and every other lab
                        // saves a .zip file.
                        var remoteLink = session.Lab.Id == "bikes" && context.Request.ContentType == "application/vnd.brasarix.bike-link+json";
                        var extension = remoteLink ? ".link.json" : session.Lab.Id == "bikes" ? ".sqlite" : ".zip";
                        // The name is a UTC timestamp in yyyyMMddTHHmmss form, a dash, a
                        // 32-hex-digit Guid and the extension, so two saves never share a file
                        // name.
                        var name = $"{DateTime.UtcNow:yyyyMMddTHHmmss}-{Guid.NewGuid():N}{extension}";
                        var destination = Path.Combine(session.Root, name);
                        // The whole body is written to disk before its content is checked below.
                        await using (var file = File.Create(destination)) await context.Request.Body.CopyToAsync(file, context.RequestAborted);
                        if (remoteLink)
                        {
                            var descriptor = JsonNode.Parse(await File.ReadAllTextAsync(destination));
                            // The descriptor must declare both the expected format and the
                            // bike_data source.
                            if (descriptor?["format"]?.GetValue<string>() != "brasarix.evteria-bike-link.v1" || descriptor?["source"]?.GetValue<string>() != "bike_data")
                                throw new InvalidDataException("Invalid Bikes source link.");
                        }
                        else if (extension == ".zip")
                        {
                            using var zip = ZipFile.OpenRead(destination);
                            // The archive must hold at least one entry whose path ends in .json.
                            if (!zip.Entries.Any(entry => entry.FullName.EndsWith(".json")))
                                throw new InvalidDataException("The module export contains no model data.");
                        }
                        else
                        {
                            using var file = File.OpenRead(destination);
                            var header = new byte[16];
                            // A real SQLite file starts with the 16-byte header "SQLite format
                            // 3\0". A file shorter than 16 bytes or with any other header is
                            // rejected.
                            if (file.Read(header) != 16 || Encoding.ASCII.GetString(header) != "SQLite format 3\0") throw new InvalidDataException("The Bikes export is not a SQLite database.");
                        }
                        // The manifest records both the revision seen at open
                        // (baseProjectRevision) and the revision found now
                        // (sourceProjectRevision).
                        var manifest = JsonSerializer.Serialize(new { format = "brasarix.evteria-lab.v1", lab = session.Lab.Id, projectId = project.ProjectId, projectName = project.Name, baseProjectRevision = session.Project.Revision, sourceProjectRevision = project.Revision, configuration = session.Lab.Configuration, artifact = name, savedAt = DateTimeOffset.UtcNow }, new JsonSerializerOptions { WriteIndented = true });
                        // The manifest is written to a temporary file named with the token and
                        // then moved over the real manifest, so the file is replaced in one step.
                        var temp = session.Manifest + "." + session.Token + ".tmp"; await File.WriteAllTextAsync(temp, manifest); File.Move(temp, session.Manifest, true);
                        // The session takes the new text as its ManifestVersion, so its next save
                        // passes the concurrency check.
                        session.Artifact = name; session.ManifestVersion = manifest; await context.Response.WriteAsJsonAsync(new { ok = true, artifact = name });
                    }
                    finally { session.Gate.Release(); }
                }
                else context.Response.StatusCode = 404;
            }
            catch (Exception ex) { context.Response.StatusCode = 409; await context.Response.WriteAsJsonAsync(new { ok = false, error = ex.Message }); }
        });
    }
}
