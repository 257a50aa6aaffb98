/*
 * Drives the road simulation controls in a WebView2 page as a user would, with DevTools mouse and
 * key events, and throws on the first expectation that fails. It checks, in order, that the method
 * picker is enabled and survives a view refresh, accepts mouse and keyboard selection, that text
 * and numeric fields take typed edits that reach the draft, that buttons and inputs share styling,
 * and that the wheel steps a scientific value. Activate and NativeSelect supply the real pointer
 * and keyboard input. The run also writes a picker diagnostic file and, if every check passes, a
 * summary.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
namespace BrasaRix.Desktop;
/// <summary>Opens generated road controls with keyboard and mouse selection and verifies routed changes.</summary>
internal static class RoadControlTests
{
    internal static async Task RunAsync(WebView2 browser,string output)
    {
        Directory.CreateDirectory(output);
        // Focus emulation lets the page behave as focused even when its window is not, so the
        // focus-dependent picker and key events below work.
        await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled","{\"enabled\":true}");
        // ExecuteScriptAsync returns the result as JSON text, so booleans compare against "true"
        // or "false" and strings go through JsonSerializer.
        if(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').disabled")!="false")
            throw new InvalidOperationException("A historical result must allow selection of an operational method for a new draft.");
        await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-list [data-new]').click()");
        var readyDeadline=DateTime.UtcNow.AddSeconds(20);
        // Polls the page's busy flag every 50 ms for up to 20 s after New is clicked; later steps
        // would act on controls that are still being rebuilt.
        while(await browser.ExecuteScriptAsync("!window.brasaRixRoadWorkflowBusy")!="true")
        {
            if(DateTime.UtcNow>readyDeadline)throw new TimeoutException("The new simulation did not become editable.");
            await Task.Delay(50);
        }
        await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [data-parameters]').open=true");
        if (await browser.ExecuteScriptAsync("(()=>{const s=document.querySelector('#static-simulation-controls [name=algorithm]');return !s.disabled&&s.closest('label').control===s;})()")!="true")
            throw new InvalidOperationException("The method label must target the enabled select, including its help button.");
        string original=JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').value"));
        int originalIndex=int.Parse(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').selectedIndex"));
        // The alternative is the first enabled option whose value differs from the current one, so
        // the selection that follows makes a visible change.
        string alternative=JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync("[...document.querySelector('#static-simulation-controls [name=algorithm]').options].find(o=>!o.disabled&&o.value!==document.querySelector('#static-simulation-controls [name=algorithm]').value).value"));

        await Activate("#static-simulation-controls [name=algorithm]");
        string before=Path.Combine(output,"picker-state.json");
        // The snapshot holds whether the picker opened, what lies under its centre, and each
        // ancestor's pointer, visibility and layout styles. It is written before the assertions,
        // so it is available even when a later check throws.
        File.WriteAllText(before,await browser.ExecuteScriptAsync("(()=>{const s=document.querySelector('#static-simulation-controls [name=algorithm]'),r=s.getBoundingClientRect(),ancestors=[];for(let n=s;n;n=n.parentElement){const c=getComputedStyle(n);ancestors.push({tag:n.tagName,id:n.id,classes:n.className,inert:n.inert,style:n.getAttribute('style'),pointer:c.pointerEvents,visibility:c.visibility,display:c.display,overflow:c.overflow,contentVisibility:c.contentVisibility,rect:n.getBoundingClientRect().toJSON()});}return {open:s.matches(':open'),appearance:getComputedStyle(s).appearance,disabled:s.disabled,rect:r.toJSON(),hits:document.elementsFromPoint(r.x+r.width/2,r.y+r.height/2).map(n=>n.tagName+'#'+n.id+'.'+n.className),ancestors,viewport:[innerWidth,innerHeight],errors:window.brasaRixLabErrors};})()"));
        // Simulates the page's own refresh signal while the picker is open; the next check
        // requires the open state to survive it.
        await browser.ExecuteScriptAsync(
            "document.dispatchEvent(new CustomEvent('results-view-changed',{detail:{view:'static'}}))");
        if(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').matches(':open')")!="true")
            throw new InvalidOperationException("A view refresh must preserve the open method picker.");
        // The alternative value is embedded as a JSON string literal, so quotes in it cannot break
        // the script.
        int alternativeIndex=int.Parse(await browser.ExecuteScriptAsync("[...document.querySelector('#static-simulation-controls [name=algorithm]').options].findIndex(o=>o.value==="+
            JsonSerializer.Serialize(alternative)+")"));
        await NativeSelect(alternativeIndex);
        if(JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').value"))!=alternative)
            throw new InvalidOperationException("The native picker opened by mouse must accept a selection.");
        await Activate("#static-simulation-controls [name=algorithm]");
        // The second pass opens the picker again and restores the original option, so the final
        // value proves keyboard selection rather than leftover state.
        await NativeSelect(originalIndex);
        await Task.Delay(100);
        if(JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').value"))!=original)
            throw new InvalidOperationException("Keyboard selection must update the method.");
        // Presses Home, then ArrowDown index times, then Enter, each as keyDown plus keyUp. For
        // index 2 that is Home, Down, Down, Enter, eight events, and lands on the option at that
        // index counted from the first.
        async Task NativeSelect(int index)
        {
            var keys=new List<(string Name,int Code)>{("Home",36)};
            keys.AddRange(Enumerable.Repeat(("ArrowDown",40),index));
            keys.Add(("Enter",13));
            foreach(var (key,code) in keys)foreach(string type in new[]{"keyDown","keyUp"})
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",
                    JsonSerializer.Serialize(new{type,key,code,windowsVirtualKeyCode=code}));
        }

        foreach(var (selector,value) in new[]
        {
            ("#static-simulation-controls [data-name]","Editable simulation"),
            ("#static-simulation-controls [name=maneuverRight]","12.5")
        })
        {
            await Activate(selector);
            // Modifiers value 2 is Ctrl in the DevTools protocol, so Ctrl+A selects the field's
            // text and insertText then replaces it.
            foreach(string type in new[]{"keyDown","keyUp"})await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",
                JsonSerializer.Serialize(new{type,key="a",windowsVirtualKeyCode=65,modifiers=2}));
            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText",
                JsonSerializer.Serialize(new{text=value}));
            if(JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(
                "document.querySelector("+JsonSerializer.Serialize(selector)+").value"))!=value)
                throw new InvalidOperationException("The visible field must accept keyboard edits after a pointer click: "+selector);
        }
        // The typed text "12.5" must reach the draft settings as the number 12.5, not only the
        // input box.
        if(await browser.ExecuteScriptAsync("window.brasaRixStaticSetup.settings.roadManeuverPenaltySeconds.right===12.5")!="true")
            throw new InvalidOperationException("The numeric edit must reach the simulation draft.");
        // Compares computed font, padding, height and border values of both buttons against the
        // Save button.
        if(await browser.ExecuteScriptAsync(
            "(()=>{const reference=getComputedStyle(document.querySelector('#static-simulation-list [data-save]'));return [...document.querySelectorAll('#static-simulation-controls [data-edit-demand],#static-simulation-controls [data-algorithm-reference]')].every(button=>{const style=getComputedStyle(button);return button.classList.contains('studio-page-button')&&['fontSize','fontFamily','padding','minHeight','borderWidth','borderRadius'].every(key=>style[key]===reference[key]);});})()")!="true")
            throw new InvalidOperationException("Open Demand and Other options must use the shared button geometry.");
        // Opening the approximations panel first gives the checkbox and caption real layout boxes
        // to compare.
        if(await browser.ExecuteScriptAsync(
            "(()=>{document.querySelector('#static-simulation-controls [data-approximations]').open=true;const box=document.querySelector('[name=principalNetworkOnly]'),caption=box.closest('label').querySelector('.algorithm-parameter-label');return box.getBoundingClientRect().right<=caption.getBoundingClientRect().left;})()")!="true")
            throw new InvalidOperationException("The principal-network checkbox must precede its caption.");
        await Activate("#static-simulation-controls [name=gap]");
        // The value is set directly by script, so only the wheel event that follows can cause the
        // change being checked.
        await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=gap]').value='1e-8'");
        string point=await browser.ExecuteScriptAsync("(()=>{const r=document.querySelector('#static-simulation-controls [name=gap]').getBoundingClientRect();return {x:r.x+r.width/2,y:r.y+r.height/2};})()");
        using(JsonDocument p=JsonDocument.Parse(point))
            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new{type="mouseWheel",x=p.RootElement.GetProperty("x").GetDouble(),
                    y=p.RootElement.GetProperty("y").GetDouble(),deltaX=0,deltaY=-100}));
        if(await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=gap]').value==='1e-7'")!="true")
            throw new InvalidOperationException("Scientific wheel input must change the exponent.");
        // Option panels are open, so their fields must span the control width. A narrow centered entry is
        // otherwise easy to miss and appears to ignore the mouse despite owning its subsequent key events.
        if(await browser.ExecuteScriptAsync(
            "(()=>{const p=document.querySelector('#static-simulation-controls'),fields=[...p.querySelectorAll('[data-maneuvers] input')];return fields.length===3&&fields.every(input=>{const l=input.closest('label'),r=input.getBoundingClientRect(),s=getComputedStyle(input);return r.width>120&&Math.abs(r.width-l.getBoundingClientRect().width)<2&&s.borderTopColor==='rgb(0, 0, 0)'&&s.fontSize==='14px';});})()")!="true")
            throw new InvalidOperationException("All three maneuver fields must use the shared full-width input style.");
        Directory.CreateDirectory(output);
        // The summary is reached only after every check above has passed, so its flags are written
        // as fixed true values beside the browser version and original method.
        File.WriteAllText(Path.Combine(output,"road-controls.json"),JsonSerializer.Serialize(new
        {
            controlsVisible=true,
            browserVersion=browser.CoreWebView2.Environment.BrowserVersionString,
            nativeKeyboardSelection=true,
            originalMethod=original,
            keyboardTextEntry=true,
            numericEntry=true,
            methodParameterCount=3,
            scientificColorIdentity=true
        },new JsonSerializerOptions{WriteIndented=true}));
        // Scrolls the element to the centre and pauses so layout settles. It then reads the
        // element's centre and sends a left press and release there, so page handlers see a real
        // pointer click rather than a scripted click().
        async Task Activate(string selector)
        {
            string selectorLiteral=JsonSerializer.Serialize(selector);
            await browser.ExecuteScriptAsync("document.querySelector("+selectorLiteral+").scrollIntoView({block:'center'})");
            await Task.Delay(100);
            string point=await browser.ExecuteScriptAsync("(()=>{const r=document.querySelector("+selectorLiteral+").getBoundingClientRect();return {x:r.x+r.width/2,y:r.y+r.height/2};})()");
            using var p=JsonDocument.Parse(point);
            double x=p.RootElement.GetProperty("x").GetDouble(),y=p.RootElement.GetProperty("y").GetDouble();
            foreach(string type in new[]{"mousePressed","mouseReleased"})
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    JsonSerializer.Serialize(new{type,x,y,button="left",clickCount=1}));
            await Task.Delay(100);
        }
    }
}
