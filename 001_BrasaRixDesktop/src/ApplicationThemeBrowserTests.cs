/*
 * Runs an end-to-end check that native theme changes reach a WebView2 page without altering its
 * content. A fixture page is written to the output folder and served through an intercepted
 * request in an offscreen window. Each theme is applied, then the test waits for the page to
 * report it, compares the sidebar colour with the palette's Paper colour, checks that user content
 * is unchanged and saves a screenshot. It then sets dark, reloads the page and confirms that the
 * theme survives.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// app.Run blocks until the finally block calls Shutdown, so result stays 1 unless every check
/// passed.
/// </summary>
internal static class ApplicationThemeBrowserTests{internal static int Run(Application app,string output){
    // The inline style makes the sidebar white, so a theme stylesheet must override it. The canvas
    // is filled with #e88342, which the later pixel check expects to read back as 232,131,66,255.
    var fixture=Path.Combine(output,"fixture");Directory.CreateDirectory(fixture);File.WriteAllText(Path.Combine(fixture,"index.html"),"<!doctype html><meta charset=\"utf-8\"><style>.lab-sidebar{background:white;color:#29414d}</style><body><nav class=\"navbar\">BrasaRix</nav>\r\n<aside class=\"lab-sidebar\"><label>Control<input id=\"draft\" value=\"Retained draft\"></label><button>Run</button></aside>\r\n<div class=\"lab-visual\"><canvas width=\"10\" height=\"10\" id=\"map\"></canvas>\r\n<svg id=\"chart\"><path stroke=\"#e88342\" fill=\"#ffffff\" d=\"M0 0 L20 20\"></path></svg>\r\n<div id=\"legend\" style=\"background:#ffffff;color:#ff0000\">Scale and layer legend</div></div>\r\n<script>const c=document.querySelector('canvas').getContext('2d');c.fillStyle='#e88342';c.fillRect(0,0,10,10);</script>");
    // The window sits at -20000 and is neither activated nor shown in the taskbar, so it stays out
    // of the user's view.
    var browser=new WebView2();int result=1;var window=new Window{Width=900,Height=650,Left=-20000,Top=-20000,ShowActivated=false,ShowInTaskbar=false,Content=browser};
    StudioTheme.Apply(window);ModuleHeader.Attach(window,"freight");
    window.Loaded+=async(_,_)=>{try{
        File.AppendAllText(Path.Combine(output,"browser-progress.log"),"loaded\n");
        try{
        // The browser profile lives under the output folder. Each await is capped at 30 seconds,
        // so a stuck step throws a TimeoutException instead of hanging.
        var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(output,"webview")).WaitAsync(TimeSpan.FromSeconds(30));
        File.AppendAllText(Path.Combine(output,"browser-progress.log"),"environment\n");
        await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(30));
        // Only document requests for this address reach the handler, which answers with the
        // fixture file and status 200.
        browser.CoreWebView2.AddWebResourceRequestedFilter("https://theme.brasarix.test/index.html",CoreWebView2WebResourceContext.Document);
        browser.CoreWebView2.WebResourceRequested+=(_,e)=>{if(new Uri(e.Request.Uri).AbsolutePath!="/index.html")return;
            e.Response=browser.CoreWebView2.Environment.CreateWebResourceResponse(File.OpenRead(Path.Combine(fixture,"index.html")),200,"OK","Content-Type: text/html; charset=utf-8");};
        File.AppendAllText(Path.Combine(output,"browser-progress.log"),"browser\n");
        await ApplicationThemeSettings.AttachBrowserAsync(browser);
        // A failed navigation faults the task with its WebErrorStatus, so the wait below throws.
        var navigation=new TaskCompletionSource();browser.CoreWebView2.NavigationCompleted+=(_,e)=>{if(e.IsSuccess)navigation.TrySetResult();else navigation.TrySetException(new Exception(e.WebErrorStatus.ToString()));};
        browser.Source=new Uri("https://theme.brasarix.test/index.html");await navigation.Task.WaitAsync(TimeSpan.FromSeconds(30));
        File.AppendAllText(Path.Combine(output,"browser-progress.log"),"navigation\n");
        foreach(var theme in ApplicationThemeSettings.Themes)
        {
            ApplicationThemeSettings.Set(theme,true);
            var ready=false;
            // Polls up to 150 times with a 20 ms pause. It succeeds once data-studio-theme equals
            // the theme and the sidebar background is no longer transparent.
            for(var attempt=0;attempt<150;attempt++)
            {
                // Serializing the theme name gives a quoted JavaScript string literal. For
                // example, dark becomes "dark".
                var expected=JsonSerializer.Serialize(theme);
                var reached=await browser.CoreWebView2.ExecuteScriptAsync($"document.documentElement.dataset.studioTheme==={expected} && getComputedStyle(document.querySelector('.lab-sidebar')).backgroundColor !== 'rgba(0, 0, 0, 0)'").WaitAsync(TimeSpan.FromSeconds(10));
                // ExecuteScriptAsync returns JSON, so a true result arrives as the text true.
                ready=reached=="true";if(ready)break;await Task.Delay(20);
            }
            if(!ready){
                // Before failing, saves the page HTML and the page's brasaRixTheme.current to
                // failed-document.json for inspection.
                var failed=Path.Combine(output,"failed-document.json");var payload=await browser.CoreWebView2.ExecuteScriptAsync("({html:document.documentElement.outerHTML,theme:globalThis.brasaRixTheme?.current})");
                File.WriteAllText(failed,payload);throw new Exception("Native theme did not reach browser: "+theme);
            }
            var computed=await browser.CoreWebView2.ExecuteScriptAsync("getComputedStyle(document.querySelector('.lab-sidebar')).backgroundColor");
            var paperText=ApplicationThemeSettings.Palette.Paper;var paper=(Color)ColorConverter.ConvertFromString(paperText);
            // The script result is a JSON string. For example, a Paper value of #F5F0E8 must match
            // "rgb(245, 240, 232)" with its quotes.
            if(computed!=JsonSerializer.Serialize($"rgb({paper.R}, {paper.G}, {paper.B})"))throw new Exception("Browser stylesheet or palette mismatch: "+computed);
            var retained=await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('#draft').value==='Retained draft' && document.querySelector('path').getAttribute('stroke')==='#e88342' && getComputedStyle(document.querySelector('#legend')).color==='rgb(255, 0, 0)' && document.querySelector('canvas').getContext('2d').getImageData(0,0,1,1).data.join(',')==='232,131,66,255'");
            if(retained!="true")throw new Exception("Theme altered scientific output or draft.");
            using(var screenshot=File.Create(Path.Combine(output,"webview-"+theme+".png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,screenshot);
        }
        ApplicationThemeSettings.Set("dark",true);
        // A fresh completion source is used because the first one has already completed.
        var reloaded=new TaskCompletionSource();browser.CoreWebView2.NavigationCompleted+=(_,e)=>{if(e.IsSuccess)reloaded.TrySetResult();};
        browser.Reload();await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The theme is polled up to 150 times. If it is still not dark on attempt 149, the test
        // throws.
        for(var attempt=0;attempt<150 && await browser.CoreWebView2.ExecuteScriptAsync("document.documentElement?.dataset.studioTheme==='dark'")!="true";attempt++)
            if(attempt==149)throw new Exception("Reload lost theme");else await Task.Delay(20);
        // Written only after every check has passed.
        File.WriteAllText(Path.Combine(output,"browser-verification.json"),JsonSerializer.Serialize(new{actual_webview2_broadcast=true,native_theme_command_matches_broadcast=true,themes=ApplicationThemeSettings.Themes,document_current_after_reload=true,theme="dark"}));
        Console.WriteLine("PASS actual WebView2 theme broadcast, intercepted stylesheet, all palettes, unchanged canvas/chart/legend and draft, navigation restore.");result=0;
    }catch(Exception ex){Console.Error.WriteLine(ex);}}
    finally{browser.Dispose();window.Close();app.Shutdown();}};app.Run(window);return result;}}
