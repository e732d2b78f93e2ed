/*
 * Describes one report to build: its kind, a required date range, optional machine and shift
 * filters, and a mode label.
 */
using OBMETO.MachineMonitor.Core.Analytics;

namespace OBMETO.MachineMonitor.Core.Reporting;

public sealed class ReportRequest
{
    public ReportKind Kind { get; init; }
    public required AnalyticsDateRange Range { get; init; }
    public long? MachineId { get; init; }
    public string? ShiftName { get; init; }
    public string ModeLabel { get; init; } = "EMPTY";
}
