/*
 * Runs the EPA SWMM solver on a user-supplied INP file or on a one-catchment model generated from
 * runoff assumptions, then returns the text report with a manifest. Inputs are checked for size
 * and format and for sections that point at external files before any process starts. Runs are
 * serialized by a gate, so each run gets its own folder. Each run is killed if it takes more than
 * two minutes or its binary output grows past 256 MiB. Once the report confirms completion, the
 * manifest is written last, so a folder without manifest.json marks an incomplete run.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using BrasaRix.Calendar;
namespace BrasaRix.Desktop;
// EPA SWMM 5.2.4 runs as an unmodified console solver from SwmmRuntime through runswmm.
// Users choose a SWMM INP file or a rainfall-runoff input generated from their assumptions.
// BrasaRix reads the text report only after exit and archives the manifest and report.
// Civil exposure is not used here.
internal static class DrainageService {
    /// <summary>
    /// Lets one SWMM run at a time proceed within this process; it is released in the finally block
    /// even when the run throws.
    /// </summary>
    static readonly SemaphoreSlim Gate=new(1,1);
    /// <summary>
    /// FloodScenarioService also uses this to route drainage commands here.
    /// </summary>
    internal static bool Handles(string command)=>command is "drainage_catalog" or "drainage_run" or "drainage_runoff" or "drainage_read";
    /// <summary>
    /// The project is resolved before any command is handled, so every command fails early for an
    /// unknown project.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string path,string command,JsonElement args){var p=await CivilScenarioStore.Project(path,args);
        if(command=="drainage_catalog")return CivilScenarioStore.Json(new{drainage=CivilScenarioStore.List(p,"drainage")});
        // The report is read straight from the run folder alongside the stored manifest.
        if(command=="drainage_read"){var id=CivilScenarioStore.Text(args,"runId",120);var m=CivilScenarioStore.Read(p,"drainage",id);return CivilScenarioStore.Json(new{manifest=m,report=await File.ReadAllTextAsync(Path.Combine(CivilScenarioStore.Folder(path,"drainage",id),"report.rpt"))});}
        if(command is not("drainage_run" or "drainage_runoff")) throw new InvalidDataException("Unknown drainage operation.");
        // The name is checked before the source is read, so a bad name fails without touching the
        // disk.
        var name=CivilScenarioStore.Text(args,"name",120);byte[] bytes;string sourceName;
        // A runoff request builds its INP text in memory; otherwise the chosen file's length is
        // checked before it is read, so a large file is never loaded.
        if(command=="drainage_runoff"){bytes=Encoding.UTF8.GetBytes(RunoffInput(args));sourceName="rainfall-runoff.inp";}
        else{var source=Path.GetFullPath(CivilScenarioStore.Text(args,"sourcePath",4096));if(new FileInfo(source).Length>10*1024*1024)throw new InvalidDataException("SWMM input exceeds 10 MiB.");bytes=await File.ReadAllBytesAsync(source);sourceName=Path.GetFileName(source);}
        // The 10 MiB limit is checked again on the bytes, which also covers generated runoff text.
        // A file must contain an [OPTIONS] header to count as a standalone INP.
        var text=Encoding.UTF8.GetString(bytes);if(bytes.Length>10*1024*1024||!text.Contains("[OPTIONS]",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Select a standalone SWMM INP file.");
        // Case-insensitive: rejects any line that has the word FILE before a ';' comment, such as
        // a gauge pointing at an external data file, and rejects the FILES, TEMPERATURE and
        // EVAPORATION section headers. A line beginning "; FILE" is ignored.
        if(Regex.IsMatch(text,@"(?im)^\s*[^;\r\n]*\bFILE\b|^\s*\[(FILES|TEMPERATURE|EVAPORATION)\]\s*$"))throw new InvalidDataException("Use embedded time series; external files and climate sections are not supported in this first standalone adapter.");
        // Checked before the gate is taken, so a missing runtime does not block other runs.
        var exe=Path.Combine(AppContext.BaseDirectory,"SwmmRuntime","runswmm.exe");if(!File.Exists(exe))throw new FileNotFoundException("The EPA SWMM runtime is missing from this installation.");
        // Every run gets a fresh GUID folder, and the input is written there byte for byte.
        await Gate.WaitAsync();try{var id=Guid.NewGuid().ToString("N");var folder=CivilScenarioStore.Folder(path,"drainage",id);Directory.CreateDirectory(folder);var inputPath=Path.Combine(folder,"source.inp");await File.WriteAllBytesAsync(inputPath,bytes);
        if(command=="drainage_runoff")CalendarFiles.Write(Path.Combine(folder,"assumptions.json"),args);
        // The solver receives the input, report and binary output paths as three separate
        // arguments, and the working directory is the run folder.
        var reportPath=Path.Combine(folder,"report.rpt");var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var a in new[]{inputPath,reportPath,Path.Combine(folder,"result.out")})info.ArgumentList.Add(a);
        // Both pipes are drained at once so the solver cannot block on a full buffer. Their
        // contents are awaited but not used.
        using var process=Process.Start(info)??throw new IOException("Cannot start EPA SWMM.");var stdout=process.StandardOutput.ReadToEndAsync();var stderr=process.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Every 250 ms the size of result.out is polled while the solver runs, and the process
        // tree is killed past 256 MiB. A final check covers a file that grew between polls. When
        // the timeout fires, the delay or the wait throws OperationCanceledException, which
        // becomes a TimeoutException after the kill.
        try{var wait=process.WaitForExitAsync(timeout.Token);while(!wait.IsCompleted){var outFile=new FileInfo(Path.Combine(folder,"result.out"));if(outFile.Exists&&outFile.Length>256L*1024*1024){if(!process.HasExited)process.Kill(true);await process.WaitForExitAsync();throw new InvalidDataException("SWMM binary output exceeds the 256 MiB pilot limit. Reduce the model or reporting frequency.");}await Task.WhenAny(wait,Task.Delay(250,timeout.Token));}await wait;var finishedOut=new FileInfo(Path.Combine(folder,"result.out"));if(finishedOut.Length>256L*1024*1024)throw new InvalidDataException("SWMM binary output exceeds the 256 MiB pilot limit.");}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);await process.WaitForExitAsync();throw new TimeoutException("SWMM exceeded two minutes.");}
        // A report over 2 MiB is refused. A nonzero exit code or a line like "ERROR 200" counts as
        // failure, and the message includes the first 1600 report characters.
        await stdout;await stderr;if(!File.Exists(reportPath)||new FileInfo(reportPath).Length>2*1024*1024)throw new InvalidDataException("Missing or oversized SWMM report.");var report=await File.ReadAllTextAsync(reportPath);if(process.ExitCode!=0||Regex.IsMatch(report,@"\bERROR\s+\d{3}\b"))throw new InvalidDataException("SWMM did not complete successfully. "+report[..Math.Min(report.Length,1600)]);
        // Warnings are matched case-sensitively. At most 100 trimmed lines are kept.
        if(!report.Contains("Analysis ended on",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("SWMM report does not confirm completion.");var warnings=report.Split('\n').Where(line=>Regex.IsMatch(line,@"\bWARNING\b")).Take(100).Select(line=>line.Trim()).ToArray();
        // The hash covers the exact input bytes, including generated runoff text. The project is
        // resolved again just before the manifest is written, so if that fails the folder has no
        // manifest.
        var manifest=CivilScenarioStore.Json(new{runId=id,name,projectId=p.ProjectId,revision=p.Revision,createdAt=DateTimeOffset.UtcNow.ToString("O"),engine="EPA SWMM 5.2.4",sourceFileName=sourceName,sha256=Convert.ToHexStringLower(SHA256.HashData(bytes)),rainfallRunoff=command=="drainage_runoff",warnings,civilSafetyUsed=false});await CivilScenarioStore.Project(path,args);CalendarFiles.Write(Path.Combine(folder,"manifest.json"),manifest);return CivilScenarioStore.Json(new{manifest,report});}
        finally{Gate.Release();}
    }
    /// <summary>
    /// Builds a model with a single catchment that drains to a free outfall, driven by an intensity
    /// time series that starts on 01/01/2000.
    /// </summary>
    internal static string RunoffInput(JsonElement a){
        // A missing key throws from GetProperty. Bounds are inclusive, and NaN and infinities are
        // refused.
        double Number(string key,double min,double max){var v=a.GetProperty(key).GetDouble();if(!double.IsFinite(v)||v<min||v>max)throw new InvalidDataException("Invalid "+key);return v;}
        // Uses G17 with the invariant culture, so values round-trip and always use '.' as the
        // decimal separator.
        string N(double v)=>v.ToString("G17",CultureInfo.InvariantCulture);
        var area=Number("areaHa",.001,10000);var impervious=Number("imperviousPercent",0,100);var width=Number("widthM",.1,100000);var slope=Number("slopePercent",.001,100);var inf=Number("infiltrationMmHour",0,1000);var rough=Number("roughness",.001,1);var store=Number("storageMm",0,100);
        // Both checks cap the series at 2880 minutes. For example, a 5-minute step allows at most
        // 576 records.
        var p=a.GetProperty("rainfall");var rows=p.EnumerateArray().ToArray();if(rows.Length<1||rows.Length>2880)throw new InvalidDataException("Use 1–2880 rainfall records.");int step=a.GetProperty("intervalMinutes").GetInt32();if(step<1||step>60||rows.Length*step>2880)throw new InvalidDataException("Use at most two days of rainfall with a 1–60 minute interval.");
        // Record i is stamped at i×step minutes. With a 15-minute step, record 3 falls at
        // 01/01/2000 00:45.
        var r=new StringBuilder();var d0=new DateTime(2000,1,1);for(int i=0;i<rows.Length;i++){double v=rows[i].GetDouble();if(!double.IsFinite(v)||v<0||v>1000)throw new InvalidDataException("Rainfall intensity must be 0–1000 mm/h.");r.AppendLine("Rain "+d0.AddMinutes(i*step).ToString("MM/dd/yyyy HH:mm",CultureInfo.InvariantCulture)+" "+N(v));}
        // A closing zero stops the rain after the last interval, and the simulation runs six more
        // hours. For example, 96 records at 15 minutes end the rain at 01/02/2000 00:00 and the
        // simulation at 06:00.
        r.AppendLine("Rain "+d0.AddMinutes(rows.Length*step).ToString("MM/dd/yyyy HH:mm",CultureInfo.InvariantCulture)+" 0");var end=d0.AddMinutes(rows.Length*step+360);
        // The gauge interval is written as H:MM, for example 5→"0:05" and 60→"1:00". Roughness and
        // depression storage are used for both the impervious and pervious subareas, with all
        // runoff routed to the outlet. Horton maximum and minimum rates are equal with zero decay,
        // so infiltration stays constant.
        return $"[TITLE]\nMoving Studio exploratory rainfall-runoff. User assumptions; no road water depths.\n[OPTIONS]\nFLOW_UNITS CMS\nINFILTRATION HORTON\nFLOW_ROUTING KINWAVE\nSTART_DATE 01/01/2000\nSTART_TIME 00:00:00\nREPORT_START_DATE 01/01/2000\nREPORT_START_TIME 00:00:00\nEND_DATE {end.ToString("MM/dd/yyyy",CultureInfo.InvariantCulture)}\nEND_TIME {end.ToString("HH:mm:ss",CultureInfo.InvariantCulture)}\nWET_STEP 00:01:00\nDRY_STEP 00:01:00\nROUTING_STEP 00:00:10\nREPORT_STEP 00:05:00\n[RAINGAGES]\nG INTENSITY {step/60}:{step%60:00} 1 TIMESERIES Rain\n[SUBCATCHMENTS]\nCatchment G Outlet {N(area)} {N(impervious)} {N(width)} {N(slope)} 0\n[SUBAREAS]\nCatchment {N(rough)} {N(rough)} {N(store)} {N(store)} 0 OUTLET 100\n[INFILTRATION]\nCatchment {N(inf)} {N(inf)} 0 7 0\n[OUTFALLS]\nOutlet 0 FREE NO\n[TIMESERIES]\n{r}\n[REPORT]\nSUBCATCHMENTS ALL\nNODES ALL\nLINKS ALL";
    }
}
