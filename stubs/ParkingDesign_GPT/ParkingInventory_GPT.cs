// Stand-in for the parking design engine's source inventory (ParkingDesign_GPT): inventory records,
// evidence import, review and adoption bookkeeping, CSV/GeoJSON acquisition and geometric capacity
// proposals from frontage length, exclusions and bay length. All of it is plain bookkeeping.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ParkingDesign_GPT;

public sealed record InventoryAsset_GPT(string Id, string PoolId, string Kind, double LengthMetres, int Spaces, string Source);
public sealed record InventorySource_GPT(string Id, string Name, string Meaning, string Provider, string Method, string RightsNote, DateTimeOffset ImportedUtc, string Sha256);
public sealed record InventoryObservation_GPT(string Id, string? AssetId, string Quantity, double Value, string Unit, string Interpretation, string SourceId, DateTimeOffset? ObservedUtc);
public sealed record CapacityProposal_GPT(string Id, string AssetId, int Spaces, int LowerSpaces, int UpperSpaces, string Method, string[] Assumptions, string SourceId);
public sealed record InventoryDecision_GPT(string ProposalId, string AssetId, int Spaces, string Reviewer, string Rationale, string InventoryHash, DateTimeOffset DecidedUtc);
public sealed record ParkingInventory_GPT(string PlanId, InventoryAsset_GPT[] Assets, InventorySource_GPT[] Sources, InventoryObservation_GPT[] Observations, CapacityProposal_GPT[] Proposals, InventoryDecision_GPT[] Decisions);
public sealed record ParkingEvidenceBatch_GPT(InventorySource_GPT[] Sources, InventoryObservation_GPT[] Observations, CapacityProposal_GPT[] Proposals, string Schema);
public sealed record GeometryExclusion_GPT(double StartMetres, double EndMetres, string Reason);
public sealed record ParkingGeometryRequest_GPT(string AssetId, string Layout, GeometryExclusion_GPT[] Exclusions, double UncertaintyMetres, string Assumptions);
public sealed record GeometryResult_GPT(ParkingEvidenceBatch_GPT Batch, double UsableMetres, double BayMetres);

