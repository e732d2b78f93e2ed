/*
 * Estimates setup durations per machine from its state-change events in a time range. A window
 * opens on a stop that arrives with a different program from the last one seen, and closes at the
 * next transition to Running. Each machine gets one SetupAnalysis: a low-confidence placeholder
 * when no window qualifies, otherwise statistics over the qualifying durations with the latest
 * compared against their average.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

public sealed class SetupAnalysisEngine
{
    private readonly MonitorDatabase _db;
    public SetupAnalysisEngine(MonitorDatabase db) => _db = db;

    /// <summary>
    /// Inferred setup windows: program transition followed by stop, then run resume.
    /// Provenance is explicitly INFERRED — never claim operator intent.
    /// </summary>
    public List<SetupAnalysis> Analyze(IEnumerable<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
    {
        var list = new List<SetupAnalysis>();
        foreach (var m in machines)
        {
            // Events are filtered to STATE_CHANGE rows inside [from, to] and sorted oldest first,
            // because the scan compares each event with the program seen before it.
            var events = _db.GetEvents(m.Id, 2000)
                .Where(e => e.TsUtc >= from && e.TsUtc <= to && e.EventType == "STATE_CHANGE")
                .OrderBy(e => e.TsUtc)
                .ToList();

            var setupDurations = new List<double>();
            string? lastProgram = null;
            DateTimeOffset? setupStart = null;

            foreach (var ev in events)
            {
                var programChanged = !string.IsNullOrWhiteSpace(ev.Program) &&
                                     lastProgram != null &&
                                     !string.Equals(ev.Program, lastProgram, StringComparison.OrdinalIgnoreCase);

                // The program change must come on the same event that enters Idle, Stopped or
                // Hold, and a window already open is not restarted by a later change.
                if (programChanged && setupStart == null && ev.ToState is "Idle" or "Stopped" or "Hold")
                    setupStart = ev.TsUtc;

                if (setupStart != null && ev.ToState == "Running")
                {
                    var mins = (ev.TsUtc - setupStart.Value).TotalMinutes;
                    // Durations under 5 or over 240 minutes are dropped but still close the
                    // window; a window with no later Running event in range is never recorded.
                    if (mins is >= 5 and <= 240) setupDurations.Add(mins);
                    setupStart = null;
                }

                // Updated after the checks so the comparison above sees the previous program; the
                // first event can never count as a change.
                if (!string.IsNullOrWhiteSpace(ev.Program)) lastProgram = ev.Program;
            }

            if (setupDurations.Count == 0)
            {
                list.Add(new SetupAnalysis
                {
                    MachineId = m.Id,
                    MachineName = m.Name,
                    Confidence = ConfidenceLevel.Low,
                    Evidence = new[] { "No inferred setup windows (need program change + idle→run pattern)." },
                    Provenance = DataProvenance.Inferred
                });
                continue;
            }

            var current = setupDurations[^1];
            var avg = setupDurations.Average();
            var best = setupDurations.Min();
            var worst = setupDurations.Max();
            var variance = avg > 0 ? (current - avg) / avg * 100.0 : 0;
            // Example: setups of 20, 30 and 40 minutes give avg 30 and current 40, a variance of
            // +33.3%, so it is flagged; a single setup gives variance 0 and no flag.
            var flagged = variance >= 25 && current > avg;

            list.Add(new SetupAnalysis
            {
                MachineId = m.Id,
                MachineName = m.Name,
                CurrentSetupMinutes = current,
                HistoricalAverageMinutes = avg,
                BestMinutes = best,
                WorstMinutes = worst,
                VariancePercent = variance,
                Flagged = flagged,
                Confidence = ConfidenceModel.FromSampleSize(setupDurations.Count, 10, 4),
                Provenance = DataProvenance.Inferred,
                Evidence = new[]
                {
                    $"Inferred setups counted: {setupDurations.Count}",
                    $"Current={current:0.0} min Avg={avg:0.0} Best={best:0.0} Worst={worst:0.0}",
                    flagged ? "FLAG: setup materially above historical average (INFERRED)." : "Within typical inferred variance."
                }
            });
        }
        return list;
    }
}
