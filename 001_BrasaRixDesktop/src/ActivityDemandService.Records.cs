/*
 * Immutable records hold the activity-demand settings, a loaded scenario summary, and a loop's
 * outcome with its matrix run.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;

/// <summary>
/// Omitted arguments take these defaults, e.g. eight zones and a telework share of zero.
/// </summary>
internal sealed record ActivityDemandPreparation(
    int ZoneCount = 8, int PopulationFactor = 1, double TeleworkShare = 0);

internal sealed record ActivityDemandLoopControls(
    int MaxIterations = 12, double Relaxation = .5, int Seed = 42);

internal sealed record ActivityDemandScenario(string InputPath,int Persons,int Zones,double[] SuggestedBbox);
internal sealed record ActivityDemandLoopOutcome(
    string Status,int Iterations,string Artifacts,MatrixStoreRun Run);
