namespace OBMETO.MachineMonitor.Core.Domain;

/// <summary>
/// Canonical machine state used across OBMETO's analytics engines. Connectors normalize their
/// vendor-specific state into these values.
/// </summary>
public enum MachineState
{
    /// <summary>
    /// Offline is 0, so an unset MachineState reads as Offline, not Unknown.
    /// </summary>
    Offline,
    Unknown,
    Running,
    Idle,
    Stopped,
    Alarm,
    Hold
}
