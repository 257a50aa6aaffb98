using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

/// <summary>
/// A guided-construction worker: the Node script of one construction step (for example
/// "transit") from the transport model, run by the bundled Node runtime (BRASARIX_TRANSIT_NODE
/// overrides it). Scripts are read from BRASARIX_GUIDED_CONSTRUCTION_ROOT when set, else from
/// &lt;EvteRiaRoot&gt;/TransportModel/GuidedConstruction, as &lt;kind&gt;.cjs.
/// </summary>
internal sealed class GuidedConstructionWorker
{
    private readonly string node, script;

    private GuidedConstructionWorker(string node, string script) { this.node = node; this.script = script; }

    internal static GuidedConstructionWorker Resolve(string kind, string evteRiaRoot)
    {
        // The kind names a script file, so only lower-case words joined by '-' are accepted.
        if (!Regex.IsMatch(kind, "^[a-z]+(?:-[a-z]+)*$")) throw new ArgumentException("Unknown guided construction worker.", nameof(kind));
        string node = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE") is { Length: > 0 } configured ? configured : Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe");
        string root = Environment.GetEnvironmentVariable("BRASARIX_GUIDED_CONSTRUCTION_ROOT") is { Length: > 0 } folder ? folder : Path.Combine(evteRiaRoot, "TransportModel", "GuidedConstruction");
        string script = Path.Combine(root, kind + ".cjs");
        if (!File.Exists(script)) throw new FileNotFoundException("The guided construction worker is not installed.", script);
        return new(node, script);
    }

    /// <summary>
    /// Runs in the log folder (created here), with both output streams redirected so the caller
    /// can read the worker's progress and errors.
    /// </summary>
    internal ProcessStartInfo StartInfo(string logDirectory, params string[] arguments)
    {
        Directory.CreateDirectory(logDirectory);
        var start = new ProcessStartInfo(node) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = logDirectory };
        start.ArgumentList.Add(script);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }
}
