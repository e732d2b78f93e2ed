/*
 * Defines the billing state names and turns a state string into the message shown to the user.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>Billing entitlement states (payload / store sync).</summary>
public static class SubscriptionBillingStates
{
    public const string Active = "ACTIVE";
    public const string PastDue = "PAST_DUE";
    public const string Grace = "GRACE";
    public const string Canceled = "CANCELED";
    public const string Revoked = "REVOKED";
    public const string Free = "FREE";

    /// <summary>
    /// States are upper-cased before matching, so grace matches Grace. Null becomes empty and falls
    /// to the unknown message. UNPAID has no constant but gets the PastDue text.
    /// </summary>
    public static string UserMessage(string? state) => (state ?? "").ToUpperInvariant() switch
    {
        PastDue or "UNPAID" =>
            "Billing issue detected. Please update your payment method to keep your Machine Monitor license active. Machine history is retained.",
        Grace =>
            "License is in grace period after a billing change. Update billing or renew to avoid interruption. Machine history is retained.",
        Canceled =>
            "Subscription canceled. Access continues only until the license expiry/grace window ends. Machine history is retained.",
        Revoked =>
            "License revoked. Contact support. Machine history files on this PC are not automatically deleted.",
        Active or Free => "License billing state is healthy.",
        _ => "License billing state unknown."
    };

    /// <summary>Expired/canceled never auto-delete local telemetry.</summary>
    public static bool ShouldPreserveLocalTelemetry(string? state) =>
        !string.Equals(state, "unused", StringComparison.OrdinalIgnoreCase);
}
