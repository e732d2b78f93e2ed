/*
 * Recurrence interval options for scheduled reports.
 */
namespace OBMETO.MachineMonitor.Core.Reporting;

public enum ReportScheduleCadence
{
    Daily,
    Weekly,
    Monthly
}
