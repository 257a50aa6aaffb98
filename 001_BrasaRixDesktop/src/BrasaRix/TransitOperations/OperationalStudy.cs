namespace BrasaRix.TransitOperations;

/// <summary>
/// An operational study: the timetabled trips of one service day, the rules a vehicle schedule
/// keeps, and the rules that cut vehicle blocks into crew duties. Read from JSON by
/// TransitOperationsEngine.Read with the engine's web (camelCase) names.
/// </summary>
public sealed record OperationalStudy(string Name, OperationalInputs Operations);

/// <summary>
/// Crew rules are optional; without them the crew and joint stages cannot run.
/// </summary>
public sealed record OperationalInputs(
    AutomaticTransitDesign_GPT.VehicleProblem_GPT Vehicles,
    AutomaticTransitDesign_GPT.CrewRules_GPT? Crew = null);
