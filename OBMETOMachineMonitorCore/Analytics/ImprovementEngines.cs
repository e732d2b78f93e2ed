/*
 * Turns machine records, production orders, cycle benchmarks, OEE results and downtime into ranked
 * analytics rows. JobRiskEngine projects when each active or queued order will finish, using
 * remaining quantity times an assumed cycle time, and grades that against the due date.
 * JobScoreEngine scores each machine over a time range on cycle, availability, quality and setup,
 * then weights these into one overall score. MachineScorecardEngine combines OEE with the job
 * scores, opportunities and waste findings passed in, and reuses a job's Overall when one exists.
 * Each method returns a new list with the riskiest or weakest rows first.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Job / work-order level risk and projection (INFERRED / ESTIMATED).</summary>
public sealed class JobRiskEngine
{
    private readonly MonitorDatabase _db;
    public JobRiskEngine(MonitorDatabase db) => _db = db;

    public List<JobRiskAssessment> Assess(IEnumerable<MachineRecord> machines, IEnumerable<CycleBenchmark> benchmarks)
    {
        // ToDictionary throws if two machines share an Id.
        var machById = machines.ToDictionary(m => m.Id);
        var list = new List<JobRiskAssessment>();
        foreach (var o in _db.GetProductionOrders(null).Where(x => x.Status is "Active" or "Queued"))
        {
            // Clamped at zero so overproduction (GoodQty above TargetQty) counts as complete
            // rather than negative.
            var remaining = Math.Max(0, o.TargetQty - o.GoodQty);
            // Orders with no assigned machine, or one missing from the passed set, get no machine
            // and therefore no benchmark.
            MachineRecord? m = o.AssignedMachineId is long id && machById.TryGetValue(id, out var mm) ? mm : null;
            var b = m == null ? null : benchmarks.FirstOrDefault(x => x.MachineId == m.Id);
            // Cycle source order is the benchmark's current average, then the order's ideal, then
            // the machine's ideal; a result of 0 leaves the risk UNKNOWN.
            var cycle = b?.CurrentAverageSeconds ?? o.IdealCycleSeconds ?? m?.IdealCycleSeconds ?? 0;
            DateTimeOffset? proj = null;
            var driver = "Insufficient cycle data for projection.";
            var risk = "UNKNOWN";
            var conf = ConfidenceLevel.Low;
            var ev = new List<string> { $"Qty {o.GoodQty}/{o.TargetQty} remaining {remaining}", $"Due={(o.DueAt?.ToLocalTime().ToString("g") ?? "not set")}" };

            // Zero remaining wins even when there is no cycle data.
            if (remaining == 0) { risk = "ON_TRACK"; driver = "Quantity complete."; conf = ConfidenceLevel.High; }
            else if (cycle > 0)
            {
                // Example: 120 remaining × 90 s = 10800 s = 3.0 hours from now.
                var hours = remaining * cycle / 3600.0;
                proj = DateTimeOffset.Now.AddHours(hours);
                ev.Add($"Assumed cycle {TimeSpan.FromSeconds(cycle):m\\:ss} ({(b == null ? "CONFIGURED/ideal" : "CALCULATED current avg")})");
                ev.Add($"Hours needed ≈ {hours:0.0} (ESTIMATED)");
                // Only configured or ideal cycles are available without a benchmark, so confidence
                // stays Low.
                conf = b == null ? ConfidenceLevel.Low : b.Confidence;
                if (o.DueAt is DateTimeOffset due)
                {
                    // One hour of grace after the due time. Example with due 14:00: projection
                    // 15:10 is AT_RISK, 14:45 is WATCH (anything after 13:30), 13:00 is ON_TRACK.
                    // A benchmark gap of 8% or more is named as the driver.
                    if (proj > due.AddHours(1)) { risk = "AT_RISK"; driver = b?.GapVsBestPercent >= 8 ? $"Cycle performance {b.GapVsBestPercent:0}% below best observed baseline." : "Projected completion after due date at current rate."; }
                    else if (proj > due.AddMinutes(-30)) { risk = "WATCH"; driver = "Projected completion near due date."; }
                    else { risk = "ON_TRACK"; driver = "Projected completion before due date at current rate."; }
                }
                else { risk = "WATCH"; driver = "No due date configured — projection only."; }
            }

            list.Add(new JobRiskAssessment
            {
                OrderId = o.Id,
                JobNumber = o.OrderNumber,
                PartNumber = o.PartNumber ?? "",
                MachineId = o.AssignedMachineId,
                MachineName = m?.Name,
                Quantity = o.TargetQty,
                Completed = o.GoodQty,
                Remaining = remaining,
                DueAt = o.DueAt,
                ProjectedCompletion = proj,
                RiskLevel = risk,
                PrimaryDriver = driver,
                Confidence = conf,
                Provenance = DataProvenance.Estimated,
                Evidence = ev,
            });
        }
        // Sorting a bool descending puts AT_RISK first; the rest follow by DueAt ascending, with
        // null due dates ahead of set ones.
        return list.OrderByDescending(j => j.RiskLevel == "AT_RISK").ThenBy(j => j.DueAt).ToList();
    }
}

/// <summary>Four quad scores from selected range — explainable, CALCULATED inputs.</summary>
public sealed class JobScoreEngine
{
    private readonly MonitorDatabase _db;
    private readonly OeeEngine _oee;
    public JobScoreEngine(MonitorDatabase db, OeeEngine oee)
    {
        _db = db;
        _oee = oee;
    }

    public List<JobPerformanceScore> Score(
        IEnumerable<MachineRecord> machines,
        IEnumerable<CycleBenchmark> benchmarks,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        var list = new List<JobPerformanceScore>();
        foreach (var m in machines)
        {
            // OEE is recomputed per machine for the same range.
            var oee = _oee.ComputeForMachine(m, from, to, "custom");
            // When a machine has several benchmarks, the one with the largest gap, its worst
            // program, is scored.
            var bench = benchmarks.Where(b => b.MachineId == m.Id).OrderByDescending(b => b.GapVsBestPercent).FirstOrDefault();
            var cycle = 100;
            // Each gap percent costs 1.5 points, so a 10% gap gives 85 and a gap of about 67% or
            // more gives 0; no gap data keeps 100.
            if (bench?.GapVsBestPercent is double gap)
                cycle = (int)Math.Clamp(100 - gap * 1.5, 0, 100);

            // Missing availability scores 0.
            var avail = (int)Math.Clamp((oee.Availability ?? 0) * 100, 0, 100);
            var qual = (int)Math.Clamp((oee.Quality ?? 1) * 100, 0, 100);
            // Missing quality gets a neutral 80 rather than the 100 the line above would give.
            if (oee.Quality == null) qual = 80;

            // Idle or stopped periods of at least five minutes stand in for setups.
            var setups = _db.GetDowntime(m.Id, from, to)
                .Where(d => d.Category is "IDLE" or "STOPPED" && (d.DurationSeconds ?? 0) >= 300)
                .ToList();
            // 100 minus the average setup length in minutes, held between 40 and 100; for example,
            // a 20-minute average gives 80. No such periods gives 85.
            var setupScore = setups.Count == 0 ? 85 : (int)Math.Clamp(100 - setups.Average(d => (d.DurationSeconds ?? 0) / 60.0), 40, 100);

            // Weights sum to 1. Example: cycle 85, availability 70, quality 80, setup 80 →
            // 29.75+21+16+12 = 78.75 → 79.
            var overall = (int)Math.Round(cycle * 0.35 + avail * 0.30 + qual * 0.20 + setupScore * 0.15);
            var issue = "No dominant issue identified from available evidence.";
            // Cycle is blamed only when it ties or beats the other two as lowest, is under 75 and
            // has a benchmark; quality is blamed only when real quality data exists.
            if (cycle <= avail && cycle <= qual && cycle < 75 && bench != null) issue = $"Cycle time is {bench.GapVsBestPercent:0}% slower than demonstrated capability (program {bench.Program}).";
            else if (avail < cycle && avail < 75) issue = "Availability is the weakest scored factor (CALCULATED from state timeline).";
            else if (qual < 75 && oee.Quality != null) issue = "Quality score reduced by manual scrap/good entries.";

            list.Add(new JobPerformanceScore
            {
                MachineId = m.Id,
                MachineName = m.Name,
                Program = bench?.Program ?? m.CurrentProgram,
                Overall = overall,
                CycleScore = cycle,
                AvailabilityScore = avail,
                QualityScore = qual,
                SetupScore = setupScore,
                PrimaryIssue = issue,
                Confidence = ConfidenceModel.Combine(
                    bench == null ? ConfidenceLevel.Low : bench.Confidence,
                    oee.Availability == null ? ConfidenceLevel.Low : ConfidenceLevel.Medium),
                Breakdown = new[]
                {
                    $"Cycle={cycle} (from historical cycle gap; CALCULATED)",
                    $"Availability={avail} (OEE Availability; CALCULATED)",
                    $"Quality={qual} ({(oee.Quality == null ? "neutral/N/A" : "MANUAL")})",
                    $"Setup={setupScore} (proxy from longer idle/stopped; INFERRED)",
                },
            });
        }
        // Ascending, so the weakest machines come first.
        return list.OrderBy(s => s.Overall).ToList();
    }
}

/// <summary>One row per active machine for NEXT SHIFT — composite score.</summary>
public sealed class MachineScorecardEngine
{
    private readonly OeeEngine _oee;
    public MachineScorecardEngine(OeeEngine oee) => _oee = oee;

    public List<MachineScorecard> Build(
        IEnumerable<MachineRecord> machines,
        IEnumerable<OpportunityItem> opportunities,
        IEnumerable<WasteFinding> waste,
        IEnumerable<JobPerformanceScore> jobs,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        var list = new List<MachineScorecard>();
        foreach (var m in machines)
        {
            var oee = _oee.ComputeForMachine(m, from, to, "custom");
            // Takes the first job score for this machine; JobScoreEngine produces one per machine.
            var job = jobs.FirstOrDefault(j => j.MachineId == m.Id);
            var opp = opportunities.Where(o => o.MachineId == m.Id).OrderByDescending(o => o.RankScore).FirstOrDefault();
            var w = waste.Where(x => x.MachineId == m.Id).OrderByDescending(x => x.Frequency).FirstOrDefault();
            // Missing OEE components become 0 here, and 0 is then treated as "no data" below.
            var avail = (int)Math.Clamp((oee.Availability ?? 0) * 100, 0, 100);
            var perf = (int)Math.Clamp((oee.Performance ?? 0) * 100, 0, 100);
            // A performance of 0 falls back to the job's cycle score.
            if (perf == 0 && job != null) perf = job.CycleScore;
            var qual = (int)Math.Clamp((oee.Quality ?? 0) * 100, 0, 100);
            // Uses the job's Overall when present; otherwise a 40/40/20 blend with zero
            // performance replaced by availability and zero quality by 70. Example: availability
            // 60, performance 0, quality 0 → 24+24+14 = 62.
            var overall = job?.Overall ?? (int)Math.Round(avail * 0.4 + (perf == 0 ? avail : perf) * 0.4 + (qual == 0 ? 70 : qual) * 0.2);
            // Quality of 0 is shown as the job's quality score; Trend turns down when the top
            // opportunity is worth at least 20 minutes a day; the weekly potential multiplies by 5
            // days.
            list.Add(new MachineScorecard
            {
                MachineId = m.Id,
                MachineName = m.Name,
                Overall = overall,
                Availability = avail,
                Performance = perf,
                Quality = qual == 0 ? job?.QualityScore ?? 0 : qual,
                Oee = oee.Oee,
                Trend = opp != null && opp.PotentialMinutesPerDay >= 20 ? "↓" : "→",
                BiggestIssue = opp?.Title ?? job?.PrimaryIssue ?? "None surfaced",
                RecurringIssue = w != null ? $"{w.Kind} ×{w.Frequency}" : "None surfaced",
                PotentialMinutesPerWeek = (opp?.PotentialMinutesPerDay ?? 0) * 5,
                Confidence = job?.Confidence ?? ConfidenceLevel.Low,
                Evidence = new[] { $"State={m.CurrentState} Program={m.CurrentProgram ?? "—"}", oee.Notes ?? "", opp == null ? "No ranked opportunity" : "Top opp: " + opp.Summary },
            });
        }
        // Ascending, so the lowest overall scores lead the scorecard.
        return list.OrderBy(s => s.Overall).ToList();
    }
}
