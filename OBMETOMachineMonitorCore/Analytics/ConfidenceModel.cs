/*
 * Maps sample sizes to confidence levels and merges several levels by taking the weakest. By
 * default, 40 or more samples give High, 12 to 39 give Medium, and fewer give Low.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

public static class ConfidenceModel
{
    public static ConfidenceLevel FromSampleSize(int n, int highAt = 40, int mediumAt = 12)
    {
        if (n >= highAt) return ConfidenceLevel.High;
        if (n >= mediumAt) return ConfidenceLevel.Medium;
        return ConfidenceLevel.Low;
    }

    public static ConfidenceLevel Combine(params ConfidenceLevel[] levels)
    {
        // Any Low wins, then any Medium. A call with no levels counts as Low.
        if (levels.Length == 0) return ConfidenceLevel.Low;
        if (levels.Any(l => l == ConfidenceLevel.Low)) return ConfidenceLevel.Low;
        if (levels.Any(l => l == ConfidenceLevel.Medium)) return ConfidenceLevel.Medium;
        return ConfidenceLevel.High;
    }

    public static string Format(ConfidenceLevel level, string reason)
        => $"{level.ToString().ToUpperInvariant()} — {reason}";
}
