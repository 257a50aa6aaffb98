/*
 * Immutable description of one option: kind, default, optional bounds and choices, and modes.
 */
namespace BrasaRix.AssignmentContract_GPT;

internal sealed record StochasticRoadOption_GPT(
    string Id,string Label,string Kind,object DefaultValue,
    double? Minimum,double? Maximum,string[]? Choices,string[] Modes,bool Advanced);