public static class ParkingInventoryContract_GPT
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static string Hash_GPT(ParkingInventory_GPT inventory) => Hash(inventory);
    public static string Hash_GPT(ParkingEvidenceBatch_GPT batch) => Hash(batch);
    internal static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options))).ToLowerInvariant();

    public static ParkingInventory_GPT FromPlan_GPT(CurbPlan_GPT plan)
    {
        CurbContract_GPT.Validate_GPT(plan);
        var lengths = plan.Streets.ToDictionary(s => s.Id, s => s.LengthMetres, StringComparer.Ordinal);
        return new(plan.Id, plan.Pools.Select(p => new InventoryAsset_GPT(p.PoolId, p.PoolId, p.Kind, p.StreetIds.Sum(s => lengths[s]), p.Spaces, "scenario")).ToArray(), [], [], [], []);
    }

    public static void Validate_GPT(ParkingInventory_GPT inventory)
    {
        Contract_GPT.Require(inventory is { Assets: not null, Sources: not null, Observations: not null, Proposals: not null, Decisions: not null } && !string.IsNullOrWhiteSpace(inventory.PlanId), "The inventory is incomplete.");
        Contract_GPT.Unique(inventory.Assets.Select(a => a.Id), "asset");
        foreach (var asset in inventory.Assets) Contract_GPT.Require(Contract_GPT.NonNegative(asset.LengthMetres) && asset.Spaces >= 0, $"Asset {asset.Id} has an invalid length or capacity.");
        Check(inventory, inventory.Sources, inventory.Observations, inventory.Proposals);
        var proposals = inventory.Proposals.ToDictionary(p => p.Id, StringComparer.Ordinal);
        Contract_GPT.Unique(inventory.Decisions.Select(d => d.ProposalId), "decision");
        foreach (var decision in inventory.Decisions)
            Contract_GPT.Require(proposals.TryGetValue(decision.ProposalId, out var proposal) && proposal.AssetId == decision.AssetId && proposal.Spaces == decision.Spaces && !string.IsNullOrWhiteSpace(decision.Reviewer) && !string.IsNullOrWhiteSpace(decision.Rationale), $"Decision on {decision.ProposalId} does not match a reviewed proposal.");
    }

    static void Check(ParkingInventory_GPT inventory, InventorySource_GPT[] sources, InventoryObservation_GPT[] observations, CapacityProposal_GPT[] proposals)
    {
        Contract_GPT.Unique(sources.Select(s => s.Id), "source");
        Contract_GPT.Unique(observations.Select(o => o.Id), "observation");
        Contract_GPT.Unique(proposals.Select(p => p.Id), "proposal");
        var assets = inventory.Assets.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var known = sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var o in observations) Contract_GPT.Require((string.IsNullOrEmpty(o.AssetId) || assets.Contains(o.AssetId)) && known.Contains(o.SourceId) && double.IsFinite(o.Value) && !string.IsNullOrWhiteSpace(o.Quantity), $"Observation {o.Id} names an unknown asset or source.");
        foreach (var p in proposals) Contract_GPT.Require(assets.Contains(p.AssetId) && known.Contains(p.SourceId) && 0 <= p.LowerSpaces && p.LowerSpaces <= p.Spaces && p.Spaces <= p.UpperSpaces, $"Proposal {p.Id} names an unknown asset or has inconsistent bounds.");
    }

    public static ParkingInventory_GPT Import_GPT(ParkingInventory_GPT inventory, ParkingEvidenceBatch_GPT batch)
    {
        Validate_GPT(inventory);
        Contract_GPT.Require(batch is { Sources: not null, Observations: not null, Proposals: not null } && batch.Schema == "parking-evidence-v1", "Unsupported evidence batch.");
        var next = inventory with { Sources = [.. inventory.Sources, .. batch.Sources], Observations = [.. inventory.Observations, .. batch.Observations], Proposals = [.. inventory.Proposals, .. batch.Proposals] };
        Validate_GPT(next);
        return next;
    }

    public static ParkingInventory_GPT Adopt_GPT(ParkingInventory_GPT inventory, string proposalId, string? expectedHash, string reviewer, string rationale, DateTimeOffset decidedUtc)
    {
        Validate_GPT(inventory);
        string hash = Hash_GPT(inventory);
        Contract_GPT.Require(expectedHash == hash, "Inventory changed; reload before adopting.");
        Contract_GPT.Require(!string.IsNullOrWhiteSpace(reviewer) && !string.IsNullOrWhiteSpace(rationale), "Record the reviewer and the rationale.");
        var proposal = inventory.Proposals.SingleOrDefault(p => p.Id == proposalId) ?? throw new InvalidDataException("Unknown capacity proposal.");
        Contract_GPT.Require(inventory.Decisions.All(d => d.ProposalId != proposalId), "The proposal was already adopted.");
        var next = inventory with { Decisions = [.. inventory.Decisions, new(proposal.Id, proposal.AssetId, proposal.Spaces, reviewer.Trim(), rationale.Trim(), hash, decidedUtc)] };
        Validate_GPT(next);
        return next;
    }

    /// <summary>The baseline plan with each asset's pool set to its latest adopted capacity.</summary>
    public static CurbPlan_GPT ExportPlan_GPT(CurbPlan_GPT baseline, ParkingInventory_GPT inventory)
    {
        Validate_GPT(inventory);
        Contract_GPT.Require(baseline.Id == inventory.PlanId, "The inventory belongs to another scenario.");
        var plan = baseline with { Pools = baseline.Pools.Select(pool => Adopted(inventory, pool)).ToArray() };
        CurbContract_GPT.Validate_GPT(plan);
        return plan;
    }

    internal static CurbPool_GPT Adopted(ParkingInventory_GPT inventory, CurbPool_GPT pool)
    {
        var assets = inventory.Assets.Where(a => a.PoolId == pool.PoolId).Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var decision = inventory.Decisions.LastOrDefault(d => assets.Contains(d.AssetId));
        return decision is null ? pool : pool with { Spaces = decision.Spaces };
    }
}

public static class ParkingAcquisition_GPT
{
    static readonly Dictionary<string, double> Bays = new(StringComparer.Ordinal) { ["parallel"] = 5.0, ["angled"] = 3.2, ["perpendicular"] = 2.5 };

