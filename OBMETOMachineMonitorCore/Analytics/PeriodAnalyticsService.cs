/*
 * Builds a read-only analytics snapshot for a date range, optionally narrowed to one machine,
 * machine group or shift, and holds a single cached result. Build first works out whether the shop
 * is live, demo or empty from the machine list and turns that mode plus the filters into a cache
 * key. A matching key returns the stored snapshot; otherwise BuildCore produces a new one, which
 * replaces the cache. The private helpers roll per-machine database reads into downtime Pareto and
 * per-day totals, clip alarm time to the window and turn engine outputs into a capped, ordered
 * list of surfaced insights.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Period-scoped management analytics. Read-only; all values are observed or explicitly estimated.</summary>
public sealed partial class PeriodAnalyticsService
{
    private readonly MonitorDatabase _db;
    private readonly OeeEngine _oee;
    private readonly AnalyticsOrchestrator _orchestrator;
    private readonly CycleDetectionEngine _cycles;
    private readonly BenchmarkEngine _benchmarks;
    private readonly WasteDetectionEngine _waste;
    private readonly SetupAnalysisEngine _setups;
    private readonly JobScoreEngine _jobScores;
    private readonly MachineScorecardEngine _scorecards;
    /// <summary>
    /// Unlike the other engines, this one is created without the database or OEE engine.
    /// </summary>
    private readonly OpportunityEngine _opportunities = new();
    private readonly CapacityEngine _capacity;
    private readonly JobRiskEngine _jobRisk;
    private readonly DataQualityEngine _dataQuality;
    private readonly ShiftComparisonEngine _shifts;

    /// <summary>
    /// The service keeps a single cache entry: a new key overwrites both fields, so switching back
    /// and forth between two filters rebuilds each time.
    /// </summary>
    private PeriodAnalyticsSnapshot? _cache;
    private string? _cacheKey;

    /// <summary>
    /// Every engine is built around the same database and OEE engine passed in here, so they all
    /// read one data source.
    /// </summary>
    public PeriodAnalyticsService(MonitorDatabase db, OeeEngine oee, AnalyticsOrchestrator orchestrator)
    {
        _db = db;
        _oee = oee;
        _orchestrator = orchestrator;
        _cycles = new CycleDetectionEngine(db);
        _benchmarks = new BenchmarkEngine(db);
        _waste = new WasteDetectionEngine(db);
        _setups = new SetupAnalysisEngine(db);
        _jobScores = new JobScoreEngine(db, oee);
        _scorecards = new MachineScorecardEngine(oee);
        _capacity = new CapacityEngine(oee);
        _jobRisk = new JobRiskEngine(db);
        _dataQuality = new DataQualityEngine(db);
        _shifts = new ShiftComparisonEngine(db, oee);
    }

    public PeriodAnalyticsSnapshot Build(
        AnalyticsDateRange range,
        long? machineId = null,
        string? machineGroup = null,
        string? shiftName = null,
        bool force = false,
        bool includePrevious = true)
    {
        // Any machine not flagged as demo makes the shop live, even if demo machines also exist.
        // With no machines at all, the mode is "EMPTY".
        var isLive = _db.GetMachines().Any(m => !m.IsDemo);
        var mode = isLive ? "LIVE SHOP" : _db.GetMachines().Any(m => m.IsDemo) ? "DEMO" : "EMPTY";
        // Mode is part of the key, so adding the first real machine changes the key and forces a
        // rebuild even with identical filters.
        var key = BuildCacheKey(mode, range, machineId, machineGroup, shiftName, includePrevious);
        // force skips the cache lookup, but its result is still stored as the new cache entry.
        if (!force && _cache != null && _cacheKey == key)
            return _cache;

        var snap = BuildCore(range, machineId, machineGroup, shiftName, isLive, mode, includePrevious);
        _cache = snap;
        _cacheKey = key;
        return snap;
    }

    /// <summary>
    /// Clears both fields together, so the next Build call always rebuilds.
    /// </summary>
    public void InvalidateCache()
    {
        _cache = null;
        _cacheKey = null;
    }

    public static string BuildCacheKey(string mode, AnalyticsDateRange range, long? machineId, string? machineGroup, string? shiftName, bool includePrevious)
    {
        // For Today, ThisWeek and ThisMonth the range end is rounded down into 30-second buckets.
        // An end moving from Unix second 990 to 1019 stays in bucket 33, so repeated calls inside
        // that span can reuse the cache. Other presets compare the exact end time.
        var coarse = range.Preset is DateRangePreset.Today or DateRangePreset.ThisWeek or DateRangePreset.ThisMonth;
        var bucket = coarse ? (range.To.ToUnixTimeSeconds() / 30).ToString() : range.To.ToString("o");
        // Null machine, group or shift values become empty segments, so they cannot be told apart
        // from empty strings.
        return $"{mode}|{range.Preset}|{range.From:o}|{bucket}|{machineId}|{machineGroup}|{shiftName}|{includePrevious}";
    }

    private static List<OpportunityItem> ScaleOpportunities(List<OpportunityItem> items, double windowDays)
    {
        // A window within 0.2 days of five days (4.8 to 5.2) returns the input list itself,
        // without copying or reordering.
        if (Math.Abs(windowDays - 5) < 0.2) return items;
        return items
            .Select(o => new OpportunityItem
            {
                Id = o.Id,
                MachineId = o.MachineId,
                MachineName = o.MachineName,
                Category = o.Category,
                Title = o.Title,
                Summary = o.Summary,
                PotentialMinutesPerDay = o.PotentialMinutesPerDay * (5.0 / Math.Max(1, windowDays)) * (windowDays / 5.0),
                EstimatedUsdPerDay = o.EstimatedUsdPerDay,
                Confidence = o.Confidence,
                Provenance = o.Provenance,
                Evidence = o.Evidence,
                Recommendation = o.Recommendation,
                RankScore = o.RankScore
            })
            .OrderByDescending(x => x.RankScore)
            .ToList();
    }

    private List<(string reason, double minutes)> AggregatePareto(List<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
    {
        // Reasons are merged without regard to case. Because the indexer setter keeps the existing
        // key, the casing seen first is the one reported.
        var agg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in machines)
            foreach (var (reason, sec) in _db.DowntimePareto(from, to, m.Id))
            {
                agg.TryGetValue(reason, out var prev);
                // The database reports seconds per reason; each machine's share is converted to
                // minutes and added to the running total.
                agg[reason] = prev + sec / 60.0;
            }
        return agg.OrderByDescending(kv => kv.Value).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    private List<(DateTime day, double minutes)> DowntimeByDay(List<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
    {
        // Keys are local calendar dates taken from each event's clipped start.
        var map = new Dictionary<DateTime, double>();
        foreach (var m in machines)
        {
            foreach (var dt in _db.GetDowntime(m.Id, from, to))
            {
                // Events are clipped to the window, and an event with no end is treated as running
                // until the window end.
                var start = dt.StartedAt < from ? from : dt.StartedAt;
                var end = dt.EndedAt ?? to;
                if (end > to) end = to;
                if (end <= start) continue;
                // The whole clipped duration goes to the start date, so a stop from 23:30 to 00:30
                // adds 60 minutes to the first day only.
                var day = start.ToLocalTime().Date;
                map.TryGetValue(day, out var prev);
                map[day] = prev + (end - start).TotalMinutes;
            }
        }
        return map.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    private double EstimateAlarmMinutes(long machineId, DateTimeOffset from, DateTimeOffset to)
    {
        // Active and cleared alarms are counted. The filter keeps alarms that overlap the
        // window, treating an open alarm as running until the window end.
        var alarms = _db.GetAlarms(machineId)
            .Where(a => a.StartedAt <= to && (a.EndedAt ?? to) >= from);
        double sum = 0;
        foreach (var a in alarms)
        {
            var s = a.StartedAt < from ? from : a.StartedAt;
            var e = a.EndedAt ?? to;
            if (e > to) e = to;
            // Concurrent alarms are each added in full, so the total can exceed wall-clock
            // minutes. Math.Max stops an alarm whose end comes before its start from reducing the
            // sum.
            sum += Math.Max(0, (e - s).TotalMinutes);
        }
        return sum;
    }

    private static string BenchmarkTier(MachineScorecard? card, int cycleCount)
    {
        // Fewer than five cycles marks the data as insufficient, whatever the score. Otherwise 80
        // and above is top, below 55 needs attention, and 55 up to 80 is typical.
        if (card == null || cycleCount < 5) return "Insufficient data";
        if (card.Overall >= 80) return "Top performer";
        if (card.Overall < 55) return "Needs attention";
        return "Typical";
    }

    private static List<SurfacedInsight> SurfaceInsights(
        IReadOnlyList<OpportunityItem> opps,
        IReadOnlyList<WasteFinding> waste,
        IReadOnlyList<CycleBenchmark> benchmarks,
        IReadOnlyList<JobRiskAssessment> risks,
        CapacitySummary capacity,
        IReadOnlyList<InsightLikeShift> shifts,
        IReadOnlyList<MachineScorecard> cards,
        AnalyticsDateRange range,
        string mode)
    {
        // Sections are added in a fixed order: opportunities, waste, benchmarks, job risk,
        // capacity, shifts, then scorecards. That order is the order shown to the caller.
        var list = new List<SurfacedInsight>();
        var labelShort = range.DisplayLabel;

        // At most ten opportunities are taken in their incoming order, with confidence mapped to
        // severity: High to HIGH, Medium to MEDIUM, anything else to WATCH.
        foreach (var o in opps.Take(10))
        {
            list.Add(new SurfacedInsight
            {
                Id = o.Id,
                Title = o.Title,
                Severity = o.Confidence == ConfidenceLevel.High ? "HIGH" : o.Confidence == ConfidenceLevel.Medium ? "MEDIUM" : "WATCH",
                Category = o.Category,
                MachineId = o.MachineId,
                Machines = o.MachineName,
                Evidence = o.Evidence,
                TimePeriod = labelShort,
                WhyItMatters = "Identified patterns can reduce productive capacity if they persist during scheduled production.",
                RecommendedAction = o.Recommendation ?? "Review staffing, material, scheduling, or setup activity during the identified windows.",
                Confidence = ConfidenceModel.Format(o.Confidence, $"Opportunity score {o.RankScore:0.0}")
            });
        }

        // Only waste patterns seen at least three times qualify, up to six; ten or more events
        // makes the finding HIGH.
        foreach (var w in waste.Where(x => x.Frequency >= 3).Take(6))
        {
            list.Add(new SurfacedInsight
            {
                Id = $"waste-{w.MachineId}-{w.Kind}",
                Title = $"Recurring pattern: {Humanize(w.Kind)}",
                Severity = w.Frequency >= 10 ? "HIGH" : "MEDIUM",
                Category = w.Kind,
                MachineId = w.MachineId,
                Machines = w.MachineName,
                Evidence = w.Evidence.Append($"{w.TotalMinutes:0.0} hours-equivalent minutes · {w.Frequency} events").ToList(),
                TimePeriod = labelShort,
                WhyItMatters = "Recurring idle or stop patterns during production windows can reduce productive capacity.",
                RecommendedAction = "Investigate with operators and scheduling — OBMETO does not claim a root cause from state data alone.",
                Confidence = ConfidenceModel.Format(w.Confidence, $"{w.Frequency} events")
            });
        }

        // The property pattern leaves out benchmarks with no gap value. A benchmark needs a gap of
        // at least 10% and eight or more samples.
        foreach (var b in benchmarks.Where(x => x.GapVsBestPercent is >= 10 && x.SampleCount >= 8).Take(4))
        {
            list.Add(new SurfacedInsight
            {
                Id = $"bench-{b.MachineId}-{b.Program}",
                Title = $"Cycle benchmarking gap · {b.MachineName}",
                Severity = "MEDIUM",
                Category = "CYCLE_PERFORMANCE",
                MachineId = b.MachineId,
                Machines = b.MachineName,
                Evidence = new[]
                {
                    $"Program {b.Program}; n={b.SampleCount}",
                    $"Current avg vs best gap {b.GapVsBestPercent:0.0}%",
                    "Benchmark results depend on the machines and time period selected."
                },
                TimePeriod = labelShort,
                WhyItMatters = "Larger gaps vs best observed cycles may indicate recoverable process variation.",
                RecommendedAction = "Compare tooling, setup, and process conditions against best observed runs.",
                Confidence = ConfidenceModel.Format(b.Confidence, "Historical comparable cycles")
            });
        }

        // Only AT_RISK and WATCH jobs are surfaced, up to four. A job with no machine is shown as
        // "Unassigned".
        foreach (var r in risks.Where(j => j.RiskLevel is "AT_RISK" or "WATCH").Take(4))
        {
            list.Add(new SurfacedInsight
            {
                Id = $"risk-{r.OrderId}-{r.JobNumber}",
                Title = $"Job risk indicator · {r.JobNumber}",
                Severity = r.RiskLevel == "AT_RISK" ? "HIGH" : "WATCH",
                Category = "JOB_RISK",
                MachineId = r.MachineId,
                Machines = r.MachineName ?? "Unassigned",
                Evidence = r.Evidence,
                TimePeriod = labelShort,
                WhyItMatters = "Risk indicator based on remaining quantity, due date, and cycle evidence — not a guarantee of failure.",
                RecommendedAction = "Review schedule priority and machine assignment.",
                Confidence = ConfidenceModel.Format(r.Confidence, r.PrimaryDriver)
            });
        }

        // Capacity is reported once, only above half an hour lost, and becomes HIGH from eight
        // hours.
        if (capacity.LostHours > 0.5)
        {
            list.Add(new SurfacedInsight
            {
                Id = "capacity-period",
                Title = "Potential capacity opportunity",
                Severity = capacity.LostHours >= 8 ? "HIGH" : "MEDIUM",
                Category = "CAPACITY",
                Machines = capacity.TopRecoverableMachine,
                Evidence = capacity.Evidence.Append($"Idle/down capacity ≈ {capacity.LostHours:0.0} h in period ({mode}).").ToList(),
                TimePeriod = labelShort,
                WhyItMatters = "Idle and down hours represent potential capacity opportunity, not automatic lost money.",
                RecommendedAction = "Investigate the top recoverable machine first.",
                Confidence = ConfidenceModel.Format(capacity.Confidence, "CALCULATED from state timeline")
            });
        }

        if (shifts.Count >= 2)
        {
            // The best shift is ranked by OEE, falling back to availability and then 0 when both
            // are missing. It can be the same shift as worstDown.
            var best = shifts.OrderByDescending(s => s.AverageOee ?? s.AverageAvailability ?? 0).First();
            // Needs at least two shifts; only the leading shift's evidence is appended after the
            // two summary lines.
            var worstDown = shifts.OrderByDescending(s => s.TotalDownMinutes).First();
            list.Add(new SurfacedInsight
            {
                Id = "shift-compare",
                Title = "Shift comparison",
                Severity = "INFO",
                Category = "SHIFT",
                Machines = "Shop",
                Evidence = new[]
                {
                    $"{best.ShiftName} leads on available OEE/availability metrics among configured shifts.",
                    $"{worstDown.ShiftName} shows higher relative downtime ({worstDown.TotalDownMinutes:0.0} min)."
                }.Concat(best.Evidence).ToList(),
                TimePeriod = labelShort,
                WhyItMatters = "Shift differences help focus investigation; they do not automatically attribute blame to operators.",
                RecommendedAction = "Compare staffing, job mix, and material flow across shifts.",
                Confidence = "Based on configured shift windows"
            });
        }

        // Uses the same below-55 threshold as BenchmarkTier, capped at three machines in incoming
        // order.
        foreach (var c in cards.Where(x => x.Overall < 55).Take(3))
        {
            list.Add(new SurfacedInsight
            {
                Id = $"score-{c.MachineId}",
                Title = $"Scorecard needs attention · {c.MachineName}",
                Severity = "HIGH",
                Category = "SCORECARD",
                MachineId = c.MachineId,
                Machines = c.MachineName,
                Evidence = c.Evidence.Append($"Overall={c.Overall}; Biggest issue: {c.BiggestIssue}").ToList(),
                TimePeriod = labelShort,
                WhyItMatters = "Low scorecards concentrate downtime, performance gaps, or recurring waste.",
                RecommendedAction = "Open Opportunities and Downtime for this machine.",
                Confidence = ConfidenceModel.Format(c.Confidence, "Scorecard engine")
            });
        }

        // The fallback entry appears only when every section produced nothing, and its advice
        // depends on whether the mode is DEMO.
        if (list.Count == 0)
        {
            list.Add(new SurfacedInsight
            {
                Id = "insufficient",
                Title = "Insufficient evidence",
                Severity = "INFO",
                Category = "DATA",
                Machines = "Shop",
                Evidence = new[] { "Not enough cycle/downtime history for ranked insights." },
                TimePeriod = labelShort,
                WhyItMatters = "Insights require observed production history.",
                RecommendedAction = mode == "DEMO" ? "Keep Demo Shop running so cycles accumulate." : "Connect a machine and collect through production.",
                Confidence = "N/A"
            });
        }

        return list;
    }

    /// <summary>
    /// Underscores become spaces and the text is lowercased before matching, so "MICRO_STOPS"
    /// becomes "micro stops" and maps to "Micro-stop pattern detected". Unknown kinds keep their
    /// original casing with the underscores replaced.
    /// </summary>
    private static string Humanize(string kind) => kind.Replace('_', ' ').ToLowerInvariant() switch
    {
        "excessive idle" => "Recurring idle pattern detected",
        "micro stops" => "Micro-stop pattern detected",
        "long downtime" => "Extended downtime pattern detected",
        "repeated alarms" => "Repeated alarm pattern detected",
        _ => kind.Replace('_', ' ')
    };
}
