/*
 * Builds a shop-level command-center snapshot from a set of analysis engines and turns it into an
 * insight report. BuildCommandCenter picks either live or demo machines and rebuilds their
 * observed cycles for the last five days. It then feeds the benchmark, waste and setup results
 * into opportunity ranking, whose output in turn feeds the scorecards, and assembles state counts
 * and filtered lists. ToInsightReport reads only a finished snapshot, so BuildCommandCenter has to
 * run first. Capacity and Shifts pass straight through to their engines.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;
using OBMETO.MachineMonitor.Core.Intelligence;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Orchestrates manufacturing-improvement analytics as SUPPLEMENTAL outputs.
/// Original OEE layers and existing diagnostics remain intact.
/// </summary>
public sealed class AnalyticsOrchestrator
{
    /// <summary>
    /// Each engine below is built once in the constructor and reused on every call, so they all see
    /// the same database and OEE engine.
    /// </summary>
    private readonly MonitorDatabase _db;
    private readonly OeeEngine _oee;
    private readonly CycleDetectionEngine _cycles;
    private readonly BenchmarkEngine _benchmarks;
    private readonly WasteDetectionEngine _waste;
    private readonly SetupAnalysisEngine _setups;
    private readonly JobScoreEngine _jobScores;
    private readonly MachineScorecardEngine _scorecards;
    private readonly CapacityEngine _capacity;
    private readonly ProductionTargetEngine _targets;
    private readonly JobRiskEngine _jobRisk;
    private readonly DataQualityEngine _dataQuality;
    private readonly ShiftComparisonEngine _shifts;
    /// <summary>
    /// The opportunity ranker needs neither the database nor OEE, because it works only on results
    /// handed to Rank.
    /// </summary>
    private readonly OpportunityEngine _opportunities = new();

    public AnalyticsOrchestrator(MonitorDatabase db, OeeEngine oee)
    {
        _db = db;
        _oee = oee;
        _cycles = new CycleDetectionEngine(db);
        _benchmarks = new BenchmarkEngine(db);
        _waste = new WasteDetectionEngine(db);
        _setups = new SetupAnalysisEngine(db);
        _jobScores = new JobScoreEngine(db, oee);
        _scorecards = new MachineScorecardEngine(oee);
        _capacity = new CapacityEngine(oee);
        _targets = new ProductionTargetEngine(db);
        _jobRisk = new JobRiskEngine(db);
        _dataQuality = new DataQualityEngine(db);
        _shifts = new ShiftComparisonEngine(db, oee);
    }

    public CommandCenterSnapshot BuildCommandCenter(string modeLabel, bool liveFocus)
    {
        var machines = _db.GetMachines();
        // Live focus keeps only non-demo machines and demo focus keeps only demo ones, so a
        // snapshot never mixes the two; with no matching machines every list and count below comes
        // out empty or zero.
        var target = liveFocus ? machines.Where(m => !m.IsDemo).ToList() : machines.Where(m => m.IsDemo).ToList();
        // The analysis window is the five days ending now in UTC, and today is the calendar date
        // of that same instant, which the day-scoped calls below use as their start.
        var to = DateTimeOffset.UtcNow;
        var from = to.AddDays(-5);
        var today = to.Date;

        // Refresh observed cycles (supplemental derivation — does not modify OEE).
        foreach (var m in target)
            _cycles.RebuildCyclesForMachine(m.Id, from, to, persist: true);

        var benchmarks = _benchmarks.BuildShop(target, from, to);
        var waste = _waste.Detect(target, from, to);
        var setups = _setups.Analyze(target, from, to);
        // Order matters here: ranking needs benchmarks, waste and setups, scorecards need the
        // ranked list, and job scoring and job risk both reuse the benchmarks.
        var oppAll = _opportunities.Rank(waste, benchmarks, setups);
        var jobScores = _jobScores.Score(target, benchmarks, from, to);
        var scorecards = _scorecards.Build(target, oppAll, waste, jobScores, from, to);
        _capacity.Analyze(target, today, to);
        var targetStatus = _targets.Evaluate(target, today, to);
        var jobRisk = _jobRisk.Assess(target, benchmarks);
        var quality = _dataQuality.Evaluate(target, to);

        // Machines whose day OEE is null are dropped rather than counted as zero, so shop OEE is a
        // plain unweighted mean of the rest; two machines at 0.6 and 0.8 plus one null give 0.7,
        // and if none has a value ShopOee becomes null.
        var shopOeeSamples = target.Select(m => _oee.ComputeForMachine(m, today, to, "day").Oee).Where(x => x != null).Select(x => x!.Value).ToList();
        // Taking the first entry treats the ranked list as best-first; it is null when nothing was
        // ranked, which switches the banner to its fallback text.
        var topOpportunity = oppAll.FirstOrDefault();
        // With an opportunity of 12.34 minutes, the banner reads "... (~12.3 min/day potential,
        // ...)", since the format keeps one decimal.
        var lossBanner = topOpportunity != null
            ? $"{modeLabel} · Top opportunity: {topOpportunity.Title} (~{topOpportunity.PotentialMinutesPerDay:0.0} min/day potential, {topOpportunity.Confidence} confidence)"
            : modeLabel + " · No ranked opportunities yet — keep collecting production cycles.";

        // Idle and Hold count as idle; Unknown, Stopped and Offline count as down; a state in none
        // of these groups is left out of every count. Recoverable minutes add up only the top five
        // opportunities, so 12, 8, 5, 3, 2 and 1 give 30. Outliers need a gap of at least 10%, and
        // recurring problems need at least three events.
        return new CommandCenterSnapshot
        {
            Mode = modeLabel,
            Running = target.Count(m => m.CurrentState == MachineState.Running),
            Idle = target.Count(m => m.CurrentState is MachineState.Idle or MachineState.Hold),
            Down = target.Count(m => m.CurrentState is MachineState.Unknown or MachineState.Stopped or MachineState.Offline),
            Alarm = target.Count(m => m.CurrentState == MachineState.Alarm),
            ShopOee = shopOeeSamples.Count == 0 ? null : shopOeeSamples.Average(),
            TodayRecoverableMinutes = oppAll.Take(5).Sum(o => o.PotentialMinutesPerDay),
            TopOpportunities = oppAll.Take(8).ToList(),
            CurrentlyDown = target.Where(m => m.CurrentState is MachineState.Unknown or MachineState.Stopped or MachineState.Offline).ToList(),
            CurrentlyIdle = target.Where(m => m.CurrentState is MachineState.Idle or MachineState.Hold).ToList(),
            PerformanceOutliers = benchmarks.Where(b => b.GapVsBestPercent >= 10).Take(8).ToList(),
            RecurringProblems = waste.Where(w => w.Frequency >= 3).Take(8).ToList(),
            AtRiskTargets = targetStatus.Where(t => t.AtRisk).ToList(),
            JobsAtRisk = jobRisk.Where(j => j.RiskLevel is "AT_RISK" or "WATCH").ToList(),
            Scorecards = scorecards,
            DataQuality = quality,
            LossBanner = lossBanner,
        };
    }

    /// <summary>
    /// Builds at most 17 insights in a fixed order: up to 6 recommendations, 4 recurring
    /// detections, 4 cycle-gap explanations and 3 data-quality gaps, all taken from the front of
    /// the snapshot's lists.
    /// </summary>
    public InsightReport ToInsightReport(CommandCenterSnapshot snap)
    {
        var insights = new List<Insight>();
        foreach (var o in snap.TopOpportunities.Take(6))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Recommend,
                Title = o.Title,
                Message = $"{o.Summary} Potential ~{o.PotentialMinutesPerDay:0.0} min/day ({o.Provenance}; ${o.EstimatedUsdPerDay:0}/day ESTIMATED).",
                Evidence = o.Evidence,
                Recommendation = o.Recommendation,
                Confidence = ConfidenceModel.Format(o.Confidence, "Ranked by duration × confidence."),
            });
        }

        foreach (var w in snap.RecurringProblems.Take(4))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Detect,
                Title = $"Recurring: {w.MachineName} · {w.Kind}",
                Message = w.Message,
                Evidence = w.Evidence,
                Recommendation = "Treat as pattern for investigation — language is association, not proven cause.",
                Confidence = ConfidenceModel.Format(w.Confidence, $"{w.Frequency} events"),
            });
        }

        foreach (var b in snap.PerformanceOutliers.Take(4))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Explain,
                Title = $"Cycle gap · {b.MachineName}",
                Message = $"Program {b.Program}: current {Fmt(b.CurrentAverageSeconds)} vs best {Fmt(b.BestSeconds)} ({b.GapVsBestPercent:0.0}% slower).",
                Evidence = new[] { $"n={b.SampleCount} Median={Fmt(b.MedianSeconds)} P90={Fmt(b.P90Seconds)} P95={Fmt(b.P95Seconds)}", "Benchmarks from OBSERVED part-count completions; durations CALCULATED." },
                Confidence = ConfidenceModel.Format(b.Confidence, "Historical comparable cycles"),
            });
        }

        foreach (var dq in snap.DataQuality.Take(3))
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.CapabilityGap,
                Title = $"Data quality · {dq.MachineName}",
                Message = dq.Message,
                Evidence = new List<string> { $"Kind={dq.Kind}" },
                Recommendation = "Resolve data quality before trusting OEE/opportunity $ figures for this machine.",
                Confidence = ConfidenceModel.Format(dq.Confidence, "Collector/telemetry checks"),
            });
        }

        // The fallback appears only when all four source lists gave nothing, so the report is
        // never empty.
        if (insights.Count == 0)
        {
            insights.Add(new Insight
            {
                Kind = InsightKind.Info,
                Title = "Insufficient evidence",
                Message = "Not enough cycle/downtime history yet for ranked opportunities.",
                Evidence = new[] { "Run Demo Shop or connect live MTConnect and collect through production." },
                Recommendation = "Keep collection running; benchmarks improve after repeatable part completions.",
            });
        }

        return new InsightReport
        {
            Endpoint = "shop-analytics",
            Summary = snap.LossBanner,
            Insights = insights,
            GeneratedAt = snap.GeneratedAt,
        };
    }

    /// <summary>
    /// Uses whatever machines and window the caller passes, with no live or demo filtering.
    /// </summary>
    public CapacitySummary Capacity(IEnumerable<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to) =>
        _capacity.Analyze(machines, from, to);

    /// <summary>
    /// Passes the caller's machines and local day to the shift comparison unchanged.
    /// </summary>
    public List<InsightLikeShift> Shifts(IEnumerable<MachineRecord> machines, DateTime dayLocal) =>
        _shifts.Compare(machines, dayLocal);

    /// <summary>
    /// Minutes and seconds, with hours in front from one hour up, so a cycle of 1 h 2 min 5 s shows
    /// as "1:02:05". Null shows as a dash.
    /// </summary>
    private static string Fmt(double? seconds) => seconds is { } s ? TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : "—";
}
