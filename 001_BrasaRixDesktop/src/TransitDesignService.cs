/*
 * Routes transit design commands: the two calendar commands go to CalendarTransitService, and
 * every other command goes to BrasaRixProjectStore.TransitDesignAsync. A line-based loop exposes
 * the same dispatch over standard input and output.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class TransitDesignService
{
    /// <summary>
    /// DispatchAsync does not consult this list, so an unlisted command still reaches the project
    /// store.
    /// </summary>
    internal static bool Handles(string command) => command is "transit_design_road_view" or "transit_design_road_path" or "transit_design_catalog" or "transit_design_search" or "transit_design_import_route" or "transit_design_validate" or "transit_design_save" or "transit_design_load" or "transit_design_drawing_source" or "transit_design_accept_drawing" or "transit_design_calendar_times" or "transit_design_calendar_catalog";
    internal static Task<JsonElement> DispatchAsync(string command,JsonElement args) => command is "transit_design_calendar_catalog" or "transit_design_calendar_times" ? BrasaRix.TransitOperations.CalendarTransitService.DispatchAsync(command,args) : BrasaRixProjectStore.TransitDesignAsync(command,args);

    internal static async Task IntegrationAsync()
    {
        string? line;
        while((line=Console.ReadLine())!=null)
        {
            // Each input line is one JSON object with command and arguments. The reply is one
            // line, either {ok,data} or {ok:false,error}. Any failure, including malformed JSON,
            // is reported instead of ending the loop, which stops only at end of input.
            try{using var request=JsonDocument.Parse(line);var data=await DispatchAsync(request.RootElement.GetProperty("command").GetString()!,request.RootElement.GetProperty("arguments"));Console.WriteLine(TransitDesignModel.Json(new{ok=true,data}).GetRawText());}
            catch(Exception exception){Console.WriteLine(TransitDesignModel.Json(new{ok=false,error=exception.Message}).GetRawText());}
        }
    }
}
