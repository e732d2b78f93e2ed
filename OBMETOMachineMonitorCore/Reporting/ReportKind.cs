/*
 * Report types, with Executive first at value zero and Opportunity last.
 */
namespace OBMETO.MachineMonitor.Core.Reporting;

public enum ReportKind
{
    Executive,
    Production,
    Oee,
    Downtime,
    Machine,
    Intelligence,
    Opportunity
}
