/*
 * Runs a headless end-to-end check of the map screenshot feature inside a real WebView2 browser
 * hosted in a hidden WPF window, and returns 0 only if every check passes. Run starts the local
 * content host, then the window's Loaded handler does all the work: it builds a browser
 * environment and navigates to an inline page that loads the map scripts from the host. The page
 * renders a fixed map, captures it and reports back by web message, and its camera click drives a
 * download that is redirected to disk. The download's pixel size and the host's overlay script are
 * then verified. Finally the handler shuts the app down, which lets Run dispose the host.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class MapScreenshotTests {
	internal static int Run(string root, string output) {
		Directory.CreateDirectory(output);
		// The host is started synchronously because the WPF application loop below must run on
		// this same thread.
		EvteRiaContentHost host = EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
		// Explicit shutdown keeps the dispatcher alive until the Loaded handler calls Shutdown in
		// its finally block, whatever the outcome.
		Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
		WebView2 browser = new();
		Window window = new() { Width = 850, Height = 650, ShowInTaskbar = false, ShowActivated = false, Left = 30, Top = 30, Content = browser };
		// Stays 1 unless the handler reaches the final pass line, so any exception or timeout
		// reports failure.
		int result = 1;
		window.Loaded += async (_, _) => {
			try {
				// The window is never activated, so these flags keep timers and rendering running
				// at full rate and stop the browser from treating the window as hidden.
				var options = new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-features=CalculateNativeWinOcclusion");
				// The profile goes under the output folder, so repeated runs do not share a
				// default user data folder.
				CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(output, "webview"), options);
				await browser.EnsureCoreWebView2Async(environment);
				Console.WriteLine("Native browser ready: " + browser.CoreWebView2.Environment.BrowserVersionString + ", size " + browser.ActualWidth + "x" + browser.ActualHeight);
				browser.CoreWebView2.ProcessFailed += (_, e) => Console.WriteLine("Native browser process failure: " + e.ProcessFailedKind);
				// Inline-page and data URLs are logged as a fixed label rather than parsed, so
				// only the path of real host requests is printed.
				browser.CoreWebView2.NavigationStarting += (_, e) => Console.WriteLine("Native navigation starting: " + (e.Uri.StartsWith("data:", StringComparison.Ordinal) ? "data: map fixture" : new Uri(e.Uri).AbsolutePath));
				browser.CoreWebView2.WebResourceResponseReceived += (_, e) => Console.WriteLine("Native resource: " + e.Response.StatusCode + " " + (e.Request.Uri.StartsWith("data:", StringComparison.Ordinal) ? "data: image or fixture" : new Uri(e.Request.Uri).AbsolutePath));
				TaskCompletionSource<bool> saved = new();
				TaskCompletionSource<string> capture = new();
				string target = Path.GetFullPath(Path.Combine(output, "native-map.png"));
				// Every download is forced to the fixed target path and Handled hides the
				// browser's download UI; the saved task completes or faults when the operation
				// ends.
				browser.CoreWebView2.DownloadStarting += (_, e) => {
					e.ResultFilePath = target;
					e.Handled = true;
					Microsoft.Web.WebView2.Core.CoreWebView2DownloadOperation operation = e.DownloadOperation;
					operation.StateChanged += (__, ___) => {
						if (operation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Completed) saved.TrySetResult(true);
						if (operation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted) saved.TrySetException(new IOException("Map download interrupted: " + operation.InterruptReason));
					};
				};
				browser.CoreWebView2.WebMessageReceived += (_, e) => {
					Console.WriteLine(e.WebMessageAsJson);
					// Only a message containing an "ok" key settles the capture, so the 'map
					// initialized' stage message is just logged; both ok:true and ok:false settle
					// it.
					if (e.WebMessageAsJson.Contains("\"ok\"", StringComparison.Ordinal)) capture.TrySetResult(e.WebMessageAsJson);
				};
				browser.CoreWebView2.NavigationCompleted += async (_, e) => {
					Console.WriteLine("Native navigation: " + e.IsSuccess + ", " + e.WebErrorStatus);
					// Prints which script globals exist after navigation, to diagnose a page that
					// never posts a result.
					Console.WriteLine(await browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify({deck:typeof deck,leaflet:typeof L,overlay:typeof DeckGlLeaflet,exporter:typeof mapScreenshot,body:document.body.innerText})"));
				};
				// The base element is set to the host address so the relative Libs and GIS script
				// paths load from the content host. The page fails loudly on a missing tooltip
				// policy or a pinned click popup, captures at scale 2 (800x540 becomes 1600x1080),
				// checks that useDevicePixels is restored, then clicks the camera button to start
				// the download.
				string html = """
<!doctype html><html><head><base href="__BASE__"><link rel="stylesheet" href="Libs/unpkg.com_leaflet@1.7.1_dist_leaflet.css">
<style>body{margin:0}#map{position:relative;width:800px;height:540px}</style>
<script src="Libs/unpkg.com_leaflet@1.7.1_dist_leaflet.js"></script>
<script src="Libs/unpkg.com_deck.gl@8.9.27_dist.min.js"></script>
<script src="Libs/unpkg.com_deck.gl-leaflet@1.2.0_dist_deck.gl-leaflet.min.js"></script>
<script src="Libs/unpkg.com_html2canvas@1.4.1_dist_html2canvas.js"></script>
<script src="GIS/Layers/DeckOverlay.js"></script></head><body><div id="map"></div>
<button id="camera">Screenshot</button><script>
window.onerror=(_message,_source,_line,_column,error)=>chrome.webview.postMessage({ok:false,error:String(error)});
const container=document.getElementById('map');
const native=L.map(container,{zoomControl:false}).setView([45,9],13);
L.control.scale({imperial:false}).addTo(native);
const overlay=new DeckGlLeaflet.LeafletLayer({layers:[
  new deck.ScatterplotLayer({id:'visible',data:[[9,45]],getPosition:d=>d,getFillColor:[0,170,0,255],radiusUnits:'pixels',getRadius:20})]});native.addLayer(overlay);
L.marker([45,9],{icon:L.divIcon({html:'<div style="width:20px;height:20px;background:rgb(245,140,0)"></div>',iconSize:[20,20],iconAnchor:[10,10]})}).addTo(native);
const control=L.control({position:'topright'});control.onAdd=()=>{const element=L.DomUtil.create('div','leaflet-control');element.style.cssText='width:30px;height:30px;background:red';return element;};control.addTo(native);
const map={container,div:container,deckOverlay:overlay,obj:native,schema:{provider:'leaflet'}};
if (!globalThis.brasaRixHoverTooltips || !renderDeckTooltipHtml({title:"Stop",columns:{Line:"64"}}).includes("Line: </span>")) throw new Error("Shared tooltip policy missing");
showDeckTooltipAtClick({object:{},x:20,y:20},map);
if(container.querySelector(".cm-deck-tooltip-clicked"))throw new Error("Click pinned a popup");
globalThis.get_map=()=>map;globalThis.showAlertError=message=>{throw new Error(message);};
document.getElementById('camera').onclick=mapScreenshotDownload;
chrome.webview.postMessage({stage:'map initialized'});
(async()=>{try{
  await new Promise(resolve=>setTimeout(resolve,300));
  const before=overlay._deck.props.useDevicePixels;
  const url=await mapScreenshot(map,2);if(!url)throw new Error('Map image missing');
  const image=new Image();image.src=url;await image.decode();
  if(image.width!==1600||image.height!==1080||overlay._deck.props.useDevicePixels!==before)throw new Error('Size or renderer restoration failed');
  document.getElementById('camera').click();
  chrome.webview.postMessage({ok:true,width:image.width,height:image.height,scale:!!container.querySelector('.leaflet-control-scale')});
}catch(error){chrome.webview.postMessage({ok:false,error:String(error)});}})();
</script></body></html>
""".Replace("__BASE__", host.BaseAddress.AbsoluteUri);
				browser.CoreWebView2.NavigateToString(html);
				Console.WriteLine("Native fixture navigation requested.");
				// Waits up to 60 seconds for the page's verdict and stores the raw message for
				// later inspection.
				string messages = (await capture.Task.WaitAsync(TimeSpan.FromSeconds(60)));
				File.WriteAllText(Path.Combine(output, "native-capture.json"), messages);
				using JsonDocument document = JsonDocument.Parse(messages);
				// A page-reported failure is rethrown with its full JSON so the error text reaches
				// the console.
				if (!document.RootElement.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(messages);
				// The download is awaited only after a successful capture; an interrupted download
				// faults this await with an IOException.
				await saved.Task.WaitAsync(TimeSpan.FromSeconds(30));
				using Stream stream = File.OpenRead(target);
				PngBitmapDecoder decoder = new(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
				// The camera download must be 3x the 800x540 map, giving 2400x1620 pixels.
				if (decoder.Frames[0].PixelWidth != 2400 || decoder.Frames[0].PixelHeight != 1620) throw new InvalidDataException("The camera download did not retain the default 3x resolution.");
				using HttpClient client = new();
				// The overlay script is fetched directly from the host to confirm that the served
				// copy has both the hover tooltip and map capture adapters.
				string overlayScript = await client.GetStringAsync(new Uri(host.BaseAddress, "evteria-apps/GIS/Layers/DeckOverlay.js"));
				if (!overlayScript.Contains("brasaRixHoverTooltips", StringComparison.Ordinal)) throw new InvalidDataException("Lab hover tooltip adapter is missing.");
				if (!overlayScript.Contains("data-brasarix-map-capture", StringComparison.Ordinal)) throw new InvalidDataException("Lab map export adapter is missing.");
				Console.WriteLine("Native map capture, PNG download, 3x resolution, renderer restoration and EvteRia Lab adapter: PASS");
				result = 0;
			} catch (Exception error) {
				Console.Error.WriteLine(error);
			} finally {
				// Disposing the browser before Shutdown ends app.Run, which then disposes the
				// content host in Run's finally block.
				browser.Dispose();
				app.Shutdown();
			}
		};
		try { app.Run(window); } finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
		return result;
	}
}
