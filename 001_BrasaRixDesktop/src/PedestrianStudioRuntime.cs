/*
 * Starts and tracks in-process pedestrian laboratory web hosts, one per module directory.
 * OpenAsync finds a node's module through the current user's module store, while OpenModuleAsync
 * takes a module path directly. Both share one cache keyed by the module directory, so concurrent
 * callers await the same startup. StartAsync writes a node context file when a node is given,
 * invokes the laboratory assembly's entry point on a loopback port and polls its health endpoint
 * until it answers. Close drops the cache entry and stops the session on that port, and a failed
 * startup also drops its entry so the next call retries.
 */
using BrasaRix.PedestrianLab;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class PedestrianStudioRuntime
{
    /// <summary>
    /// Lazy with ExecutionAndPublication makes StartAsync run once per key, even when racing
    /// GetOrAdd calls both build a factory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<Focus>>> Hosts = new(StringComparer.OrdinalIgnoreCase);

    internal sealed record Focus(string HostKey, int Port, string ModuleProjectPath, string ModuleId, string ModuleName, string? ProjectPath, string? ProjectId, string? NodeId, string? NodeName, double? Longitude, double? Latitude, string StoragePath, Uri Address);

    internal static async Task<Focus> OpenAsync(string projectPath, string projectId, string nodeId, string nodeName, double? longitude, double? latitude)
    {
        var fullProjectPath = Path.GetFullPath(projectPath);
        var module = await ModuleProjectStore.ForCurrentUser()
            .GetOrCreateNodeFocusAsync(fullProjectPath, projectId, nodeId, nodeName)
            .ConfigureAwait(false);
        // The key holds only the module directory, so a second node in the same module reuses the
        // running host and gets back the first caller's node, name and coordinates.
        var key = $"module\0{module.Directory}";
        var startup = Hosts.GetOrAdd(key, _ => new Lazy<Task<Focus>>(
            () => StartAsync(key, module.Directory, module.Manifest, fullProjectPath, projectId, nodeId, nodeName, longitude, latitude),
            LazyThreadSafetyMode.ExecutionAndPublication));
        // Removing the key on failure keeps a faulted task from being cached, so a later call
        // starts a new host.
        try { return await startup.Value.ConfigureAwait(false); }
        catch { Hosts.TryRemove(key, out _); throw; }
    }

    internal static async Task<Focus> OpenModuleAsync(string moduleProjectPath, ModuleProjectManifest manifest)
    {
        var directory = Path.GetFullPath(moduleProjectPath);
        var key = $"module\0{directory}";
        var startup = Hosts.GetOrAdd(key, _ => new Lazy<Task<Focus>>(
            () => StartAsync(key, directory, manifest, null, null, null, null, null, null),
            LazyThreadSafetyMode.ExecutionAndPublication));
        try { return await startup.Value.ConfigureAwait(false); }
        catch { Hosts.TryRemove(key, out _); throw; }
    }

    internal static void Close(Focus focus)
    {
        Hosts.TryRemove(focus.HostKey, out _);
        PedestrianLabRuntime.StopSession(focus.Port);
    }

    private static async Task<Focus> StartAsync(string hostKey, string moduleProjectPath, ModuleProjectManifest manifest, string? projectPath, string? projectId, string? nodeId, string? nodeName, double? longitude, double? latitude)
    {
        var storagePath = moduleProjectPath;
        Directory.CreateDirectory(storagePath);
        // Module-only opens pass a null node, so no context file is written for them.
        if (nodeId is not null)
        {
            var context = Path.Combine(storagePath, "node-context.json");
            var payload = new
            {
                schemaVersion = "brasarix-pedestrian-node-focus-v2",
                module = new { id = manifest.Id, manifest = "module.msmodule" },
                project = new { id = projectId, sqlitePath = projectPath is null ? null : Path.Combine(projectPath, "project.sqlite") },
                node = new { id = nodeId, name = nodeName, longitude, latitude },
                revision = DateTimeOffset.UtcNow
            };
            await File.WriteAllTextAsync(context, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Binding to port 0 and releasing it yields a free port number, which is then handed to
        // the host through --port.
        var port = ReserveLoopbackPort();
        var baseAddress = new Uri($"http://127.0.0.1:{port}/");
        var entryPoint = PedestrianLabRuntime.ApplicationAssembly.EntryPoint
            ?? throw new InvalidOperationException("The pedestrian laboratory has no executable entry point.");
        var hostTask = Task.Run(async () =>
        {
            try
            {
                // The whole argument array is passed as the single Main parameter, and a Task
                // returned by Main is awaited so host failures fault hostTask.
                if (entryPoint.Invoke(null, new object?[] { new[] { "--port", port.ToString(), "--project-dir", storagePath } }) is Task task)
                    await task.ConfigureAwait(false);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Unwraps the reflection wrapper so callers see the host's own exception.
                throw ex.InnerException;
            }
        });
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(1) };
        Exception? lastError = null;
        // Sixty attempts with a 100 ms pause and up to a 1 s request timeout give the host roughly
        // 6 to 66 seconds to become ready.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            // Awaiting an already faulted host rethrows its error at once, instead of polling
            // until the attempts run out.
            if (hostTask.IsFaulted) await hostTask.ConfigureAwait(false);
            try
            {
                using var response = await client.GetAsync(new Uri(baseAddress, "api/health")).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                    return new Focus(hostKey, port, moduleProjectPath, manifest.Id, manifest.Name, projectPath, projectId, nodeId, nodeName, longitude, latitude, storagePath, baseAddress);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                lastError = ex;
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
        // Stops the session on that port before reporting failure, and lastError carries the last
        // connection error as the inner exception.
        PedestrianLabRuntime.StopSession(port);
        throw new InvalidOperationException("The pedestrian study service did not become ready.", lastError);
    }

    private static int ReserveLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
