/*
 * Routes each command to the drainage service if it claims it, otherwise to the hydraulic service,
 * so commands claimed by both go to drainage.
 */
using System; using System.Text.Json; using System.Threading.Tasks;
namespace BrasaRix.Desktop;
internal static class HydraulicStudioWorkflow { internal static bool Handles(string command)=>HydraulicService.Handles(command)||DrainageService.Handles(command); internal static Task<JsonElement>DispatchAsync(string path,string command,JsonElement args)=>DrainageService.Handles(command)?DrainageService.DispatchAsync(path,command,args):HydraulicService.DispatchAsync(path,command,args); }
