using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Analytics date range — local calendar semantics for human presets, UTC for storage queries.
/// </summary>
public sealed class AnalyticsDateRange
{
    public required DateRangePreset Preset { get; init; }

    /// <summary>Inclusive start (UTC).</summary>
    public required DateTimeOffset From { get; init; }

    /// <summary>Exclusive end (UTC).</summary>
    public required DateTimeOffset To { get; init; }

    /// <summary>
    /// This is negative if To precedes From. Nothing here enforces order.
    /// </summary>
    public TimeSpan Duration => To - From;

    /// <summary>
    /// A resolved range carries a preset label. Only a bare range falls back to plain local dates.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(DisplayLabel))
            return DisplayLabel;
        return $"{From.ToLocalTime():MMM d, yyyy} — {To.ToLocalTime():MMM d, yyyy}";
    }

    public string DisplayLabel { get; init; } = "";
}
