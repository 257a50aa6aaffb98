/*
 * Runs an end-to-end acceptance check of the LUTI commands against a throwaway project. It builds
 * a three-zone fixture, creates a project in a freshly named folder, writes scenario files into
 * it, and sends every command through dispatch_gpt, which serializes an anonymous argument object
 * for LutiService.DispatchAsync. Runs are started with luti_start, polled with luti_job until they
 * leave the "running" state, and then read with luti_result and luti_catalog. Refusal cases go
 * through Reject, and any failed expectation throws from Check with its message. The project ID
 * and revision captured at creation are reused in every start request, and the store's revision is
 * read again to confirm that runs leave it unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using BrasaRix.TransitOperations;
using LandUseTransport_GPT;
using LandUseTransport.RoadFeedback_GPT;
using TransportData;

namespace BrasaRix.Desktop;

internal static class LutiProjectTests
{
	/// <summary>
	/// folder is only the parent directory for a new uniquely named work folder. officialArchive,
	/// when given, also turns on the ISTAT acquisition checks.
	/// </summary>
	internal static async Task RunAsync(string folder, string? officialArchive = null)
	{
		string path = Path.GetFullPath(folder);
		// The "N" format gives 32 hex digits without hyphens, so repeated runs under the same
		// folder never share a work directory.
		string path2 = "luti-" + Guid.NewGuid().ToString("N");
		string text = Path.Combine(path, path2);
		Directory.CreateDirectory(text);
		// The ids a, b and c are reused below in three places: as the row and column order of the
		// transport matrices, as road arc endpoints, and as the zoneId queried in results.
		Zone_GPT[] zones = new Zone_GPT[3]
		{
			new Zone_GPT("a", "Centro", 13.6, 45.94),
			new Zone_GPT("b", "Stazione", 13.62, 45.95),
			new Zone_GPT("c", "Nord", 13.61, 45.97)
		};
		// Each zone becomes a GeoJSON Point feature with longitude before latitude, as GeoJSON
		// orders coordinates, and every zone gets the same POP_2021 and EMP_2021 values.
		JsonElement jsonElement = JsonSerializer.SerializeToElement(new
		{
			zones = zones.Select((Zone_GPT z) => new
			{
				type = "Feature",
				properties = new
				{
					id = z.Id,
					name = z.Name,
					POP_2021 = 230,
					EMP_2021 = 100
				},
				geometry = new
				{
					type = "Point",
					coordinates = new double[2] { z.Longitude, z.Latitude }
				}
			})
		});
		// The returned snapshot supplies ProjectDirectory, ProjectId and Revision for every later
		// request.
		BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(Path.Combine(text, "project"), "luti-fixture", "LUTI acceptance fixture", jsonElement);
		// Each period's matrix is symmetric with 5 on the diagonal. From 2026 to 2030 the a–b
		// value drops from 20 to 8 and b–c from 25 to 10, while a–c stays at 35. Starting in 2026
		// with 15 makes 2041 the year queried after the run.
		Scenario_GPT scenario = new Scenario_GPT("Mobilità e abitare", 2026, 15, zones, new Market_GPT[2]
		{
			testMarket_GPT("residential", "households"),
			testMarket_GPT("workplace", "jobs")
		}, new TransportPeriod_GPT[2]
		{
			new TransportPeriod_GPT(2026, new double?[3][]
			{
				new double?[3]
				{
					5.0,
					20.0,
					35.0
				},
				new double?[3]
				{
					20.0,
					5.0,
					25.0
				},
				new double?[3]
				{
					35.0,
					25.0,
					5.0
				}
			}, "synthetic acceptance fixture"),
			new TransportPeriod_GPT(2030, new double?[3][]
			{
				new double?[3]
				{
					5.0,
					8.0,
					35.0
				},
				new double?[3]
				{
					8.0,
					5.0,
					10.0
				},
				new double?[3]
				{
					35.0,
					10.0,
					5.0
				}
			}, "synthetic transport change")
		}, 0.05);
		// Uses LutiService.JsonOptions so that a luti_start with sourcePath reads the file in the
		// service's own format.
		await File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory, "scenario.json"), JsonSerializer.Serialize(scenario, LutiService.JsonOptions));
		JsonElement jsonElement2 = await dispatch_gpt("luti_catalog", new
		{
			projectPath = project.ProjectDirectory
		});
		// A fresh project must list zero runs, and anything else throws.
		if (jsonElement2.GetProperty("runs").GetArrayLength() != 0)
		{
			throw new Exception("Empty catalog");
		}
		// Three starts that must be refused: a wrong project ID, a revision one ahead of the
		// current one, and an inline scenario whose provenance names a different source revision
		// than expectedRevision.
		await Reject(() => dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = "wrong",
			expectedRevision = project.Revision,
			sourcePath = "scenario.json"
		}));
		await Reject(() => dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision + 1,
			sourcePath = "scenario.json"
		}));
		await Reject(() => dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			scenario,
			provenance = new
			{
				projectId = project.ProjectId,
				sourceRevision = project.Revision + 1
			}
		}));
		// The archive is copied in under the fixed name R06_21.zip, and acquisition is then called
		// twice with identical arguments.
		if (officialArchive != null)
		{
			string text2 = Path.Combine(project.ProjectDirectory, "luti-sources");
			JsonElement source;
			JsonElement result;
			Directory.CreateDirectory(text2);
			File.Copy(officialArchive, Path.Combine(text2, "R06_21.zip"));
			source = await dispatch_gpt("luti_acquire_istat", new
			{
				projectPath = project.ProjectDirectory,
				expectedProjectId = project.ProjectId,
				expectedRevision = project.Revision,
				year = 6
			});
			// The first acquisition must report edition 2021 and must not include a shapeZip
			// property.
			Check(source.GetProperty("edition").GetInt32() == 2021 && !source.TryGetProperty("shapeZip", out _), "Compact ISTAT provenance");
			result = await dispatch_gpt("luti_acquire_istat", new
			{
				projectPath = project.ProjectDirectory,
				expectedProjectId = project.ProjectId,
				expectedRevision = project.Revision,
				year = 6
			});
			// Equal sha256 values on the second call show that a repeated acquisition reuses the
			// cached source.
			Check(result.GetProperty("sha256").GetString() == source.GetProperty("sha256").GetString(), "Idempotent source cache");
		}
		string folder2 = Path.Combine(text, "boundary-test");
		// Builds the cache/regional-pbf layout from which the allocation source reads
		// study-area-osm.meta.json.
		Directory.CreateDirectory(Path.Combine(folder2, "cache", "regional-pbf"));
		string path3 = Path.Combine(folder2, "cache", "regional-pbf", "study-area-osm.meta.json");
		// A minimal model with study-area region ITH4 and one zone flagged osm_demand_zone.
		JsonElement allocationModel = JsonSerializer.SerializeToElement(new
		{
			infos = new
			{
				study_area = new { region = "ITH4" }
			},
			zones = new[]
			{
				new
				{
					properties = new
					{
						osm_demand_zone = true
					}
				}
			}
		});
		// The ring is closed, with the last point repeating the first, as GeoJSON polygons
		// require.
		const string polygon = "{\"type\":\"Polygon\",\"coordinates\":[[[13,45],[14,45],[14,46],[13,46],[13,45]]]}";
		await File.WriteAllTextAsync(path3, JsonSerializer.Serialize(new
		{
			region = "ITH4",
			polygon
		}));
		// The result must carry lutiAllocationBoundary with a Polygon geometry and a 64-character
		// sha256, which is the length of a hex SHA-256. The input element must still lack that
		// property.
		JsonElement jsonElement3 = await LutiAllocationSource.AttachAsync(folder2, allocationModel);
		Check(jsonElement3.GetProperty("lutiAllocationBoundary").GetProperty("geometry").GetProperty("type")
			.GetString() == "Polygon", "Extraction boundary absent");
		Check(jsonElement3.GetProperty("lutiAllocationBoundary").GetProperty("sha256").GetString()
			.Length == 64, "Boundary fingerprint absent");
		Check(!allocationModel.TryGetProperty("lutiAllocationBoundary", out _), "Source model mutated by allocation adapter");
		// Rewriting the cached region to ITH3 no longer matches the study area's "ITH4", so
		// attaching must now be refused.
		await File.WriteAllTextAsync(path3, JsonSerializer.Serialize(new
		{
			region = "ITH3",
			polygon
		}));
		await Reject(() => LutiAllocationSource.AttachAsync(folder2, allocationModel));
		// The first start expected to succeed, reading scenario.json from inside the project.
		JsonElement started = await dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			sourcePath = "scenario.json"
		});
		string id = started.GetProperty("jobId").GetString();
		DateTime utcNow = DateTime.UtcNow;
		// Each poll waits 20 ms before querying and gives up with TimeoutException after 30
		// seconds.
		DateTime deadline = utcNow.AddSeconds(30.0);
		JsonElement failed;
		do
		{
			await Task.Delay(20);
			failed = await dispatch_gpt("luti_job", new
			{
				projectPath = project.ProjectDirectory,
				jobId = id
			});
			if (DateTime.UtcNow > deadline)
			{
				throw new TimeoutException();
			}
		}
		while (failed.GetProperty("state").GetString() == "running");
		// The loop ends on any state other than "running", so completion is checked separately,
		// and the raw job JSON becomes the failure message.
		Check(failed.GetProperty("completed").GetBoolean(), failed.GetRawText());
		string runId = failed.GetProperty("runId").GetString();
		JsonElement output = await dispatch_gpt("luti_result", new
		{
			projectPath = project.ProjectDirectory,
			runId,
			year = 2041,
			zoneId = "b"
		});
		// A 15-year horizon yields 16 trend entries, and the check message attributes the extra
		// entry to the baseline.
		Check(output.GetProperty("trend").GetArrayLength() == 16, "Time series must include baseline");
		// The persisted value must differ from 100.0, which shows that the saved result records a
		// response rather than an untouched index.
		Check(output.GetProperty("yearResult").GetProperty("markets")[0].GetProperty("rentIndex")[1]
			.GetDouble() != 100.0, "Persisted response");
		// Running must not bump the project revision.
		Check((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision == project.Revision, "Source model mutated");
		JsonElement catalog = await dispatch_gpt("luti_catalog", new
		{
			projectPath = project.ProjectDirectory
		});
		Check(catalog.GetProperty("runs").GetArrayLength() == 1, "Run publication");
		// A sourcePath that climbs out of the project directory is refused, and so is a result
		// year of 1900, which lies outside the run.
		await Reject(() => dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			sourcePath = "../escape.json"
		}));
		await Reject(() => dispatch_gpt("luti_result", new
		{
			projectPath = project.ProjectDirectory,
			runId,
			year = 1900
		}));
		// The with-expression copies the scenario, cut to 4 years, keeping only the 2026 transport
		// period.
		Scenario_GPT coupledScenario = scenario with
		{
			Name = "Annual road integration",
			Years = 4,
			Transport = new TransportPeriod_GPT[1] { scenario.Transport[0] }
		};
		// The two road periods differ only in the a→b capacity, 10 in 2026 and 80 in 2028. The
		// demand record carries occupancy 1.2, which is checked after the run.
		RoadCoupling_GPT coupling = new RoadCoupling_GPT(new RoadPeriod_GPT[2]
		{
			RoadPeriod(2026, 10.0),
			RoadPeriod(2028, 80.0)
		}, new RoadDemand_GPT(0.6, 0.7, 1.2, 2.0, 0.05, (BackgroundTrip_GPT[]?)null), new RoadSolver_GPT(500, 0.0001, 160, 0.001, 0.001, 0.2, "deterministic", 5.0));
		await File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory, "annual.json"), JsonSerializer.Serialize(new
		{
			scenario = coupledScenario,
			coupling = coupling,
			provenance = new
			{
				source = "synthetic annual fixture"
			}
		}, LutiService.JsonOptions));
		// Starts from annual.json and blocks in WaitAsync until the job leaves "running".
		JsonElement annual = await WaitAsync(await dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			sourcePath = "annual.json"
		}));
		Check(annual.GetProperty("completed").GetBoolean(), annual.GetRawText());
		string coupledRunId = annual.GetProperty("runId").GetString();
		JsonElement traffic = await dispatch_gpt("luti_result", new
		{
			projectPath = project.ProjectDirectory,
			runId = coupledRunId,
			year = 2029,
			includeArcFlows = true
		});
		// 12 arcs come from 6 ordered pairs of distinct zones plus one out- and one in- connector
		// for each of the 3 zones.
		Check(traffic.GetProperty("traffic").GetProperty("arcIds").GetArrayLength() == 12, "Directed road results not persisted");
		Check(traffic.GetProperty("provenance").GetProperty("roadFeedback").GetProperty("demand").GetProperty("occupancy")
			.GetDouble() == 1.2, "Demand assumptions not persisted");
		// The single-year view must omit annualTraffic, even though arc flows were requested.
		Check(!traffic.GetProperty("provenance").TryGetProperty("annualTraffic", out _), "All-year arc vectors leaked into bounded view");
		// Adding coupling must change the input hash compared with the plain run.
		Check(traffic.GetProperty("inputSha256").GetString() != output.GetProperty("inputSha256").GetString(), "Coupled input hash missing");
		JsonElement bounded = await dispatch_gpt("luti_result", new
		{
			projectPath = project.ProjectDirectory,
			runId = coupledRunId
		});
		// Without includeArcFlows the traffic view must leave out arcIds.
		Check(!bounded.GetProperty("traffic").TryGetProperty("arcIds", out _), "Arc arrays must be opt-in");
		// Nested with-expressions cap demand iterations at 1. The run must end as "failed" with
		// completed false.
		JsonElement unconverged = await WaitAsync(await dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			scenario = coupledScenario,
			coupling = coupling with
			{
				Solver = coupling.Solver with
				{
					MaximumDemandIterations = 1
				}
			}
		}));
		Check(unconverged.GetProperty("state").GetString() == "failed" && !unconverged.GetProperty("completed").GetBoolean(), "Unconverged run published");
		catalog = await dispatch_gpt("luti_catalog", new
		{
			projectPath = project.ProjectDirectory
		});
		// Two entries are expected, the plain and the annual runs, so the failed run must not
		// publish one.
		Check(catalog.GetProperty("runs").GetArrayLength() == 2, "Failed run left a saved result");
		Check((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision == project.Revision, "Annual coupling mutated source");
		// One event spanning 2028–2030 with factor 1.1, plus an elasticity of -0.2 that is checked
		// in the stored provenance.
		YearCalendar_GPT annualCalendar = new YearCalendar_GPT(new YearEvent_GPT[1]
		{
			new YearEvent_GPT("growth", "Scheduled demand", 2028, 2030, "demand", Array.Empty<string>(), 1.1)
		}, -0.2);
		// This inline start carries the calendar without a coupling and must be refused. The file
		// below includes the coupling and is accepted.
		await Reject(() => dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			scenario = coupledScenario,
			annualCalendar
		}));
		await File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory, "yearly.json"), JsonSerializer.Serialize(new
		{
			scenario = coupledScenario,
			coupling = coupling,
			annualCalendar
		}, LutiService.JsonOptions));
		JsonElement yearly = await WaitAsync(await dispatch_gpt("luti_start", new
		{
			projectPath = project.ProjectDirectory,
			expectedProjectId = project.ProjectId,
			expectedRevision = project.Revision,
			sourcePath = "yearly.json"
		}));
		Check(yearly.GetProperty("completed").GetBoolean(), yearly.GetRawText());
		JsonElement year = await dispatch_gpt("luti_result", new
		{
			projectPath = project.ProjectDirectory,
			runId = yearly.GetProperty("runId").GetString(),
			year = 2028
		});
		// 2028 lies inside the event's 2028–2030 range, so its name must appear as the year's
		// first event.
		Check(year.GetProperty("trafficYear").GetProperty("events")[0].GetString() == "Scheduled demand", "Calendar evidence missing");
		Check(year.GetProperty("trafficYear").GetProperty("equilibrium").GetArrayLength() > 0, "Annual frequency evidence missing");
		Check(year.GetProperty("provenance").GetProperty("annualCalendar").GetProperty("tripTimeElasticity")
			.GetDouble() == -0.2, "Calendar not persisted");
		// A different hash from the annual run shows the calendar is part of the input hash.
		Check(year.GetProperty("inputSha256").GetString() != traffic.GetProperty("inputSha256").GetString(), "Calendar absent from hash");
		Check(!year.GetProperty("provenance").TryGetProperty("annualCalendarAudit", out _), "All-year audits leak into year view");
		// Records the paths, run IDs and inputs that later consumers of the fixture need.
		await File.WriteAllTextAsync(Path.Combine(text, "fixture.json"), JsonSerializer.Serialize(new
		{
			projectPath = project.ProjectDirectory,
			runId,
			scenario,
			coupledRunId,
			coupledScenario,
			coupling = coupling
		}, LutiService.JsonOptions));
		// The preparation tests run only when this environment variable is set, and they receive
		// its value.
		string? network = Environment.GetEnvironmentVariable("BRASARIX_LUTI_TEST_NETWORK");
		if (network != null)
		{
			await LutiPreparationTests.RunAsync(text, network);
		}
		Console.WriteLine(JsonSerializer.Serialize(new
		{
			ok = true,
			fixture = Path.Combine(text, "fixture.json"),
			projectPath = project.ProjectDirectory,
			runId
		}));
		// Returns before the local functions below, which are reachable only through calls.
		return;

		// Builds one road period. Every ordered pair of distinct zones gets a direct arc with
		// capacity 10, except a→b, which gets abCapacity. Each zone also gets connectors from
		// "o-id" and to "d-id" with capacity 1e9, and those ids match the RoadZone entries
		// returned.
		RoadPeriod_GPT RoadPeriod(int periodYear, double abCapacity)
		{
			List<RoadArc_GPT> arcs = new List<RoadArc_GPT>();
			foreach (Zone_GPT origin in zones)
			{
				foreach (Zone_GPT destination in zones)
				{
					if (origin.Id != destination.Id)
					{
						arcs.Add(new RoadArc_GPT(origin.Id + "-" + destination.Id, origin.Id, destination.Id, 15.0, (origin.Id == "a" && destination.Id == "b") ? abCapacity : 10.0, 0.15, 4.0));
					}
				}
			}
			foreach (Zone_GPT zone in zones)
			{
				arcs.Add(new RoadArc_GPT("out-" + zone.Id, "o-" + zone.Id, zone.Id, 0.0, 1000000000.0, 0.0, 4.0));
				arcs.Add(new RoadArc_GPT("in-" + zone.Id, zone.Id, "d-" + zone.Id, 0.0, 1000000000.0, 0.0, 4.0));
			}
			return new RoadPeriod_GPT(periodYear, "Synthetic native annual road test", arcs.ToArray(), zones.Select((Zone_GPT z) => new RoadZone_GPT(z.Id, "o-" + z.Id, "d-" + z.Id, 5.0)).ToArray());
		}

		// Does the same polling as the inline loop with a 60-second limit and returns the final
		// job element.
		async Task<JsonElement> WaitAsync(JsonElement startedJob)
		{
			DateTime limit = DateTime.UtcNow.AddSeconds(60.0);
			JsonElement job;
			do
			{
				await Task.Delay(20);
				job = await dispatch_gpt("luti_job", new
				{
					projectPath = project.ProjectDirectory,
					jobId = startedJob.GetProperty("jobId").GetString()
				});
				if (DateTime.UtcNow > limit)
				{
					throw new TimeoutException();
				}
			}
			while (job.GetProperty("state").GetString() == "running");
			return job;
		}

		// Turns a false condition into an Exception carrying the given message.
		static void Check(bool value, string message)
		{
			if (!value)
			{
				throw new Exception(message);
			}
		}

		// Passes only if the action throws InvalidOperationException or InvalidDataException.
		// Other exceptions propagate, and a normal return fails with "Invalid request accepted".
		static async Task Reject(Func<Task<JsonElement>> action)
		{
			try
			{
				await action();
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException)
			{
				return;
			}
			throw new Exception("Invalid request accepted");
		}
	}

	/// <summary>
	/// Every array has three entries, one for each fixture zone, so zones and markets must keep the
	/// same length.
	/// </summary>
	internal static Market_GPT testMarket_GPT(string id, string unit)
	{
		return new Market_GPT(id, unit, new double[3] { 120.0, 120.0, 120.0 }, new double[3] { 100.0, 100.0, 100.0 }, new double?[3]
		{
			10.0,
			12.0,
			8.0
		}, new double?[3]
		{
			2000.0,
			2400.0,
			1600.0
		}, 0.5, 1.0, 0.1, 0.3);
	}

	/// <summary>
	/// Serializes the anonymous argument object to a JsonElement before dispatch, so the property
	/// names above become the command's argument names.
	/// </summary>
	internal static Task<JsonElement> dispatch_gpt(string command, object args)
	{
		return LutiService.DispatchAsync(command, JsonSerializer.SerializeToElement(args));
	}
}
