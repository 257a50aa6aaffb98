namespace BrasaRix.Desktop;
internal static partial class BrasaRixProjectStore
{
}
