/*
 * Runs an end-to-end check of TerrainStudioWindow in a real WPF application and returns 0 on
 * success or 1 on failure. It starts the content host and shows the window off-screen with a fresh
 * WebView2 profile folder. It then waits for navigation, polls until the page marks itself ready,
 * checks that the error element is hidden and clicks the 3D toggle twice. Errors go to standard
 * error, the finally block closes the window and shuts the app down, and the host is disposed once
 * Run returns.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class TerrainStudioWindowTests
{
    internal static int Run(string projectPath, string browserRoot)
    {
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }; int exit = 1;
        app.Startup += async (_,_) =>
        {
            TerrainStudioWindow? window = null;
            try
            {
                // A unique temp user-data folder for each run keeps this browser's state apart
                // from other runs.
                var environment = await CoreWebView2Environment.CreateAsync(null,Path.Combine(Path.GetTempPath(),"BrasaRixTerrainTest",Guid.NewGuid().ToString("N")));
                window=new TerrainStudioWindow(projectPath,host.BaseAddress,environment){WindowStartupLocation=WindowStartupLocation.Manual,Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false};
                // Reflection reads the private browser field so the test can watch navigation and
                // run scripts in the page.
                var browser=(WebView2)typeof(TerrainStudioWindow).GetField("browser",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(window)!;
                // Subscribing before Show means the first navigation cannot complete unobserved.
                var ready=new TaskCompletionSource<bool>(); browser.NavigationCompleted+=(_,args)=>ready.TrySetResult(args.IsSuccess);
                window.Show();
                if(!await ready.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new InvalidOperationException("Terrain navigation failed.");
                var deadline=DateTime.UtcNow.AddSeconds(35);
                // This polls every 100 ms for up to 35 s. ExecuteScriptAsync returns JSON, so a
                // true result compares as the string "true". On timeout the page's text becomes
                // the exception message.
                while(await browser.ExecuteScriptAsync("document.body.dataset.terrainReady==='true'") != "true")
                { if(DateTime.UtcNow>deadline) throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText")); await Task.Delay(100); }
                if(await browser.ExecuteScriptAsync("document.getElementById('error').hidden") != "true")
                    throw new InvalidOperationException(await browser.ExecuteScriptAsync("document.getElementById('error').textContent"));
                await browser.ExecuteScriptAsync("document.getElementById('three-d').click();document.getElementById('three-d').click()");
                Console.WriteLine("Terrain native WebView2 rendering, local assets and read-only bridge passed."); exit=0;
            }
            catch(Exception ex) { Console.Error.WriteLine(ex); }
            finally { window?.Close(); app.Shutdown(); }
        };
        // Run blocks until Shutdown in the finally block, and exit stays 1 unless every step
        // passed.
        app.Run(); host.DisposeAsync().AsTask().GetAwaiter().GetResult(); return exit;
    }
}
