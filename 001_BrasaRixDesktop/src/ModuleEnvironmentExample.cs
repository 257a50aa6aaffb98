/*
 * Builds the optional environmental example inside a project folder with an external Python
 * runtime. It first resolves the interpreter. It then writes the recipe's model to
 * example-model.json, and for the "externalities" module it also exports a source folder. Next it
 * runs the recipe script with the runtime, project root, id, revision and module, waiting at most
 * 180 seconds. The last line of the script's standard output must be JSON with ok set to true.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Prepares the optional runtime-backed environmental example.</summary>
internal static class ModuleEnvironmentExample
{
    /// <summary>
    /// The "model" property is cloned so it stays valid after the parsed document is disposed.
    /// </summary>
    internal static JsonElement Model(){using var document=JsonDocument.Parse(File.ReadAllText(ModuleExamples.Recipe("environment-demo.json")));return document.RootElement.GetProperty("model").Clone();}

    /// <summary>
    /// Python is taken from BRASARIX_TERRAIN_PYTHON, then the bundled python.exe, then
    /// pythonPath in runtime.json.
    /// </summary>
    internal static async Task PrepareAsync(string root,string module)
    {
	var project=await BrasaRixProjectStore.InspectAsync(root);
	var runtime=Path.Combine(AppContext.BaseDirectory,"TerrainRuntime");
	var python=Environment.GetEnvironmentVariable("BRASARIX_TERRAIN_PYTHON")??Path.Combine(runtime,"python","python.exe");
	// The path from runtime.json is used only when the earlier candidate file does not exist.
	if(!File.Exists(python)&&File.Exists(Path.Combine(runtime,"runtime.json"))){using var manifest=JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(runtime,"runtime.json")));python=manifest.RootElement.GetProperty("pythonPath").GetString();}
	if(!File.Exists(python)) throw new InvalidOperationException("L’esempio richiede il runtime ambientale opzionale, non ancora configurato.");
	var model=Path.Combine(root,"example-model.json"); await File.WriteAllTextAsync(model,Model().GetRawText());
	if(module=="externalities"){var source=Path.Combine(root,"example-environment-source"); Directory.CreateDirectory(source); await BrasaRixProjectStore.ExportExternalitiesSourceAsync(project,source);}
	// The revision is formatted with the invariant culture, so the script receives the same digits
	// on every locale.
	var a=new ProcessStartInfo(python){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true}; foreach(var arg in new[]{"-B",ModuleExamples.Recipe("environment-example.py"),runtime,root,project.ProjectId,project.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),module}) a.ArgumentList.Add(arg);
	// Both redirected streams start draining before the wait begins, so a full output pipe cannot
	// stall the child process.
	using var process=Process.Start(a)??throw new IOException("Cannot start example preparation."); var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
	// On timeout, Kill(true) ends the child's whole process tree before the error is raised.
	try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(180));}catch(TimeoutException){process.Kill(true);throw new TimeoutException("Preparazione dell’esempio scaduta; nessun progetto utente modificato.");}
	var stdout=await output; var stderr=await error; if(process.ExitCode!=0) throw new InvalidDataException("Preparazione ambientale non completata: "+stderr);
	// Only the final stdout line is parsed, so the script may print progress lines before its JSON
	// result.
	using var last=JsonDocument.Parse(stdout.Trim().Split('\n')[^1]); if(!last.RootElement.GetProperty("ok").GetBoolean()) throw new InvalidDataException("Environmental example was not completed.");
    }
}
