/*
 * Immutable record that groups one freight scenario's inputs, from establishments and movement
 * rates to zones, vehicle, stop probabilities and an optional background, into a single value.
 */
using System.Collections.Generic;
using T = FreightTransport_GPT;

namespace BrasaRix.Desktop;

/// <summary>
/// Record equality compares the arrays and the dictionary by reference, so two scenarios with equal
/// contents but separate array instances are unequal; Background is null when omitted.
/// </summary>
internal sealed record FreightScenario(
    string Name,
    string Chain,
    string Period,
    double PeriodHours,
    T.Establishment_GPT[] Establishments,
    T.MovementRate_GPT[] Rates,
    Dictionary<string,string> Hierarchy,
    FreightZone[] Zones,
    FreightVehicle Vehicle,
    string Method,
    double MeanStops,
    double[] StopProbabilities,
    double Beta,
    int FeedbackIterations,
    string Evidence,
    FreightBackground? Background = null);
