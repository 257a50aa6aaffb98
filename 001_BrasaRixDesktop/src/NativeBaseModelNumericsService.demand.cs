using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class NativeBaseModelNumericsService
{
}
