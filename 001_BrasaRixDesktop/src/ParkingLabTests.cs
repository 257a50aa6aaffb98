/*
 * Runs acceptance tests for the parking lab in two layers. RunAsync creates a fresh module project
 * and checks the services directly: saves guarded by a hash, versioned history, an evaluation job
 * polled to completion, persisted run provenance and job isolation between projects. WindowTest
 * hosts a WPF application, calls RunAsync, and then opens the lab window in an off-screen
 * WebView2. It scripts the page through the static, within-day, curb, inventory and urban-import
 * workflows, and checks the page state with JavaScript expressions. Both methods work in the same
 * study folder, and every save after the first must pass the hash returned by an earlier read.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ParkingDesign_GPT;
using Microsoft.Web.WebView2.Wpf;
using static BrasaRix.Desktop.ModuleHeader;

namespace BrasaRix.Desktop;

internal static class ParkingLabTests
{
    /// <summary>
    /// Returns the path of the new study folder. Any failed check throws, so reaching the end means
    /// every service-level rule held; the study name "Parking acceptance" is later replaced by a
    /// second, versioned save.
    /// </summary>
    internal static async Task<string> RunAsync(string root)
    {
        // The modules folder and catalog.json sit under root and are shared by every project
        // created here, including the "other" project below.
        Directory.CreateDirectory(root);
        // The "N" format gives 32 hex digits with no hyphens, so repeated runs under the same root
        // each get their own study folder.
        var path=Path.Combine(root,"study-"+Guid.NewGuid().ToString("N"));
        var store=new ModuleProjectStore(Path.Combine(root,"modules"),Path.Combine(root,"catalog.json"));
        await store.CreateAsync(path,"parking_design","Parking acceptance",false);
        var study=ParkingDesign_GPT.ParkingDesign_GPT.Example_GPT();
        // The first save passes null where later saves must pass the current inputHash, which acts
        // as an optimistic concurrency token.
        ParkingLabService.Save(path,study,null);
        var first=ParkingLabService.Json(ParkingLabService.Read(path));
        // The hash read back here is the token that the next save must present to be accepted.
        var hash=first.GetProperty("inputHash").GetString()!;
        var rejected=false;
        // A hash that does not match must raise InvalidDataException; any other exception type
        // escapes and fails the test.
        try{ParkingLabService.Save(path,study,"stale");}
        catch(InvalidDataException){rejected=true;}
        if(!rejected)throw new Exception("Stale save accepted.");
        // The `with` copy changes only Name, so the content really differs. Two version files are
        // expected: one for the first save and one for this save, since the rejected stale save
        // must add none.
        ParkingLabService.Save(path,study with{Name="Saved parking acceptance"},hash);
        if(Directory.GetFiles(Path.Combine(path,"parking-versions")).Length!=2)throw new Exception("History was not preserved.");
        // Evaluation is dispatched as a job, and the reply carries only a jobId; the result has to
        // be fetched by polling the "job" operation.
        var job=await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="evaluate",moduleProjectPath=path,study}));
        var id=job.GetProperty("jobId").GetString()!;
        var until=DateTime.UtcNow.AddSeconds(60);
        // Polls every 25 ms. The deadline is checked after each poll, so a job still running after
        // 60 s throws TimeoutException. Any state other than "running" ends the loop, and the next
        // line then requires "completed" together with a converged result.
        do{await Task.Delay(25);job=await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="job",moduleProjectPath=path,jobId=id}));if(DateTime.UtcNow>until)throw new TimeoutException("Parking job timed out.");}
        while(job.GetProperty("state").GetString()=="running");
        if(job.GetProperty("state").GetString()!="completed"||!job.GetProperty("result").GetProperty("converged").GetBoolean())throw new Exception(job.ToString());
        var saved=Path.Combine(path,"parking-runs",id+".json");
        // The run is stored as parking-runs/<jobId>.json, and its inputHash must match the hash of
        // the unrenamed study that was actually evaluated, not the renamed copy saved earlier.
        if(!File.Exists(saved)||JsonDocument.Parse(File.ReadAllText(saved)).RootElement.GetProperty("inputHash").GetString()!=ParkingLabService.Hash(study))throw new Exception("Saved run provenance failed.");
        var other=Path.Combine(root,"other-"+Guid.NewGuid().ToString("N"));
        await store.CreateAsync(other,"parking_design","Other",false);
        rejected=false;
        // Queries the first study's jobId through a second project path; the service must refuse
        // with InvalidDataException rather than return the job.
        try{await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="job",moduleProjectPath=other,jobId=id}));}
        catch(InvalidDataException){rejected=true;}
        if(!rejected)throw new Exception("Cross-study job exposed.");
        // OpenAsync returns a tuple whose second item carries the module header; the reopened
        // project must still report the parking_design type.
        if((await store.OpenAsync(path)).Item2.ModuleType!="parking_design")throw new Exception("Module reopen failed.");
        // Records the study path in a fixed file under root.
        File.WriteAllText(Path.Combine(root,"study-path.txt"),path);
        Console.WriteLine("PASS Parking Lab identity, stale saves, immutable history, saved certified equilibrium and cross-study isolation.");
        return path;
    }

    /// <summary>
    /// Returns 0 only if every UI step succeeds, and 1 otherwise. It builds and runs a WPF
    /// Application on the calling thread, so that thread must be able to host WPF (single-threaded
    /// apartment). app.Run blocks until the startup handler calls Shutdown.
    /// </summary>
    internal static int WindowTest(string root)
    {
        // The previous value is kept so the finally block can restore it; pointing the variable at
        // root/examples keeps example lookups inside the test folder.
        var oldExamples=Environment.GetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY");
        Environment.SetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY",Path.Combine(root,"examples"));
        Directory.CreateDirectory(root);
        // OnExplicitShutdown keeps the application alive when the first window is closed before
        // the urban window opens. The only exit is app.Shutdown(exit) in the finally block.
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        // Starts at 1 so that any exception, or a timeout inside Wait, reports failure; it becomes
        // 0 only after the final check.
        var exit=1;
        // The async handler runs once the application starts. Its finally block always shuts the
        // application down, which lets app.Run return.
        app.Startup+=async (_,_)=>
        {
            ParkingLabWindow? window=null;
            try
            {
            var path=await RunAsync(root);
            // A fresh user-data folder per run keeps browser storage from earlier runs out of this
            // one. The same environment is reused for the second window.
            var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(root,"webview-"+Guid.NewGuid().ToString("N")));
            // The window is really shown, so WebView2 renders and can capture previews. It sits at
            // -20000 with no taskbar entry and no activation, so it neither takes focus nor
            // appears on screen.
            window=new ParkingLabWindow(path,environment){Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false,WindowStartupLocation=WindowStartupLocation.Manual};
            window.Show();
            var browser=window.Browser;
            // Evaluates a JavaScript condition every 100 ms until it returns "true".
            // ExecuteScriptAsync returns JSON text, so a boolean true arrives as the string
            // "true". It also waits for CoreWebView2 to be initialised. After 60 s it throws,
            // carrying the page's visible text, or "Browser unavailable" if the browser never
            // initialised.
            async Task Wait(string condition)
            {
                var start=DateTime.UtcNow;
                var until=start.AddSeconds(60);
                while(true)
                {
                    if(browser.CoreWebView2!=null&&await browser.ExecuteScriptAsync(condition)=="true")return;
                    if(DateTime.UtcNow>until)throw new TimeoutException(browser.CoreWebView2==null?"Browser unavailable":await browser.ExecuteScriptAsync("document.body.innerText"));
                    await Task.Delay(100);
                }
            }
            // The page is ready once its global study is loaded and the editor shows two cards.
            await Wait("typeof study!=='undefined' && !!study && document.querySelectorAll('#editor .card').length===2");
            if(window.Title!="Parking")throw new Exception("Parking product title is inconsistent.");
            var catalog=await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="capabilities"}));
            // The capabilities catalogue must list 9 implemented entries and name the evidence
            // schema used for survey returns.
            if(catalog.GetProperty("implemented").GetArrayLength()!=9||catalog.GetProperty("survey").GetProperty("evidenceSchema").GetString()!="parking-evidence-v1")throw new Exception("Parking catalogue or mobile evidence return path is missing.");
            await browser.ExecuteScriptAsync("document.querySelector('#parking-features').click()");
            await Wait("document.querySelector('#parking-feature-guide').open && document.querySelectorAll('[data-parking-feature]').length===10");
            using(var image=File.Create(Path.Combine(root,"parking-functions.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            // Temporarily swaps the page's request function so that the survey button's
            // "open-survey-app" call is recorded instead of performed. The real function is
            // restored right after the click, so only calls made synchronously by the click
            // handler are intercepted.
            if(await browser.ExecuteScriptAsync("(()=>{const real=request;let called=null;request=(op,data)=>op==='open-survey-app'?(called=op,Promise.resolve({opened:true})):real(op,data);document.querySelector('[data-parking-feature=survey] button').click();request=real;document.querySelector('#parking-feature-guide').close();return called==='open-survey-app';})()")!="true")throw new Exception("Survey-app entry did not request the native browser action.");
            // window.confirm is forced to accept any dialog. Setting .value does not fire events,
            // so a change event is dispatched; a later check reads this third input back as the
            // first facility's feePerHour of 2.
            await browser.ExecuteScriptAsync("window.confirm=()=>true;const f=document.querySelectorAll('#editor input')[2];f.value='2';f.dispatchEvent(new Event('change'));document.querySelector('#save').click()");
            // Save is complete when the status begins with the page's saved-study prefix and the
            // dirty flag has cleared.
            await Wait("document.querySelector('#status').textContent.startsWith('Studio salvato') && !dirty");
            await browser.ExecuteScriptAsync("document.querySelector('#evaluate').click()");
            // Evaluation is finished when a result exists, no job is pending, the page is not busy
            // and the result is converged.
            await Wait("!!last && job===null && !busy && last.result.converged");
            await browser.ExecuteScriptAsync("document.querySelector('#parking-features').click();document.querySelector('[data-parking-feature=results] button').click()");
            // Choosing the results feature must close the guide dialog and reveal the results menu
            // panel.
            await Wait("!document.querySelector('#parking-feature-guide').open && !window.brasaRixLabMenus.groups.get('results').panel.hidden");
            await browser.ExecuteScriptAsync("window.brasaRixLabMenus.close()");
            if(await browser.ExecuteScriptAsync("last.study.parking[0].feePerHour===2 && document.querySelectorAll('#details tbody tr').length===2")!="true")throw new Exception("Edited tariff or result display failed.");
            using(var image=File.Create(Path.Combine(root,"parking-equilibrium.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            // The second editor input takes a semicolon list of fees. The three values 0, 2 and 4
            // should yield exactly three optimisation candidates.
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=design]').click();const fees=document.querySelectorAll('#editor input')[1];fees.value='0;2;4';fees.dispatchEvent(new Event('change'));document.querySelector('#optimize').click()");
            await Wait("!!last && last.operation==='optimize' && !busy && job===null");
            if(await browser.ExecuteScriptAsync("last.result.candidates.length===3 && last.result.searchComplete && !!last.result.best")!="true")throw new Exception("Finite candidate design failed.");
            // The first comparison button adopts the best candidate. After saving, study.parking
            // must equal best.parking exactly, as compared by JSON text.
            await browser.ExecuteScriptAsync("document.querySelector('#comparison button').click();document.querySelector('#save').click()");
            await Wait("!dirty && document.querySelector('#status').textContent.startsWith('Studio salvato')");
            if(await browser.ExecuteScriptAsync("JSON.stringify(study.parking)===JSON.stringify(last.result.best.parking)")!="true")throw new Exception("The selected configuration was not adopted.");
            using(var image=File.Create(Path.Combine(root,"parking-design.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            // PrintToPdfAsync reports failure by returning false rather than throwing.
            if(!await browser.CoreWebView2.PrintToPdfAsync(Path.Combine(root,"parking-report.pdf")))throw new Exception("Report export failed.");
            browser.Reload();
            // Three runs exist by now: one from RunAsync, plus the evaluation and the optimisation
            // here. The expected option count is one more than the run count, as in the single-run
            // urban check further down. Index 1 is then the first listed run.
            await Wait("!!study && document.querySelector('#runs').options.length===4");
            await browser.ExecuteScriptAsync("document.querySelector('#runs').selectedIndex=1;document.querySelector('#runs').dispatchEvent(new Event('change'))");
            await Wait("!!last && !!runStudy && document.querySelector('#status').textContent.startsWith('Risultati riaperti')");
            // The fixed visual area must not scroll: the article's content height may exceed its
            // visible height by at most 2 px.
            if(await browser.ExecuteScriptAsync("document.querySelector('article').scrollHeight<=document.querySelector('article').clientHeight+2")!="true")throw new Exception("Visual surface overflows vertically.");
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=day]').click()");
            await Wait("dayLoaded && !dayStudy");
            // The day page starts with no study, so the example is fetched through the page's
            // request function and marked dirty, which gives Save something to write.
            await browser.ExecuteScriptAsync("(async()=>{dayStudy=await request('day-example');dayDirty=true;renderEditor();renderResult();state();})()");
            await Wait("!!dayStudy && dayDirty");
            await browser.ExecuteScriptAsync("document.querySelector('#save').click()");
            await Wait("!!dayHash && !dayDirty");
            var rejected=false;
            // The within-day service enforces the same hash guard as the static study.
            try{ParkingDayService.Save(path,WithinDay_GPT.Example_GPT(),"stale");}
            catch(InvalidDataException){rejected=true;}
            if(!rejected)throw new Exception("Within-day stale save accepted.");
            await browser.ExecuteScriptAsync("document.querySelector('#evaluate').click()");
            await Wait("!!dayLast && !busy && dayLast.result.completed");
            // Both balance errors must be exactly zero, a chart must be drawn, and no facility's
            // peak occupancy may exceed its spaces.
            if(await browser.ExecuteScriptAsync("dayLast.result.conservationError===0 && dayLast.result.occupancyBalanceError===0 && !!document.querySelector('#chart svg') && dayLast.result.facilities.every(f=>f.peakOccupied<=f.spaces)")!="true")throw new Exception("Within-day chart or capacity failed.");
            if(await browser.ExecuteScriptAsync("document.querySelector('article').scrollHeight<=document.querySelector('article').clientHeight+2")!="true")throw new Exception("Within-day surface overflows vertically.");
            using(var image=File.Create(Path.Combine(root,"parking-within-day.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            browser.Reload();
            await Wait("!!study");
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=day]').click()");
            // After a reload, exactly one within-day run must be listed, which proves the run was
            // persisted rather than held in page memory.
            await Wait("dayLoaded && !!dayStudy && dayRuns.length===1");
            await browser.ExecuteScriptAsync("document.querySelector('#day-runs').selectedIndex=1;document.querySelector('#day-runs').dispatchEvent(new Event('change'))");
            await Wait("!!dayLast && dayLast.result.completed");
            // Single throws unless parking-day-runs holds exactly one file, so a missing or
            // duplicated run fails here as well.
            if(!File.Exists(Path.Combine(path,"parking-day-runs",Directory.GetFiles(Path.Combine(path,"parking-day-runs")).Select(Path.GetFileName).Single()!)))throw new Exception("Within-day run not persisted.");
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=parking]').click()");
            // Exact text snapshots of the static and within-day studies; the curb and inventory
            // workflows below must leave both files byte-for-byte unchanged.
            var legacyStatic=File.ReadAllText(Path.Combine(path,"parking-study.json"));var legacyDay=File.ReadAllText(Path.Combine(path,"parking-day.json"));
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=city]').click()");
            await Wait("cityLoaded && !cityStudy");
            // cityBaseline is a deep copy of the example, taken before editing.
            await browser.ExecuteScriptAsync("(async()=>{cityStudy=await request('city-example');cityBaseline=structuredClone(cityStudy);cityDirty=true;renderEditor();renderResult();state();})()");
            await Wait("!!cityStudy && cityDirty");
            // Rendering the rules section puts the curb rule in the second card. Its fifth input
            // is then set to 3, and the next check reads it back as rules[0].feePerHour.
            await browser.ExecuteScriptAsync("citySection='rules';renderEditor();const rate=document.querySelectorAll('#editor .card')[1].querySelectorAll('input')[4];rate.value='3';rate.dispatchEvent(new Event('change'));document.querySelector('#save').click()");
            await Wait("!!cityHash && !cityDirty");
            if(await browser.ExecuteScriptAsync("cityStudy.rules[0].feePerHour===3")!="true")throw new Exception("Native curb policy field edit failed.");
            rejected=false;try{ParkingCityService.Save(path,CurbExample_GPT.Create_GPT(),"stale");}catch(InvalidDataException){rejected=true;}
            if(!rejected)throw new Exception("Curb stale save accepted.");
            await browser.ExecuteScriptAsync("document.querySelector('#evaluate').click()");
            // Optional chaining keeps the condition false, rather than throwing, while no result
            // exists yet.
            await Wait("!!cityLast?.result.evaluation && !busy && cityLast.result.evaluation.day.completed");
            // The evaluation must contain 5 user classes, conserve vehicles exactly, and draw 14
            // street elements on the map chart.
            if(await browser.ExecuteScriptAsync("cityLast.result.evaluation.classes.length===5 && cityLast.result.evaluation.day.conservationError===0 && document.querySelectorAll('#chart [data-street]').length===14")!="true")throw new Exception("Multiclass display or map failed.");
            using(var image=File.Create(Path.Combine(root,"parking-curb-design.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            // Chart switches are found by their visible label text; the first comparison button
            // returns the chart to occupancy.
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#comparison button')].find(b=>b.textContent==='Occupazione per classe').click()");
            if(await browser.ExecuteScriptAsync("document.querySelectorAll('#chart polyline').length===cityStudy.users.length")!="true")throw new Exception("Curb class occupancy chart unavailable.");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#comparison button')].find(b=>b.textContent==='Ricerca per classe').click()");
            if(await browser.ExecuteScriptAsync("document.querySelector('#chart svg').getAttribute('aria-label')==='Ricerca per classe'")!="true")throw new Exception("Curb class search chart unavailable.");
            await browser.ExecuteScriptAsync("document.querySelector('#comparison button').click()");
            if(await browser.ExecuteScriptAsync("document.querySelector('#chart svg').getAttribute('aria-label').includes('Occupazione')")!="true")throw new Exception("Curb occupancy chart unavailable.");
            // The comparison must pair 2 entries, each with 3 completed daily runs.
            await browser.ExecuteScriptAsync("document.querySelector('#comparison button').click();document.querySelector('#optimize').click()");
            await Wait("!!cityLast?.result.comparison && !busy");
            if(await browser.ExecuteScriptAsync("cityLast.result.comparison.length===2 && cityLast.result.comparison.every(c=>c.runs.length===3&&c.runs.every(r=>r.day.completed))")!="true")throw new Exception("Paired curb comparison failed.");
            // After a reload the city page must list two runs, one from the evaluation and one
            // from the comparison, and reopen the comparison result.
            browser.Reload();await Wait("!!study");await browser.ExecuteScriptAsync("document.querySelector('[data-page=city]').click()");await Wait("cityLoaded && !!cityStudy && cityRuns.length===2");await browser.ExecuteScriptAsync("document.querySelector('#city-runs').selectedIndex=1;document.querySelector('#city-runs').dispatchEvent(new Event('change'))");await Wait("!!cityLast && !!cityLast.result.comparison");
            if(File.ReadAllText(Path.Combine(path,"parking-study.json"))!=legacyStatic||File.ReadAllText(Path.Combine(path,"parking-day.json"))!=legacyDay)throw new Exception("Curb workflow changed legacy study bytes.");
            // The scenario file must stay unchanged through preview, import and review; only the
            // explicit apply step may alter it.
            var beforeInventory=File.ReadAllText(Path.Combine(path,"parking-city.json"));
            await browser.ExecuteScriptAsync("window.confirm=()=>true;citySection='inventory';renderEditor()");
            await Wait("inventoryLoaded && !inventoryData");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Crea inventario dal progetto salvato').click()");
            await Wait("!!inventoryData && !busy");
            // Each field receives an input event, so the page's state picks up the exclusion,
            // uncertainty and assumption text before the geometric proposal is computed.
            await browser.ExecuteScriptAsync("for(const [key,value] of [['exclusions','20,50,accesso rilevato'],['uncertainty','1'],['assumptions','Disposizione parallela verificata nel caso sintetico']]){const e=document.querySelector('#inventory-'+key);e.value=value;e.dispatchEvent(new Event('input'));}[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Calcola proposta geometrica').click()");
            await Wait("!!inventoryPreview && !busy");
            // The proposal gives 14 spaces with a lower bound of 12, while the scenario pool still
            // holds 12, so previewing must not touch capacity.
            if(await browser.ExecuteScriptAsync("inventoryPreview.batch.proposals[0].spaces===14 && inventoryPreview.batch.proposals[0].lowerSpaces===12 && cityStudy.pools[0].spaces===12")!="true")throw new Exception("Geometric preview changed capacity or counted exclusions incorrectly.");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Registra evidenze e proposte').click()");
            await Wait("inventoryData.proposals.length===1 && !busy");
            if(File.ReadAllText(Path.Combine(path,"parking-city.json"))!=beforeInventory)throw new Exception("Import changed the saved scenario.");
            await browser.ExecuteScriptAsync("for(const [key,value] of [['reviewer','Test reviewer'],['rationale','Frontage checked']]){const e=document.querySelector('#inventory-'+key);e.value=value;e.dispatchEvent(new Event('input'));}[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Adotta proposta nel registro').click()");
            await Wait("inventoryData.decisions.length===1 && !busy");
            if(File.ReadAllText(Path.Combine(path,"parking-city.json"))!=beforeInventory)throw new Exception("Review changed scenario before explicit application.");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Applica capacità revisionate allo scenario').click()");
            // Applying the reviewed capacity is what raises the pool from 12 to 14.
            await Wait("cityStudy.pools[0].spaces===14 && !busy");
            // The earlier curb fee of 3 must survive the capacity change, and the page must be
            // saved, so no longer dirty.
            if(await browser.ExecuteScriptAsync("cityStudy.rules[0].feePerHour===3 && !cityDirty")!="true")throw new Exception("Inventory application lost policies or did not save.");
            // A direct import with a stale expectedHash and an empty batch must be refused; the
            // batch contents play no part in the rejection.
            rejected=false;try{ParkingInventoryService.Dispatch(ParkingLabService.Json(new{operation="inventory-import",moduleProjectPath=path,expectedHash="stale",batch=new ParkingEvidenceBatch_GPT([],[],[],"parking-evidence-v1")}));}catch(InvalidDataException){rejected=true;}
            if(!rejected)throw new Exception("Inventory stale write accepted.");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor h3')].find(h=>h.textContent==='Inventario e fonti').scrollIntoView()");
            using(var image=File.Create(Path.Combine(root,"parking-inventory.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            browser.Reload();await Wait("!!study");await browser.ExecuteScriptAsync("document.querySelector('[data-page=city]').click()");await Wait("cityLoaded && !!cityStudy");
            // The review decision must still be present after a reload.
            await browser.ExecuteScriptAsync("citySection='inventory';renderEditor()");await Wait("inventoryLoaded && inventoryData.decisions.length===1");
            var before=ParkingInventoryService.Dispatch(ParkingLabService.Json(new{operation="inventory-read",moduleProjectPath=path}));
            // The current inventory version is the expected hash for both the preview and the
            // import that follow.
            var beforeHash=before.GetProperty("version").GetString()!;
            // One CSV data row with an empty assetId, meaning an observation not tied to any
            // asset.
            var csv="assetId,quantity,value,unit,interpretation\n,vehicle-count,5,vehicles,Unassociated survey observation";
            var preview=ParkingInventoryService.Dispatch(ParkingLabService.Json(new{operation="inventory-preview",moduleProjectPath=path,expectedHash=beforeHash,format="csv-comma",content=csv,provider="Native test",method="survey",rightsNote="Synthetic"}));
            ParkingInventoryService.Dispatch(ParkingLabService.Json(new{operation="inventory-import",moduleProjectPath=path,expectedHash=beforeHash,batch=preview.GetProperty("batch"),artifact=csv}));
            // Exactly one retained source file must exist after both imports, so only the import
            // that passes the raw artifact leaves a file there.
            if(Directory.GetFiles(Path.Combine(path,"parking-inventory-sources")).Length!=1)throw new Exception("Original import artifact not retained.");
            // The search spec allows two space counts, 14 and 15, for a single pool, with one seed
            // and at most two evaluations, giving two candidates.
            await browser.ExecuteScriptAsync("citySearchSpec=JSON.stringify({pools:[{poolId:'Blue-A',spaces:[14,15]}],rules:[],seeds:[100],maximumEvaluations:2});citySection='optimization';renderEditor();[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Avvia ricerca finita').click()");
            await Wait("!!cityLast?.result.design && !busy");
            // The search must finish with two candidates while the pool stays at 14, so search
            // results are never adopted without an explicit step.
            if(await browser.ExecuteScriptAsync("cityLast.result.design.searchComplete && cityLast.result.design.candidates.length===2 && cityStudy.pools[0].spaces===14")!="true")throw new Exception("Finite design UI or explicit adoption boundary failed.");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor h3')].find(h=>h.textContent==='Ricerca finita del progetto multiclassi').scrollIntoView()");
            using(var image=File.Create(Path.Combine(root,"parking-multiclass-design.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            if(File.ReadAllText(Path.Combine(path,"parking-study.json"))!=legacyStatic||File.ReadAllText(Path.Combine(path,"parking-day.json"))!=legacyDay)throw new Exception("Inventory workflow changed legacy studies.");
            await browser.ExecuteScriptAsync("document.querySelector('[data-page=parking]').click()");
            var staticAfterCurb=File.ReadAllText(Path.Combine(path,"parking-study.json"));
            var existing=new WindowInteropHelper(window).Handle;
            // Switching back to the parking page must keep the same window handle, module path and
            // static study bytes, and ModuleHeader's Get must report no example for this window.
            if(Get(window)?.Example!=null||window.ModulePath!=path||new WindowInteropHelper(window).Handle!=existing||File.ReadAllText(Path.Combine(path,"parking-study.json"))!=staticAfterCurb)
                throw new Exception("Parking must retain its study and use the common Home reference action.");
            // Runs the urban project tests, whose result supplies an empty module path, a project
            // catalogue and an import request for the second window.
            var urban=await ParkingProjectTests.RunAsync(root);
            window.Close();
            // The second window reuses the same WebView2 environment, so its browser data stays
            // under the same user-data folder.
            window=new ParkingLabWindow(urban.EmptyModule,environment){Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false,WindowStartupLocation=WindowStartupLocation.Manual};
            window.Show();browser=window.Browser;
            await Wait("typeof loadProjectCatalog==='function' && document.querySelector('#status').textContent.startsWith('Collega')");
            // The catalogue and the request are spliced into the script as raw JSON literals,
            // which JavaScript reads as object values.
            await browser.ExecuteScriptAsync("loadProjectCatalog("+ParkingLabService.Json(urban.Catalog).GetRawText()+");projectDraft="+ParkingLabService.Json(urban.Request).GetRawText()+";render();[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Verifica anteprima').click()");
            await Wait("!!projectPreview && !busy && document.querySelector('#status').textContent.startsWith('Anteprima pronta')");
            await browser.ExecuteScriptAsync("[...document.querySelectorAll('#editor button')].find(b=>b.textContent==='Crea lo studio verificato').click()");
            await Wait("!!study && !!source && !busy && !dirty && document.querySelector('#status').textContent.startsWith('Studio importato')");
            // The imported first period's demand must sum to 12 vehicles per hour, and the map
            // must draw nodes.
            if(await browser.ExecuteScriptAsync("study.periods[0].demand.reduce((a,d)=>a+d.vehiclesPerHour,0)===12 && !!document.querySelector('#chart [data-node]')")!="true")throw new Exception("Urban import/map failed.");
            using(var image=File.Create(Path.Combine(root,"parking-urban-map.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,image);
            await browser.ExecuteScriptAsync("document.querySelector('#map-toggle').click();document.querySelector('#evaluate').click()");
            await Wait("!!last && !busy && last.result.converged");
            // One evaluation gives two run options. The stored source request and graph must also
            // be reloaded with the study.
            browser.Reload();await Wait("!!study && !!source && document.querySelector('#runs').options.length===2");
            if(await browser.ExecuteScriptAsync("source.request.periods[0].purpose==='work' && source.graph.turns.length===1")!="true")throw new Exception("Urban source did not survive reopening.");
            // The summary file is written only after every earlier check has passed, so its true
            // flags are never written on failure.
            File.WriteAllText(Path.Combine(root,"ui-verification.json"),JsonSerializer.Serialize(new{real=true,fieldChanged=true,saved=true,equilibrium=true,design=true,adopted=true,secondRun=true,persistedRuns=true,legacyParkingUnchanged=true,withinDayReal=true,withinDayRuns=true,curbReal=true,curbChart=true,inventoryReal=true,inventoryStaleRejected=true,multiclassOptimization=true,curbComparison=true,importReal=true,mapChanged=true,importSaved=true,importSolved=true,reopened=true}));
            Console.WriteLine("PASS Parking Lab real WebView editing, save, equilibrium, design, adoption, replay, fixed visual area and PDF report.");
            exit=0;
            }catch(Exception error){File.WriteAllText(Path.Combine(root,"ui-error.txt"),error.ToString());Console.Error.WriteLine(error);}
            finally
            {
                // Posts an idle, clean ui-state message before closing. The 80 ms pause gives the
                // message time to arrive before Close.
                if(window?.Browser.CoreWebView2!=null)
                {
                    await window.Browser.ExecuteScriptAsync("chrome.webview.postMessage({id:'cleanup',operation:'ui-state',dirty:false,busy:false})");
                    await Task.Delay(80);
                }
                window?.Close();
                // Restores the previous value on both success and failure; a null previous value
                // removes the variable again.
                Environment.SetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY",oldExamples);
                // Ends app.Run with the exit code. WindowTest then returns that same value, which
                // stays 1 unless every step succeeded.
                app.Shutdown(exit);
            }
        };
        app.Run();
        return exit;
    }
}
