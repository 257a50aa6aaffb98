using System.Text.Json;
using BrasaRix.AssignmentContract_GPT;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class AssignmentTests
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void StaticPeriodsComeFromClockTimesOrTheLegacyMorningHours()
    {
        var period = StaticAssignmentPeriod.Read(Json(new { periodHours = 2.5, periodStart = "07:00", periodEnd = "09:30" }));
        Assert.Equal(("07:00", "09:30", 2.5), (period.Start, period.End, period.Hours));
        Assert.Equal("10:00", StaticAssignmentPeriod.Read(Json(new { periodHours = 3 })).End);
        Assert.Throws<InvalidDataException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 2, periodStart = "07:00", periodEnd = "09:30" })));
        Assert.Throws<InvalidDataException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 2, periodStart = "07:00" })));
        Assert.Throws<ArgumentException>(() => StaticAssignmentPeriod.Read(Json(new { periodHours = 4 })));
    }

    [Fact]
    public void OperationalGateRefusesRetiredMethodsAndAcceptsThePrimaryOnes()
    {
        foreach (var retired in new[] { "msa", "vc_pbcd", "tapas_bisection", "itapas" })
            Assert.Equal(AssignmentMethods_GPT.OperationalMessage_GPT,
                Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = retired }))).Message);
        AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "luce" }));
        AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "rg", pathRepresentation = "explicit" }));
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "rg", pathRepresentation = "explicit", maximumPaths = 3 })));
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.RequireOperational_GPT(Json(new { algorithm = "luce", algorithmOptions = new { batchSize = 4 } })));
    }

    [Fact]
    public void SettingsReadDefaultsBoundsAndTheElasticDemandLaw()
    {
        var luce = AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce" }));
        Assert.Equal(("sparse", 8, 10000, 1e-8), (luce.Profile, luce.Workers, luce.MaximumIterations, luce.GapTolerance));
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", workers = 0 })));
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "LUCE" })));
        var law = new { fullDemandCost = 600.0, zeroDemandCost = 1800.0, function = "linear" };
        Assert.Equal(1800, AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "rigid_capacity", demandLaw = law })).DemandLaw.ZeroDemandCost);
        Assert.Throws<ArgumentException>(() => AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", demandLaw = law })));
        Assert.Null(AssignmentMethods_GPT.Read_GPT(Json(new { algorithm = "luce", demandLaw = (object?)null })).DemandLaw);
    }

    [Fact]
    public async Task MethodCatalogueListsEveryOperationalMethodWithTheRecommendedDefaults()
    {
        Assert.True(AssignmentNativeCommands.Handles("assignment_methods"));
        var catalog = (await AssignmentNativeCommands.DispatchAsync("assignment_methods", Json(new { }))).GetProperty("catalog");
        var ids = catalog.GetProperty("methods").EnumerateArray().Select(method => method.GetProperty("id").GetString()!).ToArray();
        Assert.Equal(14, ids.Length);
        Assert.Contains("luce", ids);
        Assert.DoesNotContain("msa", ids);
        Assert.DoesNotContain("vc_pbcd", ids);
        Assert.Equal("luce", catalog.GetProperty("defaults").GetProperty("algorithm").GetString());
        await Assert.ThrowsAsync<ArgumentException>(() => AssignmentNativeCommands.DispatchAsync("assignment_unknown", Json(new { })));
    }
}
