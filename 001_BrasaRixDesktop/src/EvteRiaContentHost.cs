/*
 * Runs a web server on the loopback address that serves the EvteRia web app to the desktop window,
 * rewrites its index page, relays API calls and receives sign-in callbacks. StartAsync builds the
 * whole pipeline once. One inline middleware handles the special paths in a fixed order, and every
 * other request passes on to the mapped routes and the static files under the given root. The
 * index page is read and rewritten only at startup. Before sign-in the owner calls
 * ExpectAuthCallbackState; the later /auth/callback request is checked by AuthCallbackRelay and,
 * on a match, raised as AuthCallbackReceived.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrasaRix.Desktop;

sealed partial class EvteRiaContentHost : IAsyncDisposable
{
    /// <summary>
    /// Injected into the page head. Inside the desktop webview it adds window caption buttons and a
    /// licence label to the navbar, and posts "desktop-window:&lt;action&gt;" messages (minimize,
    /// maximize, close, drag, menu) to the host. In a plain browser the missing chrome.webview
    /// bridge makes the script return at once, leaving the page unchanged. Because the navbar may
    /// render late, install runs on DOMContentLoaded, right away and on every DOM mutation; the
    /// controls' id check makes repeat runs do nothing. Incoming "desktop-window:state:maximized"
    /// messages switch the maximize button's glyph and label, and any other state restores them.
    /// </summary>
    private const string DesktopWindowBridge = """
        <style id="evteria-desktop-window-style">
          #evteria_desktop_caption_controls {
            align-self: stretch;
            display: inline-flex;
            gap: 0;
            margin-block: -0.5rem;
            margin-inline-end: -0.75rem;
          }

          #evteria_desktop_caption_controls .desktop-caption-button {
            align-items: center;
            background: transparent;
            border: 0;
            border-radius: 0;
            color: inherit;
            display: inline-flex;
            font-family: "Segoe Fluent Icons", "Segoe MDL2 Assets", sans-serif;
            font-size: 10px;
            justify-content: center;
            min-height: 100%;
            padding: 0;
            width: 46px;
          }

          #evteria_desktop_caption_controls .desktop-caption-button:hover {
            background: rgba(255, 255, 255, 0.18);
          }

          #evteria_desktop_caption_controls .desktop-caption-button:active {
            background: rgba(255, 255, 255, 0.28);
          }

          #evteria_desktop_caption_controls .desktop-caption-close:hover {
            background: #e81123;
            color: #fff;
          }

          #evteria_desktop_caption_controls .desktop-caption-close:active {
            background: #b50d1b;
          }
        </style>
        <script id="evteria-desktop-window-bridge">
          (() => {
            const bridge = window.chrome?.webview;
            if (!bridge) return;

            const send = action => bridge.postMessage(`desktop-window:${action}`);
            const makeButton = (action, label, glyph, className = "") => {
              const button = document.createElement("button");
              button.type = "button";
              button.className = `desktop-caption-button ${className}`.trim();
              button.dataset.action = action;
              button.setAttribute("aria-label", label);
              button.title = label;
              button.textContent = glyph;
              button.addEventListener("click", () => send(action));
              return button;
            };

            const updateWindowState = state => {
              const button = document.querySelector(
                '#evteria_desktop_caption_controls [data-action="maximize"]');
              if (!button) return;
              const maximized = state === "maximized";
              button.textContent = maximized ? "\uE923" : "\uE922";
              button.title = maximized ? "Restore" : "Maximize";
              button.setAttribute("aria-label", button.title);
            };

            const install = () => {
              if (document.getElementById("evteria_desktop_caption_controls")) return;
              const navbar = document.querySelector("#main nav.navbar");
              const actions = navbar?.querySelector(".navbar-actions");
              if (!navbar || !actions) return;

              const licence = document.createElement("span");
              licence.textContent = "Free licence";
              licence.title = "Local work remains available without the BrasaRix server. Sign in for collaboration.";
              licence.style.cssText = "align-self:center;font-size:0.95rem;margin-inline:0.5rem;white-space:nowrap";
              actions.append(licence);

              const controls = document.createElement("div");
              controls.id = "evteria_desktop_caption_controls";
              controls.setAttribute("aria-label", "Window controls");
              controls.append(
                makeButton("minimize", "Minimize", "\uE921"),
                makeButton("maximize", "Maximize", "\uE922"),
                makeButton("close", "Close", "\uE8BB", "desktop-caption-close"));
              actions.append(controls);

              navbar.addEventListener("mousedown", event => {
                if (event.button !== 0 || event.target.closest(
                  "button, input, select, textarea, .dropdown-menu, .nav-link")) return;
                event.preventDefault();
                send("drag");
              });
              navbar.addEventListener("contextmenu", event => {
                if (event.target.closest(
                  "button, input, select, textarea, .dropdown-menu, .nav-link")) return;
                event.preventDefault();
                send("menu");
              });
            };

            bridge.addEventListener("message", event => {
              const prefix = "desktop-window:state:";
              if (typeof event.data === "string" && event.data.startsWith(prefix)) {
                updateWindowState(event.data.substring(prefix.length));
              }
            });
            new MutationObserver(install).observe(
              document.documentElement,
              { childList: true, subtree: true });
            document.addEventListener("DOMContentLoaded", install, { once: true });
            install();
          })();
        </script>
        """;

    /// <summary>
    /// Replaces whatever CONFIGURATION_*.js script the page names, so the desktop always loads this
    /// configuration.
    /// </summary>
    private const string BrasaRixConfiguration =
        "Configurations/CONFIGURATION_BRASARIX.js";
    /// <summary>
    /// Owns the Kestrel server; DisposeAsync stops and disposes it.
    /// </summary>
    private readonly WebApplication application;
    /// <summary>
    /// Shared with the inline middleware, which publishes /auth/callback requests through it.
    /// </summary>
    private readonly AuthCallbackRelay authCallbackRelay;

    /// <summary>
    /// Only StartAsync creates instances, after the server is running and its address is known.
    /// </summary>
    private EvteRiaContentHost(
        WebApplication application,
        Uri baseAddress,
        AuthCallbackRelay authCallbackRelay)
    {
        this.application = application;
        this.authCallbackRelay = authCallbackRelay;
        BaseAddress = baseAddress;
        // Forwards the relay's event, so subscribers to AuthCallbackReceived see only callbacks
        // whose state matched.
        authCallbackRelay.CallbackReceived += callback =>
            AuthCallbackReceived?.Invoke(callback);
    }

    internal Uri BaseAddress { get; }

    internal event Action<Uri>? AuthCallbackReceived;

    /// <summary>
    /// Must be called before the sign-in page can redirect back. Without it, or with a different
    /// state, the callback is refused with a 400 page.
    /// </summary>
    internal void ExpectAuthCallbackState(string state)
    {
        authCallbackRelay.Expect(state);
    }

    /// <summary>
    /// Builds, starts and returns the host. Any failure to bind or to read index.html surfaces from
    /// this call.
    /// </summary>
    internal static async Task<EvteRiaContentHost> StartAsync(
        string evteRiaRoot,
        CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Keeps routine request logs quiet; only warnings and errors are written.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Port 0 lets the operating system choose a free port. The chosen address is read back
        // after StartAsync.
        builder.WebHost.ConfigureKestrel(options => options.Listen(
            IPAddress.Loopback,
            0));

        var application = builder.Build();
        // Built once here; every later / or /index.html request writes this same string.
        var indexHtml = BuildIndexHtml(evteRiaRoot);
        var authCallbackRelay = new AuthCallbackRelay();
        // Checked in order, the first branch that matches a path handles the request. The branches
        // are the API relay, the index page, version.json, the auth callback, the simulation API,
        // the rewritten simulation and OSM scripts, and the studio resources. A request matching
        // none of them calls next.
        application.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // apiPath receives the rest of the path. For /brasarix-api/api/v1/projects it is
            // /api/v1/projects.
            if (path.StartsWithSegments("/brasarix-api", out var apiPath))
            {
                var origin = context.Request.Headers.Origin.ToString();
                // The only browser origin accepted is the page's own loopback origin on the port
                // the request arrived on.
                var allowedOrigin = $"http://127.0.0.1:{context.Connection.LocalPort}";
                // Requests are refused when they reach the host under another name, such as
                // localhost, or come from a foreign origin, or aim outside /api/v1, or use another
                // verb. A request without an Origin header passes this check.
                if (context.Request.Host.Host != "127.0.0.1" ||
                    (origin.Length > 0 && origin != allowedOrigin) ||
                    !apiPath.StartsWithSegments("/api/v1") ||
                    context.Request.Method is not ("GET" or "POST" or "PATCH" or "DELETE"))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                // Declared sizes above the limit are refused before any body is read. Bodies sent
                // without a length are checked in the loop below.
                if (context.Request.ContentLength > 368640)
                {
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }

                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                // The body is buffered whole so that it can be resent. The limit is checked before
                // each chunk is added: with 364544 bytes held and a full 8192-byte chunk read,
                // 372736 exceeds 368640 and the request gets 413.
                while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)) > 0)
                {
                    if (buffer.Length + read > 368640)
                    {
                        context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                        return;
                    }
                    buffer.Write(chunk, 0, read);
                }

                // Redirects and cookies from upstream are not followed or stored. Each request
                // gets its own client, disposed when the request ends.
                using var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                // Only the path after /brasarix-api and the query string are carried over, so
                // every relayed call targets the cloud API base.
                using var outgoing = new HttpRequestMessage(
                    new HttpMethod(context.Request.Method),
                    $"https://cloud.example{apiPath.Value}{context.Request.QueryString.Value}");
                // The caller's bearer header is passed through as-is. An absent header forwards an
                // empty value.
                outgoing.Headers.TryAddWithoutValidation(
                    "Authorization",
                    context.Request.Headers.Authorization.ToString());
                // An empty body sends no content, so GET and DELETE go out without a Content-Type.
                // Any body is labelled JSON.
                if (buffer.Length > 0)
                {
                    outgoing.Content = new ByteArrayContent(buffer.ToArray());
                    outgoing.Content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                }

                try
                {
                    // ResponseHeadersRead lets the upstream body stream straight to the page
                    // rather than being buffered here.
                    using var upstream = await client.SendAsync(
                        outgoing,
                        HttpCompletionOption.ResponseHeadersRead,
                        context.RequestAborted);
                    // Upstream status codes, errors included, pass through unchanged. The body is
                    // always labelled JSON and is never cached.
                    context.Response.StatusCode = (int)upstream.StatusCode;
                    context.Response.ContentType = "application/json";
                    context.Response.Headers.CacheControl = "no-store";
                    await upstream.Content.CopyToAsync(
                        context.Response.Body,
                        context.RequestAborted);
                }
                catch (HttpRequestException)
                {
                    // A network failure upstream becomes 502. A timeout or client abort is not
                    // caught here.
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                }
                return;
            }

            // Applied to every non-relay response, including those served by later middleware.
            context.Response.Headers.Append(
                "Referrer-Policy",
                "strict-origin-when-cross-origin");

            if (context.Request.Path == "/" || context.Request.Path == "/index.html")
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsync(indexHtml, cancellationToken);
            }
            else if (context.Request.Path == "/version.json")
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsJsonAsync(
                    new { version = "desktop-preview" },
                    cancellationToken);
            }
            else if (context.Request.Path == "/auth/callback")
            {
                // The callback is rebuilt on the loopback root with only the query kept, so the
                // published URI never carries the request's own path.
                var callbackBuilder = new UriBuilder(
                    Uri.UriSchemeHttp,
                    IPAddress.Loopback.ToString(),
                    context.Connection.LocalPort,
                    "/")
                {
                    Query = context.Request.QueryString.Value?.TrimStart('?') ?? string.Empty,
                };

                // Fails when no state is expected, the state differs, or the callback is a repeat.
                // Each of these answers 400 with a page asking the user to sign in again.
                if (!authCallbackRelay.TryPublish(callbackBuilder.Uri))
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.Headers.CacheControl = "no-store";
                    await context.Response.WriteAsync(
                        "<!doctype html><html><body style=\"font-family:Segoe UI,sans-serif;padding:2rem\"><h1>Sign-in could not be completed</h1><p>Return to BrasaRix and start sign-in again.</p></body></html>",
                        cancellationToken);
                    return;
                }

                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsync(
                    "<!doctype html><html><body style=\"font-family:Segoe UI,sans-serif;padding:2rem\"><h1>Sign-in complete</h1><p>You can return to BrasaRix and close this page.</p></body></html>",
                    cancellationToken);
            }
            else if (context.Request.Path.StartsWithSegments(DesktopSimulationRuntime.ApiRoot.TrimEnd('/')))
            {
                // Every path under the simulation API root is handled by DesktopSimulationRuntime.
                await DesktopSimulationRuntime.ExecuteAsync(context);
            }
            else if (context.Request.Path.Value is "/TransportModel/Configuration/settings.json" or
                     "/TransportModel/SimulationServer.js" or "/TransportModel/BrasaRix/SimulationModels.js" &&
                     File.Exists(Path.Combine(evteRiaRoot, context.Request.Path.Value[1..])))
            {
                // The simulation front end is served for the desktop (DesktopSimulationRuntime): the
                // settings name the same-origin endpoint and the scripts skip the browser's manual
                // server startup.
                var source = await File.ReadAllTextAsync(Path.Combine(evteRiaRoot, context.Request.Path.Value[1..]), cancellationToken);
                // settings.json is rewritten as settings; the two scripts are rewritten as browser
                // scripts. The flag is true only for SimulationModels.js.
                context.Response.ContentType = context.Request.Path.Value.EndsWith(".json") ? "application/json; charset=utf-8" : "text/javascript; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsync(context.Request.Path.Value.EndsWith(".json") ? DesktopSimulationRuntime.Settings(source)
                    : DesktopSimulationRuntime.BrowserScript(source, context.Request.Path.Value.EndsWith("SimulationModels.js")), cancellationToken);
            }
            else if (context.Request.Path.Value is "/GIS/DataSources/OSM.js" or "/TransportModel/ImportOSM.js" &&
                     File.Exists(Path.Combine(evteRiaRoot, context.Request.Path.Value[1..])))
            {
                // The OSM form and importer are served composed for the desktop, as
                // RoadOnlyConstructionTests composes them: the road-only option and the native
                // regional extract preparation. A changed anchor fails the request loudly.
                var source = await File.ReadAllTextAsync(Path.Combine(evteRiaRoot, context.Request.Path.Value[1..]), cancellationToken);
                context.Response.ContentType = "text/javascript; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                // OSM.js gets the road-only options; ImportOSM.js gets the native import
                // composition.
                await context.Response.WriteAsync(context.Request.Path.Value == "/GIS/DataSources/OSM.js" ? RoadOnlyConstruction.ComposeOptions(source)
                    : OsmImportResponse.Compose(source), cancellationToken);
            }
            else if (context.Request.Path.StartsWithSegments("/results-studio", out var resource) &&
                     resource.Value is { Length: > 1 } name && name.IndexOf('/', 1) < 0)
            {
                // The studio pages' own files ship in the executable (ResultsResources); a name
                // that is not shipped is a 404, never a file from disk.
                string text;
                try { text = ResultsResources.Read(name[1..]); }
                catch (FileNotFoundException)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                // The type comes from the name's extension, so style.css is served as text/css
                // with utf-8. An unknown extension gets text/plain.
                context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(name, out var type)
                    ? type + "; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsync(text, cancellationToken);
            }
            else if (StudioPageRegex().Match(context.Request.Path.Value ?? "") is { Success: true } studio)
            {
                // The Simulation, Freight, LUTI and Terrain windows' pages ship in the executable,
                // each read through its own resource class; a name outside its allow-list is a 404.
                Func<string, string> read = studio.Groups[1].Value switch
                {
                    "simulation" => SimulationStudioResources.Read,
                    "freight" => FreightResources.Read,
                    "luti" => LutiResources.Read,
                    _ => TerrainResources.Read,
                };
                string text;
                try { text = read(studio.Groups[2].Value); }
                catch (FileNotFoundException)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                // Types are chosen the same way as for results-studio files, from the requested
                // name's extension.
                context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(studio.Groups[2].Value, out var type)
                    ? type + "; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.Headers.CacheControl = "no-store";
                await context.Response.WriteAsync(text, cancellationToken);
            }
            else
            {
                // Unhandled paths reach the rendering and lab routes, the regional extract route
                // and the static files.
                await next(context);
            }
        });
        MapRendering(application);
        EvteRiaLabs.MapRoutes(application, evteRiaRoot);
        // The native extract route: the page streams the study area's regional OSM extract from here.
        application.MapGet("/brasarix/regional-pbf-extract", (string projectPath) =>
            Results.Stream(BrasaRixProjectStore.OpenRegionalPbfExtract(projectPath), "application/json"));
        // Files are served from the EvteRia root. Unknown extensions are sent as octet-stream
        // rather than refused.
        application.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                evteRiaRoot),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
            OnPrepareResponse = context =>
            {
                // HTML is never cached. Other files are cached for a year as immutable, so a
                // changed file under the same name may not be re-fetched by the webview.
                context.Context.Response.Headers.CacheControl =
                    context.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ?
                        "no-store" : "public, max-age=31536000, immutable";
            },
        });

        await application.StartAsync(cancellationToken);
        // One loopback listener was configured, so exactly one address is expected. A missing one
        // ends startup with an exception.
        var address = application.Services
            .GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features
            .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?
            .Addresses
            .SingleOrDefault()
            ?? throw new InvalidOperationException(
                "The desktop content host did not publish an address.");

        return new EvteRiaContentHost(
            application,
            new Uri(address),
            authCallbackRelay);
    }

    /// <summary>Adds the map rendering endpoints (EvteRiaContentHost.Rendering.cs) when they are in the build.</summary>
    static partial void MapRendering(WebApplication application);

    /// <summary>
    /// Each rewrite depends on a literal shape in index.html. When a pattern finds no match, that
    /// replacement quietly leaves the page unchanged.
    /// </summary>
    internal static string BuildIndexHtml(string evteRiaRoot)
    {
        var html = File.ReadAllText(Path.Combine(evteRiaRoot, "index.html"));

        // Points the page at the BrasaRix configuration script, whatever CONFIGURATION_* file
        // and ?v= query the page already had.
        html = ConfigurationScriptRegex().Replace(
            html,
            $"src=\"{BrasaRixConfiguration}?v=desktop-preview\"");
        html = AppVersionRegex().Replace(
            html,
            "window.APP_VERSION = \"desktop-preview\";");
        // Passed as initApp's second argument. It tells the page it runs on the desktop, routes
        // API calls through /brasarix-api and signs in through OIDC only on demand.
        var defaults = JsonSerializer.Serialize(new
        {
            mode = "dev",
            isDesktop = true,
            apiProxy = new { provider = "brasarix-relay", basePath = "/brasarix-api" },
            auth = new
            {
                provider = "oidc",
                loginMode = "on_demand",
                oidc = new
                {
                    issuer = "https://cloud.example/auth/realms/brasarix",
                    clientId = "YOUR_OIDC_CLIENT_ID",
                    scope = "openid profile email basic",
                },
            },
            freeLicence = FreeLicence.PublicStatus,
        });
        html = InitAppRegex().Replace(
            html,
            $"initApp(APP_CONFIG, {defaults});");
        // Window bridge, frozen licence status and desktop entry scripts, each followed by the
        // closing head tag so the whole block lands before it.
        var desktopChrome = DesktopWindowBridge +
            "<script>window.BrasaRixLicence = Object.freeze(" +
            JsonSerializer.Serialize<object>(FreeLicence.PublicStatus) + ");</script>" +
            // The desktop's own page entries: the module library, the toolbar commands that open
            // the native studios and labs, and the signal supply / static assignment dialogs.
            ModuleHomeEntry.Script + ActivityDemandEntry.Script + ChoiceStudioEntry.Script + DynamicEntry.Script +
            MicroLabEntry.Script + ObservatoryLabEntry.Script + ParkingLabEntry.Script + SignalLabEntry.Script +
            AssignmentEntry_GPT.Script + "</head>";
        // Case-insensitive and applied to every </head> occurrence. A page without one gets no
        // desktop chrome.
        html = html.Replace("</head>", desktopChrome, StringComparison.OrdinalIgnoreCase);
        return html.Replace("__BUILD_TAG__", "desktop-preview", StringComparison.Ordinal);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the server before disposing it, so in-flight requests can finish first.
        await application.StopAsync();
        await application.DisposeAsync();
    }

    /// <summary>
    /// Matches the configuration script source with or without a ?v= query; the name part allows
    /// only capitals and underscores.
    /// </summary>
    [GeneratedRegex("src=\"Configurations/CONFIGURATION_[A-Z_]+\\.js(?:\\?v=[^\"]*)?\"")]
    private static partial Regex ConfigurationScriptRegex();

    [GeneratedRegex("window\\.APP_VERSION\\s*=\\s*\"[^\"]*\";")]
    private static partial Regex AppVersionRegex();

    /// <summary>
    /// Matches only the exact call with no spaces; any other form keeps the page's own call.
    /// </summary>
    [GeneratedRegex("initApp\\(APP_CONFIG\\);")]
    private static partial Regex InitAppRegex();

    /// <summary>
    /// Group 1 selects the studio and group 2 is a single file name with no further slashes.
    /// </summary>
    [GeneratedRegex("^/(simulation|freight|luti|terrain)-studio/([^/]+)$")]
    private static partial Regex StudioPageRegex();
}

/// <summary>
/// Holds at most one expected sign-in state and lets one matching callback through, after which the
/// state is cleared.
/// </summary>
sealed class AuthCallbackRelay
{
    private readonly object syncRoot = new();
    /// <summary>
    /// Null when no sign-in is pending. Set by Expect and cleared by a successful TryPublish.
    /// </summary>
    private string? expectedState;

    internal event Action<Uri>? CallbackReceived;

    /// <summary>
    /// A new call replaces any pending state, so only the latest sign-in attempt can complete.
    /// </summary>
    internal void Expect(string state)
    {
        lock (syncRoot)
        {
            expectedState = state;
        }
    }

    internal bool TryPublish(Uri callback)
    {
        // A callback without a state parameter yields null, which never matches.
        var state = Microsoft.AspNetCore.WebUtilities.QueryHelpers
            .ParseQuery(callback.Query).GetValueOrDefault("state").SingleOrDefault();

        lock (syncRoot)
        {
            // An empty expected state is treated as none, so "" can never be matched. For example,
            // expected "abc" with ?code=x&state=abc passes once; the same URL again returns false.
            if (string.IsNullOrEmpty(expectedState) ||
                !string.Equals(expectedState, state, StringComparison.Ordinal))
            {
                return false;
            }
            // Clearing inside the lock makes the state single-use even when two callbacks arrive
            // together.
            expectedState = null;
        }

        // Raised outside the lock, so handlers may call Expect without deadlocking.
        CallbackReceived?.Invoke(callback);
        return true;
    }
}
