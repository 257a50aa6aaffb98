/*
 * Runs an end-to-end scenario against a scratch project: it creates a three-zone project, stages a
 * matrix run with a demand layer and a skim layer, appends origin blocks, publishes them, and then
 * reads windows, pairs, margins and peak demand back. Each step either must succeed and pass a
 * Check, or must throw one of the exception types that Reject accepts. The steps depend on their
 * order. The published run, the margin cache table and the project revision are shared state, and
 * each later step expects the state the earlier ones left. Local helpers open project.sqlite
 * directly, so the checks can count, hash or alter tables without going through MatrixStore.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Repository checks for large matrix persistence.</summary>
internal static class MatrixStoreTests
{
    /// <summary>
    /// Throws InvalidOperationException with the failing check's message on the first unmet
    /// expectation. It finishes by running the other matrix suites against the same parent
    /// directory.
    /// </summary>
    internal static async Task RunAsync(string parent)
    {
        MatrixRowCodecTests.Run();
        await MatrixTupleAppendTests.RunAsync(parent);
        // A fresh GUID-suffixed directory keeps every run of this suite away from earlier
        // fixtures.
        var path = Path.Combine(Path.GetFullPath(parent), "matrix-store-" + Guid.NewGuid().ToString("N"));
        using var model=JsonDocument.Parse(
            """
            {"zones":[
              {"properties":{"id":"a","name":"Alpha"}},
              {"properties":{"id":"b","name":"Beta"}},
              {"properties":{"id":"c","name":"Gamma"}}]}
            """);
        // The project's stored revision is the value the matrix runs below must match.
        var project=await BrasaRixProjectStore.CreateAsync(path,"matrix-test","Matrix test",
            model.RootElement);
        var zones=model.RootElement.GetProperty("zones");
        using var layers=JsonDocument.Parse(
            """
            [{"id":"demand","unit":"people/day","expectedTotal":7},
             {"id":"time","kind":"skim","unit":"minutes","implicitStatus":"missing"}]
            """);
        // A project that has never staged a run must already report an empty catalog.
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==0,
            "Old projects have an empty matrix catalog.");
        // A run can only be begun against the project's current revision, so one higher must be
        // refused.
        await Reject(()=>MatrixStore.BeginAsync(path,project.Revision+1,zones,layers.RootElement));
        var run=await MatrixStore.BeginAsync(path,project.Revision,zones,layers.RootElement);
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==0,"Staging must be invisible.");
        // Completing before any rows were appended must fail.
        await Reject(()=>MatrixStore.CompleteAsync(path,run));
        // Demand cells are 3 at (0,1) and 4 at (1,0), so the layer total is 7. Destination -1 rows
        // act as the per-origin completion markers.
        await Append("""
          [
          {"layerId":"demand","origin":0,"destination":1,"value":3},
          {"layerId":"demand","origin":0,"destination":2,"status":"unavailable"},
          {"layerId":"demand","origin":0,"destination":-1,"status":"complete"},
          {"layerId":"demand","origin":1,"destination":0,"value":4},
          {"layerId":"demand","origin":1,"destination":-1,"status":"complete"},
          {"layerId":"demand","origin":2,"destination":-1,"status":"complete"}]
          """);
        // Origin 0 was already marked complete in the previous append, so another cell for it is
        // expected to be refused.
        await Reject(()=>Append("[{\"layerId\":\"demand\",\"origin\":0,\"destination\":0,\"value\":1}]"));
        // Origin 3 is outside the three zones. The same (0,0) cell is appended again successfully
        // just below, so nothing from this rejected batch may have been kept.
        await Reject(()=>Append("""
          [{"layerId":"time","origin":0,"destination":0,"value":2},
          {"layerId":"time","origin":3,"destination":0,"value":4}]
          """));
        await Append("""
          [
          {"layerId":"time","origin":0,"destination":0,"value":2},
          {"layerId":"time","origin":0,"destination":1,"status":"missing"},
          {"layerId":"time","origin":0,"destination":2,"status":"unavailable"},
          {"layerId":"time","origin":0,"destination":-1,"status":"complete"},
          {"layerId":"time","origin":1,"destination":-1,"status":"complete"},
          {"layerId":"time","origin":2,"destination":-1,"status":"complete"}]
          """);
        using var wrong=JsonDocument.Parse(
            "{\"layers\":[{\"id\":\"demand\",\"expectedTotal\":7},{\"id\":\"time\",\"expectedTotal\":8}]}");
        // The report claims 8 for time, while time holds only 2.
        await Reject(()=>MatrixStore.CompleteAsync(path,run,wrong.RootElement));
        // The rejected completion must leave no margin rows, even for the demand layer that
        // matched.
        Check(Scalar("SELECT COUNT(*) FROM ms_matrix_margins")=="0",
            "Failed publication rolls back earlier layers' cached margins.");
        using var wrongCoverage=JsonDocument.Parse("{\"matrix_totals\":{\"demand\":7}}");
        // This report omits the time layer's total, so it is refused.
        await Reject(()=>MatrixStore.CompleteAsync(path,run,wrongCoverage.RootElement));
        using var report=JsonDocument.Parse(
            "{\"matrix_totals\":{\"demand\":7,\"time\":2},\"assumption\":\"synthetic fixture\"}");
        var result=await MatrixStore.CompleteAsync(path,run,report.RootElement);
        // Six rows is one block per origin for each of the two layers (3 × 2), and the legacy cell
        // table stays empty.
        Check(result.StorageVersion==2 && Scalar("SELECT COUNT(*) FROM ms_matrix_cells")=="0" &&
            Scalar("SELECT COUNT(*) FROM ms_matrix_rows")=="6",
            "New runs use origin blocks without duplicate cell records.");
        // Stored demand cells are (0,1), (0,2) unavailable and (1,0). That gives 3, including the
        // status-only cell.
        Check(result.Layers[0].Total==7 && result.Layers[0].StoredCells==3,
            "Conservation and stored cell counts.");
        var hourlyCells=new List<(int Origin,int Destination,double Flow)>();
        var hourlyAssignment=await PeakAssignmentDemand.StreamAsync(path,run,["demand"],
            new(0.2,1.25,2),(origin,destination,flow)=>hourlyCells.Add((origin,destination,flow)));
        // The expected 0.56 equals 7 × 0.2 ÷ (1.25 × 2). Only the two positive pairs reach the
        // callback, and the unavailable (0,2) pair is counted separately.
        Check(hourlyAssignment.Zones==3 && hourlyAssignment.PositivePairs==2 &&
            Math.Abs(hourlyAssignment.DailyPersonTrips-7)<1e-10 &&
            Math.Abs(hourlyAssignment.HourlyVehicleRate-.56)<1e-10 &&
            hourlyAssignment.UnavailablePairs==1 && hourlyCells.Count==2 &&
            Math.Abs(hourlyCells.Sum(cell=>cell.Flow)-.56)<1e-10,
            "Daily person trips convert to the selected peak's hourly vehicle rate without expanding zero cells.");
        // The skim layer is expected to be refused as assignment input.
        await Reject(()=>PeakAssignmentDemand.StreamAsync(path,run,["time"],
            new(0.2,1.25,2),(_,_,_)=>{}));
        // A first argument of 1.1 is expected to be refused.
        await Reject(()=>PeakAssignmentDemand.StreamAsync(path,run,["demand"],
            new(1.1,1.25,2),(_,_,_)=>{}));
        Check(await MatrixStore.ValidateAxesAsync(path,run,zones),"Axis fingerprint matches.");
        using var reversed=JsonDocument.Parse("[{\"id\":\"b\"},{\"id\":\"a\"},{\"id\":\"c\"}]");
        // The fingerprint depends on zone order, not only on the set of ids.
        Check(!await MatrixStore.ValidateAxesAsync(path,run,reversed.RootElement),
            "Reordered axes must not match.");
        var window=await MatrixStore.WindowAsync(path,run,"demand",0,3,0,3);
        // Cells are row-major, so index 0 is (0,0), which was never written and reads as zero.
        // Index 2 is (0,2), which was stored as unavailable and has no value.
        Check(window.Cells.Count==9 && window.Cells[0].Status=="zero" && window.Cells[0].Value==0,
            "Implicit zero.");
        Check(window.Cells[2].Status=="unavailable" && window.Cells[2].Value==null,
            "Unavailable differs from zero.");
        Check(window.RowMargins.Sum(m=>m.Total)==7 && window.ColumnMargins.Sum(m=>m.Total)==7 &&
            window.Total==7,"Margins conserve totals.");
        var skim=await MatrixStore.WindowAsync(path,run,"time",0,3,0,3);
        // The time layer's implicit status is missing. Rows 1 and 2 contribute 6 missing cells and
        // (0,1) one more, giving 7. Cells[3] is (1,0).
        Check(skim.MissingCells==7 && skim.UnavailableCells==1 && skim.Cells[3].Status=="missing",
            "Sparse missingness is retained.");
        // 12 = 2 layers × 3 zones × 2 axes.
        Check(Scalar("SELECT COUNT(*) FROM ms_matrix_margins")=="12","Complete caches both axes for every layer.");
        var offTile=await MatrixStore.WindowAsync(path,run,"demand",0,1,1,1);
        // The one-cell tile (0,1) still reports origin 0's full row (3, plus one unavailable) and
        // destination 1's full column (3).
        Check(offTile.Cells.Count==1 && offTile.RowMargins[0].Total==3 && offTile.RowMargins[0].Unavailable==1 &&
            offTile.ColumnMargins[0].Total==3,"Cached margins include off-tile cells and statuses.");
        // The hash of all row payloads is taken before the cache is tampered with, so later steps
        // can prove the cell data never changed.
        var cellsBefore=Signature();
        // With one cached margin row missing, the reads must fall back to computing from cells and
        // still give identical windows.
        Scalar("DELETE FROM ms_matrix_margins WHERE axis='destination' AND ordinal=1");
        AssertSame(window,await MatrixStore.WindowAsync(path,run,"demand",0,3,0,3));
        AssertSame(skim,await MatrixStore.WindowAsync(path,run,"time",0,3,0,3));
        // Dropping the whole cache table exercises the same fallback with no cache at all.
        Scalar("DROP TABLE ms_matrix_margins");
        AssertSame(window,await MatrixStore.WindowAsync(path,run,"demand",0,3,0,3));
        AssertSame(skim,await MatrixStore.WindowAsync(path,run,"time",0,3,0,3));
        Check(Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name='ms_matrix_margins'")=="0",
            "Fallback reads never create a cache table.");
        // Preparing margins rebuilds the dropped cache without touching the cell payloads or
        // bumping the revision.
        await MatrixStore.PrepareMarginsAsync(path,run);
        AssertSame(window,await MatrixStore.WindowAsync(path,run,"demand",0,3,0,3));
        AssertSame(skim,await MatrixStore.WindowAsync(path,run,"time",0,3,0,3));
        Check(cellsBefore==Signature() && (await BrasaRixProjectStore.InspectAsync(path)).Revision==
            project.Revision,"Backfill changes neither cells nor project revision.");
        // The same preparation, sent through the native command dispatcher, must leave exactly the
        // same 12 rows.
        await MatrixNativeCommands.DispatchAsync("matrix_prepare_margins",
            JsonSerializer.SerializeToElement(new{projectPath=path,runId=run}));
        Check(Scalar("SELECT COUNT(*) FROM ms_matrix_margins")=="12","Cache preparation is idempotent.");
        var filtered=await MatrixStore.WindowAsync(path,run,"demand",0,3,0,3,"Beta");
        // A name filter narrows the window to zone b, but its ordinal stays 1, its position in the
        // full axis.
        Check(filtered.FilteredZoneCount==1 && filtered.Rows[0].Ordinal==1 && filtered.Columns[0].Id=="b",
            "Search preserves original ordinals.");
        // A window of 129 origins exceeds the accepted size.
        await Reject(()=>MatrixStore.WindowAsync(path,run,"demand",0,129,0,3));
        // Sorting by "value" is refused, while "origin" is accepted.
        await Reject(()=>MatrixStore.PairsAsync(path,run,"demand",0,2,null,"value",false));
        var pairs=await MatrixStore.PairsAsync(path,run,"demand",0,2,null,"origin",true);
        // Three stored demand pairs exist and the page holds 2. With the final argument true, the
        // value-4 pair from origin 1 comes first.
        Check(pairs.RecordsTotal==3 && pairs.Rows.Count==2 && pairs.Rows[0].Value==4,
            "Bounded pair ordering.");
        // Repeating the same query must return the same pair ids in the same order.
        var reordered=await MatrixStore.PairsAsync(path,run,"demand",0,2,null,"origin",true);
        Check(pairs.Rows.Select(p=>p.Id).SequenceEqual(reordered.Rows.Select(p=>p.Id)),
            "Stable pair IDs.");
        await MatrixStore.AbortAsync(path,run);
        // Abort on an already published run leaves it in the catalog.
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==1,"Abort cannot remove a published run.");
        var staged=await MatrixStore.BeginAsync(path,project.Revision,zones,layers.RootElement);
        var other=await MatrixStore.BeginAsync(path,project.Revision,zones,layers.RootElement);
        // Margins can only be prepared for a published run. The run named other is still staged.
        await Reject(()=>MatrixStore.PrepareMarginsAsync(path,other));
        await MatrixStore.AbortAsync(path,staged);
        // Once aborted, a staged run cannot be completed.
        await Reject(()=>MatrixStore.CompleteAsync(path,staged));
        using var cancelled=new CancellationTokenSource();
        cancelled.Cancel();
        // An already cancelled token must stop begin and append before they do anything.
        await Reject(()=>MatrixStore.BeginAsync(path,project.Revision,zones,layers.RootElement,cancelled.Token));
        await Reject(()=>MatrixStore.AppendAsync(path,other,
            JsonSerializer.SerializeToElement(Array.Empty<object>()),cancelled.Token));
        // Cancelling a rebuild of an existing cache must keep the 12 rows it had.
        await Reject(()=>MatrixStore.PrepareMarginsAsync(path,run,cancelled.Token));
        Check(Scalar("SELECT COUNT(*) FROM ms_matrix_margins")=="12",
            "Cancelled cache preparation retains the prior cache.");
        // A revision change must not stop safe auxiliary derived-state backfill.
        var sqlite=new SqliteConnectionStringBuilder
        {
            DataSource=Path.Combine(path,"project.sqlite"),Pooling=false
        };
        // The revision is bumped behind MatrixStore's back to simulate a newer project state.
        using(var database=new SqliteConnection(sqlite.ToString()))
        {
            await database.OpenAsync();
            await using var command=database.CreateCommand();
            command.CommandText="UPDATE project_state SET revision=revision+1";
            await command.ExecuteNonQueryAsync();
        }
        // The run named other was begun at the old revision, so it can no longer be published.
        await Reject(()=>MatrixStore.CompleteAsync(path,other));
        await MatrixStore.AbortAsync(path,other);
        // Published matrices remain readable after the project revision advances.
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==1,
            "Published historical matrices remain readable after new source revisions.");
        // Margin backfill for the older published run is still allowed after the revision moved
        // on.
        await MatrixStore.PrepareMarginsAsync(path,run);
        Check((await BrasaRixProjectStore.InspectAsync(path)).Revision==project.Revision+1 &&
            Signature()==cellsBefore,"Historical source revision does not prevent safe auxiliary backfill.");
        var wideZones=JsonSerializer.SerializeToElement(
            Enumerable.Range(0,300).Select(i=>new{id=$"z{i}"}));
        var oneColumn=JsonSerializer.SerializeToElement(new[]{new{id="wide"}});
        // The 300 zones and the single layer are large enough for the cancellation timers below to
        // fire mid-operation. The revision must be the bumped one.
        var cancellableRun=await MatrixStore.BeginAsync(path,project.Revision+1,wideZones,oneColumn);
        var manyRows=JsonSerializer.SerializeToElement(
            Enumerable.Range(0,50000).Select(i=>new{layerId="wide",origin=i/300,destination=i%300,value=1.0}));
        using(var duringAppend=new CancellationTokenSource())
        {
            duringAppend.CancelAfter(10);
            // Cancelling 10 ms in is expected to interrupt the append.
            await Reject(()=>MatrixStore.AppendAsync(path,cancellableRun,manyRows,duringAppend.Token));
        }
        using(var database=new SqliteConnection(sqlite.ToString()))
        {
            await database.OpenAsync();
            await using var command=database.CreateCommand();
            command.CommandText="SELECT COUNT(*) FROM ms_matrix_rows WHERE run_id=$run";
            command.Parameters.AddWithValue("$run",cancellableRun);
            // No block from the cancelled append may remain, not even origins that were fully
            // sent.
            Check(Convert.ToInt64(await command.ExecuteScalarAsync())==0,
                "Cancelled append rolls back the complete block.");
        }
        // Origins 0 to 99 each get 300 cells of 1.0. All 300 origins are then marked complete, so
        // origins 100 to 299 are complete but empty.
        var cancellableRows=Enumerable.Range(0,30000).Select(i=>(object)new{
            layerId="wide",origin=i/300,destination=i%300,value=1.0})
            .Concat(Enumerable.Range(0,300).Select(i=>(object)new{
            layerId="wide",origin=i,destination=-1,status="complete"}));
        await MatrixStore.AppendAsync(path,cancellableRun,
            JsonSerializer.SerializeToElement(cancellableRows));
        // The 3 ms timer may or may not beat completion, so both outcomes are accepted.
        bool completionCancelled=false;
        using(var duringComplete=new CancellationTokenSource())
        {
            duringComplete.CancelAfter(3);
            try{await MatrixStore.CompleteAsync(path,cancellableRun,null,duringComplete.Token);}
            catch(OperationCanceledException){completionCancelled=true;}
        }
        // Success adds 300 × 2 = 600 margin rows to the earlier 12, making 612. A cancelled
        // completion must add none.
        Check((await MatrixStore.CatalogAsync(path)).Runs.Count==(completionCancelled?1:2) &&
            Scalar("SELECT COUNT(*) FROM ms_matrix_margins")==(completionCancelled?"12":"612"),
            "Cancellation racing fast completion leaves either the full publication or no publication, never partial margins.");
        // Publishing without a token ensures the later steps always have a published wide run.
        if(completionCancelled)await MatrixStore.CompleteAsync(path,cancellableRun);
        var fullSignature=Signature();
        using(var duringBackfill=new CancellationTokenSource())
        {
            duringBackfill.CancelAfter(3);
            // The timer may or may not interrupt the backfill. Either way, the check below must
            // see the full cache.
            try{await MatrixStore.PrepareMarginsAsync(path,cancellableRun,duringBackfill.Token);}
            catch(OperationCanceledException){}
        }
        Check(Scalar("SELECT COUNT(*) FROM ms_matrix_margins")=="612" && fullSignature==Signature(),
            "Cancelled backfill restores all prior cache rows and preserves original cells.");
        var columnWindow=await MatrixStore.WindowAsync(path,cancellableRun,"wide",0,1,299,1);
        // Column 299 receives one 1.0 from each of origins 0 to 99, so its total is 100, although
        // the tile holds only origin 0.
        Check(columnWindow.ColumnMargins[0].Total==100,"A cached column includes all off-tile origins.");
        await MatrixStore.AbortAsync(path,cancellableRun);

        var switchLayer=JsonSerializer.SerializeToElement(new[]{new{id="switch"}});
        // Two staged runs in this project and one in another project receive interleaved appends,
        // switching between them on each call.
        var switchA=await MatrixStore.BeginAsync(path,project.Revision+1,zones,switchLayer);
        var switchB=await MatrixStore.BeginAsync(path,project.Revision+1,zones,switchLayer);
        var firstBlock=JsonSerializer.SerializeToElement(new[]{new{layerId="switch",origin=0,destination=0,value=2.0}});
        var secondBlock=JsonSerializer.SerializeToElement(new[]{new{layerId="switch",origin=0,destination=1,value=3.0}});
        await MatrixStore.AppendAsync(path,switchA,firstBlock);
        await MatrixStore.AppendAsync(path,switchB,firstBlock);
        await MatrixStore.AppendAsync(path,switchA,secondBlock);
        var otherProject=await BrasaRixProjectStore.CreateAsync(path+"-other",
            "other-matrix-test","Other matrix project",model.RootElement);
        var switchC=await MatrixStore.BeginAsync(otherProject.ProjectDirectory,otherProject.Revision,zones,switchLayer);
        await MatrixStore.AppendAsync(otherProject.ProjectDirectory,switchC,firstBlock);
        await MatrixStore.AppendAsync(path,switchB,secondBlock);
        // Each of switchA and switchB holds 2 + 3 = 5, giving 10. switchC's block is in the other
        // project's database and is not counted.
        Check(SumLayer("switch")==10,"Switching run/project leases preserves every acknowledged block.");
        await MatrixStore.AbortAsync(path,switchA);
        await MatrixStore.AbortAsync(path,switchB);
        await MatrixStore.AbortAsync(otherProject.ProjectDirectory,switchC);

        // The check recomputes the block count as WorkingBytes divided by a fixed per-block size,
        // clamped to 1..10000. The writer cache is an eighth of available memory, with a floor of
        // 1024.
        var budget=MatrixStore.Plan(path,10000,16);
        Check(budget.OriginBlockCount>=1 && budget.OriginBlockCount<=10000 &&
            budget.EstimatedDiskBytes>512L*1024*1024,"Memory budget limits blocks, not model size.");
        Check(budget.OriginBlockCount==Math.Clamp(budget.WorkingBytes/3840000L,1,10000) &&
            budget.SqliteWriterCacheBytes==Math.Max(1024,budget.AvailableMemoryBytes/8) &&
            budget.CombinedWorkingBytes==budget.WorkingBytes+budget.SqliteWriterCacheBytes,
            "Block and writer cache allowances follow host RAM without a zone cap.");

        var absent=Path.Combine(parent,"missing-matrix-"+Guid.NewGuid().ToString("N"));
        // A catalog read on a path that does not exist must fail rather than create storage.
        await Reject(()=>MatrixStore.CatalogAsync(absent));
        Check(!Directory.Exists(absent) && !File.Exists(absent),"Reading never creates a database.");
        Console.WriteLine("Matrix store checks passed. Fixture: "+path);
        await MatrixStoreRowsTests.RunAsync(parent);
        await MatrixDemandProjectTests.RunAsync(parent);
        await MatrixRowEnvelopeStoreTests.RunAsync(parent);
        // This always appends to the first staged run captured above.
        async Task Append(string json)
        {
            using var rows=JsonDocument.Parse(json);await MatrixStore.AppendAsync(path,run,rows.RootElement);
        }
        // It opens a new unpooled connection for each call, so no handle is left open between
        // steps. It also runs the DELETE and DROP statements, and null results become "".
        string Scalar(string sql)
        {
            var sqlite=new SqliteConnectionStringBuilder
            {
                DataSource=Path.Combine(path,"project.sqlite"),Pooling=false
            };
            using var database=new SqliteConnection(sqlite.ToString());database.Open();
            using var command=database.CreateCommand();command.CommandText=sql;
            return Convert.ToString(command.ExecuteScalar(),CultureInfo.InvariantCulture)??"";
        }
        // Ordering by run, layer and origin makes the SHA-256 over all payloads deterministic, so
        // any change to a stored block changes the hex string.
        string Signature()
        {
            var sqlite=new SqliteConnectionStringBuilder
            {
                DataSource=Path.Combine(path,"project.sqlite"),Pooling=false
            };
            using var database=new SqliteConnection(sqlite.ToString());database.Open();
            using var command=database.CreateCommand();
            command.CommandText="SELECT payload FROM ms_matrix_rows ORDER BY run_id,layer_id,origin";
            using var reader=command.ExecuteReader();using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while(reader.Read())hash.AppendData((byte[])reader.GetValue(0));
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        // It decodes every stored block of the layer across all runs in this project. Cells
        // without a value add zero.
        double SumLayer(string layer)
        {
            var sqlite=new SqliteConnectionStringBuilder
            {
                DataSource=Path.Combine(path,"project.sqlite"),Pooling=false
            };
            using var database=new SqliteConnection(sqlite.ToString());database.Open();
            using var command=database.CreateCommand();
            command.CommandText="SELECT payload FROM ms_matrix_rows WHERE layer_id=$layer";
            command.Parameters.AddWithValue("$layer",layer);
            using var reader=command.ExecuteReader();double total=0;
            while(reader.Read())
            {
                var payload=(byte[])reader.GetValue(0);var info=MatrixRowCodec.Validate(payload,3);
                for(int destination=0;destination<info.Columns;destination++)
                    total+=MatrixRowCodec.ReadCell(payload,destination).Value??0;
            }
            return total;
        }
    }
    static void Check(bool passed,string message){if(!passed)throw new InvalidOperationException(message);}
    /// <summary>
    /// Only the listed exception types count as the expected refusal. Any other exception
    /// propagates, and success is itself a failure.
    /// </summary>
    static async Task Reject(Func<Task> action)
    {
        try{await action();}
        catch(Exception exception) when(exception is InvalidOperationException or InvalidDataException or
            ArgumentException or OperationCanceledException or SqliteException or IOException or NotSupportedException)
        {
            return;
        }
        throw new InvalidOperationException("The invalid operation was accepted.");
    }
    /// <summary>
    /// Both windows are serialized to JSON and compared structurally, so every field of the cached
    /// and fallback results must match.
    /// </summary>
    internal static void AssertSame(MatrixStoreWindow before,MatrixStoreWindow after)
    {
        Check(JsonElement.DeepEquals(JsonSerializer.SerializeToElement(before),
            JsonSerializer.SerializeToElement(after)),"Cached and fallback matrix windows must be identical.");
    }
}
