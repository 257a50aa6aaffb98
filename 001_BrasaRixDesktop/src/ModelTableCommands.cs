/*
 * Serves two native commands against a saved project on disk. "model_table_catalog" returns the
 * store's catalog, and any other command runs a paged table query over one collection. Both paths
 * read the project identity before and after the work. They throw unless the id and revision still
 * equal the caller's expected values, so no reply is built from a project that changed while it
 * was being read. Query rows are reduced to the requested columns through Scalar, and each row
 * gets an element link built from project id, revision, collection and row key. The serialized
 * reply must stay within 1 MiB.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Native contract for saved model collections.</summary>
internal static class ModelTableCommands
{
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
	// The whole command runs inside Task.Run, so identity checks, store reads, validation and
	// serialization all happen off the caller's thread.
	return await Task.Run(async () =>
{
	    var path=MatrixNativeCommands.Required(args,"projectPath");
	    // A relative project path is rejected before any store access happens.
	    if(!Path.IsPathFullyQualified(path)) throw new ArgumentException("projectPath must be absolute.");
	    var id=MatrixNativeCommands.Required(args,"expectedProjectId");
	    var revision=args.GetProperty("expectedRevision").GetInt64();
	    // This is the first of two identity checks; the second one after the work catches a save
	    // that happened during the read.
	    Check(await BrasaRixProjectStore.InspectAsync(path),id,revision);
	    object result;
	    if(command=="model_table_catalog"){
		// For the catalog, the collection is optional and is passed on as null when it is absent.
		var collection=args.TryGetProperty("collection",out var g)?g.GetString():null;
		result=new{ok=true,projectId=id,revision,mode="saved_project",catalog=await BrasaRixProjectStore.ModelTableCatalogAsync(path,collection,revision)};
	    } else {
		var collection=MatrixNativeCommands.Required(args,"collection");
		var columns=args.GetProperty("columns").EnumerateArray().Select(x=>x.GetString()??"").ToArray();
		// Each column must be non-blank, at most 200 characters and free of control characters,
		// with 1 to 32 distinct entries under ordinal comparison. For example, ["id","id"] fails
		// because Distinct yields 1 against a length of 2. A JSON null column becomes "" above and
		// then fails the blank test.
		if(columns.Length is < 1 or > 32 || columns.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>200||x.Any(char.IsControl))|| columns.Distinct(StringComparer.Ordinal).Count()!=columns.Length) throw new ArgumentException("Select 1 to 32 distinct scalar column paths.");
		// The offset is not range-checked here; an offset past the end yields an empty page.
		int start=args.TryGetProperty("offset",out var o)?o.GetInt32():0;
		int limit=args.TryGetProperty("limit",out var l)?l.GetInt32():50;
		if(limit is < 1 or > 200) throw new ArgumentException("limit must be between 1 and 200.");
		var filters=args.TryGetProperty("filters",out var fl)?fl.EnumerateArray().Select(x=>new BrasaRixTableValueFilter(MatrixNativeCommands.Required(x,"column"),MatrixNativeCommands.Required(x,"operator"),x.TryGetProperty("value",out var v)?v.Clone():default)).ToArray():Array.Empty<BrasaRixTableValueFilter>();
		var sort=args.TryGetProperty("sort",out var s)?s:default;
		// Without a sort object the query orders by "index", and "descending" is read only from
		// inside a sort object.
		var sortColumn=sort.ValueKind==JsonValueKind.Object?MatrixNativeCommands.Required(sort,"column"):"index";
		bool descending=sort.ValueKind==JsonValueKind.Object&&sort.TryGetProperty("descending",out var d)&&d.GetBoolean();
		var search=args.TryGetProperty("search",out var se)?se.GetString():null;
		// No column projections are passed to the store; the requested columns are picked out of
		// each returned row by Scalar below.
		var table=await BrasaRixProjectStore.QueryTableAsync(path,new BrasaRixTableQuery(collection,start,limit,search,Array.Empty<BrasaRixTableColumnQuery>(),sortColumn,descending,null,filters),0,revision);
		var data=table.Data;
		// Every returned row must have "index" and "__brasaRixRowKey" properties. The row key,
		// project id and collection are URI-escaped into the element link.
		var rows=data.EnumerateArray().Select(row=>new{index=row.GetProperty("index").GetInt32(),id=row.GetProperty("__brasaRixRowKey").Clone(),elementLink="brasarix://element?project="+Uri.EscapeDataString(id)+"&revision="+revision+"&collection="+Uri.EscapeDataString(collection)+"&id="+Uri.EscapeDataString(row.GetProperty("__brasaRixRowKey").ToString()),values=columns.ToDictionary(c=>c,c=>Scalar(row,c),StringComparer.Ordinal)}).ToArray();
		// nextOffset is set only when the page is non-empty and more filtered records follow. For
		// example, offset 2 with 2 rows and 5 filtered gives 4, while offset 900 with 0 rows gives
		// null.
		result=new{ok=true,projectId=id,revision,mode="saved_project",collection,table.RecordsTotal,table.RecordsFiltered,offset=start,nextOffset=start+rows.Length<table.RecordsFiltered&&rows.Length>0?start+rows.Length:(int?)null,columns,rows};
	    }
	    Check(await BrasaRixProjectStore.InspectAsync(path),id,revision);
	    var element=JsonSerializer.SerializeToElement(result,MatrixNativeCommands.JsonOptions);
	    // The limit is measured in UTF-8 bytes of the raw JSON; 1048576 bytes is 1 MiB.
	    if(Encoding.UTF8.GetByteCount(element.GetRawText())>1048576) throw new InvalidOperationException("Table reply exceeds 1 MiB. Request fewer rows or columns.");
	    return element;
}).ConfigureAwait(false);
    }
    static void Check(BrasaRixProjectIdentity identity,string id,long revision)
    { if(identity.ProjectId!=id||identity.Revision!=revision) throw new InvalidOperationException("The saved project identity or revision changed. Inspect the project and retry."); }
    /// <summary>
    /// A property whose name equals the whole column, dots included, is tried first. Otherwise the
    /// column is split on '.' and walked through nested objects, so "nested.rank" reads
    /// row.nested.rank. The result is null when a segment is missing or a step is not an object. An
    /// object or array at the end throws, so callers must pick a leaf field.
    /// </summary>
    static JsonElement? Scalar(JsonElement row,string column)
    { if(!row.TryGetProperty(column,out var value)){value=row;foreach(var part in column.Split('.')) if(value.ValueKind!=JsonValueKind.Object||!value.TryGetProperty(part,out value)) return null;}
    return value.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? throw new ArgumentException("Column '"+column+"' is not scalar. Select a nested scalar field.") : value.Clone();
    }
}
