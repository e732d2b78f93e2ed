/*
 * Turns a commercial SKU string into an edition name, machine limit and billing label, and maps
 * plan keys to their expected machine limits. TryParse tries the fixed free SKU first, then the
 * current edition-count-billing pattern, then a legacy edition-count pattern, and returns false
 * when none matches.
 */
using System.Text.RegularExpressions;

namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>
/// B2B monitored-machine SKUs (number in SKU = monitored machine capacity, not named users).
/// </summary>
public static class CommercialSku
{
    public static bool TryParse(string? sku, out string edition, out int machineLimit, out string billing)
    {
        edition = "";
        machineLimit = 0;
        billing = "none";
        if (string.IsNullOrWhiteSpace(sku))
            return false;

        // Trimming and upper-casing first makes every comparison below case-insensitive, so "
        // mm-shop-5-monthly " matches as MM-SHOP-5-MONTHLY.
        var s = sku.Trim().ToUpperInvariant();
        if (s == "MM-FREE-2")
        {
            edition = "Free";
            machineLimit = 2;
            billing = "none";
            return true;
        }

        var m = Regex.Match(
            s,
            @"^MM-(SHOP|GROWTH|SCALE|PRO)-(\d+)-(MONTHLY|ANNUAL)$");
        if (m.Success)
        {
            // Example: MM-GROWTH-10-ANNUAL gives edition Growth, limit 10 and billing annual; the
            // regex allows only MONTHLY as the other billing value.
            edition = m.Groups[1].Value switch
            {
                "SHOP" => "Shop",
                "GROWTH" => "Growth",
                "SCALE" => "Scale",
                "PRO" => "Pro",
                _ => m.Groups[1].Value
            };
            machineLimit = int.Parse(m.Groups[2].Value);
            billing = m.Groups[3].Value.Equals("ANNUAL", StringComparison.OrdinalIgnoreCase) ? "annual" : "monthly";
            return true;
        }

        // Legacy SKUs
        var legacy = Regex.Match(s, @"^MM-(STD|PRO)-(\d+)$");
        // Legacy SKUs carry no billing period, so billing is reported as "legacy"; MM-STD-3 yields
        // Standard with limit 3.
        if (legacy.Success)
        {
            edition = legacy.Groups[1].Value.Equals("PRO", StringComparison.OrdinalIgnoreCase)
                ? "Pro"
                : "Standard";
            machineLimit = int.Parse(legacy.Groups[2].Value);
            billing = "legacy";
            return true;
        }

        // On failure the out values keep the defaults set at the top: empty edition, limit 0,
        // billing none.
        return false;
    }

    /// <summary>
    /// Accepts either a bare plan name or its monthly SKU, case-insensitively. Annual SKUs and
    /// legacy names are not listed and throw ArgumentOutOfRangeException.
    /// </summary>
    public static int ExpectedLimit(string planKey) =>
        planKey.ToUpperInvariant() switch
        {
            "FREE" or "MM-FREE-2" => 2,
            "SHOP" or "MM-SHOP-5-MONTHLY" => 5,
            "GROWTH" or "MM-GROWTH-10-MONTHLY" => 10,
            "SCALE" or "MM-SCALE-25-MONTHLY" => 25,
            "PRO" or "MM-PRO-50-MONTHLY" => 50,
            _ => throw new ArgumentOutOfRangeException(nameof(planKey))
        };
}
