/*
 * Hosts the freight web page in a WebView2 window and carries its JSON messages to native
 * handlers. The constructor sets up the window and registers example switching. The Loaded handler
 * creates the browser core, pins navigation to the one page address and subscribes to messages.
 * Each message gets the current project path added to its arguments and goes either to
 * FreightMethods on the UI thread or to FreightService on a pool thread. Every reply echoes the
 * requestId with a result or an error message. The closed flag, set on close, stops late
 * initialization and replies once the browser is disposed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace BrasaRix.Desktop
{
    /// <summary>
    /// Dedicated WebView2 workstation for the freight module.
    /// </summary>
    sealed class FreightStudioWindow : LabWindow
    {
        string projectPath;
        readonly Uri address;
        readonly WebView2 browser = new WebView2();
        readonly CoreWebView2Environment environment;
        bool closed;

        internal FreightStudioWindow(string projectPath, Uri baseAddress,
            CoreWebView2Environment environment)
        {
            StudioTheme.Apply(this);
            // Stored as a full path because it is written into every request's arguments; the
            // example callback can later replace it.
            this.projectPath = Path.GetFullPath(projectPath);
            this.environment = environment;
            // Resolved against baseAddress; this absolute URI is the only navigation target
            // allowed and the only message source accepted.
            address = new Uri(baseAddress, "freight-studio/index.html");
            Title = "Merci e logistica · BrasaRix";
            Width = 1400;
            Height = 900;
            MinWidth = 900;
            MinHeight = 650;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = browser;
            Loaded += Initialize;
            // The flag is set before Dispose so an Initialize still awaiting, or a late Reply,
            // sees the window as gone.
            Closed += (_, _) =>
            {
                closed = true;
                browser.Dispose();
            };
            // projectPath changes only after InitializeAsync succeeds for the new path, so later
            // requests carry it. The page is then reloaded. The two script expressions passed to
            // CanReplaceBrowserAsync test for pending or running work in the page and for an
            // edited example.
            ModuleExamples.Attach(this, "freight",
                async path =>
                {
                    await ModuleExamples.InitializeAsync(browser, path, "freight");
                    this.projectPath = path;
                    await ModuleExamples.NavigateAsync(browser, address);
                },
                () => ModuleExamples.CanReplaceBrowserAsync(this, browser,
                    "pending.size > 0 || !document.getElementById('cancel').disabled || !!window.brasaRixFreightMethods?.snapshot().active || !!window.brasaRixFreightMethods?.snapshot().busy",
                    "window.brasaRixExampleEdited === true"),
                this.projectPath);
        }

        async void Initialize(object sender, RoutedEventArgs e)
        {
            // Detaches itself so a second Loaded event cannot initialize the browser twice.
            Loaded -= Initialize;
            try
            {
                await browser.EnsureCoreWebView2Async(environment);
                // The window may have closed while the core was being created, and the browser is
                // already disposed by then.
                if (closed)
                    return;
                await ModuleExamples.InitializeAsync(browser, projectPath, "freight");
                // Popups are swallowed, and any navigation to a URI other than the exact page
                // address is cancelled.
                browser.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
                browser.CoreWebView2.NavigationStarting += (_, args) =>
                {
                    if (args.Uri != address.AbsoluteUri)
                        args.Cancel = true;
                };
                // Subscribed before Source is set, so messages from the first load are not missed.
                browser.CoreWebView2.WebMessageReceived += Request;
                browser.Source = address;
            }
            catch (Exception exception)
            {
                // On failure the browser is replaced by the error text; the test harness reads
                // this TextBlock.
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = exception.Message,
                    Margin = new Thickness(25)
                };
            }
        }

        async void Request(object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            using var activityScope = StudioActivityStatus.EnterScope(this);
            // Shell-level messages are handled by LabShellBrowser first; only the rest are treated
            // as freight requests.
            if (LabShellBrowser.Handle(browser, e))
                return;

            // Declared outside the try so the catch can echo it. It stays null if parsing fails
            // before requestId is read.
            string id = null;
            try
            {
                // Messages from any other source are dropped without a reply.
                if (e.Source != address.AbsoluteUri)
                    return;
                JsonElement request;
                string command;
                JsonObject args;
                using (var document = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    request = document.RootElement;
                    id = request.GetProperty("requestId").GetString();
                    command = request.GetProperty("command").GetString();
                    // Re-parsed from raw text so args is a separate JsonObject that outlives the
                    // disposed document.
                    args = JsonNode.Parse(request.GetProperty("arguments").GetRawText())
                        .AsObject();
                    // Overwrites any projectPath the page sent, so the page never picks the
                    // project.
                    args["projectPath"] = projectPath;
                }
                JsonElement result;
                // FreightMethods runs on the UI thread with DialogOwner. FreightService is pushed
                // to the thread pool. Unknown commands throw and come back as a failed reply.
                if (FreightMethods.Handles(command))
                    result = await FreightMethods.DispatchAsync(command,
                        JsonSerializer.SerializeToElement(args), DialogOwner);
                else if (FreightService.Handles(command))
                    result = await Task.Run(() => FreightService.DispatchAsync(command,
                        JsonSerializer.SerializeToElement(args)));
                else
                    throw new InvalidDataException("Unknown freight operation.");
                Reply(new { requestId = id, success = true, result });
            }
            catch (Exception exception)
            {
                Reply(new { requestId = id, success = false, error = exception.Message });
            }
        }

        void Reply(object response)
        {
            // Skipped after closing or before the core exists, so late results are discarded.
            if (!closed && browser.CoreWebView2 is not null)
                browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
        }
    }
}
