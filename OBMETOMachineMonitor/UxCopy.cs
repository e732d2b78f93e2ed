/*
 * Holds fixed user-facing strings and small helpers that turn a license feature, a mode label or a
 * collector status into display text. FeatureAction supplies the verb phrase that
 * LicenseRequiredMessage embeds. StatusForMode matches on the exact label text. CollectorFriendly
 * shortens free-form status into pill text through ordered substring checks.
 */
using System;
using System.Linq;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor;

/// <summary>Central UI copy in plain language.</summary>
internal static class UxCopy
{
    public const string IntelligenceLockedShort = "Opportunities and full shop analysis are included on Growth and higher plans.";
    public const string IntelligenceLockedInsights = "Full Analyze shop is on Growth and higher. You can still review today’s basic findings below.";
    public const string IntelligenceLockedOpportunities =
        "Opportunities need a Growth (or higher) plan. Activate or upgrade on the License tab — you can still browse the rest of the app.";
    public const string IntelligenceLockedReports = "Intelligence and Opportunity reports need a Growth (or higher) plan.";

    public const string EmptyShopTitle = "No machines yet";
    public const string EmptyShopBody =
        "Start Demo Shop to practice with sample machines, or open Connect when you have an accessible MTConnect endpoint on the shop network.";

    public const string PracticeMode = "PRACTICE";
    public const string LiveMode = "LIVE SHOP";

    /// <summary>
    /// Any feature value not listed falls through to the generic phrase.
    /// </summary>
    public static string FeatureAction(LicenseFeatures feature) => feature switch
    {
        LicenseFeatures.Collect => "start collecting machine data or run Demo Shop",
        LicenseFeatures.Discovery => "scan the network or diagnose a machine connection",
        LicenseFeatures.Reports => "build or export reports",
        LicenseFeatures.Oee => "view OEE calculations",
        LicenseFeatures.Intelligence => "use Insights, Opportunities, and advanced analysis",
        _ => "use this feature"
    };

    /// <summary>
    /// The phrase follows "permission to", so every FeatureAction result must read as a verb
    /// phrase.
    /// </summary>
    public static string LicenseRequiredMessage(LicenseFeatures feature) =>
        $"Your current plan doesn’t include permission to {FeatureAction(feature)}.\n\nOpen the License tab to activate a plan, or visit the store to upgrade.";

    /// <summary>
    /// Keyed on the mode label text; any label other than "DEMO" (or PRACTICE) or "LIVE SHOP" gets
    /// the idle prompt.
    /// </summary>
    public static string StatusForMode(string modeLabel, int demoCount, string? collectorStatus) => modeLabel switch
    {
        "DEMO" or PracticeMode => $"Practice mode · {demoCount} sample machine(s) · data is simulated, not your real shop",
        "LIVE SHOP" => $"Live shop · {collectorStatus} · reading machines on your network (read-only)",
        _ => "Ready when you are · Start Demo Shop to tour, or Connect a machine"
    };

    /// <summary>Short pill text for collector / demo status.</summary>
    public static string CollectorFriendly(string? status)
    {
        // A null, empty or blank status reads as idle.
        if (string.IsNullOrWhiteSpace(status)) return "Collector idle";
        var s = status.Trim();
        // The checks run in order and match substrings case-insensitively, so "Collector RUNNING"
        // gives "Updating live" before the stop/pause test is reached.
        if (s.Contains("run", StringComparison.OrdinalIgnoreCase) || s.Contains("collect", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("active", StringComparison.OrdinalIgnoreCase))
            return "Updating live";
        if (s.Contains("stop", StringComparison.OrdinalIgnoreCase) || s.Contains("pause", StringComparison.OrdinalIgnoreCase))
            return "Paused";
        // Any other status longer than 28 characters keeps its first 28 and gains an ellipsis; a
        // 40-character status shows 28 characters plus "…".
        return s.Length <= 28 ? s : s[..28] + "…";
    }
}
