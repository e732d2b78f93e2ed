/*
 * Holds mutable user defaults for reporting: date range preset, machine, last report kind and
 * schedule settings.
 */
using OBMETO.MachineMonitor.Core.Analytics;

namespace OBMETO.MachineMonitor.Core.Reporting;

public sealed class ReportPreferences
{
    public DateRangePreset DefaultDateRangePreset { get; set; }
    public long? DefaultMachineId { get; set; }
    public ReportKind LastReportKind { get; set; }
    public bool SchedulesEnabled { get; set; }
    public ReportScheduleCadence? PreferredCadence { get; set; }
}
