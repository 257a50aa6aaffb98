namespace BrasaRix.Runtime;

/// <summary>
/// Marks a process that runs one lab window on its own, without the main window: while the
/// registration is held, <see cref="IsActive"/> is true. Registrations nest; the last one
/// disposed ends the session.
/// </summary>
internal static class StandaloneDesktopSession
{
    private static int registrations;

    internal static bool IsActive => Volatile.Read(ref registrations) > 0;

    internal static IDisposable Register()
    {
        Interlocked.Increment(ref registrations);
        return new Registration();
    }

    private sealed class Registration : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) Interlocked.Decrement(ref registrations);
        }
    }
}
