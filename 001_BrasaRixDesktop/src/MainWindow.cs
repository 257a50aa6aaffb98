using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

/// <summary>
/// The shell window: hosts the EvteRia page served by <see cref="EvteRiaContentHost"/> in
/// WebView2, answers the page's native requests and serves the agent pipe, both through
/// <see cref="DesktopCommandRouter"/>.
/// </summary>
internal sealed partial class MainWindow : Window, IDesktopShell
{
    private const string ProjectRequest = "desktop-project-request:";
    private const string ProjectResponse = "desktop-project-response:";
    private readonly EvteRiaContentHost host;
    private readonly DesktopOptions options;
    private readonly WebView2 browser = new() { Name = "Browser" };
    private readonly BrasaRixAgentBridge agentBridge;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pageCommands = new();
    private readonly TaskCompletionSource pageReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool uiRuntimeReady;
    private Exception? uiRuntimeInitializationError;

    public DesktopWorkspaces Workspaces { get; } = new();
    public Uri BaseAddress => host.BaseAddress;
    public string BrowserRoot => EvteRiaRootLocator.Find(options.EvteRiaRoot);

    internal MainWindow(EvteRiaContentHost host, DesktopOptions options)
    {
        this.host = host;
        this.options = options;
        Title = "BrasaRix";
        Width = 1440;
        Height = 900;
        // Registered so callers find the page as FindName("Browser").
        System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
        RegisterName(browser.Name, browser);
        Content = browser;
        agentBridge = new BrasaRixAgentBridge(
            (command, arguments) => DesktopCommandRouter.DispatchAgentAsync(command, arguments, this),
            options.AgentPipe ?? BrasaRixAgentBridge.PipeName);
        AttachStudio();
        Closing += (_, e) => GuardClose(e);
        Loaded += async (_, _) => await InitializeBrowserAsync();
        Closed += async (_, _) =>
        {
            browser.Dispose();
            foreach (var pending in pageCommands.Values) pending.TrySetCanceled();
            await agentBridge.DisposeAsync();
        };
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            await browser.EnsureCoreWebView2Async();
            // The page's base-model numerics run only on a qualified browser build.
            NativeBaseModelNumericsService.ConfigureBrowserVersion(browser.CoreWebView2.Environment.BrowserVersionString);
            Task? studio = null;
            AttachStudioBrowser(ref studio);
            if (studio is not null) await studio;
            browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            browser.CoreWebView2.NavigationCompleted += (_, e) => { if (e.IsSuccess) pageReady.TrySetResult(); };
            browser.CoreWebView2.Navigate(host.BaseAddress.ToString());
            uiRuntimeReady = true;
            agentBridge.Start();
            if (options.OpenProject is not null) await OpenStartupProjectAsync(options.OpenProject);
        }
        catch (Exception exception)
        {
            uiRuntimeInitializationError = exception;
            MessageBox.Show(this, exception.Message, "BrasaRix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// --open-project asks the page to open the project once it has loaded; with
    /// --run-microsimulation the page then runs its road microsimulation model.
    /// </summary>
    private async Task OpenStartupProjectAsync(string project)
    {
        await pageReady.Task;
        var opened = await RunPageCommandAsync("open_local_project", JsonSerializer.SerializeToElement(new { projectPath = project }));
        if (opened.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException("The startup project did not open: " + opened.GetRawText());
        if (options.RunMicrosimulation)
            await RunPageCommandAsync("run_simulation", JsonSerializer.SerializeToElement(new { model = "road_microsimulation" }));
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // "desktop-window:<action>" strings come from the caption bridge that the content host
        // injects into the page; "desktop-project-request:" carries the page's native commands and
        // objects tagged desktopCommandRequest the page's answers to the commands run in it.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        // The project overview page's requests ({type:"BrasaRixProjectOverviewRequest"}) are answered by ProjectOverview.
        if (message.RootElement.ValueKind == JsonValueKind.Object && message.RootElement.TryGetProperty("type", out _)
            && await ProjectOverview.TryHandleAsync(browser, e.WebMessageAsJson)) return;
        if (message.RootElement.ValueKind == JsonValueKind.Object) CompletePageCommand(message.RootElement);
        if (message.RootElement.ValueKind != JsonValueKind.String) return;
        var text = message.RootElement.GetString()!;
        switch (text)
        {
            case "desktop-window:minimize": WindowState = WindowState.Minimized; return;
            case "desktop-window:maximize": WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return;
            case "desktop-window:close": Close(); return;
            case "desktop-window:drag": DragMove(); return;
        }
        var handled = false;
        HandleStudioMessage(text, ref handled);
        if (handled) return;
        if (text.StartsWith(ProjectRequest, StringComparison.Ordinal)) await AnswerPageAsync(text[ProjectRequest.Length..]);
    }

    private async Task AnswerPageAsync(string json)
    {
        string? requestId = null;
        object result;
        try
        {
            using var request = JsonDocument.Parse(json);
            requestId = request.RootElement.GetProperty("requestId").GetString();
            var command = request.RootElement.GetProperty("command").GetString()!;
            var arguments = request.RootElement.TryGetProperty("arguments", out var value) ? value.Clone() : JsonSerializer.SerializeToElement(new { });
            result = await DesktopCommandRouter.DispatchAsync(command, arguments, this);
        }
        catch (Exception exception)
        {
            // The page receives only the message, as the other hosts of this protocol answer.
            result = new { ok = false, error = new { message = exception.Message } };
        }
        browser.CoreWebView2?.PostWebMessageAsString(ProjectResponse + JsonSerializer.Serialize(new { requestId, result }));
    }

    /// <summary>Runs a page-executed command through the page's own executeBrasaRixAgentCommand.</summary>
    public Task<JsonElement> RunPageCommandAsync(string command, JsonElement arguments)
        => RunPageFunctionAsync("() => executeBrasaRixAgentCommand(" + JsonSerializer.Serialize(command) + "," + arguments.GetRawText() + ")");

    /// <summary>workspace_close_project: the page releases the exact clean current project (PluginProjectCloseRuntime).</summary>
    public Task<JsonElement> CloseProjectAsync(JsonElement arguments)
        => RunPageFunctionAsync("() => (" + PluginProjectCloseRuntime.Script + ")(" + arguments.GetRawText() + ")");

    /// <summary>
    /// Evaluates an async page function and waits for its value, which the page posts back tagged
    /// with the request id, as the map capture does; the page not answering in five minutes fails.
    /// </summary>
    private async Task<JsonElement> RunPageFunctionAsync(string operation)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pageCommands[requestId] = answer;
        try
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                if (!uiRuntimeReady || browser.CoreWebView2 is null)
                    throw new InvalidOperationException("The desktop interface is not ready.");
                await pageReady.Task;
                await browser.ExecuteScriptAsync("void(async()=>{try{chrome.webview.postMessage({desktopCommandRequest:'" + requestId +
                    "',result:await(" + operation + ")()});}catch(error){chrome.webview.postMessage({desktopCommandRequest:'" + requestId +
                    "',error:String(error?.message??error)});}})()");
            }).Task.Unwrap();
            return await answer.Task.WaitAsync(TimeSpan.FromMinutes(5));
        }
        finally
        {
            pageCommands.TryRemove(requestId, out _);
        }
    }

    private void CompletePageCommand(JsonElement message)
    {
        if (!message.TryGetProperty("desktopCommandRequest", out var id) || id.GetString() is not { } requestId ||
            !pageCommands.TryGetValue(requestId, out var pending)) return;
        if (message.TryGetProperty("error", out var error)) pending.TrySetException(new InvalidOperationException(error.ToString()));
        else pending.TrySetResult(message.TryGetProperty("result", out var result) ? result.Clone() : JsonSerializer.SerializeToElement(new { ok = true }));
    }

    /// <summary>Shows or hides this same window; model work goes on either way.</summary>
    public Task<JsonElement> SetInterfaceModeAsync(bool visible) => Dispatcher.InvokeAsync(() =>
    {
        if (visible)
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
        else Hide();
        return JsonSerializer.SerializeToElement(new { ok = true, visible = IsVisible });
    }).Task;

    /// <summary>Workspace safety before the window closes (MainWindow.Windows.cs).</summary>
    partial void GuardClose(System.ComponentModel.CancelEventArgs e);

    /// <summary>Studio services of the window (theme, zoom, language, workspace tabs, updates): MainWindow.Windows.cs.</summary>
    partial void AttachStudio();

    /// <summary>The studio scripts of the page (language, theme, settings card): MainWindow.Windows.cs.</summary>
    partial void AttachStudioBrowser(ref Task? attached);

    /// <summary>The studio's own page messages (the settings card's theme choice): MainWindow.Windows.cs.</summary>
    partial void HandleStudioMessage(string text, ref bool handled);

    /// <summary>Opens the window a show_* command names, as the code opens it.</summary>
    public Task<JsonElement> ShowAsync(string command, JsonElement arguments) => Dispatcher.InvokeAsync(async () =>
    {
        Task<JsonElement>? shown = null;
        ShowEvteRiaLab(command, arguments, ref shown);
        ShowResults(command, arguments, ref shown);
        ShowDemand(command, arguments, ref shown);
        ShowLabs(command, arguments, ref shown);
        ShowSimulation(command, arguments, ref shown);
        return shown is null ? throw new InvalidOperationException(command + " is not available in this desktop build.") : await shown;
    }).Task.Unwrap();

    // The windows of each part join here once they are in the build: MainWindow.Windows.cs (EvteRia
    // labs), MainWindow.Results.cs, MainWindow.Demand.cs, MainWindow.Labs.cs, MainWindow.Simulation.cs.
    partial void ShowEvteRiaLab(string command, JsonElement arguments, ref Task<JsonElement>? shown);
    partial void ShowResults(string command, JsonElement arguments, ref Task<JsonElement>? shown);
    partial void ShowDemand(string command, JsonElement arguments, ref Task<JsonElement>? shown);
    partial void ShowLabs(string command, JsonElement arguments, ref Task<JsonElement>? shown);
    partial void ShowSimulation(string command, JsonElement arguments, ref Task<JsonElement>? shown);
}
