namespace BrasaRix.Desktop;

internal sealed partial class BrasaRixRenderCache
{
    /// <summary>
    /// The travel direction stored with each segment, as SourceDirection reads it from the model: a
    /// link without flags is drawn once along its vertex order (0; SourceDirection's flagged 1 adds
    /// arrow glyphs), a bidirectional one in both orders (3).
    /// </summary>
    internal static class TravelDirection
    {
        internal const byte OneWay = 0;
        internal const byte Bidirectional = 3;
    }
}
