/*
 * Turns a machine's raw data rows into production cycles by watching an integer part counter. Each
 * rise closes the cycle that began at the previous counter change. The static detector is also
 * used by BenchmarkEngine when no cycles are stored. The instance method reads the series, detects
 * cycles and can replace the stored ones. Detected cycles get outlier flags from a threshold based
 * on the 90th percentile, and Percentile supplies the interpolation used here and by benchmarks.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Rebuilds cycle records from machine_data (PART_COUNT transitions + ACTIVE runs).
/// </summary>
public sealed class CycleDetectionEngine
{
    private readonly MonitorDatabase _db;

    public CycleDetectionEngine(MonitorDatabase db) => _db = db;

    /// <summary>
    /// With persist=false this only counts cycles. Otherwise the window's stored cycles are deleted
    /// before reinsertion, so reruns do not duplicate. When the 5000-row cap cuts the series, only
    /// the part it covers (after its first row) is replaced, so older stored cycles stay.
    /// </summary>
    public int RebuildCyclesForMachine(long machineId, DateTimeOffset from, DateTimeOffset to, bool persist = true)
    {
        var series = _db.GetMachineDataSeries(machineId, from, to, 5000);
        var detected = DetectFromSeries(machineId, series);
        if (!persist) return detected.Count;

        // Deletion runs before the inserts, so the window holds only one set of detected cycles.
        _db.DeleteCyclesForMachine(machineId, series.Count >= 5000 ? series[0].ts.AddTicks(1) : from, to);
        foreach (var c in detected)
            _db.InsertCycle(c);
        return detected.Count;
    }

    public static List<ProductionCycleRecord> DetectFromSeries(
        long machineId,
        IReadOnlyList<(DateTimeOffset ts, string key, string value, string dataType, string parsed)> series)
    {
        var cycles = new List<ProductionCycleRecord>();
        int? partStart = null;
        DateTimeOffset? cycleStart = null;
        string? program = null;

        foreach (var row in series)
        {
            // Rows whose value is not an integer are skipped entirely and neither start nor end a
            // cycle.
            if (!int.TryParse(row.value, out var part)) continue;
            var dataType = row.dataType ?? "";
            var activeHint = dataType.Contains("ACTIVE", StringComparison.OrdinalIgnoreCase)
                             || dataType.Contains("EXECUT", StringComparison.OrdinalIgnoreCase);

            // The first numeric row only sets the baseline count, start time and program key, so
            // no cycle can end on it.
            if (partStart == null)
            {
                partStart = part;
                cycleStart = row.ts;
                program = row.key;
                continue;
            }

            // A rise of any size ends exactly one cycle. For example, a count going from 10 to 13
            // records a single cycle with PartCountEnd 13.
            if (part > partStart.Value)
            {
                var start = cycleStart ?? row.ts;
                var duration = (row.ts - start).TotalSeconds;
                // Only durations from 5 seconds to 4 hours are kept. A rise 3 s or 5 h after the
                // start is dropped, but the baseline still moves to this row.
                if (duration >= 5 && duration <= 4 * 3600)
                {
                    cycles.Add(new ProductionCycleRecord
                    {
                        MachineId = machineId,
                        Program = program ?? row.key,
                        StartedAt = start,
                        EndedAt = row.ts,
                        DurationSeconds = duration,
                        PartCountEnd = part,
                        Provenance = DataProvenance.Calculated
                    });
                }

                partStart = part;
                cycleStart = row.ts;
                program = row.key;
                continue;
            }

            if (activeHint && cycleStart == null)
            {
                cycleStart = row.ts;
                program = row.key;
                continue;
            }

            // A falling count is treated as a counter reset and restarts the baseline. An
            // unchanged count leaves the open cycle running.
            if (part < partStart.Value)
            {
                partStart = part;
                cycleStart = row.ts;
                program = row.key;
            }
        }

        MarkOutliers(cycles);
        return cycles;
    }

    private static void MarkOutliers(List<ProductionCycleRecord> cycles)
    {
        // With fewer than 8 cycles, IsOutlier is left untouched.
        if (cycles.Count < 8) return;
        var p90 = Percentile(cycles.Select(c => c.DurationSeconds).OrderBy(x => x).ToList(), 0.90);
        // For example, a 90th percentile of 100 s flags cycles longer than 135 s.
        var outlierThreshold = p90 * 1.35;
        foreach (var c in cycles)
            c.IsOutlier = c.DurationSeconds > outlierThreshold;
    }

    public static double Percentile(IReadOnlyList<double> sortedAscending, double p)
    {
        if (sortedAscending.Count == 0) return 0;
        if (sortedAscending.Count == 1) return sortedAscending[0];
        // The result is interpolated linearly between neighbours. For 10, 20, 30, 40 and p = 0.5,
        // the rank is 1.5, so the result is 20 × 0.5 + 30 × 0.5 = 25. p is clamped to [0, 1].
        var rank = (sortedAscending.Count - 1) * Math.Clamp(p, 0, 1);
        var lo = (int)Math.Floor(rank);
        var hi = (int)Math.Ceiling(rank);
        if (lo == hi) return sortedAscending[lo];
        var frac = rank - lo;
        return sortedAscending[lo] * (1 - frac) + sortedAscending[hi] * frac;
    }
}
