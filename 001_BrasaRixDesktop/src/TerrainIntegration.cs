/*
 * Serves JSON commands read line by line from standard input, routing each to the externalities or
 * terrain dispatcher and writing one JSON reply line for each input line.
 */
namespace BrasaRix.Desktop;

internal static class TerrainIntegration
{
    internal static async Task RunAsync()
    {
        while (await Console.In.ReadLineAsync() is {} line)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(line);
                var command = doc.RootElement.GetProperty("command").GetString();
                var args = doc.RootElement.GetProperty("arguments");
                var result = ExternalitiesService.Handles(command)
                    ? await ExternalitiesService.DispatchAsync(command, args)
                    : await TerrainService.DispatchAsync(command, args);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ok = true, result }));
            }
            catch (Exception error)
            {
                // Parse errors, missing properties and dispatcher failures all become an ok=false
                // reply, so a bad line does not end the loop.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = error.Message }));
            }
        }
    }
}
