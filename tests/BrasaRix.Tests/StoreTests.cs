/*
 * Exercises the desktop store and the services around it through xUnit facts: peer-folder commands
 * routed by DesktopCommandRouter, identifier and path checks, SQLite pager budgets, regional
 * extract choice and reuse, the block-grown result stream, the working-folder setting, and project
 * create, save, package and edit operations. Many facts run inside InTemp, which gives each its
 * own temporary folder and clears SQLite connection pools before deleting that folder recursively.
 * Projects are built from anonymous objects turned into JsonElement by Payload. They are then
 * changed through the store or a command dispatcher against an expected revision and reloaded, so
 * each assertion checks what was actually persisted. Several facts only call another self-test's
 * Run or RunAsync and pass as long as it does not throw.
 */
using System.Text.Json;
using BrasaRix.Desktop;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrasaRix.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// Serializes any anonymous object into a standalone JsonElement, the payload shape the stores
    /// and dispatchers take.
    /// </summary>
    static JsonElement Payload(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// xUnit counts this fact as passed unless Run throws, so the assertions live inside the codec
    /// self-test.
    /// </summary>
    [Fact]
    public void RowCodecDirectGeometrySelfTestPasses() => BrasaRixRowCodecDirectGeometryTests.Run();

    [Fact]
    public async Task NativePeerFolderInitializesPairsAndReportsJobs()
    {
        // Each run gets a fresh folder, so no state is left over from earlier runs; the finally
        // block removes it recursively.
        var folder = Directory.CreateTempSubdirectory("brasarix-peer-").FullName;
        // The page's native-* peer operations, as the main window's routing hands them on.
        Task<JsonElement> Route(string command, JsonElement payload) => DesktopCommandRouter.DispatchAsync(command, payload, null);
        try
        {
            // A 32-byte key encoded as Base64; the same string must come back unchanged from
            // native-state.
            var key = Convert.ToBase64String(new byte[32]);
            // Initializing binds the folder to project-1 and this key; the later native-init with
            // project-2 is expected to fail because of this binding.
            var init = await Route("native-init", Payload(new { folder, projectId = "project-1", key }));
            Assert.True(init.GetProperty("success").GetBoolean());
            var state = await Route("native-state", Payload(new { folder }));
            Assert.Equal("project-1", state.GetProperty("result").GetProperty("projectId").GetString());
            Assert.Equal(key, state.GetProperty("result").GetProperty("key").GetString());
            // Opening a pairing answers with the project's id in its id field, not the pairing id
            // passed in.
            var pairing = await Route("native-pairing-open", Payload(new { folder, pairingId = "pair-1", key, projectId = "project-1" }));
            Assert.Equal("project-1", pairing.GetProperty("result").GetProperty("id").GetString());
            var closed = await Route("native-pairing-close", Payload(new { folder, pairingId = "pair-1" }));
            Assert.True(closed.GetProperty("result").GetProperty("closed").GetBoolean());
            // An unknown job id does not throw; it is reported with state "missing".
            var job = await Route("native-job", Payload(new { folder, id = "unknown-job" }));
            Assert.Equal("missing", job.GetProperty("result").GetProperty("state").GetString());
            // Another project cannot take over the folder, and unknown operations are refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => Route("native-init", Payload(new { folder, projectId = "project-2" })));
            await Assert.ThrowsAsync<InvalidDataException>(() => Route("native-unknown", Payload(new { folder })));
        }
        finally
        {
            // The peer stores are closed before the recursive delete, which could otherwise fail
            // on a platform that locks files that are still open.
            NativePeerFileService.CloseStoresForTests();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void NativePeerContractRejectsUnsafeIdentifiersAndPaths()
    {
        // A plain identifier comes back unchanged, while ".." and an id containing a slash are
        // refused with InvalidDataException.
        Assert.Equal("peer-1", NativePeerContract.Id("peer-1"));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Id(".."));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Id("a/b"));
        // Relative refuses a path with a parent segment even when it would resolve back inside, as
        // "a/../b" does.
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Relative("a/../b"));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Hash("ABC"));
        var root = Path.GetTempPath();
        // Under joins the relative path to the root and the result must begin with the root's full
        // path.
        Assert.StartsWith(Path.GetFullPath(root), NativePeerContract.Under(root, "x/y"));
        // The two documents differ in key order at both levels and in whitespace, yet must give
        // the same canonical text.
        using var first = JsonDocument.Parse("{\"b\":1,\"a\":{\"d\":2,\"c\":3}}");
        using var second = JsonDocument.Parse("{ \"a\": {\"c\":3,\"d\":2}, \"b\": 1 }");
        Assert.Equal(NativePeerContract.CanonicalRecord(first.RootElement), NativePeerContract.CanonicalRecord(second.RootElement));
    }

    [Fact]
    public async Task ReplacementPagerBudgetFollowsMemoryHeadroomAndStaysOnItsConnection()
    {
        // The expected values are fixed points of the calculation: 4 GiB, 8 GiB and 1 GiB give
        // 131072 KiB (128 MiB), and 8 GiB, 1 GiB and 768 MiB give 8192 KiB.
        Assert.Equal(131072, ProjectReplacePagerBudget.CalculateCacheKiB(4294967296L, 8589934592L, 1073741824L));
        Assert.Equal(8192, ProjectReplacePagerBudget.CalculateCacheKiB(8589934592L, 1073741824L, 805306368L));
        // A first argument just 32 KiB above 64 MiB gives 2049 KiB, while exactly 64 MiB gives 0,
        // so the budget drops straight to zero rather than shrinking toward it.
        Assert.Equal(2049, ProjectReplacePagerBudget.CalculateCacheKiB(67141632L, 1073741824L, 0L));
        Assert.Equal(0, ProjectReplacePagerBudget.CalculateCacheKiB(67108864L, 1073741824L, 0L));
        Assert.Equal(0, ProjectReplacePagerBudget.CalculateCacheKiB(1073741824L, 1073741824L, 1073741824L));
        var folder = Directory.CreateTempSubdirectory("brasarix-pager-").FullName;
        try
        {
            // Pooling is off, so disposing the connection closes the file; the finally block still
            // clears all pools before deleting the folder.
            await using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, "p.sqlite")};Pooling=False");
            await connection.OpenAsync();
            // SQLite reports cache_size as a negative number when the size is set in KiB, which is
            // why the expected strings carry a minus sign.
            string Read() { using var c = connection.CreateCommand(); c.CommandText = "PRAGMA cache_size;"; return Convert.ToString(c.ExecuteScalar())!; }
            var initial = Read();
            // A budget of 0 leaves the connection's cache size untouched.
            await ProjectReplacePagerBudget.ApplyAsync(connection, null, 0);
            Assert.Equal(initial, Read());
            await ProjectReplacePagerBudget.ApplyAsync(connection, null, 4096);
            Assert.Equal("-4096", Read());
            // 2048 KiB is refused with ArgumentOutOfRangeException, and a refused call is expected
            // to leave the earlier -4096 setting in place.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ProjectReplacePagerBudget.ApplyAsync(connection, null, 2048));
            // The budget is applied inside a transaction that is disposed without a commit, yet
            // -32768 is still read afterwards, because cache_size belongs to the connection and is
            // not rolled back.
            using (var transaction = connection.BeginTransaction())
                await ProjectReplacePagerBudget.ApplyAsync(connection, transaction, 32768);
            Assert.Equal("-32768", Read());
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(folder, true); }
    }

    [Fact]
    public void RegionalExtractsFollowTheAdministrativeRegion()
    {
        // Each administrative region code must map to its own extract cache name, for example ITF1
        // to "sud" and FRM0 to "france-corse", while FRI2 falls back to the whole of France.
        foreach (var (code, cache) in new[] { ("ITI1", "centro"), ("ITF1", "sud"), ("FRM0", "france-corse"), ("FRI2", "france"), ("ES53", "spain-islas-baleares"), ("PT1C", "portugal") })
            Assert.Equal(cache, RegionalPbfSources.ForRegion(code).CacheName);
        // Region codes that have no known extract are refused, not mapped to a nearby region.
        Assert.Throws<InvalidDataException>(() => RegionalPbfSources.ForRegion("ES70"));
        Assert.Throws<InvalidDataException>(() => RegionalPbfSources.ForRegion("PT30"));
        // A file named for another region's extract is refused for FRM0.
        Assert.Throws<InvalidDataException>(() => RegionalPbfSources.ValidateKnownFileName(RegionalPbfSources.ForRegion("FRM0"), "spain-islas-baleares-latest.osm.pbf"));
        // Only the file name is checked: a full path whose name is corse-latest.osm.pbf is
        // accepted for FRM0, even though that region's cache name is "france-corse".
        RegionalPbfSources.ValidateKnownFileName(RegionalPbfSources.ForRegion("FRM0"), "/data/corse-latest.osm.pbf");
    }

    [Fact]
    public async Task RegionalExtractIsReusedOnlyWhenVerified()
    {
        var root = Directory.CreateTempSubdirectory("brasarix-extract-").FullName;
        try
        {
            string Folder(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            string first = Folder("first"), second = Folder("second"), shared = Path.Combine(root, "shared");
            // Every field of the identity takes part in matching, so a later copy that differs
            // only by a trailing space in the polygon is not accepted.
            var identity = new RegionalExtractReuse.Identity(9, "ITF1", "polygon", new string('a', 64), 10, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "sud-latest.osm.pbf", "https://example.invalid/sud");
            var partial = Path.Combine(first, "extract.partial");
            await File.WriteAllTextAsync(partial, "{\"nodes\":[1,2,3]}");
            // Commits the partial file as the first folder's extract and returns the manifest;
            // later lookups must return this same manifest.
            var manifest = await RegionalExtractReuse.CommitFreshAsync(partial, "{\"quarantinedFeatures\":0}", first, identity, 0);
            Assert.Equal(manifest, await RegionalExtractReuse.TryLocalAsync(first, identity));
            // Publishing copies the committed extract from the first folder to the shared location
            // and reports true on success.
            Assert.True(await RegionalExtractReuse.PublishSharedAsync(shared, first, manifest));
            // The second folder starts empty, so a hit here has to come from the shared copy,
            // which also leaves a local copy in the second folder.
            Assert.Equal(manifest, await RegionalExtractReuse.TrySharedAsync(shared, second, identity));
            // Identity matching is exact: a polygon string that differs only by a trailing space
            // gets no local hit.
            Assert.Null(await RegionalExtractReuse.TryLocalAsync(second, identity with { polygon = "polygon " }));
            // A flipped bit with the same length is caught by the content hash, and the shared copy repairs it.
            var copy = Path.Combine(second, RegionalExtractReuse.ExtractFile);
            var bytes = await File.ReadAllBytesAsync(copy); bytes[3] ^= 1; await File.WriteAllBytesAsync(copy, bytes);
            Assert.Null(await RegionalExtractReuse.TryLocalAsync(second, identity));
            Assert.Equal(manifest, await RegionalExtractReuse.TrySharedAsync(shared, second, identity));
            // The first folder is expected to be reported as an obsolete format when checked
            // against the value 10.
            Assert.True(await RegionalExtractReuse.HasObsoleteFormatAsync(first, 10));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ResultMemoryStreamGrowsInBlocksAndSharesReadOnlyViews()
    {
        using var stream = new ResultMemoryStream();
        // 3 MiB of bytes following the pattern i*7 truncated to a byte, so any misplaced block
        // shows up as a byte mismatch.
        var data = Enumerable.Range(0, 3 << 20).Select(i => (byte)(i * 7)).ToArray();
        stream.Write(data);
        // Rewinds to 2 bytes before the 1 MiB offset so that the four-byte overwrite straddles
        // that offset.
        stream.Position = (1 << 20) - 2;
        stream.Write([1, 2, 3, 4]);
        // The read view must see the overwrite and the untouched tail, and writing to the view
        // must throw NotSupportedException.
        using var view = stream.OpenRead();
        var read = new byte[data.Length];
        view.ReadExactly(read);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, read[((1 << 20) - 2)..((1 << 20) + 2)]);
        Assert.Equal(data[^10..], read[^10..]);
        Assert.Throws<NotSupportedException>(() => view.Write([0]));
        // Truncating still works while a view is open and sets Length to exactly 5.
        stream.SetLength(5);
        Assert.Equal(5, stream.Length);
    }

    [Fact]
    public void WorkingFolderIsSavedAtomicallyAndMustBeAnAbsoluteProjectFolder()
    {
        var root = Directory.CreateTempSubdirectory("brasarix-workfolder-").FullName;
        try
        {
            var settings = Path.Combine(root, "settings", "workspace.json");
            var folder = Path.Combine(root, "Projects");
            // Save creates the missing settings subfolder and the project folder itself.
            BrasaRix.ProjectWorkingDirectory.Save(folder, settings);
            Assert.Equal(folder, BrasaRix.ProjectWorkingDirectory.Read(settings));
            // GetFiles would throw if the folder were missing, so this proves that Save created
            // the folder but wrote no files into it.
            Assert.Empty(Directory.GetFiles(folder));
            Assert.Throws<InvalidDataException>(() => BrasaRix.ProjectWorkingDirectory.Validate("relative/folder"));
            // A drive or volume root is refused even though it is absolute.
            Assert.Throws<InvalidDataException>(() => BrasaRix.ProjectWorkingDirectory.Validate(Path.GetPathRoot(root)));
            // A projects folder under the local application data Programs\BrasaRix path must also
            // be refused.
            var installation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BrasaRix", "projects");
            Assert.Throws<InvalidDataException>(() => BrasaRix.ProjectWorkingDirectory.Validate(installation));
        }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// Gives each fact a unique temporary folder. Pools are cleared before the recursive delete so
    /// that pooled SQLite connections release their files even if the run throws.
    /// </summary>
    static async Task InTemp(string name, Func<string, Task> run)
    {
        var folder = Directory.CreateTempSubdirectory("brasarix-" + name + "-").FullName;
        try { await run(folder); }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(folder, true); }
    }

    [Fact] public Task StructuredStoreSelfTestPasses() => InTemp("structured", StructuredStoreTests.RunAsync);
    // The rendering lifecycle self-test runs the render cache shape self-test inside it.
    [Fact] public Task RenderingLifecycleSelfTestPasses() => InTemp("rendering", RenderingLifecycleTests.RunAsync);
    [Fact] public Task IncrementalProjectChangesSelfTestPasses() => InTemp("incremental", IncrementalProjectChangesTests.RunAsync);
    [Fact] public Task ProjectReplacePagerBudgetSelfTestPasses() => InTemp("replacepager", ProjectReplacePagerBudgetTests.RunAsync);
    // Chunked values round trip exactly; an aborted transfer leaves the model as created (no manifest added on open).
    [Fact] public Task ChunkedProjectValuesSelfTestPasses() => InTemp("chunked", ChunkedProjectValuesTests.RunAsync);
    /// <summary>
    /// Legacy hreg values are rewritten as one minus the stored value: 0.8 becomes 0.2 and 0.75
    /// becomes 0.25.
    /// </summary>
    [Fact]
    public Task LegacyHeadwayCoefficientsAreConvertedOnceAndMarkedInTheManifest() => InTemp("headway", async folder =>
    {
        var legacy = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "legacy"), "headway", "Headway", Payload(new
        {
            ttyps = new { bus = new { defc = new { hreg = 0.8 } } },
            transit_routes = new[] { new { type = "Feature", properties = new { id = "line", hreg = 0.75 }, geometry = (object?)null } }
        }));
        // Opening twice checks that the conversion happens once: a second conversion would turn
        // 0.2 back into 0.8, and the manifest marker is what prevents it.
        for (var open = 0; open < 2; open++)
        {
            var model = (await BrasaRixProjectStore.LoadAsync(legacy.ProjectDirectory)).Model;
            Assert.Equal(0.2, model.GetProperty("ttyps").GetProperty("bus").GetProperty("defc").GetProperty("hreg").GetDouble(), 9);
            Assert.Equal(0.25, model.GetProperty("transit_routes")[0].GetProperty("properties").GetProperty("hreg").GetDouble(), 9);
            Assert.Equal("coefficient-of-variation", model.GetProperty("manifest").GetProperty("hreg_definition").GetString());
        }
        // A legacy value above one would turn negative and is refused.
        var invalid = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "invalid"), "headway-invalid", "Headway", Payload(new { ttyps = new { bus = new { defc = new { hreg = 1.5 } } } }));
        await Assert.ThrowsAsync<InvalidDataException>(() => BrasaRixProjectStore.LoadAsync(invalid.ProjectDirectory));
    });
    // The polygon worker runs the Node runtime shipped beside the program; here it is the machine's node.
    [Fact]
    public Task PolygonEditingSelfTestPasses() => InTemp("polygon", folder =>
    {
        var runtime = Path.Combine(AppContext.BaseDirectory, "NodeRuntime", "node.exe");
        if (!File.Exists(runtime))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(runtime)!);
            // Links the first "node" found on a PATH entry under the name node.exe; if no PATH
            // entry has one, First throws and the fact fails.
            File.CreateSymbolicLink(runtime, Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(path => Path.Combine(path, "node")).First(File.Exists));
        }
        return PolygonEditingTests.RunAsync(folder);
    });
    [Fact] public Task TableIndexSelfTestPasses() => InTemp("tableindex", TableIndexTests.RunAsync);
    [Fact] public void CompactStoreSearchSelfTestPasses() => CompactStoreSearchTests.Run();
    [Fact] public Task ModelTableCommandsSelfTestPasses() => InTemp("modeltable", ModelTableCommandsTests.RunAsync);
    [Fact] public Task AutomaticZoningServiceSelfTestPasses() => InTemp("zoning", AutomaticZoningServiceTests.RunAsync);
    [Fact] public Task AutomaticZoningInputStagingSelfTestPasses() => InTemp("zoningstaging", AutomaticZoningInputStagingTests.RunAsync);
    [Fact]
    public Task ProjectIsCreatedSavedReopenedAndCarriedAsAPackage() => InTemp("package", async folder =>
    {
        // Builds a road link feature with a two-point line starting at longitude x, so each link
        // has its own geometry.
        static object Link(string id, double x) => new { type = "Feature", properties = new { id, ltyp = "road", tail = "a", head = "b" }, geometry = new { type = "LineString", coordinates = new[] { new[] { x, 42.0 }, new[] { x + .01, 42.0 } } } };
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "package-test", "Package test", Payload(new { links = new[] { Link("l1", 11) } }));
        // The persistence object is disposed before the project is reloaded below, so the load
        // reads what the replace session committed.
        await using (var persistence = new OsmWebViewProjectPersistence(project.ProjectDirectory, folder))
        {
            // The replace session is tied to the current revision and announces two entities,
            // matching the two links appended in the next call.
            var begun = Payload(await persistence.DispatchAsync("begin_project_replace", Payload(new { projectPath = project.ProjectDirectory, expectedRevision = project.Revision, totalEntities = 2 })));
            var sessionId = begun.GetProperty("writeSessionId").GetString();
            await persistence.DispatchAsync("append_project_collection", Payload(new { sessionId, collection = "links", valueKind = "array", propertyOrdinal = 0, startOrdinal = 0, value = new[] { Link("l1", 11), Link("l2", 12) }, firstChunk = true }));
            var saved = Payload(await persistence.DispatchAsync("complete_project_replace", Payload(new { sessionId }), null, true));
            // A completed replace raises the revision by exactly one.
            Assert.Equal(project.Revision + 1, saved.GetProperty("revision").GetInt64());
            // The session is used up once it completes, so a second completion with the same id is
            // refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => persistence.DispatchAsync("complete_project_replace", Payload(new { sessionId })));
        }
        var reopened = await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory);
        Assert.Equal(2, reopened.Model.GetProperty("links").GetArrayLength());
        var archive = Path.Combine(folder, "package.zip");
        // Export names the revision the caller expects; asking for one revision ahead is expected
        // to fail, so a stale export is not written.
        await ProjectPackageService.ExportAsync(project.ProjectDirectory, reopened.ProjectId, reopened.Revision, archive);
        await Assert.ThrowsAnyAsync<Exception>(() => ProjectPackageService.ExportAsync(project.ProjectDirectory, reopened.ProjectId, reopened.Revision + 1, Path.Combine(folder, "stale.zip")));
        var imported = await ProjectPackageService.ImportAsync(archive, Path.Combine(folder, "imported"));
        // The imported project keeps the source's id and revision, and its links must deep-equal
        // the reopened source.
        Assert.Equal((reopened.ProjectId, reopened.Revision), (imported.ProjectId, imported.Revision));
        Assert.True(JsonElement.DeepEquals(reopened.Model.GetProperty("links"), (await BrasaRixProjectStore.LoadAsync(imported.ProjectDirectory)).Model.GetProperty("links")));
        // A whole-model save answers the saved model, project fields included; saving it back unchanged keeps the revision.
        var whole = await BrasaRixProjectStore.SaveModelAsync(project.ProjectDirectory, Payload(new { infos = new { visible = new { roads = false } }, links = new[] { Link("l1", 11) } }), reopened.Revision);
        Assert.False(whole.Model.GetProperty("infos").GetProperty("visible").GetProperty("roads").GetBoolean());
        Assert.Equal(whole.Revision, (await BrasaRixProjectStore.SaveModelAsync(project.ProjectDirectory, whole.Model, whole.Revision)).Revision);
    });

    [Fact]
    public Task PairedTransitEditMirrorsTheReverseLineAndForksItsSharedSegment() => InTemp("paired", async folder =>
    {
        // Builds a Point feature from a single coordinate pair and a LineString from two or more.
        static object F(object properties, params double[][] points) => new { type = "Feature", properties, geometry = points.Length == 1 ? (object)new { type = "Point", coordinates = points[0] } : new { type = "LineString", coordinates = points } };
        double[] a = [12, 42], m = [12.001, 42.001], b = [12.002, 42];
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "paired", "Paired", Payload(new
        {
            nodes = new[] { F(new { id = "a" }, a), F(new { id = "b" }, b) },
            stops = new[] { F(new { id = "sa", node = "a" }, a), F(new { id = "sb", node = "b" }, b) },
            transit_routes = new[] { F(new { id = "line", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" } }, a, m, b),
                F(new { id = "line-r", ttyp = "bus", stops = new[] { "sb", "sa" }, segments = new[] { "segment-r" } }, b, m, a),
                F(new { id = "other", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" } }, a, m, b) },
            line_segments = new[] { F(new { id = "segment", tail = "sa", head = "sb" }, a, m, b), F(new { id = "segment-r", tail = "sb", head = "sa" }, b, m, a) },
            ttyps = new { bus = new { id = "bus" } }
        }));
        // Only the middle vertex moves, from latitude 42.001 to 42.0014.
        var edited = JsonSerializer.SerializeToNode(F(new { id = "line", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" } }, a, [12.001, 42.0014], b))!;
        var result = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, project.Revision,
            Payload(new[] { new { operation = "upsert", collection = "transit_routes", id = "line", feature = edited } }), pairGeometry: true);
        var model = (await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model;
        JsonElement Item(string collection, string id) => model.GetProperty(collection).EnumerateArray().Single(item => item.GetProperty("properties").GetProperty("id").GetString() == id);
        Assert.Equal(42.0014, Item("transit_routes", "line-r").GetProperty("geometry").GetProperty("coordinates")[1][1].GetDouble());
        // The edited line must now point at a new segment id, forked from the shared "segment".
        var fork = Item("transit_routes", "line").GetProperty("properties").GetProperty("segments")[0].GetString()!;
        Assert.NotEqual("segment", fork);
        Assert.Equal(42.0014, Item("line_segments", fork).GetProperty("geometry").GetProperty("coordinates")[1][1].GetDouble());
        // The original segment keeps 42.001 for "other", while the fork carries 42.0014.
        Assert.Equal(42.001, Item("line_segments", "segment").GetProperty("geometry").GetProperty("coordinates")[1][1].GetDouble());
        // The mirrored and forked changes are all saved under a single revision step.
        Assert.Equal(project.Revision + 1, result.Project.Revision);
    });

    [Fact]
    public Task InteractiveStopMoveCarriesItsNodeRoadsSegmentsAndLines() => InTemp("stopmove", async folder =>
    {
        static object F(object properties, params double[][] points) => new { type = "Feature", properties, geometry = points.Length == 1 ? (object)new { type = "Point", coordinates = points[0] } : new { type = "LineString", coordinates = points } };
        double[] a = [12, 42], m = [12.001, 42.001], b = [12.002, 42];
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "stop-move", "Stop move", Payload(new
        {
            nodes = new[] { F(new { id = "a" }, a), F(new { id = "b" }, b) },
            links = new[] { F(new { id = "road", tail = "a", head = "b", ltyp = "road", sped = 50, leng = 160, nlan = 1, capa = 250 }, a, m, b) },
            stops = new[] { F(new { id = "sa", node = "a" }, a), F(new { id = "sb", node = "b" }, b) },
            transit_routes = new[] { F(new { id = "line", ttyp = "bus", stops = new[] { "sa", "sb" }, segments = new[] { "segment" } }, a, m, b) },
            line_segments = new[] { F(new { id = "segment", tail = "sa", head = "sb" }, a, m, b) },
            ltyps = new { road = new { id = "road" } },
            ttyps = new { bus = new { id = "bus" } }
        }));
        // The stop moves to a new point; its node "a" and everything that starts at that node
        // should follow.
        var stop = JsonSerializer.SerializeToNode(F(new { id = "sa", node = "a" }, [12.0002, 42.0003]))!;
        object Move(string id = "sa") => new { operation = "upsert", collection = "stops", id, feature = stop };
        // An interactive edit takes one element only; the stop then moves as a move of its node.
        await Assert.ThrowsAsync<InvalidDataException>(() => BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, project.Revision, Payload(new[] { Move(), Move() }), interactiveEdit: true));
        var moved = await BrasaRixProjectStore.ApplyEntityMutationsAsync(project.ProjectDirectory, project.Revision, Payload(new[] { Move() }), interactiveEdit: true);
        var model = (await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model;
        // Returns a point's coordinates, or the first vertex of a line, which is the end that sits
        // on node "a" in every collection here.
        double[] First(string collection, string id, bool point = false)
        {
            var geometry = model.GetProperty(collection).EnumerateArray().Single(item => item.GetProperty("properties").GetProperty("id").GetString() == id).GetProperty("geometry").GetProperty("coordinates");
            return (point ? geometry : geometry[0]).EnumerateArray().Select(c => c.GetDouble()).ToArray();
        }
        // The node, the road link, the line segment and the transit line all start at the moved
        // position.
        Assert.All(new[] { First("nodes", "a", true), First("links", "road"), First("line_segments", "segment"), First("transit_routes", "line") }, p => Assert.Equal([12.0002, 42.0003], p));
        // Node b and the far ends stay where they were.
        Assert.Equal(b, First("nodes", "b", true));
        Assert.Equal(project.Revision + 1, moved.Project.Revision);
    });

    [Fact]
    public Task TransitDesignRoadPathCutsEachStopSegmentFromItsDirectedLinks() => InTemp("roadpath", async folder =>
    {
        // Three points along one latitude, named A, B and C by index.
        double[][] at = [[12.45, 41.90], [12.46, 41.90], [12.47, 41.90]];
        object Point(int i) => new { type = "Feature", properties = new { id = "ABC"[i].ToString() }, geometry = new { type = "Point", coordinates = at[i] } };
        // Road(a) links letter a to the next letter, so Road(0) is "AB" with leng 100 and Road(1)
        // is "BC" with leng 200.
        object Road(int a, object? tsys) => new { type = "Feature", properties = new { id = "ABC".Substring(a, 2), tail = "ABC"[a].ToString(), head = "ABC"[a + 1].ToString(), leng = 100.0 * (a + 1), tsys }, geometry = new { type = "LineString", coordinates = new[] { at[a], at[a + 1] } } };
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder, "project"), "road-path", "Road path", Payload(new
        {
            nodes = new[] { Point(0), Point(1), Point(2) },
            stops = new[] { Point(0), Point(1), Point(2) },
            links = new[] { Road(0, new { bus = 1 }), Road(1, null) }
        }));
        // The pattern asks for stops A, B and C joined by segments AB and BC, matching the road
        // links in order.
        var pattern = new TransitDesignPattern("line", "Line", null!, ["A", "B", "C"], ["AB", "BC"], "bus", null!, 10, 2, "reviewed", "", new() { ["peak"] = 2 });
        Task<JsonElement> RoadPath(string[] linkIds, object? busAccess = null, string[]? stopIds = null) => TransitDesignService.DispatchAsync("transit_design_road_path",
            Payload(new { projectPath = project.ProjectDirectory, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, pattern = pattern with { StopIds = stopIds ?? pattern.StopIds }, linkIds, busAccess }));
        // Each stop-to-stop segment should come from exactly one directed link: AB between A and
        // B, and BC between B and C.
        var path = await RoadPath(["AB", "BC"]);
        var segments = path.GetProperty("pattern").GetProperty("drawing").GetProperty("segments");
        Assert.Equal(["AB", "BC"], segments.EnumerateArray().Select(s => s.GetProperty("properties").GetProperty("roadLinkIds").EnumerateArray().Single().GetString()));
        // The first segment takes AB's 100 m, and the total is 100 + 200 = 300 m.
        Assert.Equal((100.0, 300.0), (segments[0].GetProperty("properties").GetProperty("leng").GetDouble(), path.GetProperty("lengthMeters").GetDouble()));
        // The stops anchor at the path's node occurrences A0, B1, C2; a path running on past the last stop is refused.
        Assert.Equal([0, 1, 2], path.GetProperty("anchorIndices").EnumerateArray().Select(a => a.GetInt32()));
        Assert.Contains("candidate", (await Assert.ThrowsAsync<InvalidDataException>(() => RoadPath(["AB", "BC"], stopIds: ["A", "B"]))).Message);
        // AB declares bus access, BC none: BC stays to be declared and adoption resets the operating assumptions.
        Assert.Equal(["BC"], path.GetProperty("blocked").EnumerateArray().Select(b => b.GetString()));
        Assert.Equal("unknown", path.GetProperty("pattern").GetProperty("engineeringStatus").GetString());
        // Reversing the link order breaks the chain from the first stop, and the path is refused
        // as disconnected.
        Assert.Contains("Disconnected", (await Assert.ThrowsAsync<InvalidDataException>(() => RoadPath(["BC", "AB"]))).Message);
        // Bus access passed as false for AB is refused, even though the link itself declares bus
        // access.
        Assert.Contains("non percorribile", (await Assert.ThrowsAsync<InvalidDataException>(() => RoadPath(["AB", "BC"], new { AB = false }))).Message);
    });

    [Fact]
    public Task RegionalPbfStudyAreaCommandTakesOnlyTheRegionsOwnCompleteSource() => InTemp("regionalpbf", async folder =>
    {
        // A small closed ring, used only as the requested study area.
        var geometry = new { type = "Polygon", coordinates = new[] { new[] { new[] { 12.3, 41.8 }, new[] { 12.7, 41.8 }, new[] { 12.7, 42.0 }, new[] { 12.3, 41.8 } } } };
        Task<JsonElement> Prepare(string name)
        {
            // Writes 16 bytes under the given name and offers it as the local source, which is too
            // short to be a complete extract.
            File.WriteAllBytes(Path.Combine(folder, name), new byte[16]);
            return DesktopCommandRouter.DispatchAsync("prepare_regional_pbf_study_area", Payload(new { projectPath = folder, region = "ITF1", geometry, sourcePolicy = "reuse", localSourcePath = Path.Combine(folder, name) }), null);
        }
        // A local file must carry the region's extract name and is refused while incomplete; it is never moved.
        Assert.Contains("sud", (await Assert.ThrowsAsync<InvalidDataException>(() => Prepare("picked.osm.pbf"))).Message);
        Assert.Contains("incomplete", (await Assert.ThrowsAsync<InvalidDataException>(() => Prepare("sud-latest.osm.pbf"))).Message);
        // The refused file stays where it was after both failures.
        Assert.True(File.Exists(Path.Combine(folder, "picked.osm.pbf")));
    });
}
