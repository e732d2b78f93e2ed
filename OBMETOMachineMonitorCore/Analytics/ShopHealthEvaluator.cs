/*
 * Reduces its inputs to one status by checking severity tiers from worst to best, each tier adding
 * driver lines that describe the thresholds met. InsufficientData is returned only when
 * scorecards, opportunities and shop OEE are all absent; alerts and data-quality issues alone
 * still get assessed. The driver lines also form the explanation text.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>
/// Composes automated shop health from existing scorecards, OEE, opportunities,
/// alerts, and data quality — no new analytics pipelines.
/// </summary>
public static class ShopHealthEvaluator
{
    public static ShopHealthSummary Evaluate(
        IReadOnlyList<MachineScorecard> scorecards,
        IReadOnlyList<OpportunityItem> opportunities,
        IReadOnlyList<DataQualityIssue> dq,
        double? shopOee,
        int activeAlertCount,
        DataQualityGrade dataQuality)
    {
        if (scorecards.Count == 0 && opportunities.Count == 0 && shopOee == null)
        {
            return new ShopHealthSummary
            {
                Status = ShopHealthStatus.InsufficientData,
                Label = "Insufficient data",
                Explanation = "Not enough machine scorecards or OEE history yet to assess shop health.",
                Drivers = new[] { "Connect machines or run Demo Shop and collect production data." }
            };
        }

        // Math.Round uses banker's rounding by default, so an average of 54.5 becomes 54 and falls
        // under the 55 threshold.
        var avgScore = scorecards.Count == 0
            ? (int?)null
            : (int)Math.Round(scorecards.Average(s => s.Overall));
        // Counts only Observed opportunities worth at least 20 minutes per day; opportunities with
        // any other provenance never raise the tier through this count.
        var highOpp = opportunities.Count(o => o.Provenance == DataProvenance.Observed && o.PotentialMinutesPerDay >= 20);

        var drivers = new List<string>();
        var status = ShopHealthStatus.Healthy;

        if (dataQuality == DataQualityGrade.Insufficient)
        {
            // Watch is set up front here; the tiers below can raise it to NeedsAttention, and if
            // neither fires it stays Watch even though the else branch reports an acceptable band.
            status = ShopHealthStatus.Watch;
            drivers.Add("Data quality is insufficient — treat KPIs cautiously.");
        }

        // Relational patterns are false for null, so a missing scorecard average or shop OEE never
        // triggers a tier on its own.
        if ((avgScore is < 55 || (shopOee is < 0.45 && shopOee != null)) ||
            highOpp >= 3 || activeAlertCount >= 5)
        {
            status = ShopHealthStatus.NeedsAttention;
            if (avgScore is < 55) drivers.Add($"Average machine scorecard is {avgScore}.");
            if (shopOee is < 0.45) drivers.Add($"Shop OEE is {shopOee:P0} from available data.");
            if (highOpp >= 3) drivers.Add($"{highOpp} high-confidence opportunities ranked.");
            if (activeAlertCount >= 5) drivers.Add($"{activeAlertCount} unacknowledged alerts.");
        }
        else if ((avgScore is < 70 || (shopOee is < 0.6 && shopOee != null)) ||
                 highOpp >= 1 || activeAlertCount >= 2 || dq.Count >= 2 ||
                 dataQuality == DataQualityGrade.Limited)
        {
            // A Limited grade can select this tier without adding any driver line.
            status = ShopHealthStatus.Watch;
            if (avgScore is < 70) drivers.Add($"Average machine scorecard is {avgScore}.");
            if (shopOee is < 0.6) drivers.Add($"Shop OEE is {shopOee:P0}.");
            if (highOpp >= 1) drivers.Add("At least one high-confidence opportunity identified.");
            if (activeAlertCount >= 2) drivers.Add($"{activeAlertCount} unacknowledged alerts.");
            if (dq.Count >= 2) drivers.Add($"{dq.Count} data-quality issues flagged.");
        }
        else
        {
            drivers.Add("Scorecards and OEE are within an acceptable band for the selected period.");
            if (opportunities.Count > 0) drivers.Add($"{opportunities.Count} opportunity(ies) still worth investigating.");
        }

        // The default arm labels InsufficientData and any unlisted status alike.
        var label = status switch
        {
            ShopHealthStatus.Healthy => "Healthy",
            ShopHealthStatus.Watch => "Watch",
            ShopHealthStatus.NeedsAttention => "Needs Attention",
            _ => "Insufficient data"
        };

        // Drivers is empty only when a Limited grade alone chose Watch, and then the generic
        // sentence becomes the explanation.
        return new ShopHealthSummary
        {
            Status = status,
            Label = label,
            ScorecardAverage = avgScore,
            Drivers = drivers,
            Explanation = drivers.Count == 0
                ? "Health derived from existing scorecards, OEE, opportunities, alerts, and data quality."
                : string.Join(" ", drivers)
        };
    }
}
