/*
 * Converts hourly demand rates into vehicle counts per clock bin. The constructor builds a uniform
 * hours-per-bin array, clipped at the smaller of endSeconds and periodSeconds. For each listed
 * demand component it also builds a factor array from the component's profile integral. Static
 * terminal rates are then summed per node into origin arrays. Visit, Origin and Factor read these
 * arrays by bin index, and fall back to the uniform hours when no components exist.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
/// <summary>Computes demand attributed or produced by included demand components.</summary>
internal sealed class DemandComponentReleases {
 private readonly Dictionary<string,double[]> factors=new(StringComparer.Ordinal);
 private readonly Dictionary<string,double[]> origins=new(StringComparer.Ordinal);
 private readonly JsonObject plan; private readonly double[] uniform;
 internal DemandComponentReleases(JsonObject plan,double[] clock){this.plan=plan;double end=Math.Min(plan["endSeconds"]!.GetValue<double>(),plan["periodSeconds"]!.GetValue<double>());
 // Hours of each bin that fall before the end. With clock [0,1800,3600] and end 2700 this gives
 // [0.5, 0.25]; bins entirely past the end give 0.
 uniform=Enumerable.Range(0,clock.Length-1).Select(k=>Math.Max(0.0,Math.Min(clock[k+1],end)-clock[k])/3600.0).ToArray();
 if(plan["demandComponents"] is not JsonArray comps)return;
 // Every profile is validated before any integral is taken.
 foreach(var c in comps)ModelDemand.ValidateProfile(c!["profile"]!.AsObject());
 foreach(var c in comps){string id=c!["id"]!.ToString();factors[id]=Enumerable.Range(0,uniform.Length).Select(k=>uniform[k]==0?0:ProfileIntegral(plan,id,clock[k],Math.Min(clock[k+1],end))/3600.0).ToArray();}
 // Runs after the factors exist so each selected id can be checked against them; an empty
 // selection is rejected.
 if(plan["componentIds"] is JsonArray ids&&(ids.Count==0||ids.Any(c=>!factors.ContainsKey(c!.ToString()))))throw new InvalidDataException("Invalid selected demand components.");
 if(plan["componentStaticRouting"] is not JsonArray static_)return;
 foreach(var s in static_){string id=s!["componentId"]!.ToString();if(!factors.TryGetValue(id,out var f))throw new InvalidDataException("Unknown terminal demand component.");
  // Each node's origin count per bin is the sum of rate times component factor over all static
  // rows naming that node.
  foreach(var r in s["staticTerminalRates"]!.AsArray()){string n=r!["node"]!.ToString();double v=Rate(r,"originVehiclesPerHour");if(!origins.TryGetValue(n,out var a))origins[n]=a=new double[uniform.Length];for(int k=0;k<a.Length;k++)a[k]+=v*f[k];}}
 }
 internal double Visit(JsonNode visit,int bin){string? id=visit["componentId"]?.ToString();if(id is null&&factors.Count>0)throw new InvalidDataException("A demand visit is missing its component.");if(id is not null&&!factors.ContainsKey(id))throw new InvalidDataException("Unknown saved demand component.");return Rate(visit,"vehiclesPerHour")*(id is null?uniform[bin]:factors[id][bin]);}
 /// <summary>
 /// Once components exist, a node with no static rates yields 0 rather than its legacy rate.
 /// </summary>
 internal double Origin(string node,double legacyRate,int bin){if(factors.Count==0)return legacyRate*uniform[bin];if(plan["componentStaticRouting"] is not JsonArray)throw new InvalidDataException("Component terminal rates are required for profile-aware DNL.");return origins.TryGetValue(node,out var a)?a[bin]:0;}
 internal double Factor(string componentId,int bin)=>factors.TryGetValue(componentId,out var f)?f[bin]:throw new InvalidDataException("Unknown routing demand component.");
 private static double Rate(JsonNode row,string name){double r=row[name]!.GetValue<double>();if(!double.IsFinite(r)||r<0)throw new InvalidDataException("Invalid saved hourly demand rate.");return r;}
 private static double ProfileIntegral(JsonObject plan,string id,double from,double to){if(plan["demandComponents"] is not JsonArray comps||comps.SingleOrDefault(c=>c!["id"]!.ToString()==id) is not JsonNode component)throw new InvalidDataException("Unknown saved demand component.");
 // Components left out of componentIds contribute nothing. Bin times are shifted by
 // startTimeSeconds before the profile is integrated.
 if(plan["componentIds"] is JsonArray ids&&!ids.Any(c=>c!.ToString()==id))return 0;double start=JsonSerializer.Deserialize<double>(plan["startTimeSeconds"]!.ToJsonString(), (JsonSerializerOptions?)null); return ModelDemand.Integral(component["profile"]!.AsObject(),start+from,start+to);}
}
