/*
 * Fixed tooltip strings, one per dashboard metric, stored as compile-time constants so UI and
 * report code can reference them directly. Because C# inlines const values into each assembly that
 * uses them, edited wording only shows up after those assemblies are recompiled. The wording keeps
 * measured figures apart from estimates and says when a metric is unavailable rather than assumed.
 */
namespace OBMETO.MachineMonitor.Core.Analytics;

public static class MetricTooltips
{
    /// <summary>
    /// States that Quality may be left out of OEE when reject or scrap counts are missing, which
    /// matches the Quality text below.
    /// </summary>
    public const string Oee = "OEE combines Availability, Performance, and Quality when those components can be calculated from available data. OBMETO may omit Quality when reject/scrap data is missing.";
    public const string Availability = "Availability is calculated from the machine state timeline (running time vs planned window). Definitions can differ from ERP calendars.";
    public const string Performance = "Performance compares actual output rate to a configured ideal cycle when ideal cycle and part counts are available. Otherwise it is unavailable.";
    /// <summary>
    /// Pairs with the OEE text: without good and reject counts, no quality figure is assumed.
    /// </summary>
    public const string Quality = "Quality requires good/reject counts. When unavailable, OBMETO does not assume 100% quality.";
    public const string Utilization = "Utilization is running time divided by the selected period length for monitored machines.";
    public const string Downtime = "Downtime aggregates stopped/alarm/offline intervals and closed downtime records. Categories reflect classified state data — not always the root cause.";
    public const string MicroStop = "Micro-stops are short interruptions detected from state/waste analytics. They indicate friction, not a proven cause.";
    public const string CycleTime = "Cycle time is calculated from observed part-count completions or state transitions when evidence supports it.";
    /// <summary>
    /// Opportunity, VerifiedSavings and EstimatedOpportunity together keep estimated values apart
    /// from measured, verified ones.
    /// </summary>
    public const string Opportunity = "An opportunity is a ranked analytical finding. Estimated opportunity is not guaranteed savings.";
    public const string VerifiedSavings = "Verified savings are improvement records marked Verified after measurement. They are kept separate from estimates.";
    public const string EstimatedOpportunity = "Estimated opportunity uses available machine data and impact assumptions. Actual results vary by shop conditions.";
    public const string DataQuality = "Data quality reflects completeness of machine events, quality data, observation length, connectivity, and shift configuration.";
}
