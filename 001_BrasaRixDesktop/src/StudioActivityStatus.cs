/*
 * Keeps a shared, lock-guarded table of running activities keyed by id, plus a rolling history of
 * at most 200 entries, and shows them in a WPF status bar that each window builds with a popup
 * log. Callers start or update activities with Report, add log lines with Note, attach simulation
 * monitors, and end activities with Finish or ClearPrefix; each change raises Changed, which makes
 * every bar refresh. Web pages post JSON statuses that Receive queues per browser, and
 * UpdatePrefixAsync later applies them under an id prefix. EnterScope tags activities reported in
 * the current async flow with a window's id, and a bar built with a local status TextBlock shows
 * only that window's activities. Refresh runs on the window's dispatcher, triggered by Changed,
 * language changes and a 250 ms timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Automation=System.Windows.Automation;
using ComponentModel=System.ComponentModel;
using Controls=System.Windows.Controls;
using Input=System.Windows.Input;
using Runtime=System.Runtime;
using Threading=System.Windows.Threading;

namespace BrasaRix.Desktop;

internal static class StudioActivityStatus
{
    /// <summary>
    /// An activity still in progress; Started is kept across updates, so both the ordering and the
    /// elapsed time count from the first report, and Scope holds the owning window's id or null.
    /// </summary>
    private sealed record Activity(string Title,string Message,DateTimeOffset Started,string Scope,SimulationActivity? Monitor=null,bool CanOpenOptions=false);
    /// <summary>
    /// One history line; Outcome is null for plain progress and otherwise "Warning", "Error" or
    /// "Completed".
    /// </summary>
    private sealed record Entry(DateTimeOffset Time,string Title,string Message,string? Outcome=null,string? Scope=null,SimulationActivity? Monitor=null);
    private sealed class OwnerScope
    {
        /// <summary>
        /// Scope ids are compared ordinally against Activity.Scope, so each window keeps this one
        /// value for as long as it is alive.
        /// </summary>
        internal readonly string Id=Guid.NewGuid().ToString("N");
    }
    /// <summary>
    /// Disposing restores the scope that was current before EnterScope, so nested scopes unwind
    /// correctly when disposed in reverse order.
    /// </summary>
    private sealed class ScopeLease(string? previous):IDisposable{public void Dispose()=>CurrentScope.Value=previous;}
    /// <summary>
    /// The weak table gives each window one stable id without keeping closed windows alive.
    /// </summary>
    // Window scopes are held apart, so that reporting an activity does not load the window
    // assembly.
    private static class WindowScopes{internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window,OwnerScope> Items=new();}
    /// <summary>
    /// AsyncLocal lets the scope flow into awaited continuations and tasks started inside
    /// EnterScope, while other flows keep their own value.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> CurrentScope=new();
    /// <summary>
    /// Guards Active, History, last, lastFailed and the browser queues; every Changed event is
    /// raised after this lock is released.
    /// </summary>
    private static readonly object Gate=new();
    private static readonly Dictionary<string,Activity> Active=new(StringComparer.Ordinal);
    private static readonly List<Entry> History=[];
    /// <summary>
    /// Most recent finished activity, shown as the idle text of an unscoped bar only while
    /// lastFailed is true.
    /// </summary>
    private static Entry? last;
    private static bool lastFailed;

    /// <summary>
    /// Usage such as using(EnterScope(window)){Report(...);} tags every activity first reported
    /// inside the block with that window's id; GetValue creates the id on first use and returns the
    /// same one afterwards.
    /// </summary>
    internal static IDisposable EnterScope(Window owner)
    {
        var previous=new ScopeLease(CurrentScope.Value);
        CurrentScope.Value=WindowScopes.Items.GetValue(owner,_=>new()).Id;
        return previous;
    }

    private static event Action? Changed;
    /// <summary>
    /// Keeps only the last non-blank line: "Loading\r\nStep 2\n\n" becomes "Loading \nStep 2\n\n"
    /// after the CR swap, splits into "Loading ", "Step 2", "", "", and yields "Step 2"; text with
    /// no such line yields "".
    /// </summary>
    private static string OneLine(string value)=>value.Replace('\r',' ').Split('\n').LastOrDefault(line=>!string.IsNullOrWhiteSpace(line))?.Trim()??"";

    /// <summary>
    /// Title and message are translated separately and joined with " · ".
    /// </summary>
    internal static string Localized(string title,string message)=>StudioLocalization.Message(title)+" · "+StudioLocalization.Message(message);

    /// <summary>
    /// Log line layout: time, optional translated outcome with a colon, title · message, then the
    /// monitor's short render when one is attached.
    /// </summary>
    static string Localized(Entry entry)=>
        $"{entry.Time:HH:mm:ss}  {(entry.Outcome is null?"":StudioLocalization.Text(entry.Outcome)+": ")}{Localized(entry.Title,entry.Message)}{(entry.Monitor is null?"":" · "+entry.Monitor.Render(false))}";

    /// <summary>
    /// The short form shows the message's last line, and the detailed form shows the full message
    /// plus elapsed time; a monitor's render replaces the message and suppresses the elapsed part.
    /// An activity started 90 seconds ago ends with "Elapsed 00:01:30".
    /// </summary>
    static string Localized(Activity item,bool detail=false)
    {
        string message=item.Monitor?.Render(detail)??(detail?item.Message:OneLine(item.Message));
        string value=Localized(item.Title,message);
        if(!detail||item.Monitor is not null)
        {
            return value;
        }
        return value+" · "+StudioLocalization.Format("Elapsed {0}",(DateTimeOffset.Now-item.Started).ToString(@"hh\:mm\:ss"));
    }

    /// <summary>
    /// Callers must hold Gate. When the 201st entry arrives, RemoveRange(0,1) drops the oldest, so
    /// History keeps only the newest 200.
    /// </summary>
    private static void Record(string title,string message,string? outcome=null,string? scope=null,SimulationActivity? monitor=null)
    {
        History.Add(new(DateTimeOffset.Now,title,message,outcome,scope,monitor));
        if(History.Count>200)
        {
            History.RemoveRange(0,History.Count-200);
        }
    }

    /// <summary>
    /// Creates or updates the activity under id, and a blank id is ignored. A history line is
    /// written only when the title or message changes, so repeated identical reports leave the log
    /// unchanged. The replacement record carries no monitor and takes canOpenOptions from this
    /// call.
    /// </summary>
    internal static void Report(string id,string title,string message,bool canOpenOptions=false)
    {
        if(string.IsNullOrWhiteSpace(id))
        {
            return;
        }
        // The message is only trimmed, not reduced to one line, so the full text stays available
        // for the detailed tooltip and log.
        title=OneLine(title);
        message=message.Trim();
        lock(Gate)
        {
            Active.TryGetValue(id,out var existing);
            // A scope is fixed at the first report, so later updates from another async flow do
            // not move the activity to a different window.
            string? scope=existing is null?CurrentScope.Value:existing.Scope;
            if(existing is null||existing.Title!=title||existing.Message!=message)
            {
                Record(title,message,scope:scope);
            }
            Active[id]=new(title,message,existing?.Started??DateTimeOffset.Now,scope,CanOpenOptions:canOpenOptions);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Adds a log line without creating an activity; id is only used to borrow an active activity's
    /// scope. It is skipped when the newest history entry matches the title, message, outcome and
    /// scope as passed.
    /// </summary>
    internal static void Note(string id,string title,string message,string? level=null)
    {
        if(string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        lock(Gate)
        {
            Active.TryGetValue(id,out var activity);
            // Case-sensitive mapping; null or any other level gives a plain entry.
            string? outcome=level switch{"warning"=>"Warning","error"=>"Error",_=>null};
            string? scope=activity?.Scope??CurrentScope.Value;
            var latest=History.LastOrDefault();
            if(latest is null||latest.Title!=title||latest.Message!=message||latest.Outcome!=outcome||latest.Scope!=scope)
            {
                Record(OneLine(title),message.Trim(),outcome,scope);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the detailed render of the newest-started monitored activity in this window's scope;
    /// it returns null when the window never got a scope or has no monitored activity.
    /// </summary>
    internal static string? ReadMonitor(Window owner)
    {
        lock(Gate)
        {
            return WindowScopes.Items.TryGetValue(owner,out var scope)
                ?Active.Values.Where(a=>a.Scope==scope.Id&&a.Monitor is not null)
                    .OrderBy(a=>a.Started).LastOrDefault()?.Monitor?.Render(true)
                :null;
        }
    }

    /// <summary>
    /// Replaces any activity under id, resetting its start time, and always logs "Preparing
    /// simulation" in the current flow's scope.
    /// </summary>
    internal static void AttachMonitor(string id,string title,SimulationActivity monitor)
    {
        lock(Gate)
        {
            Active[id]=new(title,"Preparing simulation",DateTimeOffset.Now,CurrentScope.Value,monitor);
            Record(title,"Preparing simulation",scope:CurrentScope.Value);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// An unknown id is a no-op and raises no event. Otherwise it removes the activity, logs the
    /// result as "Error" or "Completed" in the activity's own scope, and updates last and
    /// lastFailed.
    /// </summary>
    internal static void Finish(string id,string result,bool failed=false,bool retainCompletion=true)
    {
        lock(Gate)
        {
            if(!Active.Remove(id,out var started))
            {
                return;
            }
            // A successful finish with retainCompletion false clears last; lastFailed is set to
            // false in that case as well.
            last=failed||retainCompletion?new(DateTimeOffset.Now,started.Title,result.Trim(),Monitor:started.Monitor):null;
            lastFailed=failed;
            Record(started.Title,result.Trim(),failed?"Error":"Completed",started.Scope,started.Monitor);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes activities without logging or touching last; an empty prefix matches every key.
    /// Changed fires only when at least one activity was removed.
    /// </summary>
    internal static void ClearPrefix(string prefix)
    {
        bool changed;
        lock(Gate)
        {
            var keys=Active.Keys.Where(key=>key.StartsWith(prefix,StringComparison.Ordinal)).ToArray();
            foreach(var key in keys)
            {
                Active.Remove(key);
            }
            changed=keys.Length>0;
        }
        if(changed)
        {
            Changed?.Invoke();
        }
    }

    // Page statuses wait here, per browser, until the window's refresh mirrors them under its
    // prefix; held apart like the window scopes.
    private static class BrowserStatuses{internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,List<string>> Items=new();}

    /// <summary>A "desktop-activity-status:" payload posted by a page, kept for its window's next update.</summary>
    internal static void Receive(object browser,string status)
    {
        lock(Gate)
        {
            // The queue for a browser is created on its first status and holds statuses in arrival
            // order.
            BrowserStatuses.Items.GetOrCreateValue(browser).Add(status);
        }
    }

    /// <summary>Mirrors the statuses the page posted since the last update as this window's prefixed activities.</summary>
    internal static Task UpdatePrefixAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser,string prefix)
    {
        string[] pending;
        lock(Gate)
        {
            // A browser that never posted anything has no queue to drain.
            if(!BrowserStatuses.Items.TryGetValue(browser,out var list))
            {
                return Task.CompletedTask;
            }
            // The queue is copied and cleared under the lock, and the statuses are applied after
            // it is released, because Apply reaches Report and Finish, which take Gate themselves
            // and then raise Changed.
            pending=[..list];
            list.Clear();
        }
        foreach(var status in pending)
        {
            Apply(prefix,status);
        }
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// One page status {id,title,message,state,canOpenOptions?}: running reports it, completed, failed and
    /// cancelled finish it; a completion is retired at once only when retainCompletion is false.
    /// </summary>
    internal static void Apply(string prefix,string status)
    {
        // Malformed JSON makes Parse throw before anything changes.
        using var document=System.Text.Json.JsonDocument.Parse(status);
        var root=document.RootElement;
        // Returns "" when the root is not an object, the property is missing or it is not a JSON
        // string, so a numeric id counts as missing.
        string Field(string name)=>root.ValueKind==System.Text.Json.JsonValueKind.Object&&root.TryGetProperty(name,out var value)&&value.ValueKind==System.Text.Json.JsonValueKind.String?value.GetString()!:"";
        var id=Field("id");
        if(string.IsNullOrWhiteSpace(id))
        {
            // Reaching past this check means the root is an object, so the direct TryGetProperty
            // calls below cannot fail on a non-object root.
            throw new InvalidDataException("A page activity status needs an id.");
        }
        switch(Field("state"))
        {
            // The prefix keeps page ids apart per window. Options can be opened only when
            // canOpenOptions is literally JSON true.
            case "running":Report(prefix+id,Field("title"),Field("message"),root.TryGetProperty("canOpenOptions",out var options)&&options.ValueKind==System.Text.Json.JsonValueKind.True);break;
            // retainCompletion defaults to true; only an explicit JSON false retires the
            // completion at once.
            case "completed":Finish(prefix+id,Field("message"),false,!(root.TryGetProperty("retainCompletion",out var retain)&&retain.ValueKind==System.Text.Json.JsonValueKind.False));break;
            case "failed":Finish(prefix+id,Field("message"),true);break;
            // A cancellation finishes as a success, so it is logged as "Completed" and retained.
            case "cancelled":Finish(prefix+id,Field("message"));break;
            // Any other value, including a missing state (""), is rejected.
            case var state:throw new InvalidDataException("Unknown page activity state: "+state);
        }
    }

    /// <summary>
    /// Builds the bar for one window. Without localStatus the bar has no scope: it shows every
    /// activity, and its idle text can show the last failure in red. With localStatus it shows only
    /// this window's activities, and that text serves as the idle text.
    /// </summary>
    internal static Border CreateBar(Window owner,Action? openProcedure=null,Controls.TextBlock? localStatus=null)
    {
        string? scope=localStatus is null?null:WindowScopes.Items.GetValue(owner,_=>new()).Id;
        // The bar stays indeterminate until the newest activity's monitor reports a fraction.
        var progress=new Controls.ProgressBar{Width=70,Height=4,IsIndeterminate=true,Margin=new(0,0,8,0),VerticalAlignment=VerticalAlignment.Center};
        var label=new Controls.TextBlock{TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,FontSize=14};
        // The first Refresh, run at the end of this method, replaces these initial texts with
        // localized ones.
        var detailsText=new Controls.TextBlock{Text="▸ Dettagli",Foreground=Brushes.Black,FontSize=14,VerticalAlignment=VerticalAlignment.Center};
        var details=new Controls.Primitives.ToggleButton{
            Content=detailsText,Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),
            Margin=new(10,0,0,0),VerticalAlignment=VerticalAlignment.Center,Cursor=Input.Cursors.Hand,
            ToolTip="Mostra o nascondi il registro delle attività"
        };
        // Replaces the default ToggleButton look with a transparent padded Border around the
        // content, so the control looks like a text link.
        var focusVisualTemplate=new FrameworkElementFactory(typeof(Controls.Border));
        focusVisualTemplate.SetValue(Controls.Border.BackgroundProperty,Brushes.Transparent);
        focusVisualTemplate.SetValue(Controls.Border.PaddingProperty,new Thickness(4,0,4,0));
        focusVisualTemplate.AppendChild(new FrameworkElementFactory(typeof(Controls.ContentPresenter)));
        details.Template=new Controls.ControlTemplate(typeof(Controls.Primitives.ToggleButton)){VisualTree=focusVisualTemplate};
        Automation.AutomationProperties.SetName(details,"Dettagli della barra di stato");
        details.MouseEnter+=(_,_)=>detailsText.TextDecorations=TextDecorations.Underline;
        details.MouseLeave+=(_,_)=>detailsText.TextDecorations=null;
        var row=new Controls.DockPanel{LastChildFill=true,MinHeight=20};
        // details is docked first so it claims its width before the label; the label is the last
        // child, fills the remaining space and trims with an ellipsis.
        Controls.DockPanel.SetDock(details,Dock.Right);row.Children.Add(details);
        Controls.DockPanel.SetDock(progress,Dock.Left);row.Children.Add(progress);row.Children.Add(label);
        var historyText=new Controls.TextBox{
            IsReadOnly=true,IsTabStop=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=Controls.ScrollBarVisibility.Disabled,Height=92,MinHeight=0,Padding=new(0,0,6,0),BorderThickness=new(0),Background=Brushes.Transparent,
            Foreground=new SolidColorBrush(Color.FromRgb(41,65,77)),FontSize=14,FontFamily=new("Segoe UI")
        };
        historyText.Resources.MergedDictionaries.Add(new(){Source=new("/BrasaRix;component/StudioActivityLogResources.xaml",UriKind.Relative)});
        // Narrows the log's vertical scrollbar to 8 pixels.
        historyText.Resources[SystemParameters.VerticalScrollBarWidthKey]=8.0;
        Automation.AutomationProperties.SetName(historyText,"Registro delle attività");
        // Hidden until Refresh finds the procedure activity allowing options.
        var openProcedureLink=new TextBlock{Margin=new(0,5,0,0),Visibility=Visibility.Collapsed};
        var link=new Hyperlink(new Run("Apri opzioni della procedura"))
        {
            Foreground=new SolidColorBrush(Color.FromRgb(48,95,115))
        };
        openProcedureLink.Inlines.Add(link);
        var layout=new Controls.StackPanel();
        layout.Children.Add(historyText);
        layout.Children.Add(openProcedureLink);
        var expanded=new Border{
            Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(220,228,232)),
            BorderThickness=new(1),CornerRadius=new(3),Padding=new(8),Child=layout
        };
        // Placement sets the popup above the bar, right-aligned with a 4 px gap. For a 1000 px bar
        // and a 500×120 popup the offset is (496,-124); a popup wider than the bar is clamped to X
        // 0. StaysOpen=false closes it on an outside click.
        var popup=new Controls.Primitives.Popup{
            Child=expanded,Placement=Controls.Primitives.PlacementMode.Custom,
            AllowsTransparency=true,StaysOpen=false,PopupAnimation=Controls.Primitives.PopupAnimation.None,
            CustomPopupPlacementCallback=(size,target,_)=>
                [new(new(Math.Max(0,target.Width-size.Width-4),-size.Height-4),Controls.Primitives.PopupPrimaryAxis.Horizontal)]
        };
        var stack=new Controls.DockPanel{LastChildFill=true};
        Controls.DockPanel.SetDock(row,Dock.Bottom);stack.Children.Add(row);
        stack.Children.Add(popup);
        var bar=new Border{
            Height=26,Padding=new(10,2,10,2),
            Background=new SolidColorBrush(Color.FromRgb(245,247,248)),
            BorderBrush=new SolidColorBrush(Color.FromRgb(220,228,232)),
            BorderThickness=new(0,1,0,0),Child=stack
        };
        // Targeting the bar makes the placement callback measure against the bar's size.
        popup.PlacementTarget=bar;
        // Up to 30 distinct local status lines for this bar only; they are not shared with other
        // windows.
        var localHistory=new List<(DateTimeOffset Time,string Message)>();
        // 0/1 flag that merges refreshes requested from other threads into a single dispatcher
        // call.
        int refreshQueued=0;
        link.Click+=(_,_)=>{popup.IsOpen=false;openProcedure?.Invoke();};
        // Width is half the bar, at least 280, but never more than the bar less 16: a 1200 px bar
        // gives 600, 400 gives 280, and 250 gives 234. Setting the offset and then resetting it
        // makes an open popup recompute its position.
        void Resize()
        {
            expanded.Width=Math.Min(Math.Max(280,bar.ActualWidth/2),Math.Max(0,bar.ActualWidth-16));
            if(popup.IsOpen)
            {
                popup.HorizontalOffset=1;popup.HorizontalOffset=0;
            }
        }
        // The log text is built only while the popup is open, so it is opened before Refresh; the
        // log is newest first, so scrolling home shows the latest lines.
        details.Checked+=(_,_)=>{Resize();popup.IsOpen=true;Refresh();historyText.ScrollToHome();};
        details.Unchecked+=(_,_)=>{popup.IsOpen=false;detailsText.Text="▸ "+StudioLocalization.Text("Details");};
        // While the popup is open the toggle ignores the mouse, so the click that dismisses the
        // popup cannot also toggle it back open.
        popup.Opened+=(_,_)=>details.IsHitTestVisible=false;
        popup.Closed+=(_,_)=>
        {
            details.IsChecked=false;
            if(!owner.Dispatcher.HasShutdownStarted)
            {
                // Hit testing is restored at Background priority, after the dismissing input has
                // been processed, and only if the popup was not reopened in the meantime.
                owner.Dispatcher.BeginInvoke(Threading.DispatcherPriority.Background,()=>
                {
                    if(!popup.IsOpen)
                    {
                        details.IsHitTestVisible=true;
                    }
                });
            }
        };
        // Escape closes the popup and returns focus to the toggle.
        expanded.PreviewKeyDown+=(_,e)=>
        {
            if(e.Key==Input.Key.Escape)
            {
                details.IsChecked=false;
                details.Focus();
                e.Handled=true;
            }
        };
        bar.SizeChanged+=(_,_)=>Resize();
        // The popup is repositioned when the window moves and closed when the window is
        // deactivated or minimized.
        owner.LocationChanged+=(_,_)=>Resize();
        owner.Deactivated+=(_,_)=>details.IsChecked=false;
        owner.StateChanged+=(_,_)=>
        {
            if(owner.WindowState==WindowState.Minimized)
            {
                details.IsChecked=false;
            }
        };
        // Changed is raised on the reporter's thread, so calls from other threads are sent to the
        // window's dispatcher.
        void Refresh()
        {
            if(!owner.Dispatcher.CheckAccess())
            {
                if(System.Threading.Interlocked.Exchange(ref refreshQueued,1)==0)
                {
                    owner.Dispatcher.BeginInvoke(Threading.DispatcherPriority.Background,()=>
                    {
                        // The flag is cleared before refreshing, so a change that arrives during
                        // the refresh queues another one.
                        System.Threading.Interlocked.Exchange(ref refreshQueued,0);
                        Refresh();
                    });
                }
                return;
            }
            string text,tooltip;
            string? rawHistory=null;bool active,failed,showOpenProcedureLink;
            lock(Gate)
            {
                // Oldest first, so the last element is the most recently started activity.
                var ordered=Active.Values.Where(item=>scope is null||item.Scope==scope)
                    .OrderBy(item=>item.Started).ToArray();
                active=ordered.Length>0;
                // Red text appears only on an unscoped, idle bar whose last finished activity
                // failed.
                failed=scope is null&&!active&&lastFailed;
                Activity? current=ordered.LastOrDefault();
                string idle=scope is null&&lastFailed&&last is not null
                    ?Localized(last.Title,OneLine(last.Message))+(last.Monitor is null?"":" · "+last.Monitor.Render(false))
                    :StudioLocalization.Text("Ready");
                // For a scoped bar, visible local status text replaces "Ready" as the idle text.
                if(scope is not null&&localStatus?.Visibility==Visibility.Visible&&
                    !string.IsNullOrWhiteSpace(localStatus.Text))
                {
                    idle=StudioLocalization.Message(OneLine(localStatus.Text));
                }
                // Two running activities give "2 activities in progress · " followed by the newest
                // one; a single one gives "In progress · " followed by it.
                text=current is null?idle:(ordered.Length>1
                    ?StudioLocalization.Format("{0} activities in progress",ordered.Length)
                    :StudioLocalization.Text("In progress"))+" · "+Localized(current);
                // The tooltip lists every running activity in its detailed form.
                tooltip=active?string.Join("\n",ordered.Select(item=>Localized(item,true))):text;
                if(popup.IsOpen)
                {
                    // Running activities come first, followed by this scope's history from newest
                    // to oldest.
                    var lines=ordered.Select(item=>StudioLocalization.Text("In progress")+"  "+Localized(item,true))
                        .Concat(History.Where(item=>scope is null||item.Scope==scope).Reverse()
                            .Select(Localized));
                    rawHistory=string.Join(Environment.NewLine,lines);
                }
                // The link depends on the "browser:procedure" activity, whatever its scope, and on
                // an openProcedure callback being given.
                showOpenProcedureLink=openProcedure is not null&&
                    Active.TryGetValue("browser:procedure",out var procedure)&&
                    procedure.CanOpenOptions;
                // Maximum is 1, so the monitor's fraction is read on a 0 to 1 scale.
                double? progressFraction=current?.Monitor?.Fraction;
                progress.IsIndeterminate=progressFraction is null;
                progress.Maximum=1;
                progress.Value=progressFraction??0;
            }
            label.Text=text;label.ToolTip=tooltip;
            label.Foreground=new SolidColorBrush(failed?Color.FromRgb(159,47,40):Color.FromRgb(41,65,77));
            progress.Visibility=active?Visibility.Visible:Visibility.Collapsed;
            if(rawHistory is not null)
            {
                // This bar's local status lines, newest first, sit above the shared log; an empty
                // shared log is shown as "No activity recorded.".
                string latest=$"{string.Join(Environment.NewLine,localHistory.AsEnumerable().Reverse().Select(entry=>$"{entry.Time:HH:mm:ss}  {StudioLocalization.Message(entry.Message)}"))}{(localHistory.Count==0?"":Environment.NewLine)}{(string.IsNullOrWhiteSpace(rawHistory)?StudioLocalization.Text("No activity recorded."):rawHistory)}";
                // The text is assigned only when it has changed, so timer refreshes do not rewrite
                // an unchanged log.
                if(historyText.Text!=latest)
                {
                    historyText.Text=latest;
                }
            }
            // Labels are re-localized on every refresh, so a LanguageChanged refresh updates them.
            detailsText.Text=(details.IsChecked==true?"▾ ":"▸ ")+StudioLocalization.Text("Details");
            details.ToolTip=StudioLocalization.Text("Show or hide the activity log");
            Automation.AutomationProperties.SetName(details,StudioLocalization.Text("Status bar details"));
            Automation.AutomationProperties.SetName(historyText,StudioLocalization.Text("Activity log"));
            ((Run)link.Inlines.FirstInline!).Text=StudioLocalization.Text("Open procedure options");
            openProcedureLink.Visibility=showOpenProcedureLink?Visibility.Visible:Visibility.Collapsed;
        }
        var textDescriptor=localStatus is null?null:ComponentModel.DependencyPropertyDescriptor.FromProperty(
            Controls.TextBlock.TextProperty,typeof(Controls.TextBlock));
        var visibilityDescriptor=localStatus is null?null:ComponentModel.DependencyPropertyDescriptor.FromProperty(
            UIElement.VisibilityProperty,typeof(Controls.TextBlock));
        // A visible, non-blank local status is logged once per distinct text, keeping only the
        // newest 30. It always refreshes, so hiding the status brings back the default idle text.
        void RecordLocalStatus(object? sender,EventArgs args)
        {
            if(localStatus?.Visibility==Visibility.Visible&&!string.IsNullOrWhiteSpace(localStatus.Text))
            {
                string current=OneLine(localStatus.Text);
                if(localHistory.Count==0||localHistory[^1].Message!=current)
                {
                    localHistory.Add((DateTimeOffset.Now,current));
                    if(localHistory.Count>30)
                    {
                        localHistory.RemoveAt(0);
                    }
                }
            }
            Refresh();
        }
        // These handlers are registered through static descriptors and are removed again when the
        // window closes.
        textDescriptor?.AddValueChanged(localStatus!,RecordLocalStatus);
        visibilityDescriptor?.AddValueChanged(localStatus!,RecordLocalStatus);
        // Each tick refreshes only while an activity in this bar's scope is running, which keeps
        // the elapsed times and monitor progress current.
        var timer=new Threading.DispatcherTimer(Threading.DispatcherPriority.Background,owner.Dispatcher)
        {
            Interval=TimeSpan.FromMilliseconds(250)
        };
        timer.Tick+=(_,_)=>
        {
            lock(Gate)
            {
                if(!Active.Values.Any(a=>scope is null||a.Scope==scope))
                {
                    return;
                }
            }
            Refresh();
        };
        timer.Start();
        // The static events keep this closure alive until the handlers are removed on close.
        Changed+=Refresh;StudioLocalization.LanguageChanged+=Refresh;
        owner.Closed+=(_,_)=>
        {
            // Stops the timer and unsubscribes from all events, so a closed window is no longer
            // refreshed.
            timer.Stop();
            popup.IsOpen=false;
            Changed-=Refresh;
            StudioLocalization.LanguageChanged-=Refresh;
            if(localStatus is not null)
            {
                textDescriptor?.RemoveValueChanged(localStatus,RecordLocalStatus);
                visibilityDescriptor?.RemoveValueChanged(localStatus,RecordLocalStatus);
            }
        };
        // Records any initial local status and runs the first Refresh.
        RecordLocalStatus(null,EventArgs.Empty);
        return bar;
    }
}
