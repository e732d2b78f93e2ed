/*
 * Building blocks of a report's body. A section holds an optional summary, bullets, label/value
 * pairs and titled tables whose rows are lists of cell strings. Only titles, labels and values
 * must be set.
 */
namespace OBMETO.MachineMonitor.Core.Reporting;

public sealed class ReportKeyValue
{
    public required string Label { get; init; }
    public required string Value { get; init; }
}

public sealed class ReportTable
{
    public required string Title { get; init; }
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = Array.Empty<IReadOnlyList<string>>();
}

public sealed class ReportSection
{
    public required string Title { get; init; }
    public string? Summary { get; init; }
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ReportKeyValue> KeyValues { get; init; } = Array.Empty<ReportKeyValue>();
    public IReadOnlyList<ReportTable> Tables { get; init; } = Array.Empty<ReportTable>();
}
