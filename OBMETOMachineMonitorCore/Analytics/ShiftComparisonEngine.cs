/*
 * Builds one comparison row per enabled shift for a given local day by resolving that shift's time
 * window and running OeeEngine for every supplied machine inside it. Availability and OEE are
 * reported as averages that stay null when no machine supplies the figure, while down time is a
 * plain sum.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Analytics;

public sealed class ShiftComparisonEngine
{
    private readonly MonitorDatabase _db;
    private readonly OeeEngine _oee;
    public ShiftComparisonEngine(MonitorDatabase db, OeeEngine oee)
    {
        _db = db;
        _oee = oee;
    }

    public List<InsightLikeShift> Compare(
        IEnumerable<MachineRecord> machines,
        DateTime dayLocal)
    {
        var shifts = _db.GetShifts().Where(s => s.Enabled).ToList();
        var result = new List<InsightLikeShift>();
        // With no enabled shifts the result is empty and no machine is evaluated.
        if (shifts.Count == 0) return result;

        foreach (var shift in shifts)
        {
            var (from, to) = ResolveShiftWindow(dayLocal, shift);
            var avail = 0.0;
            var oeeSum = 0.0;
            var downMin = 0.0;
            var n = 0;
            var oeeCount = 0;
            foreach (var m in machines)
            {
                var om = _oee.ComputeForMachine(m, from, to, "shift");
                // Each average is taken over the machines that report that figure.
                if (om.Availability is { } a) { avail += a; n++; }
                if (om.Oee is { } o) { oeeSum += o; oeeCount++; }
                // Down minutes are summed over every machine, including ones that report no
                // availability or OEE, so this is a shop total rather than an average.
                downMin += om.DownSeconds / 60.0;
            }

            result.Add(new InsightLikeShift
            {
                ShiftName = shift.Name,
                AverageAvailability = n == 0 ? null : avail / n,
                AverageOee = oeeCount == 0 ? null : oeeSum / oeeCount,
                TotalDownMinutes = downMin,
                MachineCount = machines.Count(),
                Evidence = new[]
                {
                    $"Window {from.ToLocalTime():g} – {to.ToLocalTime():g}",
                    "Neutral comparison — do not attribute to operators automatically."
                }
            });
        }

        return result;
    }

    private static (DateTimeOffset From, DateTimeOffset To) ResolveShiftWindow(DateTime dayLocal, ShiftDefinition shift)
    {
        var start = dayLocal.Date + shift.StartLocal;
        var end = dayLocal.Date + shift.EndLocal;
        // An end at or before the start marks an overnight shift: 22:00–06:00 on day D becomes D
        // 22:00 to D+1 06:00, and equal start and end gives a 24-hour window.
        if (end <= start) end = end.AddDays(1);
        // The DateTimeOffset constructor takes its offset from the DateTime's Kind, so a Local or
        // Unspecified day gets the local machine's offset.
        return (new DateTimeOffset(start), new DateTimeOffset(end));
    }
}

/// <summary>Provenance-aware shift comparison row (not the InsightService shift type).</summary>
public sealed class InsightLikeShift
{
    public required string ShiftName { get; init; }
    public double? AverageAvailability { get; init; }
    public double? AverageOee { get; init; }
    public double TotalDownMinutes { get; init; }
    public int MachineCount { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}
