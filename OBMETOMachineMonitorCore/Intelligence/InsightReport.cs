/*
 * Defines the data that analysis produces. A report holds an endpoint, an optional device name, a
 * timestamp, a summary line and a list of insights, and each insight holds a kind, title, message,
 * optional recommendation, evidence lines and a confidence note.
 */
namespace OBMETO.MachineMonitor.Core.Intelligence;

public enum InsightKind
{
    Detect,
    Explain,
    Recommend,
    Measure,
    Info,
    CapabilityGap,
    MtConnectSetup
}

public sealed class Insight
{
    public required InsightKind Kind { get; init; }
    public required string Title { get; init; }
    public required string Message { get; init; }
    public string? Recommendation { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public string Confidence { get; init; } = "Based on exposed MTConnect DataItems only";
}

public sealed class InsightReport
{
    public required string Endpoint { get; init; }
    public string? DeviceName { get; init; }
    /// <summary>
    /// This defaults to the UTC moment the report object is built, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<Insight> Insights { get; init; } = Array.Empty<Insight>();
    public string Summary { get; init; } = "";
    public bool UsedLlm { get; init; }
}
