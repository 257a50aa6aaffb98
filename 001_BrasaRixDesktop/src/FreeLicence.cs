namespace BrasaRix.Desktop;

/// <summary>
/// What the page is told about the licence: local work is free, collaboration needs sign-in.
/// </summary>
internal static class FreeLicence
{
    internal static readonly object PublicStatus = new
    {
        licence = "free",
        localWork = true,
        collaborationRequiresSignIn = true,
    };
}
