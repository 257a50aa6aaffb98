/*
 * Hosts a WebView2 page for editing a project's demand model, either the users (components) view
 * or the temporal profiles view, and passes JSON requests between that page and the desktop side.
 * The constructor builds and validates the window, and browser setup waits for the first Loaded
 * event, which assembles the HTML from embedded resources and navigates to it. Messages from the
 * page arrive in Request, which answers each one through Reply with the page's requestId.
 * NotifyMatrixChanged and SelectBrowserPageAsync push state the other way. The closed flag is set
 * when the window closes, and after that every reply, notification and page selection does
 * nothing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal sealed class DemandModelWindow : LabWindow
{
    /// <summary>
    /// Profile id waiting to be shown. It stays set until the page script answers true, so a
    /// request made too early is retried when navigation completes.
    /// </summary>
    private string? pendingProfile;
    /// <summary>
    /// Stretching container that holds the browser, or an error text if initialization fails.
    /// </summary>
    private readonly ContentControl editorHost = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly WebView2 browser = new();
    private readonly string projectPath;
    private readonly CoreWebView2Environment environment;
    private bool closed;
    /// <summary>
    /// Data URI of the generated page, recorded in Initialize. Navigations and messages are
    /// accepted only from this address or about:blank.
    /// </summary>
    private string? documentAddress;
    /// <summary>
    /// Either components or profiles. The constructor rejects any other page before this is set.
    /// </summary>
    private string currentPage = "components";
    /// <summary>
    /// Receives the new revision after a command that writes. It may be null, in which case nothing
    /// is notified.
    /// </summary>
    private readonly Func<long, Task>? saved;
    private readonly Func<JsonElement, Task<JsonElement>>? showMatrix;
    private readonly Func<JsonElement, Task<JsonElement>>? showProfile;

    /// <summary>
    /// The id is stored before the script call, so if the browser is not ready yet,
    /// OnNavigationCompleted picks it up later.
    /// </summary>
    internal async Task SelectProfileAsync(string profileId)
    {
        pendingProfile = profileId;
        await SelectBrowserPageAsync();
    }

    /// <summary>
    /// The cast throws unless Content is a DockPanel by now, so in the constructor this runs after
    /// ModuleHeader.Attach. The browser is moved out of the root and rehosted in editorHost.
    /// </summary>
    private void ConfigureWorkspace(string page)
    {
        currentPage = page;
        var root = (DockPanel)Content;
        root.Children.Remove(browser);
        editorHost.Content = browser;
        root.Children.Add(editorHost);
    }

    /// <summary>
    /// Re-sends the page only when it is already the current one. Any other name is ignored and
    /// currentPage stays unchanged.
    /// </summary>
    internal void SelectPage(string page)
    {
        if (page == currentPage)
            _ = SelectBrowserPageAsync();
    }

    /// <summary>
    /// The script calls use optional chaining, so a missing page function gives a null result
    /// instead of an error. ExecuteScriptAsync returns the JSON text of the result, so only the
    /// literal true clears pendingProfile. For example, if profile p1 gets null back, it stays
    /// pending and is retried.
    /// </summary>
    private async Task SelectBrowserPageAsync()
    {
        if (closed || browser.CoreWebView2 is null) return;
        // InvalidOperationException is swallowed only when closed is set, meaning the browser was
        // disposed during the call. Other failures propagate.
        try
        {
            // Serialize turns the page name into an escaped JavaScript string literal, so profiles
            // becomes "profiles" inside the call.
            await browser.ExecuteScriptAsync(
                "globalThis.brasaRixDemandSelectPage?.(" +
                JsonSerializer.Serialize(currentPage) + ")");
            var profile = pendingProfile;
            if (profile is not null &&
                await browser.ExecuteScriptAsync(
                    "globalThis.brasaRixDemandRequestProfile?.(" +
                    JsonSerializer.Serialize(profile) + ")") == "true")
            {
                pendingProfile = null;
            }
        }
        catch (InvalidOperationException) when (closed) { }
    }

    /// <summary>
    /// Every field is assigned before page is checked, and an unknown page throws ArgumentException
    /// before any theming or layout runs.
    /// </summary>
    internal DemandModelWindow(
        string path, CoreWebView2Environment environment,
        Func<long, Task>? saved = null,
        Func<JsonElement, Task<JsonElement>>? showMatrix = null,
        Action<string>? openLab = null,
        string page = "components",
        Func<JsonElement, Task<JsonElement>>? showProfile = null)
    {
        projectPath = Path.GetFullPath(path);
        this.environment = environment;
        this.saved = saved;
        this.showMatrix = showMatrix;
        this.showProfile = showProfile;
        if (page != "components" && page != "profiles")
            throw new ArgumentException("Unknown demand page.");
        StudioTheme.Apply(this);
        Title = StudioLocalization.Text(page == "profiles" ? "Temporal profiles" : "Users") +
            " · BrasaRix";
        Width = 1280;
        Height = 850;
        MinWidth = 860;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The browser starts as the whole content. ConfigureWorkspace later takes it out of the
        // DockPanel root and places it inside editorHost.
        Content = browser;
        ModuleHeader.Attach(this, page == "profiles" ? "profiles" : "users",
            null, projectPath, false);
        ConfigureWorkspace(page);
        // The WebView2 core cannot be created until the window is loaded, so setup is deferred to
        // Initialize.
        Loaded += Initialize;
        // The close check receives the page's busy and dirty probes and the discard prompt to
        // show.
        CheckCloseAsync = () => CheckBrowserDraftAsync(
            browser, "globalThis.brasaRixDemandBusy?.()",
            "globalThis.brasaRixDemandDirty?.()",
            "Discard unsaved demand changes?");
        // closed is set before Dispose, so any call that overlaps the disposal takes the swallowed
        // InvalidOperationException path.
        Closed += (_, _) =>
        {
            closed = true;
            browser.Dispose();
        };
    }

    /// <summary>
    /// The resource name is prefixed with BrasaRix.Desktop.Results.; a missing resource throws
    /// FileNotFoundException.
    /// </summary>
    private static string Resource(string name)
    {
        using var stream = typeof(DemandModelWindow).Assembly
            .GetManifestResourceStream("BrasaRix.Desktop.Results." + name)
            ?? throw new FileNotFoundException(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The handler unsubscribes first, so initialization runs once even if Loaded fires again.
    /// Being async void, all its failures must be caught here.
    /// </summary>
    private async void Initialize(object sender, RoutedEventArgs args)
    {
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            // The window may have closed while the core was being created, and in that case
            // nothing more is set up.
            if (closed) return;
            await StudioLocalization.AttachBrowserAsync(browser);
            await ApplicationThemeSettings.AttachBrowserAsync(browser);
            // Handlers are attached before navigation, so the first NavigationCompleted and the
            // page's first messages are not missed.
            browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Every new-window request is marked handled, which keeps the page from opening
            // separate windows.
            browser.CoreWebView2.NewWindowRequested += static (_, e) => e.Handled = true;
            browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
            browser.CoreWebView2.WebMessageReceived += Request;
            // The project id and revision are embedded as JSON, so the page starts out knowing
            // which project state it edits.
            var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
            // Placeholders are replaced with ordinal matching, so the template must contain these
            // exact comment markers.
            var html = Resource("demand-model.html")
                .Replace("/*DEMAND_BINDING*/",
                    JsonSerializer.Serialize(new { projectId = identity.ProjectId, revision = identity.Revision }),
                    StringComparison.Ordinal)
                .Replace("/*DEMAND_STYLE*/", Resource("demand-model.css"), StringComparison.Ordinal)
                .Replace("/*DEMAND_SCRIPT*/", Resource("demand-model.js"), StringComparison.Ordinal);
            // The title, the body's data-demand-page attribute and the components heading are
            // rewritten to match the chosen page.
            html = html.Replace("<title>Demand</title>",
                    "<title>" + (currentPage == "profiles" ? "Temporal profiles" : "Users") +
                    "</title>", StringComparison.Ordinal)
                .Replace("<body data-module=\"demand-model\">",
                    "<body data-module=\"demand-model\" data-demand-page=\"" + currentPage + "\">",
                    StringComparison.Ordinal)
                .Replace("<h2>Demand components</h2>", "<h2>Users</h2>", StringComparison.Ordinal);
            // For the profiles page the hidden attribute moves from the profiles section to the
            // components section.
            if (currentPage == "profiles")
                html = html.Replace("<section data-panel=\"components\">",
                        "<section data-panel=\"components\" hidden>", StringComparison.Ordinal)
                    .Replace("<section data-panel=\"profiles\" hidden>",
                        "<section data-panel=\"profiles\">", StringComparison.Ordinal);
            // This is the base64 data URI of the same HTML. For example, the text <p> would encode
            // as PHA+.
            documentAddress = "data:text/html;charset=utf-8;base64," +
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html));
            browser.NavigateToString(html);
        }
        catch (Exception exception)
        {
            if (closed) return;
            // The browser is replaced by a wrapped, localized error message. If the window is
            // already closed, nothing is shown.
            editorHost.Content = new TextBlock
            {
                Text = StudioLocalization.Text(exception.Message),
                Margin = new Thickness(25), TextWrapping = TextWrapping.Wrap
            };
        }
    }

    /// <summary>
    /// Each reply echoes requestId so the page can match it. If the envelope fails before requestId
    /// is read, the error reply carries null.
    /// </summary>
    private async void Request(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages that LabShellBrowser handles get no further processing or reply here.
        if (LabShellBrowser.Handle(browser, args)) return;
        string? requestId = null;
        try
        {
            // Messages from any other document are dropped without a reply.
            if (args.Source != "about:blank" && args.Source != documentAddress) return;
            // Length counts the characters of the JSON text, so the limit is 2,000,000 UTF-16
            // units.
            if (args.WebMessageAsJson.Length > 2_000_000)
                throw new InvalidDataException("The demand request exceeds its size limit.");
            // A missing requestId or command makes the null-forgiving access throw, and that
            // becomes an error reply.
            var envelope = System.Text.Json.Nodes.JsonNode.Parse(args.WebMessageAsJson)!.AsObject();
            requestId = envelope["requestId"]!.GetValue<string>();
            var command = envelope["command"]!.GetValue<string>();
            if (command == "show_temporal_profile")
            {
                if (showProfile is null)
                    throw new InvalidOperationException(
                        "The desktop interface is not ready.");
                // The arguments are cloned so they can be edited. projectPath is always
                // overwritten with this window's path, so the page cannot choose another project.
                var profileArguments = envelope["arguments"]?.DeepClone().AsObject() ?? new System.Text.Json.Nodes.JsonObject();
                profileArguments["projectPath"] = projectPath;
                var profile = await showProfile(JsonSerializer.SerializeToElement(profileArguments));
                Reply(new { requestId, ok = true, result = profile });
                return;
            }
            if (command == "show_matrix_editor")
            {
                if (showMatrix is null)
                    throw new InvalidOperationException("The desktop interface is not ready.");
                var matrixArguments = envelope["arguments"]?.DeepClone().AsObject() ?? new System.Text.Json.Nodes.JsonObject();
                matrixArguments["projectPath"] = projectPath;
                var opened = await showMatrix(JsonSerializer.SerializeToElement(matrixArguments));
                Reply(new { requestId, ok = true, result = opened });
                return;
            }
            if (command == "demand_model_identity")
            {
                var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
                Reply(new
                {
                    requestId,
                    ok = true,
                    result = new
                    {
                        supported = true,
                        projectId = identity.ProjectId,
                        revision = identity.Revision
                    }
                });
                return;
            }
            // Only commands that ModelDemandCommands reports it handles reach the dispatch. Every
            // other name becomes an error reply.
            if (!ModelDemandCommands.Handles(command))
                throw new InvalidDataException("Unknown demand operation.");
            var arguments = envelope["arguments"]?.DeepClone().AsObject()
                ?? new System.Text.Json.Nodes.JsonObject();
            var payload = arguments;
            payload["projectPath"] = projectPath;
            // The dispatch runs on the thread pool, so the command's work does not block the UI
            // thread. The await resumes on the UI thread for Reply.
            var result = await Task.Run(() => ModelDemandCommands.DispatchAsync(
                command, JsonSerializer.SerializeToElement(payload)));
            // For the three commands that write, saved gets committedRevision if the result has
            // it, and revision otherwise. For example, a result of {revision: 7} calls saved(7). A
            // failure inside saved is ignored, so the page still gets its success reply.
            if (command is "demand_model_save" or "demand_matrix_prepare" or "demand_matrix_edit"
                && saved is not null)
            {
                try
                {
                    await saved(result.TryGetProperty("committedRevision", out var revision)
                        ? revision.GetInt64() : result.GetProperty("revision").GetInt64());
                }
                catch (Exception) { }
            }
            Reply(new { requestId, ok = true, result });
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps wrapped exceptions, so the page sees the innermost message.
            Reply(new { requestId, ok = false, error = exception.GetBaseException().Message });
        }
    }

    /// <summary>
    /// Posts an unsolicited message without a requestId, telling the page the matrix now has this
    /// revision.
    /// </summary>
    internal void NotifyMatrixChanged(long revision)
    {
        if (closed || browser.CoreWebView2 is null) return;
        try
        {
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "demand-matrix-changed",
                revision
            }));
        }
        catch (InvalidOperationException) when (closed) { }
    }

    /// <summary>
    /// Replies are dropped silently before the core exists or after the window closes.
    /// </summary>
    private void Reply(object value)
    {
        if (closed || browser.CoreWebView2 is null) return;
        try { browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value)); }
        catch (InvalidOperationException) when (closed) { }
    }

    /// <summary>
    /// After each navigation the current page and any pending profile are sent to the script again.
    /// </summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        await SelectBrowserPageAsync();
    }

    /// <summary>
    /// Any navigation away from the generated page is cancelled, except to about:blank.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri != "about:blank" && e.Uri != documentAddress)
            e.Cancel = true;
    }
}
