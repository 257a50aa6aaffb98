/*
 * Builds an origin–destination demand matrix from a transit simulation report and serves it as
 * filtered, sorted, paged JSON rows. Read turns report samples into per-class Totals summed by
 * pair, plus an overall view across classes. Page caches that Matrix in a shared size-limited
 * MemoryCache keyed on the report file's identity and timestamps, then filters, orders and slices
 * it. Journey-time columns come from a SQLite archive: sorting on them loads and caches times for
 * every pair, while other requests query only the rows on the page.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace BrasaRix.Desktop;

internal static class TransitOdMatrix_GPT
{
	/// <summary>
	/// One demand record from the report; node numbers are left null when the source only has zone
	/// names.
	/// </summary>
	internal readonly record struct Sample(string Origin, string Destination, string UserClass, double Demand, double? GeneralizedSeconds,
		int? OriginNode = default, int? DestinationNode = default);

	/// <summary>
	/// Aggregation key; record-struct equality compares all four fields, so in dynamic mode, where
	/// nodes stay null, names alone decide.
	/// </summary>
	private readonly record struct Pair(string Origin, string Destination, int? OriginNode, int? DestinationNode);

	/// <summary>
	/// Archive lookup key: schedule archives set only the names and frequency archives set only the
	/// node numbers, the other pair staying null.
	/// </summary>
	private readonly record struct JourneyPair(string Origin, string Destination, int? OriginNode, int? DestinationNode);

	/// <summary>
	/// Served is a passenger total, while the three times are means per served passenger.
	/// </summary>
	private readonly record struct JourneyTimes(double Served, double? Walking, double? Waiting, double? Onboard)
	{
		/// <summary>
		/// Known only when all three parts are, e.g. 120 + 300 + 900 gives 1320 seconds.
		/// </summary>
		internal double? Physical => Walking is { } walking && Waiting is { } waiting && Onboard is { } onboard ? walking + waiting + onboard : null;
	}

	/// <summary>
	/// Served null means unknown. CostMoment sums cost times demand and Costed sums the demand that
	/// had a cost, so their ratio is a demand-weighted mean.
	/// </summary>
	private record struct Totals(Pair Pair, double Demand, double? Served, double CostMoment, double Costed)
	{
		internal void Add(double demand, double? served, double? cost)
		{
			Demand += demand;
			// Once either side is unknown the total stays null for good.
			Served = Served is { } previous && served is { } next ? previous + next : null;
			if (cost is not { } value) return;
			// E.g. demand 10 at 600 s and demand 30 at 1200 s give 42000 over 40, a mean of 1050
			// s.
			CostMoment += value * demand;
			Costed += demand;
		}

		/// <summary>
		/// Only demand and served are merged, so combined rows keep zero Costed and yield no mean
		/// generalized time.
		/// </summary>
		internal void Add(Totals other)
		{
			Demand += other.Demand;
			Served = Served is { } previous && other.Served is { } next ? previous + next : null;
		}
	}

	// Classes and its overall rows are two views of the same metric, not independent counts.
	private sealed record Matrix(Dictionary<string, Totals[]> Classes, Totals[] Overall, bool NodeIdentifiers);
	/// <summary>
	/// Entry sizes are row counts, so the limit caps the total number of cached rows across
	/// matrices and journey-time tables.
	/// </summary>
	private static readonly MemoryCache Cache = new(new MemoryCacheOptions { SizeLimit = 6_000_000 }); // zones^2 rows, not simulations.
	/// <summary>
	/// Serializes the matrix lookup and build so concurrent pages for one report do not both read
	/// it.
	/// </summary>
	private static readonly object Gate = new();

	/// <summary>
	/// Returns one page of matrix rows with totals and class metadata; a null class selects the
	/// overall rows.
	/// </summary>
	internal static JsonObject Page(string reportPath, JsonElement report, string? userClass, long offset, int count,
		OdMonetaryEvidence monetary, string? search = null, string? sort = null, bool descending = false)
	{
		search = search?.Trim();
		// Offset must be non-negative, count 1 to 1000, search at most 200 characters, and sort
		// one of the listed names, with empty meaning no sort.
		if (offset < 0 || count is < 1 or > 1_000 || search?.Length > 200 || sort is not (null or ""
			or "origin" or "destination" or "passengers" or "served" or "unserved" or "physicalSeconds"
			or "walkingSeconds" or "waitingSeconds" or "onboardSeconds" or "meanGeneralizedSeconds"
			or "actualMonetaryCost"))
			throw new InvalidDataException("Check the simulation parameters.");
		var file = new FileInfo(reportPath);
		// Any rewrite that changes length or timestamps produces a new key and a fresh read; the
		// older entry stays until evicted.
		var key = (file.FullName, file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);
		Matrix matrix;
		lock (Gate)
		{
			if (!Cache.TryGetValue(key, out Matrix? cached) || cached is null)
			{
				matrix = Read(file.DirectoryName!, report);
				// Size is the total row count over the overall and class arrays, at least 1.
				Cache.Set(key, matrix, new MemoryCacheEntryOptions { Size = Math.Max(1, matrix.Overall.Length + matrix.Classes.Values.Sum(rows => (long)rows.Length)) });
			}
			else
				matrix = cached;
		}
		// An unknown class gives an empty array and a total of 0 rather than an error.
		var values = userClass is null
			? matrix.Overall
			: matrix.Classes.GetValueOrDefault(userClass) ?? Array.Empty<Totals>();
		// Case-insensitive substring match on either zone label.
		if (!string.IsNullOrEmpty(search))
			values = values.Where(row => row.Pair.Origin.Contains(search, StringComparison.OrdinalIgnoreCase)
				|| row.Pair.Destination.Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();
		// When the schedule receipt is missing, the second lookup overwrites receipt with the
		// frequency receipt if there is one.
		var schedule = report.TryGetProperty("journeyTimeDetails", out var receipt) && receipt.ValueKind == JsonValueKind.Object;
		var hasJourneyTimes = schedule || (report.TryGetProperty("journeyDetails", out receipt) && receipt.ValueKind == JsonValueKind.Object);
		Dictionary<JourneyPair, JourneyTimes>? allTimes = null;
		// Sorting on these fields needs times for every row, not just the page, so the whole table
		// is read once here.
		if (hasJourneyTimes && values.Length > 0 && sort is "served" or "unserved" or "physicalSeconds" or "walkingSeconds" or "waitingSeconds" or "onboardSeconds")
		{
			using var database = OpenJourneyArchive(file.DirectoryName!, report, receipt, schedule);
			var detail = new FileInfo(Path.Combine(file.DirectoryName!, receipt.GetProperty("file").GetString()!));
			// Keyed on the report, the detail file's stamps and the class, so a changed archive or
			// another class is not served stale times.
			var journeyKey = (key, detail.Length, detail.LastWriteTimeUtc, detail.CreationTimeUtc, userClass);
			if (!Cache.TryGetValue(journeyKey, out allTimes) || allTimes is null)
			{
				allTimes = ReadJourneyTimes(database, schedule, userClass);
				Cache.Set(journeyKey, allTimes, new MemoryCacheEntryOptions { Size = Math.Max(1, allTimes.Count) });
			}
		}
		values = sort is "origin" or "destination"
			? (descending ? values.OrderByDescending(row => sort == "origin" ? row.Pair.Origin : row.Pair.Destination, StringComparer.OrdinalIgnoreCase)
				: values.OrderBy(row => sort == "origin" ? row.Pair.Origin : row.Pair.Destination, StringComparer.OrdinalIgnoreCase)).ToArray()
			: sort == "actualMonetaryCost" ? Order(values, row => userClass is null ? null : monetary?.Amount(row.Pair.Origin, row.Pair.Destination, userClass), descending)
			: !string.IsNullOrEmpty(sort) ? Order(values, row =>
			{
				// Lookup uses the same name-or-node scheme that ReadJourneyTimes used to build the
				// keys.
				JourneyTimes? times = allTimes is not null && allTimes.TryGetValue(schedule
					? new JourneyPair(row.Pair.Origin, row.Pair.Destination, null, null)
					: new JourneyPair(null, null, row.Pair.OriginNode, row.Pair.DestinationNode), out var exact) ? exact : null;
				// Archive served counts take precedence over the matrix value when the pair is
				// present.
				var served = times is { } value ? value.Served : row.Served;
				return sort switch
				{
					"passengers" => (double?)row.Demand,
					"served" => served,
					"unserved" => served is { } reached ? Math.Max(0, row.Demand - reached) : null,
					"physicalSeconds" => times?.Physical,
					"walkingSeconds" => times?.Walking,
					"waitingSeconds" => times?.Waiting,
					"onboardSeconds" => times?.Onboard,
					"meanGeneralizedSeconds" => userClass is not null && row.Costed > 0 ? row.CostMoment / row.Costed : null,
					_ => throw new InvalidDataException("Check the simulation parameters."),
				};
			}, descending) : values;
		var rows = new JsonArray();
		// When offset is at or past the end the bound equals offset and nothing is emitted; e.g.
		// 250 rows, offset 200, count 100 gives rows 200 to 249.
		for (var index = offset; index < (offset >= values.Length ? offset : Math.Min(values.Length, offset + count)); index++)
		{
			var (pair, demand, served, costMoment, costed) = values[(int)index];
			var row = new JsonObject
			{
				["origin"] = pair.Origin,
				["destination"] = pair.Destination,
				["originNode"] = pair.OriginNode,
				["destinationNode"] = pair.DestinationNode,
				["userClass"] = userClass,
				["passengers"] = demand,
				["served"] = served,
				["unserved"] = served is { } reached ? Math.Max(0, demand - reached) : null,
			};
			if (userClass is not null)
			{
				// Zero costed demand leaves the mean null instead of dividing by zero.
				row["meanGeneralizedSeconds"] = costed > 0 ? costMoment / costed : null;
				if (monetary is not null)
					row["actualMonetaryCost"] = monetary.Amount(pair.Origin, pair.Destination, userClass);
			}
			var journeyKey = schedule
				? new JourneyPair(pair.Origin, pair.Destination, null, null)
				: new JourneyPair(null, null, pair.OriginNode, pair.DestinationNode);
			if (allTimes is not null && allTimes.TryGetValue(journeyKey, out var times))
				ApplyJourneyTimes(row, times);
			rows.Add(row);
		}
		// Unsorted or otherwise sorted pages fetch times only for their own rows, one query per
		// row.
		if (hasJourneyTimes && allTimes is null && rows.Count > 0)
			AddJourneyTimes(file.DirectoryName!, report, receipt, schedule, rows, userClass);
		// Total counts the filtered rows before paging, so clients can size their pager.
		return new JsonObject
		{
			["offset"] = offset,
			["total"] = values.LongLength,
			["rows"] = rows,
			["userClasses"] = JsonSerializer.SerializeToNode(matrix.Classes.Keys.Order(StringComparer.Ordinal)),
			["nodeIdentifiers"] = matrix.NodeIdentifiers,
			["journeyTimesAvailable"] = hasJourneyTimes,
			["monetaryCurrency"] = userClass is not null && monetary?.HasClass(userClass) == true ? monetary.Currency : null,
		};
	}

	/// <summary>
	/// Null keys go last in both directions; OrderBy is stable, so ties keep the
	/// origin-then-destination order from Collapse.
	/// </summary>
	private static Totals[] Order<T>(Totals[] rows, Func<Totals, T?> key, bool descending) where T : struct
	{
		var values = rows.Select(row => (Row: row, Key: key(row))).OrderBy(item => item.Key is null);
		return (descending ? values.ThenByDescending(item => item.Key) : values.ThenBy(item => item.Key))
			.Select(item => item.Row).ToArray();
	}

	/// <summary>
	/// The archive file name depends on the mode, and the report's input hash is passed along with
	/// the receipt.
	/// </summary>
	private static SqliteConnection OpenJourneyArchive(string folder, JsonElement report, JsonElement receipt, bool schedule) =>
		TransitJourneyOd_GPT.OpenArchive(folder, report.GetProperty("inputSha256").GetString()!, receipt,
			schedule ? "schedule-journey-times.sqlite" : "frequency-journeys.sqlite");

	/// <summary>
	/// Schedule archives sum the times directly while frequency archives weight each record's times
	/// by its served count; ReadTimes divides both by the served total.
	/// </summary>
	private static string JourneyNumerators(bool schedule) =>
		schedule ? "SUM(access+transfer+egress),SUM(waiting),SUM(onboard)" : "SUM(served*(access+transfer+egress)),SUM(served*waiting),SUM(served*onboard)";

	/// <summary>
	/// Reads served at start and three time sums after it; e.g. served 20 with walking sum 6000
	/// gives 300 s. Zero served leaves the times null.
	/// </summary>
	private static JourneyTimes ReadTimes(SqliteDataReader values, int start)
	{
		var served = values.GetDouble(start);
		return served > 0
			? new(served, values.GetDouble(start + 1) / served, values.GetDouble(start + 2) / served, values.GetDouble(start + 3) / served)
			: new(served, null, null, null);
	}

	/// <summary>
	/// Overwrites the matrix served value and recomputes unserved from passengers, clamped at zero.
	/// </summary>
	private static void ApplyJourneyTimes(JsonNode row, JourneyTimes times)
	{
		row["served"] = times.Served;
		row["unserved"] = Math.Max(0, row["passengers"]!.GetValue<double>() - times.Served);
		row["physicalSeconds"] = times.Physical;
		row["walkingSeconds"] = times.Walking;
		row["waitingSeconds"] = times.Waiting;
		row["onboardSeconds"] = times.Onboard;
	}

	/// <summary>
	/// Grouped columns hold zone names in schedule archives and node numbers in frequency archives,
	/// matching the key built below.
	/// </summary>
	private static Dictionary<JourneyPair, JourneyTimes> ReadJourneyTimes(SqliteConnection database, bool schedule, string? userClass)
	{
		using var query = database.CreateCommand();
		query.CommandText = "SELECT origin,destination,SUM(served)," + JourneyNumerators(schedule) + " FROM journeys"
			+ (userClass is null ? "" : " WHERE user_class=$u") + " GROUP BY origin,destination";
		if (userClass is not null) query.Parameters.AddWithValue("$u", userClass);
		using var values = query.ExecuteReader();
		var rows = new Dictionary<JourneyPair, JourneyTimes>();
		while (values.Read())
		{
			// A null served sum means no served data for the pair, so it gets no entry and its row
			// keeps matrix values.
			if (values.IsDBNull(2)) continue;
			var key = schedule
				? new JourneyPair(values.GetString(0), values.GetString(1), null, null)
				: new JourneyPair(null, null, values.GetInt32(0), values.GetInt32(1));
			rows.Add(key, ReadTimes(values, 2));
		}
		return rows;
	}

	/// <summary>
	/// One prepared statement is reused, rebinding origin and destination per row, typed as text or
	/// integer by mode.
	/// </summary>
	private static void AddJourneyTimes(string folder, JsonElement report, JsonElement receipt, bool schedule, JsonArray rows, string? userClass)
	{
		using var database = OpenJourneyArchive(folder, report, receipt, schedule);
		using var query = database.CreateCommand();
		query.CommandText = "SELECT SUM(served)," + JourneyNumerators(schedule) + " FROM journeys WHERE origin=$o AND destination=$d"
			+ (userClass is null ? "" : " AND user_class=$u");
		var origin = query.Parameters.Add("$o", schedule ? SqliteType.Text : SqliteType.Integer);
		var destination = query.Parameters.Add("$d", schedule ? SqliteType.Text : SqliteType.Integer);
		if (userClass is not null) query.Parameters.AddWithValue("$u", userClass);
		query.Prepare();
		foreach (var row in rows)
		{
			origin.Value = schedule ? row!["origin"]!.ToString() : row!["originNode"]!.GetValue<int>();
			destination.Value = schedule ? row!["destination"]!.ToString() : row!["destinationNode"]!.GetValue<int>();
			using var values = query.ExecuteReader();
			// Pairs absent from the archive leave the row unchanged.
			if (!values.Read() || values.IsDBNull(0)) continue;
			ApplyJourneyTimes(row!, ReadTimes(values, 0));
		}
	}

	/// <summary>
	/// Builds the matrix either from compact dynamic details or from frequency skims, then groups
	/// per class and per pair.
	/// </summary>
	private static Matrix Read(string folder, JsonElement report)
	{
		// Dynamic results carry zone names only, so node identifiers are reported as unavailable.
		var dynamic = report.GetProperty("schema").GetString() == "brasarix-transit-result-gpt-v2";
		// In simple assignments served is counted from demand, instead of being left unknown.
		var simple = report.TryGetProperty("assignmentMethod", out var assignmentMethod) && assignmentMethod.GetString() == "simple-deterministic";
		var nodes = true;
		IEnumerable<Sample> samples;
		if (dynamic)
		{
			JsonObject document = new JsonObject
			{
				["schema"] = report.GetProperty("schema").GetString(),
				["details"] = JsonNode.Parse(report.GetProperty("details").GetRawText()),
			};
			samples = TransitCompactDetails_GPT.MatrixSamples_GPT(folder, document);
			nodes = false;
		}
		else
		{
			var origins = new Dictionary<int, string>();
			var destinations = new Dictionary<int, string>();
			// Axes map node numbers to zone names; the three arrays must have equal length, and
			// Add rejects a repeated node number.
			if (report.TryGetProperty("journeyAxes", out var axes) && axes.ValueKind == JsonValueKind.Object)
			{
				var zones = axes.GetProperty("zones");
				var originAxis = axes.GetProperty("origins");
				var destinationAxis = axes.GetProperty("destinations");
				if (zones.GetArrayLength() != originAxis.GetArrayLength() || zones.GetArrayLength() != destinationAxis.GetArrayLength())
					throw new InvalidDataException("The simulation returned no usable results.");
				for (var index = 0; index < zones.GetArrayLength(); index++)
				{
					origins.Add(originAxis[index].GetInt32(), zones[index].GetString()!);
					destinations.Add(destinationAxis[index].GetInt32(), zones[index].GetString()!);
				}
			}
			// Node identifiers are reported only when no axis names were found.
			nodes = origins.Count == 0;
			samples = FrequencySamples(report, origins, destinations);
		}
		var classes = new Dictionary<string, Dictionary<Pair, Totals>>(StringComparer.Ordinal);
		foreach (var sample in samples)
		{
			// Negative, NaN or infinite demand rejects the whole report.
			if (!double.IsFinite(sample.Demand) || sample.Demand < 0) throw new InvalidDataException("The simulation returned no usable results.");
			if (!classes.TryGetValue(sample.UserClass, out var rows)) classes.Add(sample.UserClass, rows = new());
			var pair = new Pair(sample.Origin, sample.Destination, sample.OriginNode, sample.DestinationNode);
			if (!rows.TryGetValue(pair, out var totals)) totals = new(pair, 0, simple ? 0 : null, 0, 0);
			// In simple mode a sample counts as served only when it has a cost, e.g. demand 5 with
			// no cost adds 0 served; otherwise served stays null.
			totals.Add(sample.Demand, simple ? sample.GeneralizedSeconds is not null ? sample.Demand : 0 : null, sample.GeneralizedSeconds);
			rows[pair] = totals;
		}
		var result = classes.ToDictionary(row => row.Key, row => Collapse(row.Value), StringComparer.Ordinal);
		// With one class the overall view is the same array as that class.
		if (result.Count == 1) return new(result, result.Values.Single(), nodes);
		var overall = new Dictionary<Pair, Totals>();
		foreach (var pair in classes.Values.SelectMany(rows => rows))
		{
			if (!overall.TryGetValue(pair.Key, out var totals)) totals = new(pair.Key, 0, simple ? 0 : null, 0, 0);
			totals.Add(pair.Value);
			overall[pair.Key] = totals;
		}
		return new(result, Collapse(overall), nodes);
	}

	/// <summary>
	/// Lazily yields one sample per skim; missing axis names fall back to the node number text, and
	/// a missing or null class becomes "default".
	/// </summary>
	private static IEnumerable<Sample> FrequencySamples(JsonElement report, Dictionary<int, string> origins, Dictionary<int, string> destinations)
	{
		var skims = report.GetProperty("result").GetProperty("skims");
		foreach (var row in skims.EnumerateArray())
		{
			var (origin, destination) = (row.GetProperty("originNode").GetInt32(), row.GetProperty("destinationNode").GetInt32());
			var cost = row.TryGetProperty("expectedGeneralizedSeconds", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : (double?)null;
			var userClass = row.TryGetProperty("userClass", out var classText) ? classText.GetString() ?? "default" : "default";
			yield return new Sample(origins.GetValueOrDefault(origin) ?? row.GetProperty("originNode").ToString(),
				destinations.GetValueOrDefault(destination) ?? row.GetProperty("destinationNode").ToString(), userClass,
				row.GetProperty("passengers").GetDouble(), cost, origin, destination);
		}
	}

	/// <summary>
	/// Ordinal origin-then-destination order is the default row order for every page.
	/// </summary>
	private static Totals[] Collapse(Dictionary<Pair, Totals> rows) =>
		rows.Values.OrderBy(row => row.Pair.Origin, StringComparer.Ordinal)
			.ThenBy(row => row.Pair.Destination, StringComparer.Ordinal).ToArray();
}
