/*
 * Renders an HTML report file to a zero-margin A4 PDF through a WebView2 control hosted in an
 * off-screen WPF window on the UI dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class ReportPdfWriter
{
    internal static async Task WriteAsync(string htmlPath,string pdfPath)
    {
        // InvokeAsync yields the lambda's Task, and Unwrap lets the caller await its completion
        // and exceptions.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(async()=>{
            // Placed far off-screen and not activated, so it can be shown without the user seeing
            // it.
            System.Windows.Window window=new()
            {
                Width=1000,
                Height=900,
                Left=-20000,
                Top=-20000,
                ShowActivated=false,
                ShowInTaskbar=false
            };
            using WebView2 browser=new();
            try
            {
                window.Content=browser;
                window.Show();
                CoreWebView2Environment environment=await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Path.GetTempPath(),"BrasaRixAssignmentReports"));
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Settings.IsScriptEnabled=false;
                TaskCompletionSource<bool> loaded=new(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribed before Source is set so the completion event cannot be missed.
                browser.NavigationCompleted+=(_,e)=>loaded.TrySetResult(e.IsSuccess);
                browser.Source=new Uri(htmlPath);
                // A failed navigation becomes an IOException; going past 60 seconds throws a
                // TimeoutException from WaitAsync.
                if(!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60)))
                    throw new IOException("The assignment report could not be rendered.");
                CoreWebView2PrintSettings settings=environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds=true;
                settings.ShouldPrintHeaderAndFooter=false;
                // 8.2677 by 11.6929 inches is A4.
                settings.PageWidth=8.2677;
                settings.PageHeight=11.6929;
                settings.MarginTop=settings.MarginRight=settings.MarginBottom=settings.MarginLeft=0;
                if(!await browser.CoreWebView2.PrintToPdfAsync(pdfPath,settings))
                    throw new IOException("The assignment PDF could not be exported.");
            }
            finally
            {
                // Runs before the using declaration disposes the browser at the end of the lambda.
                window.Close();
            }
        }).Task.Unwrap();
    }
}
