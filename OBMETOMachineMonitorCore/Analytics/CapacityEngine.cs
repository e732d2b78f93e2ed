/*
 * Totals, over a set of machines, the hours the window offered, the hours spent running and the
 * hours lost to idle and down time, using per-machine seconds from OeeEngine. It also keeps the
 * one machine with the most lost hours as the top recoverable candidate. Evidence strings
 * describing the calculation are attached to the result.
 */
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Available vs lost hours from runtime + idle + down.</summary>
public sealed class CapacityEngine
{
    private readonly OeeEngine _oee;

    public CapacityEngine(OeeEngine oee) => _oee = oee;

    public CapacitySummary Analyze(IEnumerable<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
    {
        // The window is floored at 0.1 hours, so an empty or inverted range still gives positive
        // available hours. For example, 3 machines over 8 hours give 24 available hours.
        var hoursPerMachine = Math.Max(0.1, (to - from).TotalHours);
        var machineList = machines as IReadOnlyList<MachineRecord> ?? machines.ToList();
        var available = machineList.Count * hoursPerMachine;
        double running = 0, lost = 0;
        string topMachine = "";
        double topLost = 0;

        foreach (var m in machineList)
        {
            var metric = _oee.ComputeForMachine(m, from, to, "custom");
            var runH = metric.RunSeconds / 3600.0;
            var lostH = (metric.IdleSeconds + metric.DownSeconds) / 3600.0;
            running += runH;
            lost += lostH;
            // The strict comparison keeps the first machine on ties. When no machine has lost
            // time, the name stays empty and the hours stay zero.
            if (lostH > topLost)
            {
                topLost = lostH;
                topMachine = m.Name;
            }
        }

        return new CapacitySummary
        {
            AvailableHours = available,
            RunningHours = running,
            LostHours = lost,
            TopRecoverableMachine = topMachine,
            TopRecoverableHours = topLost,
            Confidence = machines.Any() ? ConfidenceLevel.Medium : ConfidenceLevel.Low,
            Provenance = DataProvenance.Calculated,
            Evidence = new[]
            {
                $"Window hours/machine={hoursPerMachine:0.0}; machines={machineList.Count}",
                "Lost hours = idle+down from STATE_CHANGE timeline (CALCULATED).",
                "Recoverable ≠ guaranteed — requires process change and verification."
            }
        };
    }
}
