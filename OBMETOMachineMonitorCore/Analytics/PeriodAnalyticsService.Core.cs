/*
 * Builds one period analytics snapshot for a chosen set of machines. BuildCore picks the machines
 * and asks Windows for the time slices to measure. It runs the shop-wide engines once over the
 * span those slices cover, then walks each machine and adds up its time figures slice by slice
 * through Measure and the database. The per-machine rows are averaged and summed into shop
 * figures, then graded for data quality and health. When asked, the result is compared with the
 * period just before, which BuildCore builds by calling itself once with the comparison switched
 * off.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// The build half of the period analytics: every figure of the snapshot for the machines in scope,
/// over the range or, when a defined shift is named, over that shift's hours inside the range.
/// </summary>
public sealed partial class PeriodAnalyticsService
{
    /// <summary>
    /// A null machineId or machineGroup means no filter on that field, and the group name matches
    /// without regard to case. isLive picks live or demo machines. mode is copied into the
    /// snapshot, where "DEMO" sets IsDemo. includePrevious asks for one extra build of the
    /// preceding range, used only for the deltas.
    /// </summary>
    private PeriodAnalyticsSnapshot BuildCore(
        AnalyticsDateRange range,
        long? machineId,
        string? machineGroup,
        string? shiftName,
        bool isLive,
        string mode,
        bool includePrevious)
    {
        // Demo machines are in scope only when the shop has no live machine, so the two never mix.
        var machines = _db.GetMachines()
            .Where(m => m.IsDemo != isLive
                        && (machineId is null || m.Id == machineId)
                        && (machineGroup is null || string.Equals(m.MachineGroup, machineGroup, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Either the whole range or one clipped slice per local day for a named shift. An empty
        // list means the shift never falls inside the range.
        var windows = Windows(range, shiftName);
        // The measured time is the sum of the slices, not the length of the range: an 8-hour shift
        // over five days gives 144000 s, although the range spans 120 hours.
        var windowSeconds = windows.Sum(w => (w.To - w.From).TotalSeconds);
        // Time figures are summed window by window; the pattern engines read the span from the
        // first window's start to the last one's end.
        var from = windows.Count > 0 ? windows[0].From : range.From;
        // With no slices both ends are range.From, so every engine below sees an empty span.
        var to = windows.Count > 0 ? windows[^1].To : range.From;

        // The order matters because later engines take earlier results: opportunities use waste,
        // benchmarks and setups; job scores use benchmarks; scorecards use all of them.
        var benchmarks = _benchmarks.BuildShop(machines, from, to);
        var waste = _waste.Detect(machines, from, to);
        var setups = _setups.Analyze(machines, from, to);
        // Ranked opportunities are scaled by the measured time in days; the five 8-hour shifts
        // above give 144000 / 86400 ≈ 1.67.
        var opportunities = ScaleOpportunities(_opportunities.Rank(waste, benchmarks, setups), windowSeconds / 86400.0);
        var jobScores = _jobScores.Score(machines, benchmarks, from, to);
        var scorecards = _scorecards.Build(machines, opportunities, waste, jobScores, from, to);

        // One row per machine in scope, in the id order GetMachines returns.
        var rows = new List<MachinePerformanceRow>();
        // Counts machines with an event or a data snapshot inside any slice; it feeds the
        // data-quality grade and the insufficient-data reason.
        var machinesWithEvents = 0;
        foreach (var m in machines)
        {
            // Run, idle and down seconds and the OEE parts, combined over all slices.
            var metric = Measure(m, windows);
            // GetEvents returns only the machine's newest 5000 events, newest first, and these are
            // the only events the check below looks at.
            var events = _db.GetEvents(m.Id, 5000);
            // Events count inside [From, To) of a slice. Otherwise one stored data snapshot in the
            // slice is enough, so the snapshot query asks for a single row.
            var hasData = windows.Any(w => events.Any(e => e.TsUtc >= w.From && e.TsUtc < w.To)
                                           || _db.GetMachineDataSeries(m.Id, w.From, w.To, 1).Any());
            if (hasData) machinesWithEvents++;
            // Cycles are recalculated slice by slice with persist: false, and the counts of the
            // slices are added.
            var cycles = windows.Sum(w => _cycles.RebuildCyclesForMachine(m.Id, w.From, w.To, persist: false));
            // Utilization is run time over the measured time, clamped to 0–100: 100800 s of run
            // over 144000 s gives 70. A machine without data gets a fixed note in place of the
            // engine's notes.
            rows.Add(new MachinePerformanceRow
            {
                MachineId = m.Id,
                MachineName = m.Name,
                RunMinutes = metric.RunSeconds / 60.0,
                IdleMinutes = metric.IdleSeconds / 60.0,
                DownMinutes = metric.DownSeconds / 60.0,
                AlarmMinutes = windows.Sum(w => EstimateAlarmMinutes(m.Id, w.From, w.To)),
                UtilizationPercent = windowSeconds > 0 ? Math.Clamp(metric.RunSeconds / windowSeconds * 100.0, 0, 100) : 0,
                Availability = metric.Availability,
                Performance = metric.Performance,
                Quality = metric.Quality,
                Oee = metric.Oee,
                QualityAvailable = metric.Quality.HasValue,
                QualityNote = metric.Quality.HasValue
                    ? "Quality from manual good/scrap counts."
                    : "Quality unavailable — no good/scrap counts entered for this machine.",
                CycleCount = cycles,
                // Same cut as the waste engine's micro-stops: stops strictly between 0 and 180 s.
                MicroStopEvents = windows.Sum(w => _db.GetDowntime(m.Id, w.From, w.To).Count(d => d.DurationSeconds is > 0 and < 180)),
                BenchmarkTier = BenchmarkTier(scorecards.FirstOrDefault(c => c.MachineId == m.Id), cycles),
                PartCountSnapshot = m.PartCount,
                Notes = hasData ? metric.Notes ?? "" : "Not enough data: no machine events in the selected period.",
            });
        }

        // A single machine with manual good/scrap counts is enough to make quality available for
        // the whole shop.
        var qualityMachines = rows.Count(r => r.QualityAvailable);
        // Machines without a figure are left out of the averages; none at all leaves them null.
        var shopOee = rows.Average(r => r.Oee);
        // Average over a plain double throws on an empty sequence, hence the guard; the nullable
        // averages return null instead.
        var utilization = rows.Count == 0 ? 0 : rows.Average(r => r.UtilizationPercent);
        // Downtime is a shop total in minutes, not an average.
        var downtime = rows.Sum(r => r.DownMinutes);

        // Capacity is analysed separately for each slice.
        var capacities = windows.Select(w => _capacity.Analyze(machines, w.From, w.To)).ToList();
        // The machine with the most idle plus down minutes, ignoring machines with none; null when
        // every row is zero.
        var topLost = rows.Where(r => r.IdleMinutes + r.DownMinutes > 0).MaxBy(r => r.IdleMinutes + r.DownMinutes);
        // A single slice keeps the engine's own summary. Several slices are combined by summing
        // hours, naming the top machine from the rows, and taking the first slice's evidence. With
        // no slices the sums are zero and the evidence is empty.
        var capacity = capacities.Count == 1 ? capacities[0] : new CapacitySummary
        {
            AvailableHours = capacities.Sum(c => c.AvailableHours),
            RunningHours = capacities.Sum(c => c.RunningHours),
            LostHours = capacities.Sum(c => c.LostHours),
            TopRecoverableMachine = topLost?.MachineName ?? "",
            TopRecoverableHours = topLost is null ? 0 : (topLost.IdleMinutes + topLost.DownMinutes) / 60.0,
            Confidence = machines.Count > 0 ? ConfidenceLevel.Medium : ConfidenceLevel.Low,
            Evidence = capacities.FirstOrDefault()?.Evidence ?? [],
        };

        // Issues are judged against the current time, not the end of the period.
        var issues = _dataQuality.Evaluate(machines, DateTimeOffset.UtcNow);
        // One continuous range with the length of the measured time, starting at the first slice:
        // five 8-hour shifts give from to from + 40 hours.
        var observed = new AnalyticsDateRange { Preset = range.Preset, From = from, To = from.AddSeconds(windowSeconds) };
        // The grade is told whether any quality counts exist, whether any shift is enabled, and
        // how many machines had data.
        var dataQuality = DataQualitySummaryEvaluator.Evaluate(machines, issues, observed, qualityMachines > 0,
            _db.GetShifts().Any(s => s.Enabled), machinesWithEvents);
        var scopeIds = machines.Select(m => m.Id).ToHashSet();
        // Only the newest 500 unacknowledged alerts are read, and of those only the ones on
        // machines in scope are counted.
        var activeAlerts = _db.GetAlerts(500, activeOnly: true).Count(a => scopeIds.Contains(a.MachineId));
        var health = ShopHealthEvaluator.Evaluate(scorecards, opportunities, issues, shopOee, activeAlerts, dataQuality.Grade);

        // Only the Insufficient grade marks the period as lacking data; any other grade lets the
        // figures count.
        var hasEnough = dataQuality.Grade != DataQualityGrade.Insufficient;
        // The checks run in order and the first match wins: no machines, then no shift hours, then
        // no machine data. Any other Insufficient grade falls through to the last message.
        var reason = hasEnough ? ""
            : machines.Count == 0 ? "No machines in the active shop mode."
            : windows.Count == 0 ? $"The {shiftName} shift has no hours in the selected period."
            : machinesWithEvents == 0 ? "Missing machine event data for the selected period."
            : "Observation period shorter than one hour.";

        // With no machine or group filter every risk is kept. With a filter, only risks whose
        // machine id is in scope remain, and risks without a machine id drop out.
        var risks = _jobRisk.Assess(machines, benchmarks)
            .Where(r => (machineId is null && machineGroup is null) || (r.MachineId is long id && scopeIds.Contains(id)))
            .ToList();
        // The range's last local day, with To taken as exclusive: a range ending at local midnight
        // gives the day before. An empty or reversed range uses From's day.
        var lastDay = (range.To > range.From ? range.To.AddTicks(-1) : range.From).ToLocalTime().Date;
        // Shifts are compared on that single day only, not across the range.
        var shifts = _shifts.Compare(machines, lastDay);

        // The previous period has the same length and ends where this one starts; a side without
        // enough data gives an unavailable delta rather than a zero.
        AnalyticsDateRange? previousRange = null;
        // These stay null, and the change list stays empty, when includePrevious is false.
        PeriodDelta? oeeDelta = null, utilizationDelta = null, downtimeDelta = null;
        var whatChanged = new List<string>();
        if (includePrevious)
        {
            previousRange = DateRangeEngine.PreviousEquivalent(range);
            // The nested build passes includePrevious: false, so recursion stops after one level
            // and the previous snapshot carries no deltas of its own.
            var previous = BuildCore(previousRange, machineId, machineGroup, shiftName, isLive, mode, includePrevious: false);
            var ok = previous.HasEnoughData;
            // Each side goes in as null unless it has enough data, current first and previous
            // second.
            oeeDelta = PeriodComparison.Compare(hasEnough ? shopOee : null, ok ? previous.ShopOee : null);
            utilizationDelta = PeriodComparison.Compare(hasEnough ? utilization : null, ok ? previous.ShopUtilizationPercent : null);
            downtimeDelta = PeriodComparison.Compare(hasEnough ? downtime : null, ok ? previous.DowntimeMinutes : null);
            // Only non-empty statements are kept, in the order OEE, utilization, downtime.
            // Utilization is worded in points and downtime in minutes.
            whatChanged.AddRange(new[]
            {
                PeriodComparison.FormatChangeStatement("Shop OEE", oeeDelta),
                PeriodComparison.FormatChangeStatement("Shop utilization", utilizationDelta, " pts"),
                PeriodComparison.FormatChangeStatement("Downtime", downtimeDelta, " min"),
            }.Where(s => s.Length > 0));
        }

        // Best and worst are picked only among machines with an OEE; with none, both come out
        // null.
        var withOee = rows.Where(r => r.Oee.HasValue).ToList();
        // Shop availability, performance and quality are separate averages over the machines that
        // have each figure, so ShopOee need not equal their product. NeedsAttention is the first
        // scorecard with an overall score below 55. Pareto reasons from all slices merge without
        // regard to case and sort by minutes, largest first. Downtime by day sorts by day. A
        // recurring pattern needs a waste finding with a frequency of 3 or more.
        return new PeriodAnalyticsSnapshot
        {
            Range = range,
            PreviousRange = previousRange,
            Mode = mode,
            IsDemo = mode == "DEMO",
            HasEnoughData = hasEnough,
            InsufficientReason = reason,
            MachineCount = machines.Count,
            ShopOee = shopOee,
            ShopAvailability = rows.Average(r => r.Availability),
            ShopPerformance = rows.Average(r => r.Performance),
            ShopQuality = rows.Average(r => r.Quality),
            QualityAvailable = qualityMachines > 0,
            QualityMessage = qualityMachines > 0
                ? $"Quality from manual good/scrap counts on {qualityMachines} of {rows.Count} machine(s)."
                : "Quality unavailable — required quality/reject data is not available.",
            ShopUtilizationPercent = utilization,
            ProductionMinutes = rows.Sum(r => r.RunMinutes),
            IdleMinutes = rows.Sum(r => r.IdleMinutes),
            DowntimeMinutes = downtime,
            AlarmMinutes = rows.Sum(r => r.AlarmMinutes),
            MicroStopEvents = rows.Sum(r => r.MicroStopEvents),
            CycleCount = rows.Sum(r => r.CycleCount),
            PartCountDeltaUnavailable = rows.Count(r => r.CycleCount == 0),
            OeeDelta = oeeDelta,
            UtilizationDelta = utilizationDelta,
            DowntimeDelta = downtimeDelta,
            WhatChanged = whatChanged,
            Capacity = capacity,
            DataQuality = dataQuality,
            ShopHealth = health,
            Machines = rows,
            BestOeeMachine = withOee.MaxBy(r => r.Oee),
            WorstOeeMachine = withOee.MinBy(r => r.Oee),
            NeedsAttentionMachine = scorecards.FirstOrDefault(c => c.Overall < 55),
            DowntimePareto = windows.SelectMany(w => AggregatePareto(machines, w.From, w.To))
                .GroupBy(p => p.reason, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.Key, g.Sum(p => p.minutes)))
                .OrderByDescending(p => p.Item2)
                .ToList(),
            DowntimeByDay = windows.SelectMany(w => DowntimeByDay(machines, w.From, w.To))
                .GroupBy(d => d.day)
                .Select(g => (g.Key, g.Sum(d => d.minutes)))
                .OrderBy(d => d.Key)
                .ToList(),
            RecurringDowntimePatterns = waste.Where(w => w.Frequency >= 3).Select(w => $"{w.MachineName}: {w.Message}").ToList(),
            Opportunities = opportunities,
            TopOpportunity = opportunities.FirstOrDefault(),
            Waste = waste,
            Benchmarks = benchmarks,
            Scorecards = scorecards,
            JobRisks = risks,
            Shifts = shifts,
            Insights = SurfaceInsights(opportunities, waste, benchmarks, risks, capacity, shifts, scorecards, range, mode),
            DataQualityIssues = issues,
        };
    }

    /// <summary>
    /// The whole range, or for a named, enabled shift its hours on each local day clipped to the
    /// range (the shift that began the evening before can reach into the first day). A name that
    /// matches no defined shift leaves the range whole.
    /// </summary>
    private List<(DateTimeOffset From, DateTimeOffset To)> Windows(AnalyticsDateRange range, string? shiftName)
    {
        // Only an enabled shift counts, and its name matches without regard to case; a blank,
        // unknown or disabled name gives null.
        var shift = string.IsNullOrWhiteSpace(shiftName)
            ? null
            : _db.GetShifts().FirstOrDefault(s => s.Enabled && string.Equals(s.Name, shiftName, StringComparison.OrdinalIgnoreCase));
        if (shift is null) return [(range.From, range.To)];

        var windows = new List<(DateTimeOffset From, DateTimeOffset To)>();
        // Starting one local day before From's day lets a shift that began the evening before
        // contribute its morning hours. The loop runs through To's day inclusive.
        for (var day = range.From.ToLocalTime().Date.AddDays(-1); day <= range.To.ToLocalTime().Date; day = day.AddDays(1))
        {
            var start = new DateTimeOffset(day + shift.StartLocal);
            // An end at or before the start means the shift crosses midnight and ends the next
            // day, as with 22:00–06:00. An end equal to the start gives a 24-hour slice.
            var end = new DateTimeOffset((shift.EndLocal <= shift.StartLocal ? day.AddDays(1) : day) + shift.EndLocal);
            // Take a range from Monday 00:00 to Wednesday 00:00 and a 22:00–06:00 shift. Sunday's
            // shift clips to Monday 00:00–06:00, Monday's stays whole, and Tuesday's clips to
            // 22:00–24:00. Wednesday's start lies past To, so its slice has no length.
            if (start < range.From) start = range.From;
            if (end > range.To) end = range.To;
            // Only slices with positive length are kept, which drops days the shift never reaches.
            if (end > start) windows.Add((start, end));
        }
        // Days ascend, so the slices are in time order; BuildCore relies on this when it takes the
        // first and last slice as the span.
        return windows;
    }

    /// <summary>
    /// One window gives the engine's own record. Several are summed: availability over the summed
    /// window time, performance weighted by run time, and quality from the manual counts, which are
    /// the same in every window. OEE is A × P × Q, or A × P without quality, as in the engine.
    /// </summary>
    private OeeMetricRecord Measure(MachineRecord machine, List<(DateTimeOffset From, DateTimeOffset To)> windows)
    {
        // One OEE engine call per slice, each labelled with the period type "custom".
        var parts = windows.Select(w => _oee.ComputeForMachine(machine, w.From, w.To, "custom")).ToList();
        // A single slice is returned unchanged, notes included.
        if (parts.Count == 1) return parts[0];
        // With no slices, run and seconds are both zero, so availability, performance and OEE all
        // come out null.
        var run = parts.Sum(p => p.RunSeconds);
        var seconds = windows.Sum(w => (w.To - w.From).TotalSeconds);
        // Availability is run time over summed slice time, clamped to 0–1.5; it is null when there
        // is no slice time.
        double? availability = seconds > 0 ? Math.Clamp(run / seconds, 0, 1.5) : null;
        // Performance is weighted by run time: 3600 s at 0.9 and 1800 s at 0.6 give (3240 + 1080)
        // / 5400 = 0.8. A slice without performance adds its run time to the divisor and nothing
        // to the sum.
        double? performance = run > 0 && parts.Any(p => p.Performance.HasValue)
            ? parts.Sum(p => (p.Performance ?? 0) * p.RunSeconds) / run
            : null;
        // Read from the first slice only, so it is null when that slice has no counts.
        var quality = parts.FirstOrDefault()?.Quality;
        // Nullable arithmetic makes OEE null when availability or performance is null, and missing
        // quality counts as 1: 0.75 × 0.8 × 0.95 = 0.57.
        return new OeeMetricRecord
        {
            MachineId = machine.Id,
            Availability = availability,
            Performance = performance,
            Quality = quality,
            Oee = availability * performance * (quality ?? 1),
            RunSeconds = run,
            IdleSeconds = parts.Sum(p => p.IdleSeconds),
            DownSeconds = parts.Sum(p => p.DownSeconds),
            Notes = parts.FirstOrDefault()?.Notes,
        };
    }
}
