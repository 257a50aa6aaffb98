/*
 * Acceptance checks for the activity-demand pipeline, plus a helper that renders its window to a
 * PNG. RunAsync builds a project in a fresh folder and points a prepared input's provenance at it.
 * It runs the demand model with the given Python executable and compares the published matrices
 * with the model's own report totals. It then imports the saved result and feeds in cases that
 * must be refused: a stale revision, foreign provenance, cancellation, tampered rows and a moved
 * project revision. Check and Reject share one counter, which is printed in the final summary.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
internal static class ActivityDemandTests
{
    /// <summary>
    /// Incremented by both Check and Reject, so the printed count includes passed rejections.
    /// </summary>
    static int checks;
    internal static void RenderWindow(string output)
    {
        _ = new Application();
        var window = new ActivityDemandWindow(@"D:\BrasaRixData\Progetto dimostrativo", () => { });
        var root=(FrameworkElement)window.Content;
        // The window is never shown, so layout is forced at the bitmap size before rendering.
        root.Measure(new(960,820));root.Arrange(new(0,0,960,820));root.UpdateLayout();
        var bitmap=new RenderTargetBitmap(960,820,96,96,PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=File.Create(output);encoder.Save(stream);
    }
    internal static async Task RunAsync(string folder, string python, string preparedInput)
    {
        // A GUID suffix keeps each run in its own project folder.
        var root = Path.Combine(
            Path.GetFullPath(folder),
            "abm-native-" + Guid.NewGuid().ToString("N"));
        var input = JsonNode.Parse(await File.ReadAllTextAsync(preparedInput))!;
        // Ordinal sorting fixes the zone order for the schema and for the matrix windows read
        // later.
        var ids = input["zones"]!.AsArray().Select(z => z!["id"]!.GetValue<string>()).Order(StringComparer.Ordinal).ToArray();
        var schema = ActivityDemandService.Json(new{nodes=Array.Empty<object>(),links=Array.Empty<object>(),
            zones=ids.Select(id=>(object)new{type="Feature",properties=new{id},geometry=new{type="Point",coordinates=new double[]{13,45}}}).ToArray()});
        var project = await BrasaRixProjectStore.CreateAsync(
            root, "abm-native-fixture", "ABM native acceptance", schema);
        var path = Path.Combine(root, "input.json");
        // Provenance must name this project and revision, otherwise the run is refused, as later
        // shown.
        input["supply_provenance"]!["project_id"] = project.ProjectId;
        input["supply_provenance"]!["revision"] = project.Revision;
        await File.WriteAllTextAsync(path, input.ToJsonString());
        // Kept to prove the service does not rewrite the scenario file.
        var before = await File.ReadAllTextAsync(path);
        var run = await ActivityDemandService.RunAsync(root,path,null,default,null,python);
        var report=run.Report!.Value.GetProperty("activityDemand");
        var expected=report.GetProperty("export").GetProperty("selected_person_trips").GetDouble();
        Check(run.Layers.Sum(l=>l.Total)==expected,"published conservation");
        Check(run.Layers.Where(l=>l.Id.StartsWith("abm:car:")).All(l=>l.Unit=="vehicle_trips"),"car units");
        Check(run.Layers.Where(l=>!l.Id.StartsWith("abm:car:")).All(l=>l.Unit=="person_trips"),"person units");
        double diagonal=0;
        foreach(var layer in run.Layers)
        {
            // Reads the full ids.Length by ids.Length block so every diagonal cell is seen; null
            // cells count as zero.
            var window=await MatrixStore.WindowAsync(root,run.RunId,layer.Id,0,ids.Length,0,ids.Length);
            diagonal+=window.Cells.Where(c=>c.Origin==c.Destination).Sum(c=>c.Value??0);
        }
        Check(diagonal==report.GetProperty("export").GetProperty("intrazonal_trips_by_mode").EnumerateObject().Sum(p=>p.Value.GetDouble()),"intrazonal conservation");
        Check((await BrasaRixProjectStore.InspectAsync(root)).Revision==project.Revision,"source unchanged");
        Check(await File.ReadAllTextAsync(path)==before,"scenario unchanged");
        var artifacts=Path.Combine(root,report.GetProperty("artifacts").GetString()!);
        var doc=Path.Combine(artifacts,"demand/input_snapshot.json");
        var end=Path.Combine(artifacts,"demand/result.json");
        // Feeds the run's own snapshot and result back as an existing result; totals must match
        // the first run.
        var imported=await ActivityDemandService.RunAsync(root,doc,end,default,null,python);
        Check(imported.Layers.Sum(l=>l.Total)==expected,"existing result import");
        // ABM layers are expected to be refused by peak assignment streaming.
        await Reject(()=>PeakAssignmentDemand.StreamAsync(root,run.RunId,[run.Layers[0].Id],new(.1,1.2,1),(_,_,_)=>{}));
        // Bumping the revision past the project's makes the provenance stale.
        input["supply_provenance"]!["revision"]=project.Revision+1;
        await File.WriteAllTextAsync(path,input.ToJsonString());
        await Reject(()=>ActivityDemandService.RunAsync(root,path,null,default,null,python));
        // The unmodified prepared input still carries its original provenance, which does not
        // match this project.
        await Reject(()=>ActivityDemandService.RunAsync(root,preparedInput,null,default,null,python));
        using var cancelled=new CancellationTokenSource();cancelled.Cancel();
        await Reject(()=>ActivityDemandService.RunAsync(root,path,null,cancelled.Token,null,python));
        var publication=Path.Combine(artifacts,"publication.json");
        using(JsonDocument payload=JsonDocument.Parse(await File.ReadAllTextAsync(publication)))
        {
            var corrupt=JsonNode.Parse(payload.RootElement.GetRawText())!;
            // Inflating one row's volume breaks conservation against the report.
            corrupt["rows"]![0]!["volume"]=99999;
            await Reject(()=>ActivityDemandService.PublishAsync(root,project.ProjectId,
                project.Revision,ids,ActivityDemandService.Json(corrupt),"unused"));
            // Advances the stored revision directly, so an untouched payload at the old revision
            // is stale.
            using(var connection=BrasaRixProjectStore.OpenConnection(
                project.DatabasePath,SqliteOpenMode.ReadWrite))
            {
                connection.Open();
                using var command=connection.CreateCommand();
                command.CommandText="UPDATE project_state SET revision=revision+1";
                command.ExecuteNonQuery();
            }
            await Reject(()=>ActivityDemandService.PublishAsync(root,project.ProjectId,
                project.Revision,ids,payload.RootElement,"unused"));
            // Only the first run and the import exist; none of the refused attempts added a run.
            Check((await MatrixStore.CatalogAsync(root)).Runs.Count==2,"failures publish no matrices");
            Console.WriteLine(ActivityDemandService.Json(new{ok=true,checks,folder=root,
                total=expected,layers=run.Layers.Count,diagonal}).GetRawText());
        }
    }
    static void Check(bool condition,string message)
    {
        checks++;
        if(!condition)throw new Exception(message);
    }
    /// <summary>
    /// Passes only when the action throws; completing normally is itself a failure.
    /// </summary>
    static async Task Reject(Func<Task>action)
    {
        try{await action();}
        catch(Exception exception) when(exception is InvalidDataException or InvalidOperationException or OperationCanceledException){checks++;return;}
        throw new Exception("Invalid ABM publication accepted");
    }
}
