/*
 * Fixed disclaimer, footer and empty-state strings for reports, which keep analytical estimates
 * separate from verified, measured savings.
 */
namespace OBMETO.MachineMonitor.Core.Reporting;

public static class ReportDisclaimers
{
    public const string AnalyticalEstimates =
        "Analytical estimates are not guaranteed savings.";

    /// <summary>
    /// The two literals are concatenated, and because they are constants they join into one string
    /// at compile time.
    /// </summary>
    public const string Oee =
        "OEE is calculated from the machine data available to OBMETO and may differ from shop-floor "
        + "or ERP calculations when different definitions or data sources are used.";

    public const string Opportunity =
        "Opportunity estimates are analytical estimates based on available machine data. Actual results "
        + "vary by shop, machine, process, scheduling, labor, and other operating conditions.";

    public const string VerifiedVsEstimated =
        "Verified Savings are measured improvements. Estimated Opportunity values are analytical projections only.";

    public const string FooterBrand = "OBMETO Machine Monitor — Example Controls Inc.";

    /// <summary>
    /// Short messages for when a report has no data, has too little data, or needs email
    /// configuration before it can be delivered.
    /// </summary>
    public const string NoDataYet = "No data yet.";
    public const string NotEnoughData = "Not enough data for this report.";
    public const string EmailRequiresConfig = "Email delivery requires email configuration.";
}
