/*
 * Serves the worksite commands: it lists and reads saved worksite plans, previews an automatic
 * schedule, and saves a validated plan as a manifest. A plan is a calendar scenario plus phases;
 * each phase groups event ids under a worksite and phase name and may depend on other phases with
 * a lag in days. WorksiteScheduler orders phases so that each predecessor comes before its
 * dependents, derives each phase's date span from its events, checks or enforces the predecessor
 * gaps, and builds the timeline rows. Validate is used both when saving and on the result of
 * scheduling.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

/// <summary>
/// Predecessors hold phase keys as produced by WorksiteScheduler.Key, so they refer to Id when it
/// is set and to "Worksite / Phase" otherwise.
/// </summary>
internal sealed record WorksitePhase(string Worksite, string Phase, string[] EventIds, string? Id = null, string[]? Predecessors = null, int LagDays = 0);

internal static class WorksitePlanService
{
    internal static bool Handles(string command) => command is
        "worksites_catalog" or "worksites_save" or "worksites_read" or "worksites_schedule";

    /// <summary>
    /// The project is loaded first for every command. Save and schedule both need "scenario" and
    /// "phases" in the arguments, and a null phases array becomes empty.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string path, string command, JsonElement args)
    {
        var project = await CivilScenarioStore.Project(path, args);
        if (command == "worksites_catalog") return CivilScenarioStore.Json(new { scenarios = CivilScenarioStore.List(project, "worksites") });
        if (command == "worksites_read") return CivilScenarioStore.Read(project, "worksites", CivilScenarioStore.Text(args, "planId", 120));
        if (command is not ("worksites_save" or "worksites_schedule")) throw new InvalidDataException("Unknown worksite operation.");
        var scenario = JsonSerializer.Deserialize<CalendarScenario>(args.GetProperty("scenario"), CalendarFiles.ScenarioJson) ?? throw new InvalidDataException("Missing calendar.");
        var phases = JsonSerializer.Deserialize<WorksitePhase[]>(args.GetProperty("phases"), CalendarFiles.ScenarioJson) ?? [];
        // Scheduling writes nothing to disk: the shifted scenario replaces "scenario" in a copy of
        // the arguments, that copy goes through calendar_preview, and the scheduled result is
        // returned.
        if (command == "worksites_schedule")
        {
            scenario = WorksiteScheduler.Schedule(scenario, phases);
            var preview = JsonNode.Parse(args.GetRawText())!.AsObject();
            preview["scenario"] = JsonSerializer.SerializeToNode(scenario, CalendarFiles.Json);
            await CalendarService.DispatchAsync(path, "calendar_preview", CivilScenarioStore.Json(preview));
            return CivilScenarioStore.Json(new { scenario, phases, timeline = WorksiteScheduler.Timeline(scenario, phases) });
        }
        // Saving does not shift dates. Phases must already respect their predecessors, and
        // calendar_preview receives the original arguments.
        Validate(scenario, phases);
        await CalendarService.DispatchAsync(path, "calendar_preview", args);
        // Each save gets a fresh GUID folder, so saving the same plan twice creates two manifests.
        var id = Guid.NewGuid().ToString("N");
        var folder = CivilScenarioStore.Folder(project.ProjectDirectory, "worksites", id);
        var manifest = CivilScenarioStore.Json(new
        {
            id,
            name = scenario.Name,
            projectId = project.ProjectId,
            revision = project.Revision,
            createdAt = DateTimeOffset.UtcNow.ToString("O"),
            scenario,
            phases,
            timeline = WorksiteScheduler.Timeline(scenario, phases),
            fingerprint = CalendarFiles.Hash(JsonSerializer.Serialize(scenario, CalendarFiles.Json))
        });
        // The project is loaded again and its result discarded before the folder and manifest are
        // written.
        await CivilScenarioStore.Project(path, args);
        Directory.CreateDirectory(folder);
        CalendarFiles.Write(Path.Combine(folder, "manifest.json"), manifest);
        return manifest;
    }

    /// <summary>
    /// Enforces 1–100 phases, non-blank names of at most 120 characters, unique (worksite, phase)
    /// pairs, and at least one event per phase. Every scenario event must belong to exactly one
    /// phase: unknown or repeated ids fail inside the loop, and unassigned events fail afterwards.
    /// </summary>
    internal static void Validate(CalendarScenario scenario, WorksitePhase[] phases)
    {
        CalendarFiles.Validate(scenario);
        if (phases.Length is < 1 or > 100 || scenario.Events.Length == 0)
            throw new InvalidDataException("Define at least one worksite phase and event.");
        var events = scenario.Events.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        var pairs = new HashSet<(string Worksite, string Phase)>();
        foreach (var phase in phases)
        {
            if (string.IsNullOrWhiteSpace(phase.Worksite) || phase.Worksite.Length > 120 ||
                string.IsNullOrWhiteSpace(phase.Phase) || phase.Phase.Length > 120 ||
                !pairs.Add((phase.Worksite, phase.Phase)) || phase.EventIds is not { Length: > 0 })
                throw new InvalidDataException("Give every worksite and phase a distinct name and at least one event.");
            foreach (var id in phase.EventIds)
                if (!events.Contains(id) || !assigned.Add(id))
                    throw new InvalidDataException("Each calendar event must belong to exactly one phase.");
        }
        if (!assigned.SetEquals(events)) throw new InvalidDataException("Assign all calendar events to a worksite phase.");
        WorksiteScheduler.ValidateDependencies(scenario, phases);
    }
}

internal static class WorksiteScheduler
{
    /// <summary>
    /// Two names of at most 120 characters joined by " / " come to at most 243 characters, which is
    /// within the 245 limit Order applies.
    /// </summary>
    internal static string Key(WorksitePhase p) => p.Id ?? $"{p.Worksite} / {p.Phase}";

    /// <summary>
    /// A depth-first search over predecessors: state 1 marks a phase still on the stack, so
    /// reaching it again means a cycle, and state 2 marks a finished phase. If A depends on B,
    /// visiting A visits B first, giving [B, A]. A predecessor key with no matching phase throws.
    /// </summary>
    private static WorksitePhase[] Order(WorksitePhase[] phases)
    {
        if (phases.Length is < 1 or > 100) throw new InvalidDataException("Use 1–100 phases.");
        var map = new Dictionary<string, WorksitePhase>(StringComparer.Ordinal);
        foreach (var phase in phases)
        {
            // Key is computed three times here; the 245 limit applies to explicit Ids as well as
            // to derived keys.
            if (string.IsNullOrWhiteSpace(Key(phase)) || Key(phase).Length > 245 || !map.TryAdd(Key(phase), phase) || phase.LagDays is < 0 or > 3 * 365)
                throw new InvalidDataException("Phase identities must be unique; lag is 0–1095 days.");
            if (phase.Predecessors is { Length: > 100 } || phase.Predecessors is { } prior && prior.Distinct().Count() != prior.Length)
                throw new InvalidDataException("Phase dependencies must be distinct.");
        }
        var state = new Dictionary<string, int>();
        var ordered = new List<WorksitePhase>();
        void Visit(string id)
        {
            if (!map.TryGetValue(id, out var phase)) throw new InvalidDataException("Unknown predecessor: " + id);
            if (state.TryGetValue(id, out var seen))
            {
                if (seen == 1) throw new InvalidDataException("Cyclic phase dependencies.");
                return;
            }
            state[id] = 1;
            foreach (var predecessor in phase.Predecessors ?? [])
                Visit(predecessor);
            state[id] = 2;
            ordered.Add(phase);
        }
        foreach (var phase in phases) Visit(Key(phase));
        return [.. ordered];
    }

    /// <summary>
    /// A phase spans from its earliest event start to its latest event end, and an event with no
    /// end counts as ending the day after the scenario end.
    /// </summary>
    private static (DateOnly Start, DateOnly End) Bounds(CalendarScenario s, WorksitePhase p)
    {
        if (p.EventIds is not { Length: > 0 }) throw new InvalidDataException("A phase needs at least one event.");
        var events = p.EventIds.Select(id => s.Events.SingleOrDefault(e => e.Id == id) ?? throw new InvalidDataException("Unknown phase event.")).ToArray();
        return (events.Min(e => e.Start), events.Max(e => e.End ?? s.End.AddDays(1)));
    }

    /// <summary>
    /// Checks dates without moving them. If a predecessor ends on day 100 and the lag is 3, the
    /// phase must start on day 103 or later.
    /// </summary>
    internal static void ValidateDependencies(CalendarScenario s, WorksitePhase[] phases)
    {
        var order = Order(phases);
        var bounds = phases.ToDictionary(Key, p => Bounds(s, p));
        foreach (var phase in order)
        {
            var current = bounds[Key(phase)];
            foreach (var id in phase.Predecessors ?? [])
                if (current.Start.DayNumber < bounds[id].End.DayNumber + phase.LagDays)
                    throw new InvalidDataException("A phase starts before its predecessors finish. Use automatic scheduling or adjust its dates.");
        }
    }

    /// <summary>
    /// Phases are visited in dependency order, and each one moves later by whole days as a block.
    /// Its new start is the latest of its own start, the scenario start, and each predecessor's
    /// shifted finish plus lag, so the shift is never negative. For example, a predecessor
    /// finishing on day 10 with lag 2 moves a phase spanning days 5–8 by 7 days, so it then
    /// finishes on day 15.
    /// </summary>
    internal static CalendarScenario Schedule(CalendarScenario s, WorksitePhase[] phases)
    {
        var order = Order(phases);
        var events = s.Events.ToDictionary(e => e.Id);
        var assigned = new HashSet<string>();
        var finish = new Dictionary<string, DateOnly>();
        foreach (var phase in order)
        {
            var bounds = Bounds(s, phase);
            // Every event must have an end date; open-ended events cannot be shifted.
            if (phase.EventIds.Any(id => !assigned.Add(id)) || phase.EventIds.Any(id => events[id].End is not { } _))
                throw new InvalidDataException("Scheduling requires finite events assigned to exactly one phase.");
            var earliest = s.Start;
            var desired = Math.Max(earliest.DayNumber, bounds.Start.DayNumber);
            foreach (var id in phase.Predecessors ?? []) desired = Math.Max(desired, finish[id].DayNumber + phase.LagDays);
            var shift = desired - bounds.Start.DayNumber;
            // The shifted end may reach the day after the scenario end, matching how Bounds treats
            // open-ended events.
            if (bounds.End.DayNumber + shift > s.End.DayNumber + 1)
                throw new InvalidDataException("Scheduled phases exceed the calendar horizon. Extend its end date.");
            foreach (var id in phase.EventIds)
            {
                var event_ = events[id];
                events[id] = event_ with { Start = event_.Start.AddDays(shift), End = event_.End!.Value.AddDays(shift) };
            }
            finish[Key(phase)] = bounds.End.AddDays(shift);
        }
        // After the loop, every scenario event must have been claimed by some phase; the full
        // Validate then rechecks the shifted scenario.
        if (!assigned.SetEquals(events.Keys)) throw new InvalidDataException("Assign every event to exactly one phase.");
        var scheduled = s with { Events = [.. s.Events.Select(e => events[e.Id])] };
        WorksitePlanService.Validate(scheduled, phases);
        return scheduled;
    }

    /// <summary>
    /// Rows keep the input phase order, not the dependency order, and durationDays counts the days
    /// from start to end.
    /// </summary>
    internal static object[] Timeline(CalendarScenario s, WorksitePhase[] phases) => [.. phases.Select(p =>
    {
        var bounds = Bounds(s, p);
        return new { id = Key(p), p.Worksite, p.Phase, bounds.Start, bounds.End, durationDays = bounds.End.DayNumber - bounds.Start.DayNumber, predecessors = p.Predecessors ?? [], lagDays = p.LagDays };
    })];
}
