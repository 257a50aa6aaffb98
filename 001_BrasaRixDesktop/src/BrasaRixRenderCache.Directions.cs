namespace BrasaRix.Desktop;

internal sealed partial class BrasaRixRenderCache
{
    /// <summary>The travel direction stored with each segment, as SourceDirection reads it from the model.</summary>
    internal static class TravelDirection
    {
        internal const byte Unknown = 0;
        internal const byte OneWay = 1;
        internal const byte Bidirectional = 3;
    }
}
