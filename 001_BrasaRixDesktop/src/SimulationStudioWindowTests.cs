/*
 * Runs an end-to-end acceptance check of the simulation studio window. It creates two throwaway
 * project stores in a new GUID-named folder, connects a SimulationStudioSession to in-process fake
 * handlers, and opens the real WPF window, whose embedded WebView2 loads from a locally started
 * content host. Local functions share the counters checks, runs, nativeCalls and transitModes,
 * plus the captured revision, so the script can assert what the page did and whether anything
 * reached execution. One TaskCompletionSource keeps the simulated run pending, so running state,
 * close blocking and duplicate rejection can be observed before it completes.
 */
using System.Text.Json;
using BrasaRix.TransitOperations;
using Microsoft.Web.WebView2.Core;
using BrasaRix.AssignmentContract_GPT;
namespace BrasaRix.Desktop;
internal static class SimulationStudioWindowTests
{
    /// <summary>
    /// Each call makes its own subfolder under outputParent, so project files, the WebView profile,
    /// the screenshot and failure.txt from earlier runs are never shared. The call blocks until the
    /// WPF application shuts down and returns 0 only if the final step is reached.
    /// </summary>
    internal static int Run(string outputParent, string browserRoot)
    {
        var output=Path.Combine(Path.GetFullPath(outputParent),"simulation-window-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(output);var checks=0;
        var store=BrasaRixProjectStore.CreateAsync(Path.Combine(output,"project"),"simulation-test","Synthetic acceptance project",Json(new{zones=Array.Empty<object>(),links=Array.Empty<object>(),matrices=Array.Empty<object>()}),null).GetAwaiter().GetResult();
        // This second store only provides a real but unrelated project directory for the mismatch
        // checks below.
        var other=BrasaRixProjectStore.CreateAsync(Path.Combine(output,"other-project"),"other-project","Unrelated project",Json(new{matrices=Array.Empty<object>()}),null).GetAwaiter().GetResult();
        // The main session is built with this identity, and its forwarded arguments are later
        // compared against these same store values.
        var bound=Json(new{projectId=store.ProjectId,expectedRevision=store.Revision,projectPath=store.ProjectDirectory,projectName=store.Name});
        // The status handler captures revision, so reassigning it later changes the revision that
        // status reports without rebuilding the session. RunContinuationsAsynchronously keeps
        // awaiters of completion from running inside the SetResult call itself.
        long revision=store.Revision;int runs=0;int nativeCalls=0;var completion=new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var transitModes=new List<string>();
        // Every assertion increments checks and throws with its label, which the outer catch
        // writes to failure.txt.
        void Accept(bool value,string label){checks++;if(!value)throw new InvalidOperationException(label);}
        // Calls are counted so the mismatch loop can show that no command reached this handler.
        Task<JsonElement> Mutation(string _,JsonElement __){nativeCalls++;return Task.FromResult(Json(new{ok=true}));}
        JsonElement TransitOpen(JsonElement args,List<string> modes)
        {
            // The transit handoff must carry the bound path, id and revision, and the mode is
            // recorded so that the order and count of openings can be checked.
            Accept(args.GetProperty("projectPath").GetString()==store.ProjectDirectory&&args.GetProperty("expectedProjectId").GetString()==store.ProjectId&&args.GetProperty("expectedRevision").GetInt64()==store.Revision,"Transit handoff retains bound saved-project identity");
            var mode=args.GetProperty("mode").GetString();modes.Add(mode!);
            return Json(new{opened=true,mode});
        }
        // Only the two matrix reads are answered, and any other command throws, so an unexpected
        // native request fails the run.
        Task<JsonElement> NativeOide(string command,JsonElement args)=>Task.FromResult(command switch{
            "matrix_catalog"=>Json(new{ready=true,result=new{matrices=new[]{new{name="matrix",areaCount=2,highwayClasses=new[]{new{key="car",label="Car",expectedFormat="daily_person_trips",minZoom=0}}}}}}),"matrix_read_source"=>Json(new{ready=true,projectId="simulation-test",revision=store.Revision,read=new{selection=new{highwayClass="car",source=new{matrix="matrix",highwayClass="car"}}}}),
            _=>throw new InvalidDataException("Unexpected native request")});
        // The bound contract is the only route to any matrix command and rejects caller identity substitution.
        foreach(var invalid in new[]{Json(new{projectId=store.ProjectId,expectedRevision=store.Revision,projectPath=other.ProjectDirectory}),
            Json(new{projectId=store.ProjectId,expectedRevision=store.Revision+1,projectPath=store.ProjectDirectory})})
        {
            // The first binding points at the other project's directory, and the second expects a
            // revision one ahead of the store's. The status handler echoes the invalid binding
            // back as the project and reports alreadyRunning.
            var mismatch=new SimulationStudioSession(invalid,(_,_)=>Task.FromResult(Json(new{alreadyRunning=true,project=invalid})),Mutation);
            foreach(var command in new[]{"status","matrix_catalog","run_peak_assignment","show_transit_simulation"})
            {
                try{mismatch.DispatchAsync(command,Json(new{})).GetAwaiter().GetResult();throw new Exception("Mismatched saved project accepted");}
                catch(InvalidOperationException e)
                {Accept(e.Message.Contains("saved project"),"Actual saved identity or revision mismatch is refused");}
                // This is checked after each command, so a failure stops at the first command that
                // got through.
                Accept(!mismatch.Running&&nativeCalls==0,"Mismatch never reaches native execution or leaves a running reservation");
            }
        }
        // Status returns two models, one executable and one not. Any other command must be
        // run_simulation with the bound id and revision. runs is incremented before awaiting
        // completion, so the run stays pending until the script completes it.
        var session=new SimulationStudioSession(bound,async(command,args)=>{
                if(command=="get_simulation_status")return Json(new{ready=true,project=new{projectId="simulation-test",revision},models=new object[]{
                    new{
                        modelId="dynamic_macroscopic_assignment",displayName="Dynamic assignment",analysisQuestion="TRE / DUE",architectureOwner="Synthetic test model",dependencies=new[]{"Live workspace command","Point-queue or GLTM"},availability="Ready",executionAvailable=true
                    },
                    new{
                        modelId="road_microsimulation",displayName="Road microsimulation",analysisQuestion="Vehicles",architectureOwner="Synthetic unavailable model",dependencies=Array.Empty<string>(),availability="Demand required",executionAvailable=false
                    }},error=(object?)null});
                Accept(command=="run_simulation","Only the existing run command is forwarded");
                Accept(args.GetProperty("expectedProjectId").GetString()=="simulation-test"&&args.GetProperty("expectedRevision").GetInt64()==store.Revision,"Bound identity overrides caller data");
                runs++;return await completion.Task;
            },
            (command,args)=>command=="show_transit_simulation"
                ?Task.FromResult(TransitOpen(args,transitModes))
                :command switch{
                    "assignment_methods"=>Task.FromResult(Json(new{ready=true,result=(object)AssignmentMethods_GPT.Catalog_GPT()})),
                    "assignment_supply_read"=>Task.FromResult(Json(new{ready=true,supply=new{supplyContract=new{volumeDelayFunction="bpr_hcm",arcs=Array.Empty<object>()},source="fixture"}})),
                    _=>NativeOide(command,args)});
        var host=EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps the application alive while the window is hidden or closed
        // mid-check, so only Shutdown in the finally block ends app.Run. exitCode stays 1 unless
        // the last step is reached.
        var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};var exitCode=1;
        app.Startup+=async(_,_)=>{SimulationStudioWindow? window=null;
            try{
                // The WebView2 user data folder sits inside the output folder.
                var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(output,"webview"));
                // The window is really shown, but off-screen, without a taskbar entry and without
                // taking focus.
                window=new SimulationStudioWindow(host.BaseAddress,environment,session){Left=-20000,Top=-20000,WindowStartupLocation=System.Windows.WindowStartupLocation.Manual,ShowInTaskbar=false,ShowActivated=false};
                // The page is driven through the private browser field, so if that field is
                // renamed this lookup returns null and the next line throws.
                var browserField=typeof(SimulationStudioWindow).GetField("browser",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
                var browser=(Microsoft.Web.WebView2.Wpf.WebView2)browserField.GetValue(window)!;
                // The handler is subscribed before Show, so the first navigation result is not
                // missed.
                var navigated=new TaskCompletionSource<bool>();browser.NavigationCompleted+=(_,e)=>navigated.TrySetResult(e.IsSuccess);
                // Select a model before the WPF frame is shown.
                await window.SelectModelAsync("road_microsimulation");
                window.Show();
                // A failed navigation fails Accept. On timeout, the message carries the window's
                // TextBlock text if one replaced the content, otherwise the browser source.
                try{Accept(await navigated.Task.WaitAsync(TimeSpan.FromSeconds(25)),"Native simulation window loads");}
                catch(TimeoutException e){throw new TimeoutException($"Simulation navigation failed: {(window.Content is System.Windows.Controls.TextBlock text?text.Text:browser.Source?.ToString())}",e);}
                // ExecuteScriptAsync returns the JSON form of the result, so a satisfied predicate
                // comes back as the string true. Polling runs every 30 ms for up to 20 s and then
                // throws with the page text, and each successful wait counts as a check.
                async Task Wait(string predicate){var end=DateTime.UtcNow.AddSeconds(20);while(await browser.ExecuteScriptAsync(predicate)!="true"){if(DateTime.UtcNow>end)throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText"));await Task.Delay(30);}checks++;}
                await Wait("document.querySelectorAll('[data-model]').length===2");
                Accept(window.IsVisible&&window.Title=="BrasaRix Simulations"&&ModuleHeader.Get(window)?.Module=="simulation","Real independent WPF window is visible with product branding");
                foreach(var mode in new[]{"frequency","schedule"})
                {
                    // The transit model is selected from the host side and then the page's mode
                    // button is clicked, after which TransitOpen records the mode and the window
                    // must be hidden.
                    await window.SelectModelAsync(mode=="frequency"?"transit_frequency_assignment":"transit_schedule_assignment");
                    await browser.ExecuteScriptAsync($"document.querySelector('[data-transit-mode={mode}]').click()");
                    await Wait("document.querySelector('#message').textContent.includes('Transit study opened')");
                    Accept(!window.IsVisible&&transitModes.Last()==mode,"Transit mode opens the main-map workflow and hides the selector");
                    // Re-showing the window lets the next iteration and later steps work on a
                    // visible window.
                    window.Show();
                }
                Accept(runs==0&&transitModes.SequenceEqual(new[]{"frequency","schedule"}),"Opening transit preparation starts no numerical run");
                await window.SelectModelAsync("road_microsimulation");
                // Enabled state follows executionAvailable in the fake status, so the
                // microsimulation card is disabled even while it is selected.
                await Wait("!document.querySelector('[data-model=dynamic_macroscopic_assignment]').disabled && document.querySelector('[data-model=road_microsimulation]').disabled");
                await Wait("document.activeElement?.dataset.modelCard==='road_microsimulation' && document.querySelectorAll('.card.is-selected').length===1");
                Accept(runs==0,"Micro Lab selects the model without starting a simulation");
                // The window count is recorded so selection and refresh can be shown not to open
                // extra windows.
                var windowCount=app.Windows.Count;
                await window.SelectModelAsync("dynamic_macroscopic_assignment");
                await Wait("document.activeElement?.dataset.modelCard==='dynamic_macroscopic_assignment' && document.querySelectorAll('.card.is-selected').length===1");
                // The old focused card is kept in a global. The wait then requires it to be
                // detached while focus sits on a new card for the same model, which shows that
                // refresh rebuilds the cards and restores the selection.
                await browser.ExecuteScriptAsync("globalThis.previousDynamicCard=document.activeElement; document.querySelector('#refresh').click()");
                await Wait("!previousDynamicCard.isConnected && document.activeElement?.dataset.modelCard==='dynamic_macroscopic_assignment' && document.querySelectorAll('.card.is-selected').length===1");
                Accept(app.Windows.Count==windowCount&&runs==0,"Dynamic opens and refreshes its existing controls without executing");
                // Passing null clears the selection, and the wait below confirms no card remains
                // selected.
                await window.SelectModelAsync(null);
                await Wait("document.querySelectorAll('.card.is-selected').length===0");
                await window.SelectModelAsync("road_microsimulation");
                await browser.ExecuteScriptAsync("globalThis.previousMicroCard=document.activeElement; document.querySelector('#refresh').click()");
                await Wait("!previousMicroCard.isConnected && document.activeElement?.dataset.modelCard==='road_microsimulation' && document.querySelectorAll('.card.is-selected').length===1");
                Accept(app.Windows.Count==windowCount&&runs==0,"Reselection and refresh reuse the window without executing");
                // formatMessage is defined only if absent, stripping a leading # before
                // localization, and then the assignment dialog is opened. The wait checks for the
                // luce option, which comes from the catalog served by assignment_methods.
                await browser.ExecuteScriptAsync("globalThis.formatMessage ??= (text,args=[])=>brasaRixLocalization.format(text.replace(/^#/,''),args); document.querySelector('#assignment').click()");
                await Wait("document.querySelector('dialog select[name=algorithm] option[value=luce]')!==null");
                await browser.ExecuteScriptAsync("document.querySelector('[data-close]').click()");
                await Wait("!document.querySelector('dialog')");
                // The screenshot is kept in the output folder as evidence.
                using(var image=File.Create(Path.Combine(output,"simulation-window.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
                // Clicking the executable card starts a run, and because the handler awaits
                // completion, Running stays true.
                await browser.ExecuteScriptAsync("document.querySelector('[data-model=dynamic_macroscopic_assignment]').click()");
                await Wait("document.querySelector('#message').textContent.includes('running')");Accept(session.Running,"Running state lasts through execution");
                // Closing while a run is pending must leave the window visible.
                window.Close();Accept(window.IsVisible,"Closing cannot abandon a running job");
                // A second dispatch while the first is pending must throw
                // InvalidOperationException, and any other outcome fails.
                try{await session.DispatchAsync("run_simulation",Json(new{model="dynamic_macroscopic_assignment"}));throw new Exception("Duplicate accepted");}catch(InvalidOperationException){checks++;}
                // Completing the source releases the pending handler, so the page can report
                // completion.
                completion.SetResult(Json(new{completed=true,result=new{sectionEvidence=true}}));
                await Wait("document.querySelector('#message').textContent.includes('completed')");Accept(runs==1&&!session.Running,"Only one run executed");
                // Bumping the captured revision makes the next status report a revision that
                // differs from the bound one. Refresh must then show project changed, disable
                // assignment and clear the model cards.
                revision=store.Revision+1;await browser.ExecuteScriptAsync("document.querySelector('#refresh').click()");
                await Wait("document.querySelector('#message').textContent.includes('project changed') && document.querySelector('#assignment').disabled && document.querySelectorAll('[data-model]').length===0");
                try{await session.DispatchAsync("run_simulation",Json(new{model="dynamic_macroscopic_assignment"}));throw new Exception("Stale run accepted");}catch(InvalidOperationException){checks++;}
                Accept(runs==1&&!session.Running,"Stale input never reaches execution");
                // With no run pending, closing must really hide the window, and this is the only
                // path that prints PASS and sets exitCode to 0.
                window.Close();Accept(!window.IsVisible,"Idle window closes normally");Console.WriteLine($"PASS {checks} simulation-window checks; evidence {output}");exitCode=0;
            }catch(Exception e){File.WriteAllText(Path.Combine(output,"failure.txt"),e.ToString());Console.Error.WriteLine(e);}
            finally{completion.TrySetResult(Json(new{ok=false}));window?.Close();app.Shutdown();}
        };
        // app.Run blocks until Shutdown, and only then is the content host disposed.
        app.Run();host.DisposeAsync().AsTask().GetAwaiter().GetResult();return exitCode;
    }
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and a new options
    /// object is built on each call.
    /// </summary>
    internal static JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
