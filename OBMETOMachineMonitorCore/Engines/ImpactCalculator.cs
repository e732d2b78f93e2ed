/*
 * Converts lost minutes into a rough dollar and part estimate from configurable shop rates.
 */
namespace OBMETO.MachineMonitor.Core.Engines;

/// <summary>Configurable engineering estimates only — never presented as exact accounting.</summary>
public static class ImpactCalculator
{
    public sealed class Assumptions
    {
        public decimal MachineHourlyValueUsd { get; init; } = 75m;
        public double PartsPerHour { get; init; }
        public decimal PartValueUsd { get; init; }
    }

    public sealed class ImpactEstimate
    {
        public double LostMinutes { get; init; }
        public decimal EstimatedUsd { get; init; }
        public double EstimatedParts { get; init; }
        public string Label { get; init; } = "Estimated";
        public string Notes { get; init; } = "";
    }

    public static ImpactEstimate FromLostMinutes(double lostMinutes, Assumptions a)
    {
        // Negative minutes count as zero here, though LostMinutes echoes the raw input. Example:
        // 90 minutes at 75 per hour is 112.50; with 20 parts per hour at 5 each, 30 parts give
        // 150, and the larger value wins.
        var hours = Math.Max(0, lostMinutes) / 60.0;
        var usd = (decimal)hours * a.MachineHourlyValueUsd;
        var parts = a.PartsPerHour > 0 ? hours * a.PartsPerHour : 0;
        if (parts > 0 && a.PartValueUsd > 0)
            usd = Math.Max(usd, (decimal)parts * a.PartValueUsd);

        // Decimal Math.Round defaults to banker's rounding, so a midpoint such as 0.125 becomes
        // 0.12.
        return new ImpactEstimate
        {
            LostMinutes = lostMinutes,
            EstimatedUsd = Math.Round(usd, 2),
            EstimatedParts = Math.Round(parts, 1),
            Label = "Estimated",
            Notes = "Shop-configured hourly/part assumptions. Not verified financial accounting."
        };
    }
}