    public static ParkingEvidenceBatch_GPT Import_GPT(ParkingInventory_GPT inventory, string content, string format, string provider, string method, string rightsNote, DateTimeOffset? observedUtc, DateTimeOffset importedUtc)
    {
        Contract_GPT.Require(!string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(method) && !string.IsNullOrWhiteSpace(rightsNote), "Record the provider, the method and the rights note.");
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        var source = new InventorySource_GPT("source-" + hash[..16], provider, format, provider, method, rightsNote, importedUtc, hash);
        var rows = format switch
        {
            "csv-comma" => Csv(content, ','),
            "csv-semicolon" => Csv(content, ';'),
            "geojson" => GeoJson(content),
            _ => throw new InvalidDataException("Unsupported inventory format.")
        };
        var observations = rows.Select((row, i) => new InventoryObservation_GPT($"{source.Id}:{i + 1}", string.IsNullOrWhiteSpace(row.GetValueOrDefault("assetId")) ? null : row["assetId"],
            Field(row, "quantity"), double.TryParse(Field(row, "value"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new InvalidDataException($"Row {i + 1} has no numeric value."),
            Field(row, "unit"), row.GetValueOrDefault("interpretation") ?? "", source.Id, observedUtc)).ToArray();
        var batch = new ParkingEvidenceBatch_GPT([source], observations, [], "parking-evidence-v1");
        ParkingInventoryContract_GPT.Import_GPT(inventory, batch);
        return batch;
    }

    static string Field(Dictionary<string, string> row, string name) => row.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : throw new InvalidDataException($"Missing {name}.");

    static List<Dictionary<string, string>> Csv(string content, char separator)
    {
        var lines = content.Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToArray();
        Contract_GPT.Require(lines.Length >= 2, "The table needs a header and at least one row.");
        var header = lines[0].Split(separator).Select(h => h.Trim()).ToArray();
        return lines.Skip(1).Select(line =>
        {
            var cells = line.Split(separator);
            Contract_GPT.Require(cells.Length == header.Length, "Each row needs one cell per column.");
            return header.Select((h, i) => (h, cells[i])).ToDictionary(c => c.h, c => c.Item2, StringComparer.Ordinal);
        }).ToList();
    }

    static List<Dictionary<string, string>> GeoJson(string content)
    {
        using var document = JsonDocument.Parse(content);
        return document.RootElement.GetProperty("features").EnumerateArray().Select(f => f.GetProperty("properties").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText(), StringComparer.Ordinal)).ToList();
    }

    /// <summary>Counts whole bays in each free stretch of the frontage; the bounds shorten or lengthen each stretch by the uncertainty.</summary>
    public static GeometryResult_GPT Geometry_GPT(ParkingInventory_GPT inventory, ParkingGeometryRequest_GPT request, DateTimeOffset createdUtc)
    {
        var asset = inventory.Assets.SingleOrDefault(a => a.Id == request.AssetId) ?? throw new InvalidDataException("Unknown inventory asset.");
        Contract_GPT.Require(Bays.TryGetValue(request.Layout ?? "", out double bay), "Unknown bay layout.");
        Contract_GPT.Require(Contract_GPT.NonNegative(request.UncertaintyMetres) && !string.IsNullOrWhiteSpace(request.Assumptions), "Record the uncertainty and the assumptions.");
        var exclusions = (request.Exclusions ?? []).OrderBy(e => e.StartMetres).ToArray();
        Contract_GPT.Require(exclusions.All(e => e.StartMetres >= 0 && e.EndMetres > e.StartMetres && e.EndMetres <= asset.LengthMetres && !string.IsNullOrWhiteSpace(e.Reason)), "Exclusions must lie on the frontage and give a reason.");
        var stretches = new List<double>(); double at = 0;
        foreach (var exclusion in exclusions) { if (exclusion.StartMetres > at) stretches.Add(exclusion.StartMetres - at); at = Math.Max(at, exclusion.EndMetres); }
        if (asset.LengthMetres > at) stretches.Add(asset.LengthMetres - at);
        int Count(double change) => stretches.Sum(s => (int)Math.Floor(Math.Max(0, s + change) / bay + 1e-9));
        string text = $"{asset.Id}|{request.Layout}|{string.Join(";", exclusions.Select(e => $"{e.StartMetres}-{e.EndMetres}"))}|{request.UncertaintyMetres}";
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var source = new InventorySource_GPT("geometry-" + hash[..16], "Geometric measurement", "geometry", "BrasaRix", request.Layout!, "Derived from the scenario frontage", createdUtc, hash);
        var proposal = new CapacityProposal_GPT("proposal-" + hash[..16], asset.Id, Count(0), Count(-request.UncertaintyMetres), Count(request.UncertaintyMetres), "geometry-" + request.Layout,
            [request.Assumptions.Trim(), .. exclusions.Select(e => $"{e.StartMetres}-{e.EndMetres} m: {e.Reason}")], source.Id);
        return new(new([source], [], [proposal], "parking-evidence-v1"), stretches.Sum(), bay);
    }

    /// <summary>Applies the adopted capacities to the current scenario; its rules, classes and streets stay as they are.</summary>
    public static CurbPlan_GPT Merge_GPT(CurbPlan_GPT current, CurbPlan_GPT baseline, ParkingInventory_GPT inventory)
    {
        CurbContract_GPT.Validate_GPT(current);
        ParkingInventoryContract_GPT.ExportPlan_GPT(baseline, inventory);
        Contract_GPT.Require(current.Id == baseline.Id && current.Pools.Select(p => p.PoolId).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(baseline.Pools.Select(p => p.PoolId).OrderBy(p => p, StringComparer.Ordinal)), "The scenario pools changed since the inventory was created.");
        var merged = current with { Pools = current.Pools.Select(pool => ParkingInventoryContract_GPT.Adopted(inventory, pool)).ToArray() };
        CurbContract_GPT.Validate_GPT(merged);
        return merged;
    }
}
