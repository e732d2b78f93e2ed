/*
 * Produces per-program cycle-time benchmarks for machines over a time window. Stored cycles are
 * read from the database. When none exist, up to 5000 raw data rows are read and cycles are
 * detected on the fly with CycleDetectionEngine, without saving them. Cycles are grouped by
 * program, and each group is reduced to percentiles, a recent average and a gap against its
 * fastest cycle. Groups are ordered so the largest gap comes first. The shop view joins each
 * machine's list in input order.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Builds cycle benchmarks — best-known vs typical, per program/job.</summary>
public sealed class BenchmarkEngine
{
    private readonly MonitorDatabase _db;

    public BenchmarkEngine(MonitorDatabase db) => _db = db;

    public List<CycleBenchmark> BuildForMachine(MachineRecord machine, DateTimeOffset from, DateTimeOffset to)
    {
        var cycles = _db.GetCycles(machine.Id, from, to);
        // The detected cycles are used only for this result and are not written back.
        if (cycles.Count == 0)
        {
            var series = _db.GetMachineDataSeries(machine.Id, from, to, 5000);
            cycles = CycleDetectionEngine.DetectFromSeries(machine.Id, series);
        }

        return cycles
            .GroupBy(c => string.IsNullOrWhiteSpace(c.Program) ? "(unknown program)" : c.Program!)
            .Select(g => BuildGroup(machine, g.Key, g.ToList()))
            .Where(b => b.SampleCount > 0)
            .OrderByDescending(b => b.GapVsBestPercent ?? 0)
            .ToList();
    }

    public List<CycleBenchmark> BuildShop(IEnumerable<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
        => machines.SelectMany(m => BuildForMachine(m, from, to)).ToList();

    private static CycleBenchmark BuildGroup(MachineRecord machine, string program, List<ProductionCycleRecord> cycles)
    {
        var durations = cycles.Select(c => c.DurationSeconds).OrderBy(x => x).ToList();
        // "Current" means the 20 most recent cycles by end time, or all of them when there are
        // fewer.
        var recent = cycles.OrderByDescending(c => c.EndedAt).Take(Math.Min(20, cycles.Count)).ToList();
        var currentAvg = recent.Count > 0 ? recent.Average(c => c.DurationSeconds) : (double?)null;
        var best = durations.First();
        // The gap is how much slower the recent average is than the best cycle, in percent. For
        // example, a best of 50 s and a recent average of 60 s give (60 − 50) / 50 × 100 = 20. It
        // stays null when either value is not positive.
        double? gap = currentAvg is > 0 && best > 0
            ? (currentAvg.Value - best) / best * 100.0
            : null;

        return new CycleBenchmark
        {
            MachineId = machine.Id,
            MachineName = machine.Name,
            Program = program,
            SampleCount = durations.Count,
            BestSeconds = best,
            P10Seconds = CycleDetectionEngine.Percentile(durations, 0.10),
            MedianSeconds = CycleDetectionEngine.Percentile(durations, 0.50),
            AverageSeconds = durations.Average(),
            P90Seconds = CycleDetectionEngine.Percentile(durations, 0.90),
            P95Seconds = CycleDetectionEngine.Percentile(durations, 0.95),
            CurrentAverageSeconds = currentAvg,
            GapVsBestPercent = gap,
            Confidence = ConfidenceModel.FromSampleSize(durations.Count),
            Provenance = DataProvenance.Calculated
        };
    }
}
