/*
 * Serves files from one result directory to a WebView2 page by intercepting requests under the
 * page's result-graphics address. Bind creates at most one handler per browser and keys it weakly
 * to that browser. Each later Bind only swaps the folder, URL prefix and allowed names, and the
 * handler reads these on every request. The page calls Bind to get the prefix and then fetches
 * manifest files beneath it.
 */
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
namespace BrasaRix.Desktop;
/// <summary>Serves graphic manifests and tile payloads from one property's atomic result directory.</summary>
internal sealed class ResultTileSource
{
    internal static string Bind(WebView2 browser,string project,RoadResultGraphics.Manifest manifest){
        // The first call for a browser runs the constructor, which dereferences CoreWebView2, so
        // the control must already be initialised; later calls reuse the same handler.
        var source=Sources.GetValue(browser,b=>new ResultTileSource(b));
        source.folder=Path.Combine(RoadResultGraphics.Root(project),manifest.Key);
        source.prefix=new Uri(browser.Source,"./result-graphics/v2/"+manifest.Key+"/").AbsoluteUri;
        source.files=new(manifest.Files,StringComparer.Ordinal);
        return source.prefix;
    }
    private static readonly ConditionalWeakTable<WebView2,ResultTileSource> Sources=new();
    private string folder="";
    private string prefix="";
    private HashSet<string> files=new();
    private ResultTileSource(WebView2 browser){
        var core=browser.CoreWebView2;
        string address=new Uri(browser.Source,"./result-graphics/").AbsoluteUri;
        core.AddWebResourceRequestedFilter(address+"*",CoreWebView2WebResourceContext.All);
        core.WebResourceRequested+=async(_,e)=>{
            if(!e.Request.Uri.StartsWith(address,StringComparison.Ordinal))return;
            using var deferral=e.GetDeferral();
            try{
                string uri=e.Request.Uri;
                // A request under result-graphics but outside the current key's prefix, or one
                // arriving before any Bind, throws FileNotFoundException, an IOException, and so
                // gets a 404.
                if(!uri.StartsWith(prefix,StringComparison.Ordinal)||prefix.Length==0)throw new FileNotFoundException();
                string name=uri[prefix.Length..];
                // Only a bare name listed in the manifest passes: for "tiles/a.bin" GetFileName
                // yields "a.bin", so the name is refused, and a name carrying a query string is
                // absent from the set.
                if(name!=Path.GetFileName(name)||!files.Contains(name))throw new FileNotFoundException();
                var stream=await Task.Run(()=>{
                    var path=Path.Combine(folder,name);
                    if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Invalid graphic resource.");
                    return File.OpenRead(path);
                });
                string type=name.EndsWith(".bin",StringComparison.Ordinal)?"application/octet-stream":"application/json";
                e.Response=core.Environment.CreateWebResourceResponse(stream,200,"OK","Content-Type: "+type+"\r\nContent-Length: "+stream.Length+"\r\nCache-Control: private, immutable");
            }catch(IOException){e.Response=core.Environment.CreateWebResourceResponse(Stream.Null,404,"Not found","");}
            catch(UnauthorizedAccessException){e.Response=core.Environment.CreateWebResourceResponse(Stream.Null,403,"Forbidden","");}
        };
    }
}
