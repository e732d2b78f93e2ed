/*
 * Constants naming the store, pricing and license-activation addresses, an anonymous access key,
 * and a custom URI scheme name.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>
/// Live commerce endpoints.
/// </summary>
public static class CommerceEndpoints
{
    public const string StoreUrl = "https://monitor.vendor.example";
    public const string PricingUrl = "https://monitor.vendor.example/#pricing";
    public const string ActivateUrl = "https://YOUR_PROJECT_REF.supabase.co/functions/v1/activate-license";

    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

    public const string ProtocolScheme = "obmeto-monitor";
}
