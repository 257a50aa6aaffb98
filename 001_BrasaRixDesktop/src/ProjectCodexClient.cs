/*
 * Stores the connection mode and per-key thread ids in a JSON file, finds the executable for each
 * mode, and runs a child app-server process that exchanges one JSON message per line over standard
 * input and output. ProjectCodexProfiles runs every read-modify-write of the settings file through
 * one gate and replaces the file through a temporary copy. ResolveAsync turns a mode into a
 * profile, and ProjectCodexSession uses that profile to build the process arguments and
 * environment. InitializeAsync should be awaited before other calls. CallAsync matches replies to
 * requests by integer id, while a background reader routes notifications and fails pending calls
 * when output ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Mode holds one of the two mode constants, Home becomes the child's working directory and
/// CODEX_HOME, and Executable is the program that is started.
/// </summary>
internal sealed record ProjectCodexProfile(string Mode, string Home, string Executable);

internal static class ProjectCodexProfiles {
    internal const string Official = "official", Desktop = "desktop";
    /// <summary>
    /// One-slot gate, so the read, change and write of profiles.json in AccessAsync never
    /// interleave between concurrent callers in this process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private sealed class State {
        public string? Mode { get; set; }
        /// <summary>
        /// Maps caller-chosen keys to thread ids; saving a null thread removes the key instead of
        /// storing null.
        /// </summary>
        public Dictionary<string, string> Threads { get; set; } = [];
    }

    internal const string ContextPrefix = "BrasaRix instructions\n", UserMessageMarker = "\n\nMoving Studio user request\n";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static string Root => Environment.GetEnvironmentVariable("BRASARIX_CODEX_SETTINGS_ROOT") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Labs", "BrasaRix", "Codex");
    private static string StatePath => Path.Combine(Root, "profiles.json");
    /// <summary>
    /// A missing file, or one containing JSON null, gives a fresh State; malformed JSON throws out
    /// of the task returned by AccessAsync.
    /// </summary>
    private static State Read() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), Json) ?? new State()
        : new State();
    private static void Write(State state) {
        Directory.CreateDirectory(Root);
        // Writing to a uniquely named sibling and then moving it over the target means the
        // settings file is swapped in whole rather than rewritten in place.
        var file = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(file, JsonSerializer.Serialize(state, Json), new UTF8Encoding(false));
            File.Move(file, StatePath, true);
        } finally {
            // After a successful move the temp file is gone, so this only removes a leftover when
            // serialization, writing or the move failed.
            if (File.Exists(file)) File.Delete(file);
        }
    }
    /// <summary>
    /// Runs the file work on the thread pool while holding Gate. With write=false, any change the
    /// action makes to state is dropped, because the next call reads the file again.
    /// </summary>
    private static async Task<T> AccessAsync<T>(Func<State, T> action, bool write = false) {
        await Gate.WaitAsync();
        try {
            return await Task.Run(() => {
                var state = Read();
                var result = action(state);
                if (write) Write(state);
                return result;
            });
        } finally { Gate.Release(); }
    }
    internal static Task<string> ReadModeAsync() => AccessAsync(state => {
        var mode = state.Mode;
        // A stored valid mode wins. Otherwise the default depends on whether a desktop executable
        // is found; for example, no saved mode and no executable gives Official. The default is
        // returned but not saved.
        return mode is Official or Desktop ? state.Mode! : FindDesktopExecutable() is null ? Official : Desktop;
    });
    internal static Task<bool> SaveModeAsync(string mode) => AccessAsync(state => {
        // Throwing before state changes means an invalid mode leaves the file untouched; the
        // exception comes out of the returned task.
        if (mode is not (Official or Desktop)) throw new InvalidDataException("Unsupported Codex connection mode.");
        state.Mode = mode;
        return true;
    }, true);
    internal static Task<string?> ReadThreadAsync(string key) => AccessAsync(state => state.Threads.GetValueOrDefault(key), false);
    internal static Task<bool> SaveThreadAsync(string key, string? thread) => AccessAsync(state => {
        if (thread is null) state.Threads.Remove(key); else state.Threads[key] = thread;
        return true;
    }, true);
    /// <summary>
    /// Returns null unless the response has an account object of type chatgpt with a non-blank
    /// email. The key is the lowercase hex SHA-256 of mode, the upper-cased full home path, email
    /// and workspace, joined by newlines. The same email under another mode or home therefore gives
    /// a different key, and a null workspace joins as an empty string.
    /// </summary>
    internal static string? AccountKey(ProjectCodexProfile profile, JsonElement response) {
        if (!response.TryGetProperty("account", out var account) || account.ValueKind != JsonValueKind.Object ||
            account.GetProperty("type").GetString() != "chatgpt") return null;
        var email = account.TryGetProperty("email", out var emailValue) ? emailValue.GetString() : null;
        string? workspace = null;
        if (response.TryGetProperty("workspaceRouting", out var route) && route.ValueKind == JsonValueKind.Object &&
            route.TryGetProperty("chatgptAccountId", out var workspaceValue)) {
            workspace = workspaceValue.GetString();
        }
        // The routing account id takes precedence; workspaceName is used only when no routing id
        // was read.
        if (workspace is null && account.TryGetProperty("workspaceName", out var workspaceName))
            workspace = workspaceName.GetString();
        if (string.IsNullOrWhiteSpace(email)) return null;
        // Upper-casing the full path makes spellings of one folder that differ only in case hash
        // alike.
        var material = string.Join('\n', profile.Mode, Path.GetFullPath(profile.Home).ToUpperInvariant(), email, workspace);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
    internal static Task<ProjectCodexProfile> ResolveAsync(string mode) => Task.Run(() => {
        if (mode == Official) {
            var bundled = Environment.GetEnvironmentVariable("BRASARIX_CODEX_STANDALONE_PATH") ??
                Path.Combine(StudioCodexRuntime.ActiveDirectory(StudioBuildVersion.Version), "bin", "codex.exe");
            // The path must be absolute and must exist, even when it comes from the override
            // variable.
            if (!Path.IsPathFullyQualified(bundled) || !File.Exists(bundled))
                throw new FileNotFoundException("The bundled Codex runtime is unavailable. Repair the BrasaRix installation.");
            // Official mode keeps its home inside the settings root, apart from the desktop home.
            return new ProjectCodexProfile(mode, Path.Combine(Root, Official), bundled);
        }
        if (mode != Desktop) throw new InvalidDataException("Unsupported Codex connection mode.");
        var executable = FindDesktopExecutable() ?? throw new FileNotFoundException("Codex Desktop is unavailable. Select Sign in with ChatGPT.");
        // CODEX_HOME wins when set; otherwise the home is the .codex folder in the user profile.
        var home = Environment.GetEnvironmentVariable("CODEX_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        return new ProjectCodexProfile(mode, home, executable);
    });

    /// <summary>
    /// A non-blank BRASARIX_CODEX_PATH is final: an invalid value returns null instead of
    /// falling back to the search. Otherwise the most recently written codex.exe among the package
    /// subfolders wins.
    /// </summary>
    internal static string? FindDesktopExecutable() {
        var explicitSetting = Environment.GetEnvironmentVariable("BRASARIX_CODEX_PATH");
        if (!string.IsNullOrWhiteSpace(explicitSetting))
            return Path.IsPathFullyQualified(explicitSetting) && File.Exists(explicitSetting) ? explicitSetting : null;
        var packageBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "bin");
        if (Directory.Exists(packageBin)) {
            // Only immediate subfolders are checked; when two files have the same write time, the
            // one enumerated first wins.
            var newest = Directory.EnumerateDirectories(packageBin)
                .Select(path => new FileInfo(Path.Combine(path, "codex.exe"))).Where(file => file.Exists)
                .OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
            if (newest is not null) return newest.FullName;
        }
        return null;
    }
}

/// <summary>
/// Owns one child process; Dispose kills its whole process tree.
/// </summary>
internal sealed class ProjectCodexSession : IDisposable {
    private readonly Process process;
    /// <summary>
    /// Serializes writes to standard input so concurrent messages never interleave within a line.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1);
    /// <summary>
    /// Outstanding requests by id. ReceiveAsync completes them, and CallAsync removes its own entry
    /// when it returns, throws or times out.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first request id is 1.
    /// </summary>
    private int nextId;

    /// <summary>
    /// Raised on the reader task, not on the caller's thread; the final "disconnected" event
    /// carries a default JsonElement.
    /// </summary>
    internal event Action<string, JsonElement>? Notification;
    internal bool Connected => !process.HasExited;

    /// <summary>
    /// Desktop-mode shortcut that resolves home and executable the way ResolveAsync does for
    /// desktop mode.
    /// </summary>
    internal ProjectCodexSession(bool attachBrasaRix) : this(new ProjectCodexProfile("desktop",
        Environment.GetEnvironmentVariable("CODEX_HOME") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"),
        ProjectCodexProfiles.FindDesktopExecutable() ?? throw new FileNotFoundException("Codex Desktop is unavailable.")), attachBrasaRix) { }

    internal ProjectCodexSession(ProjectCodexProfile profile, bool attachBrasaRix) {
        // The home must exist before start because it is also the working directory.
        Directory.CreateDirectory(profile.Home);
        var adapter = attachBrasaRix
            ? Path.Combine(AppContext.BaseDirectory, "BrasaRix.Mcp.exe")
            : null;
        var start = CreateStartInfo(profile.Executable, profile.Home, adapter, profile.Mode == ProjectCodexProfiles.Official);
        process = Process.Start(start) ?? throw new InvalidOperationException("Codex App Server could not start.");
        // Stderr is read to the end and discarded so the child does not block on a full error
        // pipe.
        _ = process.StandardError.ReadToEndAsync();
        // Starts the reader loop without awaiting it; the loop catches its own stream and parse
        // errors.
        _ = ReceiveAsync();
    }

    /// <summary>
    /// The argument list is "app-server" followed by pairs of "-c key=value" overrides.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string executable, string profile, string? adapter, bool managedProfile = false) {
        var start = new ProcessStartInfo(executable) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = profile,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        };
        void Config(string setting) {
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(setting);
        }
        start.Environment["CODEX_HOME"] = profile;
        // Inherited API-key and base-URL variables are removed from the child's environment, so
        // those values do not reach it.
        foreach (var unsupported in new[] { "OPENAI_API_KEY", "CODEX_API_KEY", "OPENAI_BASE_URL" }) start.Environment.Remove(unsupported);
        start.ArgumentList.Add("app-server");
        // The managed profile, which is official mode, also forces the chatgpt login method and
        // sets the credential store.
        if (managedProfile) Config("forced_login_method=\"chatgpt\"");
        Config("sandbox_mode=\"read-only\"");
        Config("approval_policy=\"never\"");
        if (managedProfile) Config("cli_auth_credentials_store=\"auto\"");
        // Servers are configured only if the adapter file exists; JsonSerializer.Serialize turns
        // the path into a quoted, escaped string value.
        if (adapter is not null && File.Exists(adapter)) {
            Config("mcp_servers.brasarix.command=" + JsonSerializer.Serialize(adapter));
            var appRoot = Path.GetDirectoryName(adapter)!;
            var scripts = Path.Combine(appRoot, "CodexPlugin", "scripts");
            foreach (var server in new[] { ("brasarix_sources", "start-transit-sources-mcp.ps1"), ("brasarix_observatory", "start-observatory-mcp.ps1") }) {
                var log = Path.Combine(scripts, server.Item2);
                // A missing launcher script skips only that server; the others are still
                // configured.
                if (!File.Exists(log)) continue;
                Config($"mcp_servers.{server.Item1}.command=\"powershell.exe\"");
                Config($"mcp_servers.{server.Item1}.args=" + JsonSerializer.Serialize(new[] {
                    "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", log }));
            }
            // Set whenever the adapter exists, whether or not the interpreter file is present.
            start.Environment["BRASARIX_SOURCES_PYTHON"] = Path.Combine(appRoot, "BehaviouralRuntime", "python.exe");
        }
        return start;
    }

    /// <summary>
    /// Sends the initialize request and awaits its reply, then sends the initialized notification
    /// with no id so no reply is expected, then optionally registers the skills folder.
    /// </summary>
    internal async Task InitializeAsync() {
        await CallAsync("initialize", new {
            clientInfo = new { name = "brasarix", title = "BrasaRix", version = "0.1.0" },
            capabilities = new { experimentalApi = true }
        });
        await SendAsync(new { method = "initialized" });
        var skills = Path.Combine(AppContext.BaseDirectory, "CodexPlugin", "skills");
        if (Directory.Exists(skills))
            await CallAsync("skills/extraRoots/set", new { roots = new[] { skills } });
    }

    internal async Task<JsonElement> CallAsync(string method, object? arguments = null) {
        var id = Interlocked.Increment(ref nextId);
        // Asynchronous continuations stop the reader loop from running the caller's code inline,
        // which would stall the reading of later lines.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = completion;
        try {
            // params defaults to an empty object when no arguments are given.
            await SendAsync(new { id, method, @params = arguments ?? new { } }).ConfigureAwait(false);
            // If no reply comes within 45 seconds, this throws TimeoutException; the finally then
            // removes the entry, so a late reply finds nothing and is ignored.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(45)).ConfigureAwait(false);
        } finally {
            pending.TryRemove(id, out _);
        }
    }
    private async Task SendAsync(object message) {
        await writes.WaitAsync().ConfigureAwait(false);
        try {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message)).ConfigureAwait(false);
            await process.StandardInput.FlushAsync().ConfigureAwait(false);
        } finally {
            writes.Release();
        }
    }
    private async Task ReceiveAsync() {
        try {
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line) {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Messages with a method are from the server: with an id they are requests and get
                // an error reply, and without an id they are notifications.
                if (root.TryGetProperty("method", out var methodValue)) {
                    if (root.TryGetProperty("id", out var requestId)) {
                        await SendAsync(new { id = requestId, error = new { code = -32601, message = "This prototype does not grant tool approvals." } }).ConfigureAwait(false);
                    } else if (root.TryGetProperty("params", out var parameters)) {
                        // Cloned because the JsonDocument is disposed at the end of each loop
                        // pass.
                        Notification?.Invoke(methodValue.GetString()!, parameters.Clone());
                    }
                    continue;
                }
                // Replies whose id is not an int, or has no pending entry, are dropped.
                if (root.TryGetProperty("id", out var responseId) && responseId.TryGetInt32(out var id)
                    && pending.TryGetValue(id, out var completion)) {
                    if (root.TryGetProperty("error", out var error))
                        completion.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                    else
                        completion.TrySetResult(root.GetProperty("result").Clone());
                }
            }
        } catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException or JsonException) {
        } finally {
            // However the loop ends, every still-pending call fails with IOException and
            // subscribers receive "disconnected".
            foreach (var completion in pending.Values)
                completion.TrySetException(new IOException("The Codex connection ended."));
            Notification?.Invoke("disconnected", default);
        }
    }

    public void Dispose() {
        // The process can exit between the check and Kill, which then throws
        // InvalidOperationException; that case is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
