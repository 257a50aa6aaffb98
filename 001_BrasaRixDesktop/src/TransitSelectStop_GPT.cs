/*
 * Asks the external simulation worker for the results at one stop of a simple-deterministic
 * assignment. ReadAsync copies the needed parts of the assignment report into a temporary JSON
 * file and runs the worker with the input path, that file and the stop id. It returns the worker's
 * parsed output marked available, or an object with available false when the worker is missing or
 * the method does not fit.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransitSelectStop_GPT
{
    internal static async Task<JsonObject> ReadAsync(string input,JsonElement report,JsonObject args)
    {
        // Ids that are missing, empty or longer than 1024 characters are rejected before any
        // process starts.
        string stopId=args["stopId"]?.GetValue<string>()is{Length:>0 and<=1024}id?id:throw new InvalidDataException("Check the simulation parameters.");
        string worker=TransitSimulationService_GPT.Worker_GPT();if(!File.Exists(worker)||!report.TryGetProperty("assignmentMethod",out var method)||method.GetString()!="simple-deterministic")return new JsonObject{["available"]=false};
        string temp=Path.Combine(Path.GetTempPath(),"brasarix-select-stop-"+Guid.NewGuid().ToString("N")+".json");
        // The temporary file is deleted on every path, including failures and timeouts.
        try
        {
            // Only the listed report fields and the link flows are copied, and skims are written
            // only when the report has no details entry.
            await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){using var writer=new Utf8JsonWriter(output);writer.WriteStartObject();foreach(string key in new[]{"inputSha256","assignmentMethod","graph","scheduleNumerics","details"})if(report.TryGetProperty(key,out var v)){writer.WritePropertyName(key);v.WriteTo(writer);}
                    writer.WriteStartObject("result");writer.WritePropertyName("linkFlows");var result=report.GetProperty("result");result.GetProperty("linkFlows").WriteTo(writer);if(!report.TryGetProperty("details",out _)){writer.WritePropertyName("skims");result.GetProperty("skims").WriteTo(writer);}writer.WriteEndObject();writer.WriteEndObject();await writer.FlushAsync();}
            var psi=new ProcessStartInfo(worker){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8};
            foreach(string value in new[]{"--select-stop",input,temp,stopId})psi.ArgumentList.Add(value);
            using var process=Process.Start(psi)??throw new IOException("The simulation returned no usable results.");
            // Both output streams are read concurrently while waiting, so a full pipe cannot stall
            // the worker before it exits.
            var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(4));
            // On the four-minute timeout the whole process tree is killed and awaited before the
            // cancellation is rethrown.
            try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);await process.WaitForExitAsync();throw;}
            // Any non-zero exit code counts as failure, even if the worker wrote output.
            await stderr;if(process.ExitCode!=0)throw new InvalidDataException("The simulation returned no usable results.");var parsed=JsonNode.Parse(await stdout)!.AsObject();parsed["available"]=true;return parsed;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
