/*
 * Turns a dictionary of controller values plus a connection flag into a MachineState. It also
 * gives each state a category key for grouping downtime and says which states count as production
 * loss. Map checks its conditions in a fixed order: connection, availability, emergency stop,
 * fault severity, then execution. The first match wins.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Engines;

/// <summary>
/// Maps observed CNC conditions to MachineState without inflating downtime.
/// IDLE = READY (not in cycle). ALARM = explicit fault/e-stop, not generic mode text.
/// </summary>
public static class StateMapper
{
    /// <summary>
    /// Keys are looked up with the dictionary's own comparer, so callers must supply keys such as
    /// "EXECUTION" in that casing; values are compared ignoring case. For example, EXECUTION
    /// "active" with no other signals gives Running, but the same input with EMERGENCY_STOP
    /// "TRIGGERED" gives Alarm.
    /// </summary>
    public static MachineState Map(IReadOnlyDictionary<string, string> values, bool connected)
    {
        if (!connected) return MachineState.Offline;
        if (values.TryGetValue("AVAILABILITY", out var av) && string.Equals(av, "UNAVAILABLE", StringComparison.OrdinalIgnoreCase))
            return MachineState.Offline;
        if (values.TryGetValue("EMERGENCY_STOP", out var es) && string.Equals(es, "TRIGGERED", StringComparison.OrdinalIgnoreCase))
            return MachineState.Alarm;
        if (values.TryGetValue("CONDITION_SEVERITY", out var sev) && string.Equals(sev, "FAULT", StringComparison.OrdinalIgnoreCase))
            return MachineState.Alarm;

        // A missing EXECUTION value becomes an empty string and maps to Unknown. Any unrecognised
        // non-empty value falls to Idle.
        var exec = values.GetValueOrDefault("EXECUTION")?.ToUpperInvariant() ?? "";
        return exec switch
        {
            "ACTIVE" => MachineState.Running,
            "FEED_HOLD" or "OPTIONAL_STOP" => MachineState.Hold,
            "READY" => MachineState.Idle,
            "STOPPED" or "INTERRUPTED" or "PROGRAM_STOPPED" or "PROGRAM_COMPLETED" => MachineState.Stopped,
            "" => MachineState.Unknown,
            _ => MachineState.Idle
        };
    }

    /// <summary>Unified downtime category key for Pareto grouping.</summary>
    public static string DowntimeCategory(MachineState state) => state switch
    {
        MachineState.Offline => "OFFLINE",
        MachineState.Alarm => "ALARM",
        MachineState.Hold => "HOLD",
        MachineState.Stopped => "STOPPED",
        MachineState.Idle => "IDLE",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Running and Idle are left out, so idle time is not counted as loss. Unknown is counted as
    /// loss.
    /// </summary>
    public static bool IsProductionLoss(MachineState state) => state is
        MachineState.Offline or MachineState.Stopped or MachineState.Alarm
        or MachineState.Hold or MachineState.Unknown;
}
