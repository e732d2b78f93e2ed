/*
 * Scans each machine's downtime events in a time window and turns recurring patterns into waste
 * findings. For each machine, Detect fetches the downtime list once, then applies six independent
 * rules: long idle/hold, long stops, micro-stops, alarms, uncoded stops and tool-related reasons.
 * Each rule has its own count threshold, so one event can feed several findings. Each finding
 * carries a count, summed minutes, a confidence and up to five evidence lines. Findings from all
 * machines are merged and ranked by total minutes.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

public sealed class WasteDetectionEngine
{
    private readonly MonitorDatabase _db;

    public WasteDetectionEngine(MonitorDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The from and to values go unchanged to GetDowntime, and an empty machine sequence yields an
    /// empty list.
    /// </summary>
    public List<WasteFinding> Detect(IEnumerable<MachineRecord> machines, DateTimeOffset from, DateTimeOffset to)
    {
        var findings = new List<WasteFinding>();
        foreach (var m in machines)
        {
            // Fetched once per machine, and every rule below filters this same list.
            var downtime = _db.GetDowntime(m.Id, from, to);
            var idleHold = downtime.Where(d => d.Category is "IDLE" or "HOLD").ToList();
            // A missing duration counts as zero, so it never reaches the 900-second (15 min) bar.
            // For example, three 20-minute holds trigger the finding with 60.0 minutes in total.
            var holdLong = idleHold.Where(d => (d.DurationSeconds ?? 0) >= 900).ToList();

            if (holdLong.Count >= 3)
            {
                findings.Add(Finding(m, "EXCESSIVE_IDLE",
                    $"{holdLong.Count} idle/hold events ≥15 min associated with lost production time.",
                    holdLong.Count, holdLong.Sum(d => (d.DurationSeconds ?? 0) / 60.0),
                    ConfidenceModel.FromSampleSize(holdLong.Count, 8, 3), holdLong.Take(5).Select(d => $"{d.StartedAt:MM-dd HH:mm} {d.Category} {(d.DurationSeconds ?? 0)/60.0:0.0} min").ToList()));
            }

            // Any category qualifies here, so a 40-minute IDLE event also counts toward
            // EXCESSIVE_IDLE. A single such event is enough to raise this finding.
            var downtimeStop = downtime.Where(d => (d.DurationSeconds ?? 0) >= 1800).ToList();
            if (downtimeStop.Count >= 1)
            {
                findings.Add(Finding(m, "LONG_DOWNTIME",
                    $"{downtimeStop.Count} downtime event(s) ≥30 min observed.",
                    downtimeStop.Count, downtimeStop.Sum(d => (d.DurationSeconds ?? 0) / 60.0),
                    ConfidenceModel.FromSampleSize(downtimeStop.Count, 5, 2),
                    downtimeStop.OrderByDescending(d => d.DurationSeconds).Take(5).Select(d => $"{d.Category} {(d.DurationSeconds ?? 0)/60.0:0.0} min · {d.AutoReason}").ToList()));
            }

            // The pattern rejects null durations outright and also excludes zero-length events.
            var micro = downtime.Where(d => d.DurationSeconds is > 0 and < 180).ToList();
            if (micro.Count >= 15)
            {
                // Confidence stays Medium whatever the count. The only evidence is one line
                // tallying stops per category, such as "Categories: IDLE:10, ALARM:6".
                findings.Add(Finding(m, "MICRO_STOPS",
                    $"{micro.Count} short stops (<3 min) observed — possible micro-stop pattern.",
                    micro.Count, micro.Sum(d => (d.DurationSeconds ?? 0) / 60.0), ConfidenceLevel.Medium,
                    [$"Categories: {string.Join(", ", micro.GroupBy(x => x.Category).Select(g => $"{g.Key}:{g.Count()}"))}"]));
            }

            var alarms = downtime.Where(d => d.Category == "ALARM").ToList();
            if (alarms.Count >= 4)
            {
                findings.Add(Finding(m, "REPEATED_ALARMS",
                    $"{alarms.Count} alarm-category downtime events observed (not claiming root cause).",
                    alarms.Count, alarms.Sum(d => (d.DurationSeconds ?? 0) / 60.0),
                    ConfidenceModel.FromSampleSize(alarms.Count, 10, 4),
                    alarms.Take(5).Select(a => $"{a.StartedAt:MM-dd HH:mm} {(a.DurationSeconds ?? 0)/60.0:0.0} min · {a.AutoReason}").ToList()));
            }

            // Both reason fields must be blank. The or-pattern applies only to Category, so an
            // event qualifies when its reasons are empty and its category is one of the three
            // listed.
            var unexplained = downtime.Where(d => string.IsNullOrWhiteSpace(d.OperatorReason) && string.IsNullOrWhiteSpace(d.ReasonCode) && d.Category is "IDLE" or "STOPPED" or "UNKNOWN").ToList();
            if (unexplained.Count >= 5)
            {
                findings.Add(Finding(m, "UNEXPLAINED_DOWNTIME",
                    $"{unexplained.Count} downtime events lack operator reason codes.",
                    unexplained.Count, unexplained.Sum(d => (d.DurationSeconds ?? 0) / 60.0), ConfidenceLevel.Medium,
                    ["Operator reason coding improves classification confidence."]));
            }

            // Matches "TOOL" as a case-insensitive substring in any of three reason fields,
            // treating null fields as empty.
            var tooling = downtime.Where(d => (d.AutoReason ?? "").Contains("TOOL", StringComparison.OrdinalIgnoreCase)
                || (d.OperatorReason ?? "").Contains("TOOL", StringComparison.OrdinalIgnoreCase)
                || (d.ReasonCode ?? "").Contains("TOOL", StringComparison.OrdinalIgnoreCase)).ToList();
            if (tooling.Count >= 3)
            {
                // Built inline rather than through Finding so that Provenance can be Inferred.
                // Each evidence line prefers AutoReason and falls back to OperatorReason.
                findings.Add(new WasteFinding
                {
                    Kind = "TOOL_ASSOCIATED",
                    MachineId = m.Id,
                    MachineName = m.Name,
                    Message = $"{tooling.Count} downtime events associated with tool-related reasons (correlation, not proven causation).",
                    Frequency = tooling.Count,
                    TotalMinutes = tooling.Sum(d => (d.DurationSeconds ?? 0) / 60.0),
                    Confidence = ConfidenceLevel.Medium,
                    Provenance = DataProvenance.Inferred,
                    Evidence = tooling.Take(5).Select(d => $"{d.StartedAt:MM-dd HH:mm} {(d.DurationSeconds ?? 0)/60.0:0.0} min · {d.AutoReason ?? d.OperatorReason}").ToList()
                });
            }
        }

        // Sorting spans all machines, so findings from different machines interleave by lost
        // minutes.
        return findings.OrderByDescending(f => f.TotalMinutes).ToList();
    }

    /// <summary>
    /// Shared builder for the findings with Calculated provenance. It copies its arguments straight
    /// into the new finding.
    /// </summary>
    private static WasteFinding Finding(
        MachineRecord m,
        string kind,
        string msg,
        int freq,
        double minutes,
        ConfidenceLevel conf,
        IReadOnlyList<string> evidence) => new()
    {
        Kind = kind,
        MachineId = m.Id,
        MachineName = m.Name,
        Message = msg,
        Frequency = freq,
        TotalMinutes = minutes,
        Confidence = conf,
        Provenance = DataProvenance.Calculated,
        Evidence = evidence
    };
}
