/*
 * Runs the table commands end to end against a fixture project with 350 links, an empty node list
 * and a one-entry users object. Each check throws a plain Exception on mismatch and prints a
 * summary when all pass. Request adds the fixture's path, id and revision to every argument set, Q
 * sends a table query, and Reject expects an ArgumentException or InvalidOperationException. The
 * checks cover the catalog and the inventory, sorting with nulls, combined search and filters with
 * paging, an empty page, null, boolean and identity lookups, and rejected inputs. They also cover
 * stale or foreign identities, a repeat query after index preparation, and a final check that
 * reads left the revision unchanged.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;
internal static class ModelTableCommandsTests
{
    internal static async Task RunAsync(string root)
    {
	// In the fixture, link i has id "r"+i, name "Alpha%_" on even i and "Beta" on odd i, and leng
	// equal to i except r349, whose leng is null. Flag is true on even i, which is 175 links.
	var model=JsonSerializer.SerializeToElement(new{links=Enumerable.Range(0,350).Select(i=>new{properties=new{id="r"+i,name=i%2==0?"Alpha%_":"Beta",leng=i==349?(double?)null:i,type="road",nested=new{rank=i},flag=i%2==0}}).ToArray(),nodes=new object[0],users=new{Car=new{id="Car"}}});
	var project=await BrasaRixProjectStore.CreateAsync(Path.Combine(root,"tables"),"table-fixture","Table fixture",model);
	// Extra arguments go through a JSON round trip into a dictionary, so the identity fields are
	// added after the extra values and override any of the same name.
	JsonElement Request(object extra)
	{var d=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(JsonSerializer.Serialize(extra))!;d["projectPath"]=JsonSerializer.SerializeToElement(project.ProjectDirectory);d["expectedProjectId"]=JsonSerializer.SerializeToElement(project.ProjectId);d["expectedRevision"]=JsonSerializer.SerializeToElement(project.Revision);return JsonSerializer.SerializeToElement(d);}
	var catalog=await ModelTableCommands.DispatchAsync("model_table_catalog",Request(new{collection="links"}));
	if(!catalog.GetProperty("catalog").GetProperty("tables")[0].GetProperty("columns").EnumerateArray().Any(x=>x.GetProperty("name").GetString()=="leng")) throw new Exception("Missing length field.");
	var inventory=await ModelTableCommands.DispatchAsync("model_table_catalog",Request(new{}));
	// With no collection, the inventory is expected to list 20 tables.
	if(inventory.GetProperty("catalog").GetProperty("tables").GetArrayLength()!=20) throw new Exception("Incomplete collection inventory.");
	async Task<JsonElement> Q(object extra)=>await ModelTableCommands.DispatchAsync("model_table_query",Request(extra));
	async Task Reject(object input){try{await Q(input);}catch(Exception e) when(e is ArgumentException or InvalidOperationException){return;}throw new Exception("Invalid request was accepted.");}
	var first=await Q(new{collection="links",columns=new[]{"id","leng","nested.rank"},limit=1,sort=new{column="leng",descending=true}});
	// The descending sort on leng must put r348 first, because r349's null leng sorts last.
	if(first.GetProperty("rows")[0].GetProperty("values").GetProperty("id").GetString()!="r348"||first.GetProperty("recordsTotal").GetInt32()!=350) throw new Exception("Sort must cover the entire collection, with nulls last.");
	if(first.GetProperty("rows")[0].GetProperty("elementLink").GetString()!="brasarix://element?project="+Uri.EscapeDataString(project.ProjectId)+"&revision="+project.Revision+"&collection=links&id=r348") throw new Exception("Element link lost its project, revision or stable row identity.");
	var filtered=await Q(new{collection="links",columns=new[]{"id","leng"},search="Alpha",filters=new object[]{new{column="leng",@operator="gte",value=340},new{column="name",@operator="contains",value="%_"}},sort=new{column="leng",descending=false},offset=2,limit=2});
	// Even indices with leng of at least 340 are 340, 342, 344, 346 and 348, so 5 records pass.
	// Ascending from offset 2, the page starts at r344, and 2+2=4 is below 5, so nextOffset is 4.
	if(filtered.GetProperty("recordsFiltered").GetInt32()!=5||filtered.GetProperty("rows")[0].GetProperty("values").GetProperty("id").GetString()!="r344"||filtered.GetProperty("nextOffset").GetInt32()!=4) throw new Exception("Combined filters and paging failed.");
	var empty=await Q(new{collection="links",columns=new[]{"id"},offset=900,limit=1});
	// The totals stay at 350 even when the offset lies beyond every row.
	if(empty.GetProperty("recordsFiltered").GetInt32()!=350||empty.GetProperty("rows").GetArrayLength()!=0||empty.GetProperty("nextOffset").ValueKind!=JsonValueKind.Null) throw new Exception("Empty-page totals failed.");
	var nulls=await Q(new{collection="links",columns=new[]{"id"},filters=new[]{new{column="leng",@operator="is_null"}}});
	if(nulls.GetProperty("recordsFiltered").GetInt32()!=1) throw new Exception("Null filter failed.");
	// The value must be matched as a literal name, so no row matches.
	var quote=await Q(new{collection="links",columns=new[]{"id"},filters=new[]{new{column="name",@operator="eq",value="x' OR 1=1--"}}});
	if(quote.GetProperty("recordsFiltered").GetInt32()!=0) throw new Exception("Filter escaping failed.");
	var boolean=await Q(new{collection="links",columns=new[]{"id"},filters=new[]{new{column="flag",@operator="eq",value=true}}});
	if(boolean.GetProperty("recordsFiltered").GetInt32()!=175) throw new Exception("Boolean filter failed.");
	// "id:r11" must match r11 alone, not r110 to r119.
	var search=await Q(new{collection="links",columns=new[]{"id"},search="id:r11"});
	if(search.GetProperty("recordsFiltered").GetInt32()!=1) throw new Exception("Exact identity failed.");
	var users=await Q(new{collection="users",columns=new[]{"id","name"}});
	if(users.GetProperty("recordsTotal").GetInt32()!=1) throw new Exception("Object collection failed.");
	await Reject(new{collection="links",columns=new[]{"id"},limit=201});
	await Reject(new{collection="links; DROP TABLE links",columns=new[]{"id"}});
	await Reject(new{collection="links",columns=new[]{"nested"}});
	// A string value for gt on the numeric leng column is expected to be refused.
	await Reject(new{collection="links",columns=new[]{"id"},filters=new[]{new{column="leng",@operator="gt",value="3"}}});
	var wrong=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(Request(new{collection="links",columns=new[]{"id"}}))!;
	wrong["expectedRevision"]=JsonSerializer.SerializeToElement(project.Revision+1);
	// A revision one ahead of the saved one must fail the identity check with
	// InvalidOperationException.
	try{await ModelTableCommands.DispatchAsync("model_table_query",JsonSerializer.SerializeToElement(wrong));throw new Exception("Stale revision accepted.");}catch(InvalidOperationException){}
	wrong["expectedRevision"]=JsonSerializer.SerializeToElement(project.Revision);
	wrong["expectedProjectId"]=JsonSerializer.SerializeToElement("wrong-project");
	try{await ModelTableCommands.DispatchAsync("model_table_query",JsonSerializer.SerializeToElement(wrong));throw new Exception("Wrong identity accepted.");}catch(InvalidOperationException){}
	// The combined search and filter are repeated after index preparation, so the indexed path
	// must give the same 5 results.
	await BrasaRixProjectStore.PrepareTableIndexesAsync(project.ProjectDirectory);
	var indexed=await Q(new{collection="links",columns=new[]{"id","leng"},search="Alpha",filters=new[]{new{column="leng",@operator="gte",value=340}}});
	if(indexed.GetProperty("recordsFiltered").GetInt32()!=5) throw new Exception("Indexed global search ignored numeric filter.");
	if((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision!=project.Revision) throw new Exception("Read operation changed revision.");
	Console.WriteLine("Model table contract: 18 checks passed.");
    }
}
