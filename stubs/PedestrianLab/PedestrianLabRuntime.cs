// Stand-in for the independent pedestrian laboratory application, which is not in this
// repository. The desktop program runs its entry point in-process with `--port N --project-dir DIR`
// and waits for GET /api/health; this stand-in serves that and a plain page naming the study folder
// on loopback, until StopSession ends it. No pedestrian simulation is written here.
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;

namespace BrasaRix.PedestrianLab;

public static class PedestrianLabRuntime
{
    private static readonly ConcurrentDictionary<int, HttpListener> Sessions = new();

    /// <summary>The application whose entry point the desktop program starts.</summary>
    public static Assembly ApplicationAssembly => typeof(PedestrianLabRuntime).Assembly;

    public static void StopSession(int port)
    {
        if (Sessions.TryRemove(port, out var listener)) listener.Close();
    }

    internal static async Task RunAsync(string[] args)
    {
        var port = int.Parse(Value(args, "--port"));
        var projectDirectory = Path.GetFullPath(Value(args, "--project-dir"));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Sessions[port] = listener;
        try
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var health = context.Request.Url?.AbsolutePath == "/api/health";
                var body = Encoding.UTF8.GetBytes(health
                    ? "{\"status\":\"ok\"}"
                    : $"<!doctype html><html><body><h1>Pedestrian laboratory</h1><p>{WebUtility.HtmlEncode(projectDirectory)}</p></body></html>");
                context.Response.ContentType = health ? "application/json" : "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
        {
            // StopSession closed the listener.
        }
    }

    private static string Value(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : throw new ArgumentException(name + " is required.");
    }
}

internal static class Program
{
    private static Task Main(string[] args) => PedestrianLabRuntime.RunAsync(args);
}
