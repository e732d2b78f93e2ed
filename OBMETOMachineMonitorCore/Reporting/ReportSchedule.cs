using OBMETO.MachineMonitor.Core.Analytics;

namespace OBMETO.MachineMonitor.Core.Reporting;

/// <summary>A saved report that the notifier builds, saves and mails once per cadence period.</summary>
public sealed class ReportSchedule
{
    /// <summary>0 until the schedule is first saved.</summary>
    public long Id { get; set; }
    public ReportKind Kind { get; set; }
    public ReportScheduleCadence Cadence { get; set; }
    public DateRangePreset DateRangePreset { get; set; }
    public long? MachineId { get; set; }
    public string? ShiftName { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>Outcome of the last delivery, or how delivery stands when the schedule is saved.</summary>
    public string? DeliveryNote { get; set; }
    /// <summary>Null until the schedule has run once.</summary>
    public DateTimeOffset? LastRunAt { get; set; }
}
