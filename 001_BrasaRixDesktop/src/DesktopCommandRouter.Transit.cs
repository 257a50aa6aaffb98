/*
 * Routes calendar commands to CalendarService on the request's project, and transit-design
 * commands to TransitDesignService.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>calendar_*: CalendarService on the named project; transit_design_*: TransitDesignService.</summary>
    static partial void RouteTransit(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // projectPath is read only once CalendarService claims the command, so transit-design
        // requests need none; the calendar check runs first.
        if (CalendarService.Handles(command)) routed = CalendarService.DispatchAsync(DesktopProjects.Required(arguments, "projectPath"), command, arguments);
        else if (TransitDesignService.Handles(command)) routed = TransitDesignService.DispatchAsync(command, arguments);
    }
}
