namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Current vs previous period deltas — additive, works when previous is null.
/// </summary>
public sealed class PeriodDelta
{
    public double? Current { get; init; }
    public double? Previous { get; init; }
    public double? AbsoluteDifference { get; init; }
    public double? PercentDifference { get; init; }
    public bool IsAvailable { get; init; }
    public string DisplayAbsolute { get; init; } = "N/A";
    public string DisplayPercent { get; init; } = "N/A";
}

public static class PeriodComparison
{
    /// <summary>
    /// Standard period comparison model. Never fabricates values: when either
    /// side is missing the delta is reported as unavailable.
    /// </summary>
    public static PeriodDelta Compare(double? current, double? previous)
    {
        // Either side missing yields IsAvailable false with both displays "N/A" and no difference,
        // so callers must check IsAvailable before reading AbsoluteDifference.
        if (!current.HasValue || !previous.HasValue)
        {
            return new PeriodDelta
            {
                Current = current, Previous = previous,
                IsAvailable = false, DisplayAbsolute = "N/A", DisplayPercent = "N/A"
            };
        }

        var abs = current.Value - previous.Value;
        double? pct = null;
        var display = "N/A";
        // A previous value of zero (or within 1e-12 of it) leaves the percent null and "N/A",
        // while the absolute delta is still reported.
        if (Math.Abs(previous.Value) > 1e-12)
        {
            // Percent is relative to the previous value, e.g. 120 vs 100 gives +20.0%; a negative
            // previous value flips the sign.
            pct = abs / previous.Value * 100.0;
            display = $"{pct.Value:+0.0;-0.0;0.0}%";
        }

        return new PeriodDelta
        {
            Current = current,
            Previous = previous,
            AbsoluteDifference = abs,
            PercentDifference = pct,
            IsAvailable = true,
            DisplayAbsolute = abs.ToString("+0.###;-0.###;0"),
            DisplayPercent = display
        };
    }

    /// <summary>
    /// Compose a standard neutral sentence: '{subject} {increased|decreased}
    /// {DisplayPercent} compared with the previous period.' Returns an empty
    /// string when the delta is unavailable.
    /// </summary>
    public static string FormatChangeStatement(string subject, PeriodDelta delta, string unit = "")
    {
        // Returns an empty string rather than a sentence when no delta exists.
        if (!delta.IsAvailable || !delta.AbsoluteDifference.HasValue) return "";
        // A zero difference reads as "increased".
        var direction = delta.AbsoluteDifference.Value >= 0 ? "increased" : "decreased";
        // Falls back to the absolute magnitude plus unit when no percent exists, e.g. previous 0
        // and current 3 gives "increased 3".
        var magnitude = delta.DisplayPercent != "N/A"
            ? delta.DisplayPercent.TrimStart('+')
            : $"{Math.Abs(delta.AbsoluteDifference.Value):0.###}{unit}";
        return $"{subject} {direction} {magnitude} compared with the previous period.";
    }
}
