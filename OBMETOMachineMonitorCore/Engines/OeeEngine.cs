using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Engines;

/// <summary>
/// OEE calculation from CNC-observable signals. Shown values are CALCULATED; any
/// Performance that depends on a user-entered ideal cycle time is flagged ESTIMATED,
/// and Availability uses observed/derived state time. PartCount is an OBSERVED
/// controller snapshot at the sample time (not a period delta).
///
///   Availability = runSeconds / plannedProductionSeconds
///   Performance  = min(2.0, (idealCycleSeconds × observedParts) / runSeconds)
///   Quality      = goodParts / totalParts (use manual breakdown when provided)
///   OEE          = Availability × Performance × Quality, or Availability × Performance when Quality is unknown
/// </summary>
public sealed class OeeEngine
{
    private readonly MonitorDatabase _db;

    public OeeEngine(MonitorDatabase db) => _db = db;

    /// <summary>
    /// Splits [from, to] into run, idle and down seconds by replaying STATE_CHANGE events, lets
    /// logged downtime raise the down figure, then derives the ratios, saves the record and returns
    /// it.
    /// </summary>
    public OeeMetricRecord ComputeForMachine(MachineRecord machine, DateTimeOffset from, DateTimeOffset to, string periodType)
    {
        // Only the 5000 events GetEvents returns are replayed, so on a busy machine the state at
        // the start of a long window may come from a later event than the true one.
        var events = _db.GetEvents(machine.Id, 5000)
            .Where(e => e.TsUtc <= to)
            .OrderBy(e => e.TsUtc)
            .ToList();

        double run = 0, idle = 0, down = 0;
        var cur = from;
        var state = MachineState.Unknown;
        foreach (var e in events)
        {
            if (e.EventType != "STATE_CHANGE" || e.ToState is null) continue;
            // Events before the window are clamped to its start so that they set the state without
            // adding any time.
            var ts = e.TsUtc < from ? from : e.TsUtc;
            if (ts > to) break;
            // For an event at or before the window start, the state it moves to becomes the state
            // carried into the window.
            if (Enum.TryParse<MachineState>(e.FromState, out _) && e.TsUtc <= from)
                state = Enum.TryParse<MachineState>(e.ToState, out var prev) ? prev : state;
            // Time is only accrued after the window start, so earlier events never add seconds
            // before from.
            if (e.TsUtc > from)
            {
                Accrue(state, (ts - cur).TotalSeconds, ref run, ref idle, ref down);
                cur = ts;
            }
            if (Enum.TryParse<MachineState>(e.ToState, out var next)) state = next;
        }
        // The tail from the last change to the window end is charged to whatever state was current
        // then; with no changes at all, the whole window counts as Unknown, which Accrue treats as
        // idle.
        Accrue(state, (to - cur).TotalSeconds, ref run, ref idle, ref down);

        // Logged downtime within this window replaces the observed down time when it is larger.
        double reasoned = _db.GetDowntime(machine.Id, from, to)
            .Sum(d => {
                // An open downtime entry (no EndedAt) is counted up to the window end.
                var end = d.EndedAt ?? to;
                var start = d.StartedAt < from ? from : d.StartedAt;
                if (end > to) end = to;
                return Math.Max(0, (end - start).TotalSeconds);
            });
        // Down is the larger of the two figures, not their sum, and run and idle are left
        // unchanged, so run + idle + down can come to more than the window length.
        if (reasoned > down) down = reasoned;

        // The 1-second floor stops a division by zero when from equals to.
        double planned = Math.Max(1, (to - from).TotalSeconds);
        // The upper limit of 1.5 lets availability go above 1 if run somehow exceeds the window;
        // it is not capped at 1.
        double availability = Math.Clamp(run / planned, 0, 1.5);

        // Performance = idealCycle × observedParts / runSeconds, only when the user-entered
        // ideal cycle time and a valid part count are both available; flagged ESTIMATED.
        double? performance = null;
        int parts = 0;
        // PartCount is a text snapshot, so if it does not parse, parts stays at 0 and performance
        // is left null.
        if (int.TryParse(machine.PartCount, out var p0)) parts = p0;
        if (machine.IdealCycleSeconds is double ideal && ideal > 0 && run > 0 && parts > 0)
        {
            // Example: ideal 30 s × 100 parts / 2400 s run = 1.25; a result above 2.0 is cut to
            // 2.0.
            performance = Math.Clamp(ideal * parts / run, 0, 2.0);
        }

        // Quality = good / total. Uses manual breakdown when provided; otherwise N/A.
        double? quality = null;
        string notes = "Availability=CALCULATED from STATE_CHANGE timeline (run/planned). " +
                       "PartCount=OBSERVED snapshot (not period delta). ";
        if (machine.IdealCycleSeconds is > 0) notes += "IdealCycle=USER CONFIGURED. ";
        // Quality needs both manual counts; good 90 and scrap 10 give 0.9, and a total of 0 leaves
        // it null.
        if (machine.PartsGoodManual is { } good && machine.PartsScrapManual is { } scrap && (good + scrap) > 0)
        {
            quality = (double)good / (good + scrap);
            notes += $"Quality=MANUAL good/scrap ({good}/{good + scrap}). ";
        }
        else
        {
            notes += "Quality=N/A (no scrap source). ";
        }
        if (performance.HasValue) notes += "Performance=ESTIMATED (ideal×parts/run). ";

        // OEE = A × P × Q when all three are known; A × P when Quality is unknown.
        double? oee = null;
        if (performance.HasValue && quality.HasValue)
            oee = availability * performance.Value * quality.Value;
        else if (performance.HasValue)
        {
            // Without Quality, OEE is A × P alone; the note records this because the figure is not
            // comparable with a three-factor OEE.
            oee = availability * performance.Value;
            notes += "OEE=Availability×Performance (Quality omitted).";
        }
        else
            notes += "Performance unavailable without ideal cycle time and part counts.";

        var m = new OeeMetricRecord
        {
            MachineId = machine.Id, PeriodType = periodType, PeriodStart = from, PeriodEnd = to,
            Availability = availability, Performance = performance, Quality = quality, Oee = oee,
            RunSeconds = run, IdleSeconds = idle, DownSeconds = down, PartsTotal = parts,
            Notes = notes.Trim()
        };
        // The result is saved before it is returned, so every call writes a record.
        _db.SaveOee(m);
        return m;
    }

    public void RecomputeAllToday()
    {
        // The day runs from local midnight to now, and both ends are converted to UTC for the
        // event and downtime queries.
        var midnight = DateTime.Now.Date;
        var offset = TimeZoneInfo.Local.GetUtcOffset(midnight);
        var localMidnight = new DateTimeOffset(midnight, offset);
        var now = DateTimeOffset.Now;
        foreach (var m in _db.GetMachines().Where(x => x.Enabled))
            ComputeForMachine(m, localMidnight.ToUniversalTime(), now.ToUniversalTime(), "day");
    }

    /// <summary>
    /// Non-positive spans are ignored, so out-of-order timestamps never subtract time.
    /// </summary>
    private static void Accrue(MachineState state, double seconds, ref double run, ref double idle, ref double down)
    {
        if (seconds <= 0) return;
        switch (state)
        {
            case MachineState.Running: run += seconds; break;
            case MachineState.Idle:
            case MachineState.Hold:
                idle += seconds; break;
            case MachineState.Offline:
            case MachineState.Stopped:
            case MachineState.Alarm:
                down += seconds; break;
            // Unknown and any unlisted state count as idle, not down.
            default: idle += seconds; break;
        }
    }
}
