/*
 * Builds a reproducible example project in root. It saves the example tariff study, the within-day
 * study and the curb scenario under one shared Id. It then starts an "evaluate" job and polls it
 * until the job completes, fails or runs for more than 60 seconds. Finally it writes EXAMPLE.json,
 * which records the study hash, the job id and the claim the example supports.
 */
using System.Text.Json; using ParkingDesign_GPT;
namespace BrasaRix.Desktop;
/// <summary>Exact reproducible central-or-periphery tariff comparison.</summary>
internal static class ParkingLabExample
{
 internal static async Task<string> CreateAsync(string root)
 {
  // A fresh Id is drawn on every call, so repeated creations never share an Id.
  var study=ParkingDesign_GPT.ParkingDesign_GPT.Example_GPT() with{Id=Guid.NewGuid().ToString("N"),Name="ESEMPIO · Sosta centrale e periferica"};
  var store=new ModuleProjectStore(root,Path.Combine(root,"example-modules.json"));await store.CreateAsync(root,"parking_design",study.Name,false);
  // All three saves reuse study.Id, which ties the day and curb data to the same study.
  ParkingLabService.Save(root,study,null);ParkingDayService.Save(root,ParkingDesign_GPT.WithinDay_GPT.Example_GPT() with{Id=study.Id,Name="ESEMPIO · Occupazione e ricerca nella giornata"},null);ParkingCityService.Save(root,ParkingDesign_GPT.CurbExample_GPT.Create_GPT() with{Id=study.Id},null);
  var started=await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="evaluate",moduleProjectPath=root,study}));var id=started.GetProperty("jobId").GetString()!;
  var until=DateTime.UtcNow.AddSeconds(60);var done=false;
  // Polls every 40 ms through the same dispatcher that started the job.
  do{await Task.Delay(40);var r=await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="job",moduleProjectPath=root,jobId=id}));var state=r.GetProperty("state").GetString();
   // A completed job that did not converge still counts as a failure.
   if(state=="completed"){if(!r.GetProperty("result").GetProperty("converged").GetBoolean())throw new InvalidOperationException("Example equilibrium did not converge.");done=true;break;}
   // Any state other than "running" or "completed" aborts, and the message includes the whole job
   // response.
   if(state!="running")throw new InvalidOperationException("Example failed: "+r.ToString());}
  while(DateTime.UtcNow<=until);
  // Cancels the job before throwing, so the timed-out calculation does not keep running.
  if(!done){await ParkingLabService.DispatchAsync(ParkingLabService.Json(new{operation="cancel",moduleProjectPath=root,jobId=id}));throw new TimeoutException("Example calculation timed out.");}
  await File.WriteAllTextAsync(Path.Combine(root,"EXAMPLE.json"),JsonSerializer.Serialize(new{Kind="parking",SchemaVersion=1,study.Id,study.Evidence,Algorithm="parking-capacitated-fw-v1_GPT",Hash=ParkingLabService.Hash(study),Job=id,Claim="Compare tariffs 0;2;4 at Central. Morning stays are two hours; afternoon stays are one hour. Capacity is occupied spaces, not arrivals. All inputs are synthetic."},ParkingLabService.JsonOptions));return root;}
}
