/*
 * Builds the choice-study window. Its fields hold the open study folder, document and form, the
 * generated editor controls, and the flags that serialize commands and report navigation. The
 * constructor lays out the command bar, a footer with the cancel button and status line, and tabs
 * for the editor and saved results, then wires events. It then places an interview-reports host
 * next to the lab workspace body. A third tab switches between that body and an embedded interview
 * report window, which is created only once an address and browser environment have been
 * configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>Native editor and inspector for stated preference and choice modelling studies.</summary>
internal sealed partial class ChoiceStudioWindow : LabWindow
{
    /// <summary>
    /// Overlaid on the workspace body, and visible only while the interview tab is selected.
    /// </summary>
    private readonly ContentControl interviewHost = new()
    {
        Visibility = Visibility.Collapsed,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private TabItem? interviewTab;
    private InterviewReportWindow? interviewWindow;
    private Uri? interviewAddress;
    private CoreWebView2Environment? interviewEnvironment;
    private string? interviewProject;
    private readonly ChoiceAuthoringRunner runner;
    private readonly CoreWebView2Environment? environment;
    private string? folder;
    private ChoiceStudyDocument? document;
    private ChoiceForm form;
    private readonly StackPanel editor = new() { Margin = new(20), MaxWidth = 1180 };
    /// <summary>
    /// The card that Field, Check and Table add to; Heading replaces it.
    /// </summary>
    private StackPanel section = new();
    private readonly WrapPanel commands = new() { Margin = new(14, 8, 14, 8) };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(12, 0, 0, 0),
        Text = "Crea uno studio o apri una cartella esistente. Non serve una rete."
    };
    private readonly TabControl tabs = new() { Margin = new(20, 0, 20, 0) };
    private readonly WebView2 reportView = new();
    private readonly ComboBox results = new() { MinWidth = 280, Margin = new(6) };
    /// <summary>
    /// These control registries are rebuilt by RenderForm and read by Capture.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly Dictionary<string, ComboBox> selections = new();
    private readonly Dictionary<string, CheckBox> checks = new();
    private readonly List<DataGrid> grids = new();
    private CancellationTokenSource? pending;
    private JsonArray? inspection;
    private bool loadingResult;
    private bool commandBusy;
    private int reportGeneration;
    /// <summary>
    /// A one-shot permission that the NavigationStarting handler consumes.
    /// </summary>
    private bool allowReportNavigation;
    private string? preferredSupplyProject;

internal ChoiceStudioWindow(CoreWebView2Environment? environment = null, string? installationPath = null)
{
    ChoiceStudioTheme.Apply(this);
    this.environment = environment;
    // The runner is rooted at the installation path, or at the application base folder when none
    // is given.
    runner = new(installationPath ?? AppContext.BaseDirectory);
    form = new();
    Title = "Interviste e scelte · BrasaRix";
    Width = 1250;
    Height = 900;
    MinWidth = 850;
    MinHeight = 600;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    var shell = new DockPanel { Background = Background };
    Content = shell;
    DockPanel.SetDock(commands, Dock.Top);
    shell.Children.Add(commands);
    AddCommand("Nuovo studio", NewStudy);
    AddCommand("Apri studio", OpenStudy);
    AddCommand("Importa interviste", ImportSource);
    AddCommand("Salva", SaveAsync);
    AddCommand("Verifica dati", () => Analyze(false));
    AddCommand("Confronta modelli", () => Analyze(true));
    AddCommand("Analizza questionario", AnalyzeQuestionnaire);
    AddCommand("Esporta rapporto", ExportReport);
    AddCommand("Progetta RP/SP", () => Plan(true));
    AddCommand("Modelli iniziali", () => Plan(false));
    AddCommand("Collega offerta", LinkSupply);
    AddCommand("Esporta specifica", ExportSpecification);
    var cancel = new Button { Content = "Annulla analisi", Margin = new(6), Padding = new(10, 6, 10, 6) };
    // This only cancels a running analysis; with no token source it does nothing.
    cancel.Click += (_, _) => pending?.Cancel();
    var footer = new DockPanel { Margin = new(14, 8, 20, 8), Children = { cancel, status } };
    DockPanel.SetDock(footer, Dock.Bottom);
    shell.Children.Add(footer);
    tabs.Items.Add(new TabItem
    {
        Header = "Dati e modelli",
        Content = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
    });
    DockPanel.SetDock(results, Dock.Top);
    var resultsPanel = new DockPanel { Margin = new(12) };
    resultsPanel.Children.Add(results);
    resultsPanel.Children.Add(reportView);
    tabs.Items.Add(new TabItem { Header = "Risultati salvati", Content = resultsPanel });
    shell.Children.Add(tabs);
    RenderForm();
    // The editor stays disabled until a study is loaded.
    editor.IsEnabled = false;
    results.SelectionChanged += async (_, _) => { if (!loadingResult) await Guard(ShowResult); };
    tabs.SelectionChanged += async (_, e) =>
    {
        // Selection changes bubble up from the combo boxes and grids inside the tabs, so only
        // changes raised by the tab control itself count.
        if (ReferenceEquals(e.Source, tabs) && tabs.SelectedIndex == 1)
            await Guard(ShowResult);
    };
    Closing += (_, e) =>
    {
        // Closing during an analysis cancels it and keeps the window open, so the user has to
        // close again.
        if (pending != null) { pending.Cancel(); e.Cancel = true; return; }
        if (commandBusy || !CanDiscard()) e.Cancel = true;
    };
    Closed += (_, _) =>
    {
        // Bumping the generation makes a pending ShowResult stop before it touches the disposed
        // view.
        reportGeneration++;
        reportView.Dispose();
    };
    // An example loads from its "choice" subfolder and clears any preferred supply project. It is
    // refused while work is running or while the user keeps unsaved changes.
    ModuleExamples.Attach(this, "choice", async path =>
    {
        var study = Path.Combine(path, "choice");
        var saved = await Task.Run(() => ChoiceStudyStore.Open(study));
        await LoadAsync(study, saved);
        preferredSupplyProject = null;
    }, () =>
    {
        ModuleExamples.RequireIdle(pending != null || commandBusy);
        return Task.FromResult(CanDiscard());
    });
    LabCommandMenus.SetAvailability(this, () => (document != null, results.Items.Count > 0));
    ModuleHeader.AddCommands(this, commands.Children.OfType<Button>().ToArray());
    LabWorkspace.Get(this)?.SetSections(editor, null);
    InitializeInterviewWorkspace();
}

private void InitializeInterviewWorkspace()
{
    var workspace = LabWorkspace.Get(this);
    // The workspace body is swapped, at the same index, for a grid that holds both the body and
    // the interview host. Visibility then decides which one is shown.
    var parent = (Panel)workspace.Body.Parent;
    int position = parent.Children.IndexOf(workspace.Body);
    parent.Children.Remove(workspace.Body);
    var host = new Grid();
    host.Children.Add(workspace.Body);
    host.Children.Add(interviewHost);
    parent.Children.Insert(position, host);
    interviewTab = new TabItem { Header = "Interviste e modelli" };
    StudioLocalization.LanguageChanged += LocalizeInterviewTab;
    // Unsubscribing on close stops the static localization event from keeping this window alive.
    Closed += (_, _) => StudioLocalization.LanguageChanged -= LocalizeInterviewTab;
    LocalizeInterviewTab();
    LabNavigation.SetIcon(interviewTab, "\uE9D9");
    tabs.Items.Add(interviewTab);
    tabs.SelectionChanged += (_, e) =>
    {
        if (ReferenceEquals(e.Source, tabs))
            SelectInterviewWorkspace();
    };
}

internal void ConfigureInterviewWorkspace(Uri address, CoreWebView2Environment browserEnvironment, string project)
{
    // If the project changes (compared case-insensitively), the embedded report window is closed
    // so a new one opens for that project. This is refused while an export is running.
    if (interviewWindow != null && !string.Equals(interviewProject, project, StringComparison.OrdinalIgnoreCase))
    {
        if (interviewWindow.IsExporting)
            throw new InvalidOperationException("Wait for the report export to finish.");
        interviewWindow.Close();
        interviewWindow = null;
    }
    interviewAddress = address;
    interviewEnvironment = browserEnvironment;
    interviewProject = project;
    if (interviewTab?.IsSelected == true)
        SelectInterviewWorkspace();
}

internal void OpenInterviewReports() => interviewTab!.IsSelected = true;

/// <summary>Shows the distinct reports workspace inside this retained native module.</summary>
private void SelectInterviewWorkspace()
{
    bool active = interviewTab?.IsSelected == true;
    var workspace = LabWorkspace.Get(this);
    // The report window is created only while the tab is active. When it has not been configured
    // yet, a placeholder is shown instead, and a later configuration call replaces it if the tab
    // is still selected.
    if (active && interviewWindow == null)
    {
        if (interviewAddress == null || interviewEnvironment == null)
        {
            interviewHost.Content = new TextBlock
            {
                Text = StudioLocalization.Text("The desktop interface is not ready."),
                Margin = new(24),
                TextWrapping = TextWrapping.Wrap
            };
        }
        else
        {
            interviewWindow = new(interviewProject!, interviewAddress, interviewEnvironment, true);
            interviewWindow.EmbedIn(this, interviewHost, OpenInterviewReports);
        }
    }
    workspace.Body.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
    interviewHost.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    if (active)
        workspace.Secondary.Visibility = Visibility.Collapsed;
}

private void LocalizeInterviewTab()
{
    interviewTab!.Header = StudioLocalization.Text("Interviste e modelli");
}

}
