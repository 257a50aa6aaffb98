/*
 * Loads a separate worker assembly into its own load context and calls its static methods through
 * delegates bound by reflection. Run executes an assignment in-process, passes worker progress
 * lines to the current simulation activity, and stores the returned checkpoint and demand on the
 * given session. ReadAsync turns worker callbacks into AssignmentOdRow records. It reads through
 * the current session's database, checkpoint and demand when a session exists, and by project and
 * run otherwise. The assembly and each delegate are resolved lazily on first use.
 */
namespace BrasaRix.Desktop;

using BrasaRix.SimulationMonitoring;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class AssignmentOdMemoryRuntime
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs LoadWorker once, even when first accessed from
    /// several threads, and every delegate below binds against that one assembly.
    /// </summary>
    private static readonly Lazy<Assembly> Worker = new(LoadWorker);
    private static readonly Lazy<ReadRows> Reader = new(() => Bind<ReadRows>("WithinDayImplicitCut_GPT", "ReadOdInMemory_GPT"));
    private static readonly Lazy<ReadSessionRows> SessionReader = new(() => Bind<ReadSessionRows>("WithinDayImplicitCut_GPT", "ReadSessionOd"));
    private static readonly Lazy<RunAssignment> Runner = new(() => Bind<RunAssignment>("SessionRoadAssignment", "Run"));
    /// <summary>
    /// This semaphore holds a single slot, so only one ReadAsync works at a time. Run does not take
    /// it.
    /// </summary>
    private static readonly SemaphoreSlim Preparation = new(1, 1);
    private delegate string ReadRows(string project, string owner, long revision, string run, Action<string, string, string, string, string, int, double[]> receive);
    private delegate string ReadSessionRows(string project, string owner, long revision, string run, string database, Lazy<byte[]> checkpoint, string? demand, Action<string, string, string, string, string, int, double[]> receive);
    private delegate (string Result, Lazy<byte[]> Checkpoint, string? Demand) RunAssignment(string request, string database, Action<string>? progress);
    internal static string Run(string request, StaticAssignmentSessionStorage session, CancellationToken cancellation)
    {
        var parent = SimulationActivity.Current;
        // Cancellation is checked before the worker starts, on each progress line, and after the
        // worker returns. The last check means a cancellation during the worker's final step
        // leaves the session untouched.
        cancellation.ThrowIfCancellationRequested();
        var raw = Runner.Value(request, session.Database, line =>
        {
            cancellation.ThrowIfCancellationRequested();
            // Lines that do not parse as progress samples are ignored. When there is no current
            // activity, samples are dropped.
            if (SimulationProgressProtocol.TryRead(line, out var sample) && sample is not null) parent?.Update(sample);
        });
        cancellation.ThrowIfCancellationRequested();
        session.Checkpoint = raw.Checkpoint;
        // The demand arrives as JSON text and is kept as a parsed object; a null demand stays
        // null.
        session.Demand = raw.Demand is null ? null : JsonNode.Parse(raw.Demand)!.AsObject();
        return raw.Result;
    }
    internal static async Task<AssignmentOdStore.Archive> ReadAsync(string project, string owner, long revision, string run)
    {
        await Preparation.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                var rows = new List<AssignmentOdRow>();
                void receive(string origin, string destination, string originName, string destinationName, string status, int paths, double[] values)
                {
                    // A NaN in the values array means the indicator is absent and becomes null.
                    // Infinities throw. Index 0 holds the demand, which must be present.
                    static double? Value(int i, ref double[] values) => double.IsNaN(values[i]) ? null : double.IsFinite(values[i]) ? values[i] : throw new InvalidDataException("Invalid OD indicator.");
                    // A negative path count means unknown and is stored as null.
                    rows.Add(new AssignmentOdRow(origin, destination, originName, destinationName, Value(0, ref values) ?? throw new InvalidDataException("Missing OD demand."), Value(1, ref values), Value(2, ref values), status, Value(3, ref values), Value(4, ref values), Value(5, ref values), Value(6, ref values), Value(7, ref values), Value(8, ref values), Value(9, ref values), paths >= 0 ? paths : null, Value(10, ref values), Value(11, ref values)));
                }
                var current = StaticAssignmentSessionStorage.Current;
                // The session reader is used when a static assignment session is current, so
                // results come from that session's database and checkpoint instead of the stored
                // run.
                var json = current is null ? Reader.Value(project, owner, revision, run, receive) : SessionReader.Value(project, owner, revision, run, current.Database, current.Checkpoint, current.Demand?.ToJsonString(), receive);
                return new AssignmentOdStore.Archive(rows.ToArray(), json);
            }).ConfigureAwait(false);
        }
        finally { Preparation.Release(); }
    }
    private static Assembly LoadWorker()
    {
        // BRASARIX_ASSIGNMENT_WORKER overrides the default worker location. The extension is
        // switched to .dll because the managed assembly sits next to the executable.
        var assembly = Path.ChangeExtension(Path.GetFullPath(Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER") ?? Path.Combine(AppContext.BaseDirectory, "AssignmentWorker", "BrasaRix.AssignmentWorker.exe")), ".dll");
        // The false passed to the base constructor makes this context non-collectible, so the
        // worker stays loaded for the life of the process.
        var context = new NumericalContext(assembly);
        return context.LoadFromAssemblyPath(assembly);
    }
    private static T Bind<T>(string type, string method) where T : Delegate => Worker.Value
        .GetType("BrasaRix.AssignmentWorker." + type, true)!
        .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!
        .CreateDelegate<T>();
    private sealed class NumericalContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;
        public NumericalContext(string assembly) : base("BrasaRix OD numerical runtime", false) => resolver = new(assembly);
        protected override Assembly? Load(AssemblyName name)
        {
            // Framework, netstandard and SQLite assemblies return null here, which sends them to
            // the default context. That way the worker and the host share those types and native
            // providers.
            if (name.Name is "System" or "netstandard" or "Microsoft.Data.Sqlite" || name.Name?.StartsWith("System.", StringComparison.Ordinal) == true || name.Name?.StartsWith("SQLitePCLRaw.", StringComparison.Ordinal) == true) return null;
            // Other assemblies are resolved from the worker's dependency manifest. When no path is
            // found, returning null also falls back to the default context.
            var path = resolver.ResolveAssemblyToPath(name);
            return path is null ? null : LoadFromAssemblyPath(path);
        }
        protected override nint LoadUnmanagedDll(string name)
        {
            // When the worker's manifest has no path for a native library, returning zero falls
            // back to the default native probing.
            var path = resolver.ResolveUnmanagedDllToPath(name);
            return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
        }
    }
}
