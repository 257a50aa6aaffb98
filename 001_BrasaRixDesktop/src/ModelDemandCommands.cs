using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop
{
/// <summary>Dispatches published Demand-user and Demand-TPro collection documents.</summary>
internal static class ModelDemandCommands
{
	internal static bool Handles(string command) =>
		command is "demand_model_read" or "demand_model_save" or "demand_matrix_prepare" or "demand_matrix_edit" or "demand_matrix_window";

	internal static Task<JsonElement> DispatchAsync(string command, JsonElement args) =>
		Task.Run(() => DispatchCoreAsync(command, args));

	private static async Task<JsonElement> DispatchCoreAsync(string command, JsonElement args)
	{
		// Every command starts the same way: it needs a non-blank projectPath and
		// expectedProjectId and an integer expectedRevision, and it loads a snapshot at that
		// revision before branching, so read, save, publish and window all work from the state the
		// caller last saw.
		var project = Required(args, "projectPath");
		var identity = Required(args, "expectedProjectId");
		var revision = args.GetProperty("expectedRevision").GetInt64();
		var snapshot = await ModelDemand.LoadAsync(project, revision);
		// A different project identifier at the same path means the caller's edits belong to
		// another project, so the command stops before anything is written or read further.
		if (snapshot.ProjectId != identity)
			throw new InvalidOperationException("The Demand project changed. Reload it before editing.");
		switch (command)
		{
			case "demand_model_read": return Response(snapshot);
			case "demand_model_save":
				// Both collections are parsed into mutable JsonObject trees, because the loop
				// below writes monetary_vot into each user before the whole tree is serialised;
				// the caller's "profiles" argument is stored under the "tpros" key.
				var users = Object(args, "users"); var tpros = Object(args, "profiles");
				// Only profiles that differ from the snapshot copy are validated, so a save that
				// changes one profile does not recheck every other one.
				foreach (var (id, node) in tpros) if (!JsonNode.DeepEquals(node, snapshot.Profiles[id])) ModelDemand.ValidateProfile(node!.AsObject());
				foreach (var (id, node) in users)
				{
					var user = node!.AsObject();
					// The valuation is always recomputed from the user's own fields and written
					// over any monetary_vot the caller sent, creating route_choice when it is
					// absent.
					var valuation = ModelDemand.ValueOfTimeEuroPerHour(user);
					var route = user["route_choice"] ?? (user["route_choice"] = new JsonObject()); route["monetary_vot"] = valuation;
					// && binds tighter than ||. A user is revalidated if its own data changed, or
					// if the profile it references changed in this save.
					// A stored user without a valuation is compared with the default filled in the
					// same way, so the recomputation alone does not count as a change.
					var stored = snapshot.Users[id]?.DeepClone();
					// stored is a deep clone, so filling in the default valuation here leaves the
					// snapshot's user unchanged for the profile lookups and later comparisons.
					if (stored is JsonObject storedUser && storedUser["route_choice"]?["monetary_vot"] is null) (storedUser["route_choice"] ??= new JsonObject())["monetary_vot"] = ModelDemand.ValueOfTimeEuroPerHour(storedUser);
					// ValidateAssociation receives the incoming profile collection, so the user is
					// checked against the profiles this save will write rather than the stored
					// ones.
					if (!JsonNode.DeepEquals(node, stored) || node["tpro"]?.ToString() is {} tpro && !JsonNode.DeepEquals(tpros[tpro], snapshot.Profiles[tpro]))
						ModelDemand.ValidateAssociation(user, snapshot.Matrices, tpros);
				}
				// Users and profiles go to the store in one call with the expected project and
				// revision; the revision it returns is what the acknowledgement reports as
				// committed.
				var result = await BrasaRixProjectStore.SaveDemandCollectionsAsync(project, identity, revision, JsonSerializer.SerializeToElement(
					new JsonObject{["users"] = users, ["tpros"] = tpros}));
				return await AcknowledgeAsync(identity, result.Revision, () => ModelDemand.LoadAsync(project));
			case "demand_matrix_prepare": case "demand_matrix_edit": return await PublishAsync(project, identity, revision, snapshot, command, args);
			case "demand_matrix_window": return await WindowAsync(project, snapshot, args);
			default: throw new InvalidDataException("Unknown Demand command.");
		}
	}

	/// <summary>
	/// Builds the new matrix one origin row at a time in snapshot zone order: source cells are
	/// scaled by factor, then edited cells overwrite them; rows are appended in batches to a run
	/// that is completed, axis-checked and then registered in the project under the new id.
	/// </summary>
	private static async Task<JsonElement> PublishAsync(string project, string identity, long revision, ModelDemand.Snapshot snapshot, string command, JsonElement args)
	{
		var id = Required(args, "newMatrixId"); var name = Required(args, "name");
		// Only the edit command with replaceExisting set to JSON true replaces; any other value,
		// including the string "true", means a new matrix.
		var replace = command == "demand_matrix_edit" && args.TryGetProperty("replaceExisting", out var replaceProperty) && replaceProperty.ValueKind == JsonValueKind.True;
		// Creating needs an id not yet in the snapshot and replacing needs one that is; for
		// example replace=false with an existing id fails, and so does replace=true with an
		// unknown id.
		if (id.Length > 128 || name.Length > 240 || snapshot.Matrices.ContainsKey(id) != replace) throw new InvalidDataException("Choose an unused matrix identifier and a valid name.");
		var sourceId = args.TryGetProperty("sourceMatrixId", out var sourceProperty) ? sourceProperty.GetString() : null;
		JsonObject? matrix = null;
		// With no sourceMatrixId the new matrix has no source rows, so it holds only the edited
		// cells.
		if (!string.IsNullOrEmpty(sourceId))
			if (snapshot.Matrices[sourceId]?.AsObject() is not { } source) throw new InvalidDataException("Unknown source matrix.");
			else matrix = source;
		// Replacing rewrites the source in place: sourceMatrixId must equal the target id and the
		// source unit must be hourly or daily.
		if (replace && (sourceId != id || matrix is null || !ModelDemand.IsHourly(ModelDemand.Text(matrix, "unit", "")) && !ModelDemand.IsDaily(ModelDemand.Text(matrix, "unit", "")))) throw new InvalidDataException("Choose a demand matrix in Matrix Editor before editing cells.");
		// A new matrix is always labelled vehicles/hour; a replaced one keeps its existing unit.
		var unit = replace ? ModelDemand.Text(matrix!, "unit", "") : "vehicles/hour";
		double factor = 1;
		if (command == "demand_matrix_prepare")
		{
			if (matrix is null || !ModelDemand.IsDaily(ModelDemand.Text(matrix, "unit", ""))) throw new InvalidDataException("Hourly preparation requires a daily-person source matrix.");
			var share = Finite(args, "dailyPeakShare");
			var occupancy = Finite(args, "personsPerCar");
			var hours = Finite(args, "periodHours");
			if (share <= 0 || share > 1 || occupancy < 1 || hours <= 0 || hours > 24) throw new InvalidDataException("Review the daily share, car occupancy and preparation duration.");
			// Example: share 0.1, 1.25 persons per car and 2 hours give 0.1 / 1.25 / 2 = 0.04, so
			// a source cell of 500 daily persons becomes 20 vehicles per hour.
			factor = share / occupancy / hours;
		}
		else if (!replace && matrix is not null && !ModelDemand.IsHourly(ModelDemand.Text(matrix, "unit", ""))) throw new InvalidDataException("Prepare daily demand as hourly vehicles before editing assignment cells.");
		Dictionary<(string Origin, string Destination), double> edits = new();
		var zones = snapshot.ZoneIds.ToHashSet(StringComparer.Ordinal);
		if (command == "demand_matrix_edit" && args.TryGetProperty("cells", out var editsElement))
		{
			// An absent cells property means no edits; when present it must be an array of at most
			// 10000 entries.
			if (editsElement.ValueKind != JsonValueKind.Array || editsElement.GetArrayLength() > 10000) throw new InvalidDataException("Matrix edits require a bounded list of at most 10000 cells.");
			foreach (var edit in editsElement.EnumerateArray())
			{
				var origin = Required(edit, "originId"); var destination = Required(edit, "destinationId"); var value = Finite(edit, "value");
				// TryAdd rejects a repeated pair, so two edits for the same origin and destination
				// fail the whole request instead of the last one winning.
				if (!zones.Contains(origin) || !zones.Contains(destination) || value < 0 || !edits.TryAdd((origin, destination), value)) throw new InvalidDataException("Matrix edits require distinct known zone pairs and nonnegative flows.");
			}
		}
		// The order of snapshot.ZoneIds fixes the row and column ordinals of the run, and each
		// label is the zone id itself.
		var axes = snapshot.ZoneIds.Select(zone => new { id = zone, label = zone }).ToArray();
		if (axes.Length == 0) throw new InvalidDataException("Create project zones before a demand matrix.");
		// The run holds one demand layer named by the new id; from here until CompleteAsync
		// succeeds, the catch below aborts the run on any exception.
		var run = await MatrixStore.BeginAsync(project, revision, JsonSerializer.SerializeToElement(axes), JsonSerializer.SerializeToElement(new[] { new { id, name, unit, kind = "demand", implicitStatus = "zero" } }), default, identity);
		var published = false;
		try
		{
			// Disposing sourceRows closes its connection and transaction when publishing ends,
			// whether it succeeds or throws.
			using var sourceRows = await ReadSourceRowsAsync(project, snapshot, sourceId, replace);
			var axisMap = snapshot.ZoneIds.Select((zone, ordinal) => (zone, ordinal)).ToDictionary(p => p.zone, p => p.ordinal, StringComparer.Ordinal);
			// Grouping edits by origin lets each row pass touch only its own edits.
			var byOrigin = edits.GroupBy(p => p.Key.Origin).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
			double total = 0; double sourceTotal = 0;
			// At most ~4 MiB of native row payload is held before a batch is appended.
			var pending = new List<NativeDemandOrigin>();
			long pendingBytes = 0;
			foreach (var originId in snapshot.ZoneIds)
			{
				// A fresh row is created for every origin, sized to the zone count.
				var row = MatrixRowCodec.Create(snapshot.ZoneIds.Length);
				if (sourceRows is not null)
					foreach (var (destinationId, preparedValue, preparedReason) in sourceRows.Read(originId))
					{
						// The source total counts every source value, including cells that an edit
						// is about to replace, because it checks that the source conserves its
						// published total, not the output.
						sourceTotal += preparedValue ?? 0;
						if (edits.ContainsKey((originId, destinationId))) continue;
						// Missing and unavailable source cells keep their status with no value and
						// are not scaled.
						if (preparedReason is "unavailable" or "missing") MatrixRowCodec.SetCell(row, axisMap[destinationId], null, preparedReason);
						else { var preparedRow = ModelDemand.CheckedProduct(preparedValue!.Value, factor); MatrixRowCodec.SetCell(row, axisMap[destinationId], preparedRow, preparedRow == 0 ? "zero" : "value"); }
					}
				// Edits are written after the source cells, and edited source cells were skipped
				// above, so the edited value always wins.
				foreach (var edited in byOrigin.GetValueOrDefault(originId, Array.Empty<KeyValuePair<(string Origin, string Destination), double>>()))
					MatrixRowCodec.SetCell(row, axisMap[edited.Key.Destination], edited.Value, edited.Value == 0 ? "zero" : "value");
				MatrixRowCodec.Validate(row, snapshot.ZoneIds.Length);
				// total runs over every row so far; cells without a value add 0.
				for (var ordinal = 0; ordinal < snapshot.ZoneIds.Length; ordinal++) total += MatrixRowCodec.ReadCell(row, ordinal).Value ?? 0;
				// Checking after each row stops an overflowing total before further rows are
				// built.
				if (!double.IsFinite(total)) throw new InvalidDataException("The prepared demand total overflowed.");
				// A flush happens only when pending is non-empty, so a single row larger than 4
				// MiB still forms a batch by itself; for example 3.9 MiB pending plus a 0.2 MiB
				// row flushes first, and that row starts the next batch.
				if (pending.Count > 0 && pendingBytes + row.Length > 4L * 1024 * 1024) { await MatrixStore.AppendNativeOriginsAsync(project, run, pending); pending.Clear(); pendingBytes = 0; }
				pending.Add(new NativeDemandOrigin(id, axisMap[originId], row));
				pendingBytes += row.Length;
			}
			if (pending.Count > 0) await MatrixStore.AppendNativeOriginsAsync(project, run, pending);
			// The tolerance scales with the total: a source total of 1,000,000 allows a difference
			// of 0.01, and totals below 1 allow 1e-8.
			if (matrix != null && Math.Abs(sourceTotal - ModelDemand.Number(matrix, "total", 0)) > Math.Max(1, sourceTotal) * 1e-8) throw new InvalidDataException("The source cells do not conserve their published matrix total.");
			// Provenance records factor 1 for edits and the computed factor for preparation.
			var provenance = new JsonObject { ["operation"] = command, ["sourceMatrixId"] = sourceId, ["sourceRevision"] = revision, ["factor"] = factor, ["createdUtc"] = DateTimeOffset.UtcNow.ToString("O") };
			if (matrix?["nativeMatrix"] is { } inputNative) provenance["sourceNativeMatrix"] = inputNative.DeepClone();
			if (command == "demand_matrix_prepare")
				foreach (var key in new[] { "dailyPeakShare", "personsPerCar", "periodHours" }) provenance[key] = JsonNode.Parse(args.GetProperty(key).GetRawText());
			var complete = await MatrixStore.CompleteAsync(project, run, JsonSerializer.SerializeToElement(new { totals = new Dictionary<string, double> { [id] = total }, provenance }));
			// Set right after completion, so failures in axis validation or in saving the project
			// entry no longer abort the run.
			published = true;
			if (!await MatrixStore.ValidateAxesAsync(project, run, JsonSerializer.SerializeToElement(axes))) throw new InvalidDataException("Published matrix axes differ from the demand zones.");
			// The provenance is stored under lastEdit for an in-place edit and under preparation
			// for a new matrix.
			JsonObject entry = new() { ["name"] = name, ["unit"] = unit, ["total"] = total, ["nativeMatrix"] = new JsonObject { ["runId"] = run, ["layerId"] = id, ["zoneCount"] = complete.ZoneCount },
				[replace ? "lastEdit" : "preparation"] = provenance };
			return await AcknowledgeAsync(identity, (await BrasaRixProjectStore.SaveDemandMatrixAsync(project, identity, revision, id, replace, entry)).Revision, () => ModelDemand.LoadAsync(project));
		}
		catch { if (!published) await MatrixStore.AbortAsync(project, run); throw; }
	}

	/// <summary>
	/// The source rows are built synchronously and wrapped in a completed task; with no source id
	/// the result is null. allowMissing receives replace, so only in-place edits accept missing
	/// source cells.
	/// </summary>
	private static Task<SourceRows?> ReadSourceRowsAsync(string project, ModelDemand.Snapshot source, string? matrixId, bool allowMissing = false) =>
		Task.FromResult<SourceRows?>(string.IsNullOrEmpty(matrixId) ? null : new SourceRows(project, source, matrixId!, allowMissing));

	/// <summary>
	/// Returns a bounded block of cells. A native matrix is read through MatrixStore; otherwise the
	/// whole matrix is streamed and only cells inside the window are kept.
	/// </summary>
	private static async Task<JsonElement> WindowAsync(string project, ModelDemand.Snapshot snapshot, JsonElement args)
	{
		var id = Required(args, "matrixId"); if (snapshot.Matrices[id]?.AsObject() is not { } matrix) throw new InvalidDataException("Unknown demand matrix.");
		// The defaults are rows 0–19 and columns 0–11; a present value that is not an Int32 makes
		// GetInt32 throw.
		int rowStart = Integer(args, "rowStart", 0), colStart = Integer(args, "colStart", 0), rowCount = Integer(args, "rowCount", 20), colCount = Integer(args, "colCount", 12);
		// A start past the last zone is not rejected here; in the streamed branch Skip then yields
		// an empty window.
		if (rowStart < 0 || colStart < 0 || rowCount < 1 || rowCount > 100 || colCount < 1 || colCount > 100) throw new InvalidDataException("Invalid bounded matrix window.");
		if (matrix["nativeMatrix"] is JsonObject native)
		{
			var window = await MatrixStore.WindowAsync(project, ModelDemand.Text(native, "runId", ""), ModelDemand.Text(native, "layerId", ""), rowStart, rowCount, colStart, colCount);
			// Cell ordinals are mapped back to zone ids with Single, which throws unless the
			// ordinal matches exactly one window row or column.
			return JsonSerializer.SerializeToElement(new { ok = true, window = new { rows = window.Rows.Select(a => new { id = a.Id, label = a.Label }), columns = window.Columns.Select(a => new { id = a.Id, label = a.Label }), cells = window.Cells.Select(c => new { originId = window.Rows.Single(a => a.Ordinal == c.Origin).Id, destinationId = window.Columns.Single(a => a.Ordinal == c.Destination).Id, value = c.Value, status = c.Status }), total = window.Total } }, MatrixNativeCommands.JsonOptions);
		}
		var origins = snapshot.ZoneIds.Skip(rowStart).Take(rowCount).ToArray();
		var destinations = snapshot.ZoneIds.Skip(colStart).Take(colCount).ToArray();
		var values = new Dictionary<(string, string), double>();
		using (var db = ModelDemand.Open(project))
		using (var tx = db.BeginTransaction())
		{
			// The matrix is read in its own transaction at the snapshot revision, so the window
			// matches the snapshot the caller passed.
			var current = ModelDemand.Load(db, tx, snapshot.Revision);
			// Repeated pairs in the stream are summed, the same way SourceRows.Read sums its
			// streamed rows.
			ModelDemand.StreamMatrix(db, tx, current, id, (origin, destination, value) => { if (origins.Contains(origin) && destinations.Contains(destination)) values[(origin, destination)] = values.GetValueOrDefault((origin, destination)) + value; });
		}
		return JsonSerializer.SerializeToElement(new
		{
			ok = true,
			window = new { rows = origins.Select(o => new { id = o, label = o }), columns = destinations.Select(d => new { id = d, label = d }),
				cells = origins.SelectMany(o => destinations.Select(d => new { originId = o, destinationId = d, value = values.GetValueOrDefault((o, d)), status = values.GetValueOrDefault((o, d)) == 0 ? "zero" : "value" })),
				total = ModelDemand.Number(matrix, "total", 0) }
		}, MatrixNativeCommands.JsonOptions);
	}

	/// <summary>
	/// Called after a commit has succeeded. The reload is accepted only if it shows the same
	/// project at the committed revision or later. The listed exception types fall back to a bare
	/// committed response with reloadRequired, and any other exception propagates.
	/// </summary>
	internal static async Task<JsonElement> AcknowledgeAsync(string projectId, long committedRevision, Func<Task<ModelDemand.Snapshot>> reload)
	{
		try
		{
			var reloaded = await reload();
			if (reloaded.ProjectId == projectId && reloaded.Revision >= committedRevision) return Response(reloaded, committedRevision);
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException or JsonException or SqliteException or ArgumentException or FormatException) { }
		return JsonSerializer.SerializeToElement(new { ok = true, committed = true, revision = committedRevision, projectId, committedRevision, reloadRequired = true }, MatrixNativeCommands.JsonOptions);
	}
	/// <summary>
	/// For plain reads committed is false and committedRevision is null.
	/// </summary>
	private static JsonElement Response(ModelDemand.Snapshot snapshot, long? committedRevision = null) => JsonSerializer.SerializeToElement(new
	{
		ok = true, projectId = snapshot.ProjectId, revision = snapshot.Revision, matrices = snapshot.Matrices, tpros = snapshot.Profiles, users = snapshot.Users,
		components = snapshot.Components, diagnostics = snapshot.Diagnostics, zones = snapshot.ZoneIds.Select(id => new { id, label = id }), committed = committedRevision.HasValue, committedRevision,
		reloadRequired = false
	}, MatrixNativeCommands.JsonOptions);
	/// <summary>
	/// Accepts only JSON strings that are not blank, and gives the same message for every field.
	/// </summary>
	private static string Required(JsonElement args, string name) => args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : throw new InvalidDataException("A Demand identifier or name is required.");
	/// <summary>
	/// Re-parses the raw text into a mutable tree; a missing property makes GetProperty throw, and
	/// a non-object value such as an array or null is rejected.
	/// </summary>
	private static JsonObject Object(JsonElement args, string name) => JsonNode.Parse(args.GetProperty(name).GetRawText()) as JsonObject ?? throw new InvalidDataException("A Demand collection is required.");
	/// <summary>
	/// NaN and infinities are rejected; a missing property or a non-number makes the JsonElement
	/// calls throw.
	/// </summary>
	private static double Finite(JsonElement args, string name) { var value = args.GetProperty(name).GetDouble(); return double.IsFinite(value) ? value : throw new InvalidDataException("Demand values must be finite."); }
	/// <summary>
	/// An absent property gives the fallback; a present one must be an integer that fits in Int32.
	/// </summary>
	private static int Integer(JsonElement args, string name, int fallback) => args.TryGetProperty(name, out var value) ? value.GetInt32() : fallback;
	/// <summary>
	/// Keeps one connection and transaction open for its lifetime, so every row comes from one read
	/// at the snapshot revision. Its cells come either from a published native run in the
	/// ms_matrix_* tables or, for other matrices, from a stream of the whole matrix grouped into
	/// memory by origin.
	/// </summary>
	private sealed class SourceRows : IDisposable
	{
		private readonly SqliteConnection db; private readonly SqliteTransaction tx; private readonly ModelDemand.Snapshot snapshot;
		private readonly JsonObject matrix; private readonly string[] axes; private readonly Dictionary<string, int> ordinals;
		private readonly bool allowMissing;
		private readonly string? run, layer; private readonly int version; private readonly bool implicitMissing;
		private readonly Dictionary<string, List<(string Destination, double Value)>>? inline;
		internal SourceRows(string project, ModelDemand.Snapshot source, string matrixId, bool allowMissing = false)
		{
			this.allowMissing = allowMissing;
			db = ModelDemand.Open(project);
			try
			{
			tx = db.BeginTransaction(); snapshot = ModelDemand.Load(db, tx, source.Revision); matrix = snapshot.Matrices[matrixId].AsObject();
			// A matrix that carries a demandError is refused as a source.
			if (matrix["demandError"] is { } error) throw new InvalidDataException(error.ToString());
			if (matrix["nativeMatrix"] is JsonObject native)
			{
				run = ModelDemand.Text(native, "runId", ""); layer = ModelDemand.Text(native, "layerId", "");
				// Only a run whose state is 'published' is accepted; the query also gives its zone
				// count and storage version.
				using var ready = ModelDemand.Command(db, tx, "SELECT zone_count,storage_version FROM ms_matrix_runs WHERE run_id=$run AND state='published'", ("$run", run!));
				using var meta = ready.ExecuteReader(); if (!meta.Read()) throw new InvalidDataException("The source matrix is not published.");
				var zones = meta.GetInt32(0); version = meta.GetInt32(1); meta.Close();
				using var command = ModelDemand.Command(db, tx, "SELECT zone_id FROM ms_matrix_axes WHERE run_id=$run ORDER BY ordinal", ("$run", run!));
				using var reader = command.ExecuteReader(); var values = new List<string>(); while (reader.Read()) values.Add(reader.GetString(0)); axes = values.ToArray(); reader.Close();
				using var sparseLayer = ModelDemand.Command(db, tx, "SELECT implicit_status FROM ms_matrix_layers WHERE run_id=$run AND layer_id=$layer", ("$run", run!), ("$layer", layer!));
				// The layer's implicit status decides how unset cells are read: under "missing"
				// they count as missing cells in Read.
				implicitMissing = string.Equals(sparseLayer.ExecuteScalar()?.ToString(), "missing", StringComparison.Ordinal);
				// The axes must match the zone count, be distinct and all be current zones; for
				// example a run with a repeated axis id fails the Distinct count.
				if (axes.Length != zones || axes.Distinct().Count() != zones || axes.Any(id => !source.ZoneIds.Contains(id, StringComparer.Ordinal))) throw new InvalidDataException("Source matrix axes differ from the current model.");
				// Without allowMissing, a nonzero published missingCells count rejects the source
				// before any row is read.
				if (!allowMissing && (matrix["missingCells"]?.GetValue<long>() ?? 0) != 0) throw new InvalidDataException("The source matrix has missing cells.");
			}
			else
			{
				axes = snapshot.ZoneIds;
				inline = new Dictionary<string, List<(string, double)>>(StringComparer.Ordinal);
				// Every streamed entry is kept per row, and Read sums repeated destinations.
				ModelDemand.StreamMatrix(db, tx, snapshot, matrixId, (row, column, value) => { if (!inline.TryGetValue(row, out var list)) inline[row] = list = new(); list.Add((column, value)); });
			}
			ordinals = axes.Select((id, ordinal) => (id, ordinal)).ToDictionary(p => p.id, p => p.ordinal, StringComparer.Ordinal);
			}
			catch { tx?.Dispose(); db.Dispose(); throw; }
		}
		/// <summary>
		/// Yields one origin's cells as destination id, value and status. Streamed rows are grouped
		/// and summed, and all have status "value"; native rows are decoded by storage version.
		/// </summary>
		internal IEnumerable<(string DestinationId, double? Value, string Reason)> Read(string origin)
		{
			if (inline is not null)
				return (inline.TryGetValue(origin, out var derived) ? derived : new()).GroupBy(p => p.Destination, StringComparer.Ordinal)
					.Select(g => (g.Key, (double?)g.Sum(p => p.Value), "value"));
			// An origin that is not on the run's axes yields no cells.
			if (!ordinals.TryGetValue(origin, out var row)) return Array.Empty<(string, double?, string)>();
			var result = new List<(string, double?, string)>();
			if (version is 2 or 3)
			{
				using var command = ModelDemand.Command(db, tx, "SELECT sealed,stored,length(payload),payload FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer AND origin=$origin", ("$run", run!), ("$layer", layer!), ("$origin", row));
				// Storage versions 2 and 3 keep one sealed payload per origin; an unsealed or
				// absent row counts as incomplete.
				using var reader = command.ExecuteReader(); if (!reader.Read() || reader.GetInt32(0) != 1) throw new InvalidDataException("The source matrix origin is incomplete.");
				MatrixRowEnvelope.CheckStoredLength(reader.GetInt64(2), axes.Length, version);
				var rowData = MatrixRowEnvelope.DecodeForValidation((byte[])reader.GetValue(3), axes.Length, version); var info = MatrixRowCodec.Validate(rowData, axes.Length);
				// The stored-cell count recorded beside the payload must equal the count found
				// when the row is decoded and validated.
				if (info.Stored != reader.GetInt32(1)) throw new InvalidDataException("The source matrix origin has invalid cells.");
				for (var destination = 0; destination < axes.Length; destination++)
				{
					var cell = MatrixRowCodec.ReadCell(rowData, destination);
					if (cell.Status == "missing" || (cell.Status == "unset" && implicitMissing))
					{
						if (!allowMissing) throw new InvalidDataException("The source matrix has missing cells.");
						result.Add((axes[destination], null, "missing"));
					}
					else if (cell.Status == "unavailable") result.Add((axes[destination], null, "unavailable"));
					else
					{
						var value = cell.Value;
						// Null and zero values are dropped, so only positive demand is returned
						// from these versions.
						if (value is not null) { if (!double.IsFinite(value.Value) || value < 0) throw new InvalidDataException("The source matrix has invalid demand."); if (value > 0) result.Add((axes[destination], value, "value")); }
					}
				}
				return result;
			}
			if (version == 1)
			{
				// Version 1 stores one record per cell; destination>=0 skips negative
				// destinations.
				using var command = ModelDemand.Command(db, tx, "SELECT destination,value,status FROM ms_matrix_cells WHERE run_id=$run AND layer_id=$layer AND origin=$origin AND destination>=0", ("$run", run!), ("$layer", layer!), ("$origin", row));
				using var reader = command.ExecuteReader(); var observed = new Dictionary<int, (double? Value, string Status)>();
				while (reader.Read())
				{
					var destination = reader.GetInt32(0); var status = reader.GetString(2);
					// The unsigned cast rejects both negative destinations and those past the last
					// axis in one check.
					if ((uint)destination >= axes.Length || (status == "missing" && !allowMissing)) throw new InvalidDataException("The source matrix has invalid cells.");
					var value = status is "missing" or "unavailable" ? (double?)null : reader.GetDouble(1);
					if (value is not null && (!double.IsFinite(value.Value) || value.Value < 0)) throw new InvalidDataException("The source matrix has invalid demand.");
					// A later record for the same destination replaces an earlier one.
					observed[destination] = (value, status);
				}
				for (var destination = 0; destination < axes.Length; destination++)
					if (observed.TryGetValue(destination, out var value)) result.Add((axes[destination], value.Value, value.Status));
					else if (implicitMissing) { if (!allowMissing) throw new InvalidDataException("The source matrix has missing cells."); result.Add((axes[destination], null, "missing")); }
				return result;
			}
			throw new InvalidDataException("Unsupported source matrix storage.");
		}
		/// <summary>
		/// Disposes the transaction before its connection.
		/// </summary>
		public void Dispose() { tx.Dispose(); db.Dispose(); }
	}
}
}
