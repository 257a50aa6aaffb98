/*
 * Hosts a results workspace page in an embedded WebView2 browser and links it to the desktop. Page
 * messages arrive in Request, which checks where each one came from and which commands the
 * window's mode allows, then routes it to a project service, a file dialog or the main window, and
 * answers through ReplyAsync using the page's requestId. Host-initiated exchanges work the other
 * way: PresentSavedResultAsync and LaunchSavedDynamicAsync post a message, then wait for a later
 * page message that completes a pending task. Shared state such as closed, exporting and the saved
 * dynamic launch record is read and changed on the interface thread between awaits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Wpf=Microsoft.Web.WebView2.Wpf.WebView2;
using Json=System.Text.Json;
using Nodes=System.Text.Json.Nodes;
using static System.Text.Json.JsonSerializer;

namespace BrasaRix.Desktop;

/// <summary>Saved-result analysis workspace hosted in an embedded browser, with locating on the main map.</summary>
sealed class ResultsStudioWindow : LabWindow
{
    /// <summary>
    /// Not readonly because loading a module example replaces it with the example directory, and
    /// every later request then works on that directory.
    /// </summary>
    private string projectPath;
    /// <summary>
    /// The module page chosen in the constructor; navigation and message filters compare against
    /// its absolute URI.
    /// </summary>
    private readonly Uri address;
    /// <summary>
    /// The interview report page, which every window except the environmental one may navigate to;
    /// Request only treats its messages as report commands.
    /// </summary>
    private readonly Uri reportAddress;
    /// <summary>
    /// Always one of static, dynamic, micro or day, and handed to the page through a
    /// document-created script.
    /// </summary>
    private readonly string initialView;
    /// <summary>
    /// Mode flags fixed at construction. They choose the page, the title, the commands Request
    /// accepts and the setup script run after navigation.
    /// </summary>
    private readonly bool environmental;
    private readonly bool worksites;
    private readonly bool calendarMultimodal;
    private readonly bool flood;
    /// <summary>Water section of the Hydraulic workbench. It shares the same project source.</summary>
    private readonly bool hydraulic;
    /// <summary>Reviewed closure draft from the last flood calendar request, awaiting explicit export.</summary>
    private Json.JsonElement? hydraulicClosureDraft;
    /// <summary>
    /// Pending presentation replies keyed by a GUID request id; an entry exists only while
    /// PresentSavedResultAsync is waiting.
    /// </summary>
    private readonly Dictionary<string,TaskCompletionSource<Json.JsonElement>> presentationRequests = new();
    /// <summary>
    /// Starts as water, or as flood for a flood window, and is sent to the hydraulic page after
    /// each successful navigation.
    /// </summary>
    private string hydraulicProcedure = "water";
    /// <summary>
    /// Replaced when an example is loaded, so report commands follow the current projectPath.
    /// </summary>
    private InterviewReportSession reports;
    /// <summary>
    /// True while a report or OD CSV export runs; it cancels every navigation and rejects further
    /// report commands until the export ends.
    /// </summary>
    private bool exporting;
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser=new();
    /// <summary>
    /// The shared browser environment; it is also used to create PDF print settings.
    /// </summary>
    private readonly CoreWebView2Environment environment;
    // Last provider and basemap selected in the Network workflow.
    private string basemapProvider="maplibre", basemapTileId="positron";
    /// <summary>
    /// Callbacks supplied by the caller. An example load replaces them with versions that refuse
    /// locating and return an empty analysis.
    /// </summary>
    private Action<Json.JsonElement> locate;
    private Func<Task<Json.JsonElement>> analysis;
    /// <summary>
    /// Set when the window closes; code re-checks it after each await because the browser is
    /// disposed at that moment.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Completed the first time the page sends saved_dynamic_ready; launches wait on it before
    /// posting to the page.
    /// </summary>
    private readonly TaskCompletionSource readyForSavedDynamic=
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when the page starts or rejects the current launch.
    /// </summary>
    private TaskCompletionSource<Json.JsonElement> savedDynamicAccepted;
    /// <summary>
    /// Status record of the latest saved dynamic launch. Its state moves from starting to running
    /// to completed, or ends as failed or rejected.
    /// </summary>
    private Nodes.JsonObject savedDynamic;
    /// <summary>
    /// Request id of the page's within_day_run that belongs to the current launch; its reply
    /// decides whether the launch completed or failed.
    /// </summary>
    private string savedDynamicRequest;

    /// <summary>Asks the loaded page to present a saved result and waits for its reply.</summary>
    internal async Task<Json.JsonElement> PresentSavedResultAsync(Json.JsonElement args)
    {
        // The page may still be loading, so the presentation hook is polled every 80 ms for up to
        // 90 seconds.
        var deadline=DateTime.UtcNow.AddSeconds(90);
        // ExecuteScriptAsync returns the result as JSON text, so a ready page yields the exact
        // string "true".
        while(browser.CoreWebView2==null||await browser.ExecuteScriptAsync(
            "!!window.brasaRixResultsPresentation")!="true")
        {
            if(closed||DateTime.UtcNow>=deadline)
                throw new InvalidOperationException("Road results presentation did not become ready.");
            await Task.Delay(80);
        }
        // A fresh id per call lets several presentations wait at the same time without one taking
        // another's reply.
        string id=Guid.NewGuid().ToString("N");
        // Continuations run asynchronously so that completing the task from the message handler
        // does not resume this method inside that handler.
        var response=new TaskCompletionSource<Json.JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        presentationRequests[id]=response;
        try
        {
            browser.CoreWebView2.PostWebMessageAsJson(Serialize(new
            {type="results-present",requestId=id,arguments=args}));
            // WaitAsync throws TimeoutException after three minutes; the finally block still
            // removes the pending entry.
            var reply=await response.Task.WaitAsync(TimeSpan.FromMinutes(3));
            // The reply carries ok plus either value or error; a false ok becomes an exception
            // carrying the page's message.
            if(!reply.GetProperty("ok").GetBoolean())
                throw new InvalidOperationException(reply.GetProperty("error").GetString());
            // Cloned so the returned element does not depend on the document the reply was parsed
            // from.
            return reply.GetProperty("value").Clone();
        }
        finally { presentationRequests.Remove(id); }
    }

    /// <summary>
    /// Returns true for every presentation reply, matched or not, so Request stops there and sends
    /// no answer back for it.
    /// </summary>
    private bool CompleteResultsPresentation(string command,string requestId,Json.JsonElement args)
    {
        if(command!="results_present_reply") return false;
        // A null or unknown requestId, such as one for an abandoned call, is consumed without
        // completing anything.
        if(requestId!=null&&presentationRequests.TryGetValue(requestId,out var pending))
            pending.TrySetResult(args.Clone());
        return true;
    }

    /// <summary>Notifies the open saved-result workspace that the demand model changed.</summary>
    internal void NotifyDemandChanged(long revision,bool rebound=false)
    {
        // Skipped when the window is closed or the browser core is not created yet; nothing is
        // queued for later delivery.
        if(!closed&&browser.CoreWebView2!=null)
            browser.CoreWebView2.PostWebMessageAsJson(Serialize(new
            {type="demand-model-changed",revision,rebound}));
    }

    /// <summary>Selects the water or flood procedure; it never changes the saved hydraulic source.</summary>
    internal void SelectHydraulicProcedure(string procedure)
    {
        // Only the two exact lowercase names pass; the procedure is stored before the page is
        // told, so a later navigation shows it too.
        if(procedure != "water" && procedure != "flood") throw new ArgumentException("Unknown hydraulic procedure.");
        hydraulicProcedure=procedure;
        if(!closed&&browser.CoreWebView2!=null)
            browser.CoreWebView2.PostWebMessageAsJson(Serialize(new {type="hydraulic-procedure",procedure}));
    }

    /// <summary>Applies only the validated provider and basemap identifiers from Network Screen.</summary>
    internal void SetBasemap(Json.JsonElement snapshot)
    {
        // Each identifier must pass ReadIdentifier. If either fails, both previous values are
        // kept, but the current pair is still sent to the page.
        string provider=ReadIdentifier(snapshot,"provider");
        string tile=ReadIdentifier(snapshot,"tileId");
        if(provider!=null && tile!=null) { basemapProvider=provider; basemapTileId=tile; }
        if(!closed&&browser.CoreWebView2!=null)
            browser.CoreWebView2.PostWebMessageAsJson(Serialize(new {type="basemap-changed",
                provider=basemapProvider,tileId=basemapTileId}));
    }

    /// <summary>
    /// Configures the window and its close and example hooks; browser creation waits for the Loaded
    /// event.
    /// </summary>
    internal ResultsStudioWindow(string path,Uri baseAddress,CoreWebView2Environment environment,
        Action<Json.JsonElement> locate,Func<Task<Json.JsonElement>> analysis=null,bool environmental=false,
        bool worksites=false,bool flood=false,bool hydraulic=false,bool calendarMultimodal=false,
        string initialView="static")
    {
        // Registered only for the road workspace. The first script checks whether the page is
        // busy, the second whether any setup has unsaved changes, and the prompt text asks before
        // discarding.
        StudioTheme.Apply(this);
        // Only the road workspace asks before discarding unsaved browser changes.
        if(!environmental&&!worksites&&!flood&&!hydraulic&&!calendarMultimodal) CheckCloseAsync=()=>CheckBrowserDraftAsync(browser,
            "window.brasaRixCalendarBusy?.() ||"+
            " window.brasaRixRoadWorkflowBusy ||"+
            " window.brasaRixWithinDaySubnetworkBusy ||"+
            " window.brasaRixMicroSubnetworkBusy",
            "window.brasaRixStaticSetup?.hasUnsavedChanges ||"+
            " window.brasaRixDayToDaySetup?.hasUnsavedChanges ||"+
            " window.brasaRixWithinDaySubnetworks?.hasUnsavedChanges ||"+
            " window.brasaRixSubnetworks?.hasUnsavedChanges",
            "The workspace has unsaved changes. Close it and discard them?");
        // Any other value, including null, falls back to the static view.
        this.initialView=initialView is "static" or "dynamic" or "micro" or "day"?initialView:"static";
        this.environmental=environmental;
        this.worksites=worksites;
        this.calendarMultimodal=calendarMultimodal;
        this.flood=flood;
        this.hydraulic=hydraulic;
        // Normalised to a full path so later comparisons and relative paths use one form.
        this.projectPath=Path.GetFullPath(path);
        // The environmental flag wins over hydraulic or flood when choosing the page; everything
        // else shares the road page.
        address=new Uri(baseAddress,environmental?"results-studio/externalities.html":
            hydraulic||flood?"results-studio/hydraulic.html":
            "results-studio/index.html");
        reportAddress=new Uri(baseAddress,"results-studio/interviews.html");
        reports=new InterviewReportSession(projectPath);
        this.environment=environment;
        this.locate=locate;
        this.analysis=analysis??DesktopCommandRouter.LiveResultsAnalysisAsync;
        // Later title assignments override earlier ones, so a flood window ends up titled
        // Hydraulic.
        Title=environmental?"Emission Environment":"Results Studio · BrasaRix"; Width=1320; Height=880; MinWidth=780; MinHeight=580;
        if(calendarMultimodal) Title="BrasaRix Calendar Multimodal";
        if(worksites) Title="Cantieri e fasi costruttive · BrasaRix";
        if(hydraulic) Title="Hydraulic";
        // A flood window opens on the flood procedure, while the page itself is the shared
        // hydraulic page.
        if(flood) { Title="Hydraulic"; hydraulicProcedure="flood"; }
        WindowStartupLocation=WindowStartupLocation.CenterOwner; Content=browser;
        Loaded+=Initialize;
        // The first callback loads an example into this window; the second decides whether the
        // current browser content may be replaced first.
        ModuleExamples.Attach(this,environmental?"externalities":"results",async directory =>
        {
            await ModuleExamples.InitializeAsync(browser,directory,environmental?"externalities":"results");
            // The project path and report session are switched before the page reloads, so
            // requests from the new page act on the example directory.
            projectPath=directory;
            reports=new InterviewReportSession(directory);
            // A demo project is not open in the main workspace, so locating throws with a message
            // telling the user to open it there.
            this.locate=_=>throw new InvalidOperationException("Apri il progetto della demo nel Workspace per localizzarlo sulla mappa principale.");
            // The example analysis is an empty snapshot with null arcs and turns, stamped with the
            // current UTC time.
            this.analysis=()=>Task.FromResult(SerializeToElement(new
            {generated=DateTime.UtcNow.ToString("O"),arcs=(object)null,turns=(object)null}));
            await ModuleExamples.NavigateAsync(browser,address);
        },()=>
        {
            // Refuses while an export runs, then asks the page whether it is busy or has an edited
            // example.
            ModuleExamples.RequireIdle(exporting);
            return ModuleExamples.CanReplaceBrowserAsync(this,browser,
                "window.brasaRixExampleBusy() ||"+
                " (window.brasaRixCalendarBusy?.() === true) ||"+
                " (window.brasaRixCalendarEquilibriumBusy?.() === true)",
                "window.brasaRixExampleEdited === true");
        },path,environmental?"externalities":calendarMultimodal?"calendar-multimodal":worksites?"worksites":
            hydraulic||flood?"hydraulic":"results");
        // The closed flag is set before disposal, so awaits that resume later return early instead
        // of touching the disposed browser.
        Closed+=(_,_)=>
        {
            closed=true;
            browser.Dispose();
        };
    }

    /// <summary>
    /// Async void event handler: its own try/catch shows start-up failures inside the window.
    /// </summary>
    private async void Initialize(object sender,RoutedEventArgs e)
    {
        // Unsubscribed first so a later Loaded event cannot start a second initialisation.
        Loaded-=Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            if(closed) return;
            await ModuleExamples.InitializeAsync(browser,projectPath,
                environmental?"externalities":"results");
            // Value-of-time settings are injected for the road, worksite and calendar pages only.
            // The file is read off the interface thread.
            if(!environmental&&!hydraulic&&!flood)
            {
                string settings=await Task.Run(()=>OdValueOfTimeSettings.ReadScript(projectPath));
                if(closed) return;
                // Document-created scripts run before the page's own scripts on every navigation,
                // so they are registered before Source is set below.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(settings);
            }
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "globalThis.brasaRixRequestedRoadView="+Serialize(initialView)+";");
            browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
            // Pop-up windows are marked handled without opening anything.
            browser.CoreWebView2.NewWindowRequested+=((_,e)=>e.Handled=true);
            browser.CoreWebView2.NavigationStarting+=((_,e)=>
            {
                // Cancels when exporting, for an unparsable URI, or when the query-free path is
                // not the module page and, for the environmental window or any page other than the
                // report page, not allowed either.
                if(exporting||
                    !Uri.TryCreate(e.Uri,UriKind.Absolute,out Uri u)||
                    u.GetLeftPart(UriPartial.Path)!=address.AbsoluteUri&&
                    (environmental||u.GetLeftPart(UriPartial.Path)!=reportAddress.AbsoluteUri))
                    e.Cancel=true;
            });
            // All page requests come in through this one handler.
            browser.CoreWebView2.WebMessageReceived+=Request;
            if(worksites||flood||hydraulic||calendarMultimodal)
            {
                // The module-specific page setup runs once the module page has finished loading.
                browser.CoreWebView2.NavigationCompleted+=(async(_,e)=>
                {
                    // Runs only after a successful load of the module page itself, so a move to
                    // the report page does not repeat the setup.
                    if(closed || !e.IsSuccess || browser.Source?.AbsoluteUri!=address.AbsoluteUri)return;
                    try
                    {
                        // Picks one script: calendar multimodal rebrands the page and opens its
                        // calendar; hydraulic and flood show the stored procedure; worksites
                        // rebrands the page in Italian and mounts the worksite studio.
                        await browser.CoreWebView2.ExecuteScriptAsync(calendarMultimodal?
                            "(() => {\n"+
                            "  document.title = 'BrasaRix Calendar Multimodal';\n"+
                            "  document.body.dataset.module = 'calendar-multimodal';\n"+
                            "  const brand = document.querySelector('.module-brand'), heading = document.querySelector('h1');\n"+
                            "  if (brand) brand.textContent = 'BRASARIX · CALENDAR MULTIMODAL';\n"+
                            "  if (heading) heading.textContent = 'BrasaRix Calendar Multimodal';\n"+
                            "  document.querySelector('[data-view=\"static\"]').click();\n"+
                            "  const open = () => {\n"+
                            "    const calendar = document.getElementById('calendar');\n"+
                            "    if (calendar) calendar.open = true;\n"+
                            "    globalThis.brasaRixCalendarEquilibrium?.mount();\n"+
                            "  };\n"+
                            "  if (globalThis.brasaRixResultsReady) open();\n"+
                            "  else document.addEventListener('brasarix-results-ready', open, {once: true});\n"+
                            "})();":
                            (hydraulic||flood)
                            ? "globalThis.movingHydraulicWorkspace?.showProcedure("+Serialize(hydraulicProcedure)+");"
                            : "(() => {\n"+
                            "  const panel = document.getElementById('calendar');\n"+
                            "  if (!panel) return;\n"+
                            "  document.title = 'Cantieri e fasi costruttive · BrasaRix';\n"+
                            "  document.querySelector('.module-brand').textContent = 'BRASARIX · CANTIERI';\n"+
                            "  document.querySelector('h1').textContent = 'Cantieri e fasi costruttive';\n"+
                            "  globalThis.brasaRixLocalization?.bind(document.querySelector('[data-view=\"static\"]'), 'Calendario e impatti sulla rete');\n"+
                            "  document.querySelector('[data-view=\"static\"]').click();\n"+
                            "  panel.querySelector('summary').textContent = 'Piano dei lavori · Calendario degli interventi';\n"+
                            "  globalThis.brasaRixLocalization?.bind(panel.querySelector('p'), 'Organizza chiusure, riduzioni di capacità e riaperture. Valuta gli impatti combinati e i percorsi giorno per giorno.');\n"+
                            "  const name = document.getElementById('cal-name');\n"+
                            "  if (name.value === 'Evoluzione del progetto') name.value = 'Piano dei cantieri';\n"+
                            "  document.getElementById('cal-add').textContent = 'Aggiungi intervento';\n"+
                            "  const open = () => {\n"+
                            "    panel.open = true;\n"+
                            "    panel.querySelector('summary').focus({preventScroll: true});\n"+
                            "  };\n"+
                            "  if (globalThis.brasaRixResultsReady) open();\n"+
                            "  else document.addEventListener('brasarix-results-ready', open, {once: true});\n"+
                            "  globalThis.movingCivilStudio?.mount('worksites');\n"+
                            "})();");
                    }
                    catch(Exception) when(closed)
                    {
                    }
                });
            }
            // Navigation starts only after all scripts and handlers above are in place.
            browser.Source=address;
        }
        catch(Exception ex)
        {
            // The failure message replaces the browser as window content unless the window has
            // already closed.
            if(!closed)
                Content = new System.Windows.Controls.TextBlock {Text="Results Studio could not start: "+ex.Message,Margin=new Thickness(25),TextWrapping=TextWrapping.Wrap};
        }
    }

    /// <summary>
    /// Async void handler for every page message. Each one ends with a reply that carries the same
    /// requestId, unless a branch returns early.
    /// </summary>
    private async void Request(object sender,CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The activity scope lasts until the handler finishes, including all its awaits.
        using var activityStatus=StudioActivityStatus.EnterScope(this);
        // Messages the shared browser shell handles are not processed here.
        if(LabShellBrowser.Handle(browser,e)) return;
        string requestId=null,loadingActivity=null;
        bool loadingFailed=false;
        try
        {
            // The report page is matched by path only, while the module page below must match the
            // source string exactly.
            bool report=Uri.TryCreate(e.Source,UriKind.Absolute,out Uri sourceAddress)&&
                sourceAddress.GetLeftPart(UriPartial.Path)==reportAddress.AbsoluteUri;
            // Messages from any other document are dropped without a reply.
            if(e.Source!=address.AbsoluteUri&&!report)return;
            // Oversized messages are rejected before they are parsed.
            if(e.WebMessageAsJson.Length>65536)
                throw new InvalidDataException("The result request exceeds its size limit.");
            // Only requestId, command and a cloned arguments element outlive this document, which
            // is disposed when the handler ends.
            using var document=Json.JsonDocument.Parse(e.WebMessageAsJson);
            // Read before any validation, so later errors are still answered to the right request;
            // if parsing fails the error reply has a null id.
            requestId=document.RootElement.GetProperty("requestId").GetString();
            var command=document.RootElement.GetProperty("command").GetString()??"";
            // The environmental window accepts only its own operations, locating and the basemap.
            if(environmental&&!ExternalitiesService.Handles(command)&&!EnvironmentalWorkspace.Handles(command)&&
                command is not("locate"or"basemap"))
                throw new InvalidDataException("The environmental window supports traffic impact analysis, saved results and locating their map extent.");
            if((hydraulic||flood)&&!HydraulicService.Handles(command)&&!FloodScenarioService.Handles(command)
                && command is not ("catalog" or "basemap" or "map" or "locate" or "hydraulic_choose_source"
                    or "drainage_choose_source" or "flood_choose_source" or "hydraulic_procedure"
                    or "show_flood_studio" or "show_hydraulic_studio" or "flood_export_draft"))
                throw new InvalidDataException("Unknown hydraulic operation.");
            // Cloned because the parsed document is disposed when the method returns, while
            // services may keep the arguments across awaits.
            var args=document.RootElement.GetProperty("arguments").Clone();
            // Only the module page may save these settings; from the report page the command
            // continues down the dispatch chain.
            if(command=="od_value_of_time"&&!report)
            {
                // Value-of-time settings are saved with the project.
                await Task.Run(()=>OdValueOfTimeSettings.Save(projectPath,args));
                await ReplyAsync(new{requestId,ok=true,result=new{}});
                return;
            }
            // Presentation replies complete the waiting PresentSavedResultAsync call and get no
            // answer of their own.
            if(CompleteResultsPresentation(command,requestId,args)) return;
            // Map and page loads get a unique activity id so the finally block can mark that load
            // Ready or Failed.
            if(command is "map" or "dynamic_map" or "micro_map" or "within_day_map" or
                "subnetwork_map" or "calendar_day" or "assignment_od_page" or "arc_results_page")
            {
                loadingActivity="result-loading:"+Guid.NewGuid().ToString("N");
                SavedResultLoading.Report(loadingActivity,command,args);
            }
            // Ready, playback and rejection messages for saved dynamic launches are answered here
            // without dispatch.
            if(HandleSavedDynamicMessage(command,args,out var result))
            {
                await ReplyAsync(new {requestId,ok=true,result});
                return;
            }
            // Runs before dispatch so a within_day_run that starts the current launch can be tied
            // to this requestId before its reply is sent.
            ObserveSavedDynamicStart(command,args,requestId);
            if(report)
            {
                // Checked before the command is identified, so while an export runs every report
                // command fails.
                if(exporting)
                    throw new InvalidOperationException("Wait for the report export to finish.");
                if(command is "report_export_pdf" or "report_export_html")
                {
                    // Set for the whole export; the navigation filter then cancels every
                    // navigation.
                    exporting=true;
                    try{ result=await ExportReportAsync(command); }
                    finally{ exporting=false; }
                }
                else if(command=="report_folder")
                {
                    var folder=new OpenFolderDialog
                    {
                        Title=StudioLocalization.Text("Select a BrasaRix project containing calibration results")
                    };
                    // A cancelled dialog still answers ok so the page can leave its waiting state.
                    result=folder.ShowDialog(DialogOwner)==true
                        ? await reports.SelectFolderAsync(folder.FolderName)
                        : SerializeToElement(new{ok=true});
                }
                else if(command=="report_import")
                {
                    var picker=new OpenFileDialog
                    {
                        Title=StudioLocalization.Text("Open an aggregate calibration result"),
                        Filter="BrasaRix calibration result (*.json)|*.json",
                        Multiselect=false
                    };
                    result=picker.ShowDialog(DialogOwner)==true
                        ? await reports.ImportAsync(picker.FileName)
                        : SerializeToElement(new{ok=true});
                }
                else result=await reports.DispatchAsync(command,args);
            }
            else if(command == "assignment_od_csv")
            {
                var save=new SaveFileDialog
                {
                    Title=StudioLocalization.Text("Download CSV"),
                    Filter="CSV (*.csv)|*.csv",
                    FileName="OD.csv",
                    AddExtension=true
                };
                if(save.ShowDialog(DialogOwner)==true)
                {
                    // The export runs off the interface thread.
                    exporting=true;
                    // The CSV is written on a worker thread, and the exporting flag stays set
                    // until it returns or throws.
                    try{ result=await Task.Run(()=>AssignmentOdCsv.ExportAsync(projectPath,save.FileName,args)); }
                    finally{ exporting=false; }
                }
                else result=SerializeToElement(new { ok=true });
            }
            else if(command == "export_assignment_report")
                result=await AssignmentReport.ExportAsync(projectPath,args);
            else if(command == "show_demand_model")
            {
                // Throws when no main window exists; otherwise the first one found handles the
                // demand model.
                var main=Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()??
                    throw new InvalidOperationException("The desktop interface is not ready.");
                result=main.ShowDemandModel(SerializeToElement(new {projectPath}));
            }
            else if(command == "show_transit_simulation")
            {
                var main=Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()??
                    throw new InvalidOperationException("Apri la pagina TPL dalla finestra principale.");
                // Results is hidden while the main window shows the transit page.
                await main.ShowTransitSimulationAsync(SerializeToElement(new {projectPath}));
                // Hidden only after the main window has shown the transit page.
                Hide();
                main.Activate();
                result=SerializeToElement(new{ok=true});
            }
            else if((hydraulic || flood) && command=="hydraulic_procedure")
                result=SerializeToElement(new{procedure=hydraulicProcedure});
            else if((hydraulic || flood) && command is "show_flood_studio" or "show_hydraulic_studio")
            {
                // Routed through SelectHydraulicProcedure so the name is validated and the page
                // receives the change message.
                SelectHydraulicProcedure(command=="show_flood_studio"?"flood":"water");
                result=SerializeToElement(new{visible=IsVisible,procedure=hydraulicProcedure});
            }
            else if((hydraulic || flood) && command=="flood_export_draft")
            {
                // Only a draft saved by an earlier flood_calendar_draft request can be exported.
                var draft=hydraulicClosureDraft
                    ?? throw new InvalidOperationException("Apri uno studio e seleziona le strade verificate.");
                // A reviewed draft must still be tied to the currently open saved scenario before it can be exported.
                var identity=await BrasaRixProjectStore.InspectAsync(projectPath);
                // The draft must match the project id, the revision and the page's studyId; any
                // mismatch stops the export before a file is chosen.
                if(draft.GetProperty("projectId").GetString()!=identity.ProjectId||
                    draft.GetProperty("revision").GetInt64()!=identity.Revision||
                    draft.GetProperty("studyId").GetString()!=args.GetProperty("studyId").GetString())
                    throw new InvalidOperationException("The project changed; refresh before locating results.");
                var save=new SaveFileDialog
                {
                    Title=StudioLocalization.Text("Export reviewed closure draft"),
                    Filter="JSON (*.json)|*.json",
                    FileName="reviewed-closures.json",
                    AddExtension=true
                };
                if(save.ShowDialog(DialogOwner)==true)
                {
                    await File.WriteAllTextAsync(save.FileName,
                        JsonSerializer.Serialize(draft,new JsonSerializerOptions{WriteIndented=true}));
                    result=SerializeToElement(new{exported=true});
                }
                else result=SerializeToElement(new{ok=true});
            }
            else if(calendarMultimodal && command=="calendar_choose_equilibrium_source")
            {
                var picker=new OpenFileDialog
                {
                    Title="Apri uno scenario multimodale preparato",
                    Filter="Scenari BrasaRix (*.json)|*.json",
                    InitialDirectory=projectPath,CheckFileExists=true
                };
                // The reply holds a path relative to the project, computed from whatever
                // ActivityDemandService.Contained returns for the chosen file.
                result=picker.ShowDialog(DialogOwner)==true
                    ? SerializeToElement(new{source=Path.GetRelativePath(
                        projectPath,ActivityDemandService.Contained(projectPath,picker.FileName))})
                    : SerializeToElement(new{ok=true});
            }
            else if(calendarMultimodal && TransportMethodsService.Handles(command))
            {
                // An absent method passes; any value other than multimodal is refused.
                if(args.TryGetProperty("method",out var method)&&method.GetString()!="multimodal")
                    throw new InvalidDataException("Calendar Multimodal executes joint equilibrium scenarios.");
                var payload=System.Text.Json.Nodes.JsonNode.Parse(args.GetRawText())!.AsObject();
                // The window's project path overwrites any projectPath the page sent.
                payload["projectPath"]=projectPath;
                result=await TransportMethodsService.DispatchAsync(command,SerializeToElement(payload));
            }
            else if(CalendarService.Handles(command))
                result=await Task.Run(()=>CalendarService.DispatchAsync(projectPath,command,args));
            else if(WorksitePlanService.Handles(command))
                result=await Task.Run(()=>WorksitePlanService.DispatchAsync(projectPath,command,args));
            else if(FloodScenarioService.Handles(command))
            {
                result=await Task.Run(()=>FloodScenarioService.DispatchAsync(projectPath,command,args));
                // Kept as a clone so the draft outlives this reply and can be exported later.
                if((hydraulic || flood) && command=="flood_calendar_draft")
                    hydraulicClosureDraft=result.Clone();
            }
            else if(HydraulicStudioWorkflow.Handles(command))
                result=await HydraulicStudioWorkflow.DispatchAsync(projectPath,command,args);
            else if(command=="hydraulic_choose_source")
            {
                // Only the chosen file path and its name without extension go back to the page.
                var picker=new OpenFileDialog{Title="Importa rete EPANET",Filter="EPANET (*.inp)|*.inp",CheckFileExists=true};
                result=picker.ShowDialog(DialogOwner)==true
                    ? HydraulicService.Json(new{source=picker.FileName,label=Path.GetFileNameWithoutExtension(picker.FileName)})
                    : HydraulicService.Json(new{ok=true});
            }
            else if(command=="drainage_choose_source")
            {
                var picker=new OpenFileDialog{Title=StudioLocalization.Text("Modello EPA SWMM"),Filter="SWMM (*.inp)|*.inp",CheckFileExists=true};
                result=picker.ShowDialog(DialogOwner)==true
                    ? CivilScenarioStore.Json(new{source=picker.FileName})
                    : CivilScenarioStore.Json(new{ok=true});
            }
            else if(command=="flood_choose_source")
            {
                var picker=new OpenFileDialog{Title=StudioLocalization.Text("Mappa di allagamento · GeoJSON WGS84"),
                    Filter="GeoJSON (*.geojson;*.json)|*.geojson;*.json",CheckFileExists=true};
                result=picker.ShowDialog(DialogOwner)==true
                    ? CivilScenarioStore.Json(new{source=picker.FileName})
                    : CivilScenarioStore.Json(new{ok=true});
            }
            else if(environmental&&command=="externalities_workspace_catalog")
                result=await Task.Run(()=>EnvironmentalWorkspace.CatalogAsync(projectPath));
            else if(environmental&&command=="externalities_choose_input")
                result=EnvironmentalWorkspace.ChooseInput(DialogOwner,projectPath,args);
            else if(ExternalitiesService.Handles(command))
            {
                // The external-cost arguments are first passed through BoundArguments with the
                // project path, then dispatched on a worker thread.
                var payload=EnvironmentalWorkspace.BoundArguments(projectPath,args);
                result=await Task.Run(()=>ExternalitiesService.DispatchAsync(command,payload));
            }
            else if(command == "analysis")
            {
                // Captured before the analysis is awaited, so the capture goes to the project that
                // was open when the request arrived.
                string savedFrom=projectPath;
                result=await ResultsStore.CaptureAnalysisAsync(savedFrom,await analysis());
            }
            else if(command=="road_subnetwork_colours")
                result=Owner is MainWindow owner
                    ? await owner.ReadModelRoadColoursAsync(projectPath)
                    : SerializeToElement(new{});
            else if(command=="basemap")
                result=SerializeToElement(new{provider=basemapProvider,tileId=basemapTileId});
            else if(command=="locate")
            {
                // The current identity is read first so that CreateLocationSelection can refuse
                // results from an older revision.
                var identity=await BrasaRixProjectStore.InspectAsync(projectPath);
                // Selection retains the owning project revision.
                locate(CreateLocationSelection(projectPath,identity.ProjectId,identity.Revision,args));
                result=SerializeToElement(new{located=true});
            }
            else
            {
                // Every remaining command falls to the saved-results store on a worker thread; it
                // decides whether the command is known.
                result=await Task.Run(()=>ResultsStore.DispatchAsync(projectPath,command,args));
            }
            await ReplyAsync(new {requestId,ok=true,result});
        }
        catch(Exception ex)
        {
            // Any failure, including one in a branch unrelated to loading, is answered as ok=false
            // with the exception message.
            loadingFailed=true;
            await ReplyAsync(new {requestId,ok=false,error=ex.Message});
        }
        finally { if(loadingActivity!=null)StudioActivityStatus.Finish(loadingActivity,loadingFailed?"Failed":"Ready",loadingFailed,true); }
    }

    // Validates the requested extent and camera against the open project revision.
    internal static JsonElement CreateLocationSelection(string projectPath,string projectId,long revision,
        Json.JsonElement args)
    {
        if(args.GetProperty("expectedProjectId").GetString()!=projectId||
            args.GetProperty("expectedRevision").GetInt64()!=revision)
            throw new InvalidOperationException("The project changed; refresh before locating results.");
        double[] bounds=args.GetProperty("bounds").EnumerateArray().Select(v=>v.GetDouble()).ToArray();
        // Bounds are west, south, east, north in degrees; an extent that crosses the antimeridian,
        // with west greater than east, is rejected.
        if(bounds.Length!=4||bounds.Any(v=>!double.IsFinite(v))||
            bounds[0]>bounds[2]||bounds[1]>bounds[3]||bounds[0]<-180||bounds[2]>180||bounds[1]<-90||bounds[3]>90)
            throw new InvalidDataException("Invalid geographic extent.");
        JsonElement? camera=null;
        // The camera is optional; an explicit null means none.
        if(args.TryGetProperty("camera",out var cameraElement) && cameraElement.ValueKind!=JsonValueKind.Null)
        {
            double[] center=cameraElement.GetProperty("center").EnumerateArray().Select(v=>v.GetDouble()).ToArray();
            double zoom=cameraElement.GetProperty("zoom").GetDouble();
            // The center is longitude then latitude; zoom must lie between 0 and 24, so a zoom of
            // 24.5 is refused.
            if(center.Length!=2||center.Any(v=>!double.IsFinite(v))||Math.Abs(center[0])>180||Math.Abs(center[1])>90||
                !double.IsFinite(zoom)||zoom<0||zoom>24) throw new InvalidDataException("Invalid map camera.");
            camera=SerializeToElement(new{center,zoom});
        }
        // The result carries the project path and revision it was checked against, for the locate
        // callback.
        return SerializeToElement(new{project=projectPath,revision,bounds,camera});
    }

    private async Task<JsonElement> ExportReportAsync(string command)
    {
        // The page sets reportReady on its body; the check runs before the dialog opens, so
        // nothing is asked of the user when no report is loaded.
        if(await browser.ExecuteScriptAsync("document.body.dataset.reportReady === 'true'") != "true")
            throw new InvalidOperationException("Load a report before exporting.");
        bool pdf=command=="report_export_pdf";
        // The default name adds local time in yyyyMMdd-HHmmss form, and the filter and extension
        // follow the requested format.
        var save=new SaveFileDialog
        {
            Title=StudioLocalization.Text("Export interview and model report"),
            FileName="BrasaRix-interviews-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"),
            Filter=pdf?"PDF document (*.pdf)|*.pdf":"Offline HTML report (*.html)|*.html",
            DefaultExt=pdf?".pdf":".html",AddExtension=true,OverwritePrompt=true
        };
        // Cancelling answers ok with no export flag.
        if(save.ShowDialog(DialogOwner)!=true) return SerializeToElement(new{ok=true});
        await WriteReportAsync(save.FileName,pdf);
        return SerializeToElement(new{exported=true,format=pdf?"pdf":"html"});
    }

    /// <summary>Writes the exact self-contained interview report document to the requested export file.</summary>
    internal async Task WriteReportAsync(string path,bool pdf)
    {
        // Requires both the report page and its ready flag. Callers outside the message handler,
        // since this method is internal, go through the same check.
        if(browser.Source.GetLeftPart(UriPartial.Path)!=reportAddress.AbsoluteUri||
            await browser.ExecuteScriptAsync("document.body.dataset.reportReady === 'true'") != "true")
            throw new InvalidOperationException("Load an interview report before exporting.");
        if(pdf)
        {
            // A4 is fixed for every exported report.
            CoreWebView2PrintSettings settings=environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds=true;
            settings.ShouldPrintHeaderAndFooter=false;
            settings.PageWidth=8.2677;settings.PageHeight=11.6929;
            settings.MarginTop=settings.MarginRight=settings.MarginBottom=settings.MarginLeft=0.4;
            // A false result from the print call becomes an IOException, so the caller sees the
            // failure.
            if(!await browser.CoreWebView2.PrintToPdfAsync(path,settings))
                throw new IOException("The PDF could not be exported.");
        }
        else
        {
            // The local stylesheet is embedded, so every part of the exported page remains available offline.
            string escapedHtml=Deserialize<string>(await browser.ExecuteScriptAsync(
                "document.getElementById('report').outerHTML"));
            // The policy blocks scripts and network loads and allows only inline styles and data
            // images, matching the embedded stylesheet.
            string export="<!doctype html><html lang=\"it\"><meta charset=\"utf-8\">"+
                "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"+
                "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\">"+
                "<title>BrasaRix · Interviste e modelli</title><style>"+ResultsResources.Read("interviews.css")+
                "</style><body>"+escapedHtml+"</body></html>";
            await File.WriteAllTextAsync(path,export,System.Text.Encoding.UTF8);
        }
    }

    private async Task ReplyAsync(object response)
    {
        // Replies are dropped once the window has closed.
        if(closed)return;
        // Read before the worker thread starts; the element copy is built only while a saved
        // dynamic run is waiting for its reply.
        bool tracking=savedDynamicRequest!=null;
        var conversion=await Task.Run(()=>
        {
            // Large result payloads serialize off the interface thread.
            string reply=Serialize(response);
            return (Reply:reply,
                Element:tracking?SerializeToElement<object>(response):(Json.JsonElement?)null);
        });
        // Checked again because the window may close during serialization.
        if(closed)return;
        // Updates the launch record before the page receives the reply, so status reads match what
        // the page is told.
        if(conversion.Element is Json.JsonElement element)TrackSavedDynamicReply(element);
        // A browser torn down without the window closing shows up as one of these exceptions; it
        // is traced and reported as a finished, failed activity.
        try{if(browser.CoreWebView2!=null)browser.CoreWebView2.PostWebMessageAsJson(conversion.Reply);}
        catch(Exception ex) when(ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            System.Diagnostics.Trace.TraceError("Results reply channel unavailable: {0}",ex);
            if(!closed)using(StudioActivityStatus.EnterScope(this))
            {
                // The id is based on this window's hash, so repeated failures update one status
                // entry.
                string id="results-reply-"+GetHashCode();
                StudioActivityStatus.Report(id,"Results unavailable","Results unavailable",false);
                StudioActivityStatus.Finish(id,"Results unavailable",true,true);
            }
        }
    }

    /// <summary>
    /// True when the current launch record has this request id.
    /// </summary>
    internal bool HasSavedDynamic(string key)=>savedDynamic?["requestId"]?.ToString()==key;

    /// <summary>
    /// Returns a deep copy with the current activity monitor attached; the stored record itself is
    /// not changed.
    /// </summary>
    internal JsonElement SavedDynamicStatus(string key)
    {
        if(!HasSavedDynamic(key))
            throw new InvalidOperationException("The dynamic launch is unavailable in this application session.");
        var value=savedDynamic.DeepClone().AsObject();
        value["monitor"]=StudioActivityStatus.ReadMonitor(this);
        return SerializeToElement(value);
    }

    /// <summary>
    /// Starts a saved dynamic run in the page and returns its status once the page accepts or
    /// rejects it.
    /// </summary>
    internal async Task<JsonElement> LaunchSavedDynamicAsync(JsonElement args)
    {
        string state=savedDynamic?["state"]?.ToString();
        // Only one launch may be starting or running; a completed, failed or rejected one may be
        // replaced.
        if(state is "starting" or "running")
            throw new InvalidOperationException(StudioLocalization.Text(
                "A subnetwork operation is already running."));
        // Throws TimeoutException if the page has not reported ready within 25 seconds; no launch
        // record is created in that case.
        await readyForSavedDynamic.Task.WaitAsync(TimeSpan.FromSeconds(25));
        // The record is built from the caller's arguments, which must include requestId,
        // definitionId and version for the matching steps later on.
        savedDynamic=Nodes.JsonNode.Parse(args.GetRawText()).AsObject();
        savedDynamic["ok"]=true;
        savedDynamic["state"]="starting";
        savedDynamic["startedUtc"]=DateTimeOffset.UtcNow.ToString("O");
        savedDynamicAccepted=new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The page gets a copy, so later status changes here do not reach it.
        browser.CoreWebView2.PostWebMessageAsJson(new Nodes.JsonObject
        {
            ["type"]="saved-dynamic-launch",
            ["arguments"]=savedDynamic.DeepClone()
        }.ToJsonString());
        // Returns once the page starts or rejects the launch. A timeout throws and marks a launch
        // that is still starting as failed.
        var launch=savedDynamic;
        try{ return await savedDynamicAccepted.Task.WaitAsync(TimeSpan.FromSeconds(25)); }
        catch(TimeoutException) when(launch["state"]?.ToString()=="starting")
        {
            launch["state"]="failed";
            launch["ok"]=false;
            launch["error"]="The dynamic launch was not accepted in time.";
            launch["finishedUtc"]=DateTimeOffset.UtcNow.ToString("O");
            throw;
        }
    }

    /// <summary>
    /// Returns true when the message belongs to the saved dynamic exchange; it then always supplies
    /// an ok reply.
    /// </summary>
    private bool HandleSavedDynamicMessage(string command,JsonElement args,out JsonElement result)
    {
        result=default;
        if(command=="saved_dynamic_ready")
        {
            readyForSavedDynamic.TrySetResult();
            result=SerializeToElement(new{ok=true});
            return true;
        }
        if(command=="saved_dynamic_playback")
        {
            // Playback is stored only on the current launch and only after it completed; otherwise
            // the message is acknowledged and ignored.
            if(HasSavedDynamic(args.GetProperty("requestId").GetString())&&
                savedDynamic?["state"]?.ToString()=="completed")
                savedDynamic["playback"]=Nodes.JsonNode.Parse(args.GetProperty("playback").GetRawText());
            result=SerializeToElement(new{ok=true});
            return true;
        }
        if(command!="saved_dynamic_rejected") return false;
        // A rejection for an older or unknown launch is acknowledged without changing anything.
        if(HasSavedDynamic(args.GetProperty("requestId").GetString()))
        {
            savedDynamic["state"]="rejected";
            savedDynamic["ok"]=false;
            savedDynamic["error"]=args.GetProperty("message").GetString();
            // Completes the waiting launch with the rejected status, so LaunchSavedDynamicAsync
            // returns instead of timing out.
            savedDynamicAccepted?.TrySetResult(SavedDynamicStatus(savedDynamic["requestId"]!.ToString()));
        }
        result=SerializeToElement(new{ok=true});
        return true;
    }

    private void ObserveSavedDynamicStart(string command,JsonElement args,string requestId)
    {
        // Only a within_day_run whose definition id and version match a launch still in the
        // starting state counts as its start.
        if(command!="within_day_run"||savedDynamic?["state"]?.ToString()!="starting"||
            args.GetProperty("id").GetString()!=savedDynamic["definitionId"].ToString()||
            args.GetProperty("version").GetInt32()!=savedDynamic["version"].GetValue<int>()) return;
        // The reply to this request id later settles the launch in TrackSavedDynamicReply.
        savedDynamicRequest=requestId;
        savedDynamic["state"]="running";
        savedDynamicAccepted?.TrySetResult(SavedDynamicStatus(savedDynamic["requestId"]!.ToString()));
    }

    /// <summary>
    /// Called with every reply while a run is tracked; replies for other requests are ignored.
    /// </summary>
    private void TrackSavedDynamicReply(JsonElement reply)
    {
        if(savedDynamicRequest==null||!reply.TryGetProperty("requestId",out var id)||
            id.GetString()!=savedDynamicRequest)return;
        // A successful reply marks the launch completed and keeps the run id and summary; a failed
        // one keeps the error text.
        char state=reply.GetProperty("ok").GetBoolean()?'c':'f';
        if(state=='c')
        {
            savedDynamic["state"]="completed";
            var result=reply.GetProperty("result");
            savedDynamic["runId"]=result.GetProperty("run").GetProperty("id").GetString();
            savedDynamic["summary"]=Nodes.JsonNode.Parse(result.GetProperty("run").GetProperty("summary").GetRawText());
        }
        else
        {
            savedDynamic["state"]="failed";
            savedDynamic["ok"]=false;
            savedDynamic["error"]=reply.GetProperty("error").GetString();
        }
        savedDynamic["finishedUtc"]=DateTimeOffset.UtcNow.ToString("O");
        // Cleared so later replies are no longer checked against this launch.
        savedDynamicRequest=null;
    }

    /// <summary>
    /// Returns the named string property only if it matches lowercase letters, digits, underscore
    /// or hyphen, 1 to 64 characters. For example positron is returned, while Positron or a longer
    /// name gives null.
    /// </summary>
    internal static string ReadIdentifier(JsonElement value, string name)
    {
        return value.ValueKind==JsonValueKind.Object &&
            value.TryGetProperty(name,out var element)&&
            element.ValueKind==JsonValueKind.String&&
            Regex.IsMatch(element.GetString()??"","^[a-z0-9_-]{1,64}$") ? element.GetString() : null;
    }
}
