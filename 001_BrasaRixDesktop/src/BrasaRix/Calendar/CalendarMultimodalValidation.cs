/*
 * Checks a multimodal calendar configuration before use and throws ArgumentException at the first
 * group of rules that fails. Demand rows come first, then modal and convergence parameters, then
 * the transit service. The transit service is checked only when transit is enabled. Road-only runs
 * stop after the parameter checks.
 */
namespace BrasaRix.Calendar;

public static class CalendarMultimodalValidation
{
    /// <summary>
    /// A null options object passes without any check, so callers must handle the absent case
    /// themselves.
    /// </summary>
    public static void Validate(CalendarMultimodalOptions? o)
    {
        if (o is null) return;
        // At least one mode must be active, and the origin-destination pairs must be unique. The
        // sum check catches totals that overflow: two rows of double.MaxValue persons per hour are
        // each finite but add up to infinity.
        if (!o.Road && !o.Transit || o.DemandScope is not "common" and not "baseline-mode" || string.IsNullOrWhiteSpace(o.Evidence) ||
            o.Evidence.Length > 2000 || o.Population is null || o.Population.Length is < 1 or > 1000 ||
            o.Population.Any(p => p is null || string.IsNullOrWhiteSpace(p.Origin) || string.IsNullOrWhiteSpace(p.Destination) || p.Origin == p.Destination ||
                !Ok(p.PersonsPerHour) || !Fraction(p.BaselineRoadShare)) ||
            o.Population.Select(p => (p.Origin, p.Destination)).Distinct().Count() != o.Population.Length ||
            !double.IsFinite(o.Population.Sum(p => p.PersonsPerHour)))
            throw new ArgumentException("Select active modes, common or baseline-mode population, explicit evidence and 1–1000 unique interzonal person-rate OD rows.");
        // The transit tolerance must lie in (0, 0.01], while the mode scale and road time weight
        // must be strictly positive.
        if (!Fraction(o.ModeLearn) || !Fraction(o.ModeChange) || !double.IsFinite(o.ModeScaleSeconds) || o.ModeScaleSeconds <= 0 ||
            !double.IsFinite(o.RoadConstantSeconds) || !double.IsFinite(o.TransitConstantSeconds) ||
            !double.IsFinite(o.RoadTimeWeight) || o.RoadTimeWeight <= 0 || !double.IsFinite(o.PersonsPerCar) || o.PersonsPerCar is < 1 or > 20 ||
            o.TransitMaximumIterations is < 1 or > 100000 || !double.IsFinite(o.TransitTolerance) || o.TransitTolerance <= 0 || o.TransitTolerance > .01)
            throw new ArgumentException("Invalid modal learning, reconsideration, cost, occupancy or static transit convergence parameters.");
        // When transit is off, the service must be null, and the remaining checks are skipped.
        if (!o.Transit) { if (o.Service is not null) throw new ArgumentException("Disabled transit must not carry a service configuration."); return; }
        var s = o.Service ?? throw new ArgumentException("Select an immutable transit service version and reviewed inputs.");
        // VersionId must be a GUID in "N" form, which is 32 hex digits with no hyphens.
        // RoadContext must be "coupled" when road is also active and "fixed" for transit-only
        // runs.
        if (!Guid.TryParseExact(s.VersionId, "N", out _) || string.IsNullOrWhiteSpace(s.PeriodId) || s.WaitingAssumption != "exponential" || s.RoadContext != (o.Road ? "coupled" : "fixed") || s.Times is null || s.Access is null || s.Walks is null || s.Alignments is null ||
            !Ok(s.AlightSeconds) || new[]{s.WaitingWeight,s.RidingWeight,s.WalkingWeight}.Any(x=>!double.IsFinite(x)||x<=0))
            throw new ArgumentException("Transit uses explicit exponential waiting, coupled road times for joint runs or reviewed fixed times for transit-only runs.");
        // Segment counts are summed as long, and a null entry counts as zero in that sum. Null
        // entries are still rejected by the later Any checks in the same condition. Walks and
        // Alignments may be empty, but Access needs at least one row.
        if (s.Times.Length is < 1 or > 1000 || s.Times.Sum(x=>(long)(x?.SegmentSeconds?.Length??0))>10000 ||
            s.Access.Length is < 1 or > 10000 || s.Walks.Length>10000 || s.Alignments.Length>10000 || s.Times.Any(x=>x is null||string.IsNullOrWhiteSpace(x.PatternId)||string.IsNullOrWhiteSpace(x.Evidence)||x.SegmentSeconds is null||x.SegmentSeconds.Length is<1 or >10000||x.SegmentSeconds.Any(v=>!double.IsFinite(v)||v<=0)) ||
            s.Access.Any(x=>x is null||string.IsNullOrWhiteSpace(x.Zone)||string.IsNullOrWhiteSpace(x.Stop)||!Ok(x.AccessSeconds)||!Ok(x.EgressSeconds)) || s.Walks.Any(x=>x is null||string.IsNullOrWhiteSpace(x.FromStop)||string.IsNullOrWhiteSpace(x.ToStop)||!double.IsFinite(x.Seconds)||x.Seconds<=0) ||
            s.Alignments.Any(x=>x is null||string.IsNullOrWhiteSpace(x.Pattern)||x.Segment<0||x.LinkIds is null||x.LinkIds.Length is <1 or >1000||x.LinkIds.Any(string.IsNullOrWhiteSpace)||!double.IsFinite(x.BusPcu)||x.BusPcu<=0||!Ok(x.FixedSeconds)||string.IsNullOrWhiteSpace(x.Evidence)))
            throw new ArgumentException("Invalid reviewed transit timing, access, walk or per-segment road alignment.");
        // Transit-only runs must carry no road alignments.
        if (!o.Road && s.Alignments.Length != 0) throw new ArgumentException("Transit-only fixed-time context must not imply a road congestion calculation.");
    }
    /// <summary>
    /// Zero is accepted, so Ok means finite and non-negative, and Fraction means within [0, 1].
    /// </summary>
    internal static bool Ok(double x) => double.IsFinite(x) && x>=0;
    internal static bool Fraction(double x) => Ok(x) && x<=1;
}
