/*
 * Holds the finished content of one report: header labels, an optional machine and shift filter,
 * ordered sections, disclaimers and a footer. Every property is set once at initialization, and
 * Title is the only one a caller must supply.
 */
using OBMETO.MachineMonitor.Core.Analytics;

namespace OBMETO.MachineMonitor.Core.Reporting;

public sealed class ReportDocument
{
    public string BrandName { get; init; } = "OBMETO Machine Monitor";
    public string CompanyName { get; init; } = "Sample Works Co.";
    public string Subtitle { get; init; } = "";
    public required string Title { get; init; }
    public ReportKind Kind { get; init; }
    public string DateRangeLabel { get; init; } = "";
    /// <summary>
    /// Defaults to the local clock at the moment the object is built, unless an initializer sets
    /// it.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.Now;
    public string ModeLabel { get; init; } = "EMPTY";
    public string EmptyMessage { get; init; } = "";
    public long? MachineId { get; init; }
    public string? MachineName { get; init; }
    public string? ShiftName { get; init; }
    public IReadOnlyList<ReportSection> Sections { get; init; } = Array.Empty<ReportSection>();
    public IReadOnlyList<string> Disclaimers { get; init; } = Array.Empty<string>();
    public string Footer { get; init; } = "OBMETO Machine Monitor — Sample Works Co.";
    public bool InsufficientData { get; init; }
}
