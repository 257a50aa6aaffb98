/*
 * Hosts a WebView2 page for terrain diagnostics and answers the JSON requests it posts. The
 * constructor applies the theme, sets the window size and wires example-project switching.
 * Initialize runs once on Loaded: it prepares the browser, limits navigation to the one page
 * address, subscribes Request and sets the source. Request checks each message, then either opens
 * a folder picker or passes the command to TerrainService on a worker thread with the current
 * projectPath added. Reply posts the outcome back tagged with the request id. The closed flag
 * stops initialization and replies once the window has closed, and TerrainResources serves the
 * page's three embedded files.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal sealed class TerrainStudioWindow : LabWindow
{
    private readonly WebView2 browser = new();
    private readonly Uri address;
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2Environment environment;
    private bool closed;
    private string projectPath;
    internal TerrainStudioWindow(string projectPath, Uri baseAddress, Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
    {
        StudioTheme.Apply(this);
        this.projectPath = Path.GetFullPath(projectPath);
        this.environment = environment;
        address = new Uri(baseAddress, "terrain-studio/index.html");
        Title = "Terrain diagnostics · BrasaRix"; Width = 1360; Height = 900; MinWidth = 850; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = browser; Loaded += Initialize;
        Closed += (_, _) => { closed = true; browser.Dispose(); };
        // When an example is chosen, the browser is set up for the new path before projectPath
        // changes, and then the page is reloaded. The two page scripts passed here report busy and
        // edited state, which decides whether the browser may be replaced.
        ModuleExamples.Attach(this, "terrain", async path => { await ModuleExamples.InitializeAsync(browser,path,"terrain"); projectPath=path; await ModuleExamples.NavigateAsync(browser,address); }, () => ModuleExamples.CanReplaceBrowserAsync(this,browser,"window.brasaRixExampleBusy()","window.brasaRixExampleEdited === true"), this.projectPath);
    }
    private async void Initialize(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first keeps a later Loaded event from setting up the browser a second
        // time.
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            await StudioLocalization.AttachBrowserAsync(browser);
            // The window may have closed during the awaits above, and stopping here avoids working
            // on a disposed browser.
            if (closed) return;
            await ModuleExamples.InitializeAsync(browser,projectPath,"terrain");
            browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
            browser.CoreWebView2.NewWindowRequested += (_,e)=>e.Handled=true;
            // Any navigation to a URI other than the exact page address, including link clicks, is
            // cancelled.
            browser.CoreWebView2.NavigationStarting += (_,e)=>{ if(e.Uri!=address.AbsoluteUri) e.Cancel=true; };
            browser.CoreWebView2.WebMessageReceived += Request;
            browser.Source=address;
        }
        catch(Exception ex){ Content=new TextBlock{Text=ex.Message,Margin=new Thickness(25)}; }
    }
    private async void Request(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var activityScope = StudioActivityStatus.EnterScope(this);
        // Messages that the shared shell bridge handles end here, before the source check.
        if (LabShellBrowser.Handle(browser, e)) return;
        // id is declared outside the try so that the error reply can still carry it when a later
        // step fails.
        string? id = null;
        try
        {
            if (e.Source != address.AbsoluteUri) return;
            // Messages longer than 65,536 characters get an error reply and are never parsed.
            if (e.WebMessageAsJson.Length > 65_536) throw new InvalidDataException("Terrain request is too large.");
            using var document = JsonDocument.Parse(e.WebMessageAsJson); var root = document.RootElement; id = root.GetProperty("requestId").GetString();
            string command = root.GetProperty("command").GetString()!; JsonElement result;
            if (command == "choose_terrain_sources")
            {
                var picker = new Microsoft.Win32.OpenFolderDialog { Title = "Choose an elevation-only GeoTIFF folder" };
                result = picker.ShowDialog(DialogOwner)==true ? TerrainService.Json(new { path = picker.FolderName }) : TerrainService.Json(new { cancelled = true });
            }
            else
            {
                if (!TerrainService.Handles(command)) throw new InvalidDataException("Unknown terrain command.");
                var arguments = (JsonNode.Parse(root.GetProperty("arguments").GetRawText())!).AsObject();
                // The window's projectPath overwrites any value the page sent, so the service
                // always works on this window's project.
                arguments["projectPath"] = projectPath;
                // Task.Run keeps the service work off the UI thread, and the await resumes on the
                // UI thread, where Reply runs.
                result = await Task.Run(() => TerrainService.DispatchAsync(
                    command,
                    JsonSerializer.SerializeToElement(arguments)));
            }
            Reply(new { requestId=id,success=true,result });
        }
        catch(Exception ex){ Reply(new { requestId=id,success=false,error=ex.Message }); }
    }
    private void Reply(object response)
    {
        // Replies are dropped after close or before the browser core exists.
        if (!closed && browser.CoreWebView2 != null)
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
    }
}
internal static class TerrainResources
{
    internal static string Read(string name)
    {
        // Only these three names are allowed. For example, "terrain.js" is read from resource
        // "BrasaRix.Desktop.Terrain.terrain.js".
        if (name is not ("index.html" or "terrain.js" or "terrain.css")) throw new FileNotFoundException();
        using Stream stream = typeof(TerrainResources).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Terrain."+name) ?? throw new FileNotFoundException();
        using var reader=new StreamReader(stream); return StudioLocalizedMarkup.Prepare(name,reader.ReadToEnd());
    }
}
