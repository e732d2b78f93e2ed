/*
 * Checks enabled, non-demo machines and reports heuristic data-quality issues based on each
 * machine's last-seen time, last error and current state, measured against a given clock. One
 * machine can produce several issues. Every issue carries High confidence.
 */
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>Heuristic data-quality flags for OEE/report trust.</summary>
public sealed class DataQualityEngine
{
    private readonly MonitorDatabase _db;

    public DataQualityEngine(MonitorDatabase db) => _db = db;

    public List<DataQualityIssue> Evaluate(IEnumerable<MachineRecord> machines, DateTimeOffset now)
    {
        var issues = new List<DataQualityIssue>();

        foreach (var m in machines.Where(x => x.Enabled && !x.IsDemo))
        {
            // A machine that was never seen gets only NO_DATA, and the remaining checks are
            // skipped.
            if (m.LastSeenAt == null)
            {
                issues.Add(Issue(m, "NO_DATA", "No last-seen timestamp — collector may never have succeeded."));
                continue;
            }

            var age = (now - m.LastSeenAt.Value).TotalSeconds;
            // More than 120 seconds since the machine was last seen counts as stale. For example,
            // 300 s produces "Last data age 300s".
            if (age > 120)
                issues.Add(Issue(m, "STALE", $"Last data age {age:0}s — samples may be stale."));

            if (!string.IsNullOrWhiteSpace(m.LastError))
                issues.Add(Issue(m, "COLLECT_ERROR", m.LastError!));

            if (m.CurrentState == MachineState.Offline)
                issues.Add(Issue(m, "DISCONNECT", "Machine marked Offline — OEE for this period may be incomplete."));
        }

        return issues;
    }

    private static DataQualityIssue Issue(MachineRecord m, string kind, string msg) => new()
    {
        MachineId = m.Id,
        MachineName = m.Name,
        Kind = kind,
        Message = msg,
        Confidence = ConfidenceLevel.High
    };
}
