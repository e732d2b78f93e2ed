/*
 * Scores each stored production target against the running shift by taking an actual count for the
 * target's machine, extrapolating it linearly to the end of an eight-hour shift, and flagging
 * targets the projection falls short of. Any cycles recorded in the window replace the machine's
 * part-count snapshot, and that choice also sets the reported provenance.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Telemetry;

namespace OBMETO.MachineMonitor.Core.Analytics;

public sealed class ProductionTargetEngine
{
    private readonly MonitorDatabase _db;
    public ProductionTargetEngine(MonitorDatabase db) => _db = db;

    public List<ProductionTargetStatus> Evaluate(
        IEnumerable<MachineRecord> machines,
        DateTimeOffset shiftStart,
        DateTimeOffset now)
    {
        var targets = _db.GetProductionTargets();
        var result = new List<ProductionTargetStatus>();
        // Elapsed time is floored at one hour so early readings do not inflate the rate: 5 parts
        // after 15 minutes gives 5/hr, not 20/hr.
        var elapsedHours = Math.Max(1.0, (now - shiftStart).TotalHours);
        const double standardShiftHours = 8.0;
        var remainingHours = Math.Max(0, standardShiftHours - elapsedHours);

        foreach (var t in targets)
        {
            MachineRecord? m = null;
            if (t.MachineId is { } mid)
                m = machines.FirstOrDefault(x => x.Id == mid);
            var actual = 0.0;
            // With no machine, or a part count that is not an integer, and no cycles, actual stays
            // 0.
            if (m != null && int.TryParse(m.PartCount, out var pc))
                actual = pc;
            var cycles = m == null ? 0 : _db.GetCycles(m.Id, shiftStart, now, null).Count;
            if (cycles > 0) actual = cycles;

            var rate = elapsedHours > 0 ? actual / elapsedHours : 0;
            var projected = actual + rate * remainingHours;
            var gap = t.Target - actual;
            // Example: 30 cycles after 3 hours gives 10/hr with 5h remaining, so projected is 80;
            // a target of 100 has gap 70 and is at risk, while a projection within 0.5 of target
            // is not flagged.
            var atRisk = projected + 0.5 < t.Target;

            result.Add(new ProductionTargetStatus
            {
                Scope = t.Scope,
                MachineId = t.MachineId,
                Name = t.Name ?? m?.Name ?? t.Scope,
                Target = t.Target,
                Actual = actual,
                Projected = projected,
                Gap = gap,
                AtRisk = atRisk,
                ProjectionBasis =
                    $"Linear projection from actual/elapsed ({rate:0.00}/hr) × remaining {remainingHours:0.0}h. " +
                    $"Actual from {(cycles > 0 ? "CALCULATED cycles" : "OBSERVED part snapshot")}.",
                Provenance = cycles > 0 ? DataProvenance.Calculated : DataProvenance.Observed
            });
        }

        return result;
    }
}
