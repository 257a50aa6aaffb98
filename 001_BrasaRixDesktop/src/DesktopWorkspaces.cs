using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// The workspaces (studio and lab windows) the main window has opened, each under a stable
/// session id. Actions go through the callbacks the window registered; a close is only a request
/// until the window's Closed event marks the session closed.
/// </summary>
internal sealed class DesktopWorkspaces
{
    internal sealed record Controller(Action Activate, Action Detach, Action Dock, Func<Task<bool>> RequestClose);

    private sealed class Session(string id, string kind, string title, string? projectPath, Controller controller)
    {
        internal string Id { get; } = id;
        internal string Kind { get; } = kind;
        internal string Title { get; } = title;
        internal string? ProjectPath { get; } = projectPath;
        internal Controller Controller { get; } = controller;
        internal bool CloseRequested { get; set; }
        internal bool Closed { get; set; }
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);

    internal string Register(string kind, string title, string? projectPath, Controller controller)
    {
        var id = Guid.NewGuid().ToString("N");
        lock (gate) sessions[id] = new Session(id, kind, title, projectPath, controller);
        return id;
    }

    /// <summary>Called from the window's Closed event, the only proof of closure.</summary>
    internal void MarkClosed(string id)
    {
        lock (gate) if (sessions.TryGetValue(id, out var session)) session.Closed = true;
    }

    internal JsonElement Catalog(IEnumerable<string> routes)
    {
        lock (gate)
            return JsonSerializer.SerializeToElement(new
            {
                ok = true,
                workspaces = sessions.Values.Where(session => !session.Closed).Select(session => new
                {
                    sessionId = session.Id, kind = session.Kind, title = session.Title, projectPath = session.ProjectPath,
                    closeRequested = session.CloseRequested
                }).ToArray(),
                routes = routes.Order(StringComparer.Ordinal).ToArray(),
                actions = new[] { "activate", "detach", "dock", "close" },
                closePolicy = "A close is a request that the workspace may refuse; only workspace_close_status reporting closed confirms it.",
            });
    }

    internal JsonElement Act(string id, string action)
    {
        var session = Find(id);
        if (session.Closed) throw new InvalidOperationException("The workspace is already closed.");
        switch (action)
        {
            case "activate": session.Controller.Activate(); break;
            case "detach": session.Controller.Detach(); break;
            case "dock": session.Controller.Dock(); break;
            case "close":
                lock (gate) session.CloseRequested = true;
                // The request is answered at once; the workspace's own close checks decide later.
                _ = session.Controller.RequestClose();
                break;
            default: throw new InvalidDataException("Unknown workspace action: " + action);
        }
        return JsonSerializer.SerializeToElement(new { ok = true, sessionId = id, action, closed = session.Closed });
    }

    /// <summary>Asks each open workspace's close checks in turn; false as soon as one refuses.</summary>
    internal async Task<bool> RequestCloseAllAsync()
    {
        Session[] open;
        lock (gate) open = sessions.Values.Where(session => !session.Closed).ToArray();
        foreach (var session in open)
            if (!await session.Controller.RequestClose()) return false;
        return true;
    }

    internal JsonElement CloseStatus(string id)
    {
        var session = Find(id);
        lock (gate)
            return JsonSerializer.SerializeToElement(new { ok = true, sessionId = id, closeRequested = session.CloseRequested, closed = session.Closed });
    }

    private Session Find(string id)
    {
        lock (gate)
            return sessions.TryGetValue(id, out var session) ? session : throw new InvalidDataException("Unknown workspace session: " + id);
    }
}
