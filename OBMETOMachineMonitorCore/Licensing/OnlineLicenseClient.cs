/*
 * Exchanges a claim token for signed license text over HTTP and sorts the server's answer into
 * categories that choose the next UI step. ActivateAsync posts the token and the normalized
 * hardware ID as JSON, then reads error, code and licenseText from the reply. FromServer maps the
 * HTTP status and the code onto an OnlineActivationCode. ActivateAndApplyAsync then passes
 * successful text to an ILicenseService, so the text must also pass local verification before it
 * counts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>Outcome of claim-token activation — drives which UI (retry vs checkout) to show.</summary>
public sealed class OnlineActivationResult
{
    public bool Ok { get; init; }
    public OnlineActivationCode Code { get; init; }
    public string? LicenseText { get; init; }
    public LicenseInfo? License { get; init; }
    public string Message { get; init; } = "";
    public string StoreUrl { get; init; } = "https://monitor.vendor.example/#pricing";
    /// <summary>True when activation should open checkout / pricing in browser.</summary>
    public bool OfferOpenStore => Code is OnlineActivationCode.PaymentRequired or OnlineActivationCode.PastDue
        or OnlineActivationCode.Revoked or OnlineActivationCode.NotFound;

    /// <summary>
    /// Checks run in a fixed order, and the first match wins. When the server sends an error
    /// string, it replaces the default message.
    /// </summary>
    public static OnlineActivationResult FromServer(int status, string? code, string? error, string? licenseText)
    {
        // The code is trimmed and upper-cased, so a reply of past_due matches PAST_DUE.
        var c = (code ?? "").Trim().ToUpperInvariant();
        // Success needs a 2xx status and non-blank license text. A 2xx reply with empty text falls
        // through the checks below and ends as InvalidResponse.
        if (status is >= 200 and < 300 && !string.IsNullOrWhiteSpace(licenseText))
            return new OnlineActivationResult
            {
                Ok = true, Code = OnlineActivationCode.Success,
                Message = "License activated from your store entitlement.", LicenseText = licenseText
            };

        // HTTP 402 maps to PaymentRequired unless the code says PAST_DUE, so 402 with past_due
        // becomes PastDue.
        if (c == "PAYMENT_REQUIRED" || (status == (int)HttpStatusCode.PaymentRequired && c != "PAST_DUE"))
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.PaymentRequired,
                Message = error ?? "Payment not completed. Finish checkout on the store, then return here to activate.",
                StoreUrl = "https://monitor.vendor.example/#pricing"
            };
        if (c == "PAST_DUE")
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.PastDue,
                Message = error ?? "Billing issue detected. Update your payment method (Manage Billing), then activate again.",
                StoreUrl = "https://monitor.vendor.example"
            };
        if (c == "ENTITLEMENT_PENDING")
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.EntitlementPending,
                Message = error ?? "Payment is processing. Wait a few seconds, then try Activate online again."
            };
        // HTTP 403 means Revoked only after the code checks above fail. A 403 with
        // ENTITLEMENT_PENDING stays EntitlementPending.
        if (c == "REVOKED" || status == (int)HttpStatusCode.Forbidden)
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.Revoked,
                Message = error ?? "License revoked or no longer valid. Contact support or resubscribe.",
                StoreUrl = "https://monitor.vendor.example/#pricing"
            };
        if (status == (int)HttpStatusCode.NotFound || c == "NOT_FOUND")
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.NotFound,
                Message = error ?? "No paid or free entitlement found for this claim. Complete signup/checkout first.",
                StoreUrl = "https://monitor.vendor.example/#pricing"
            };

        // Anything unmatched lands here. For example, HTTP 500 with no error string gives
        // "Activation failed (HTTP 500)."
        return new OnlineActivationResult
        {
            Code = OnlineActivationCode.InvalidResponse,
            Message = error ?? $"Activation failed (HTTP {status}).",
            StoreUrl = "https://monitor.vendor.example/#pricing"
        };
    }
}

/// <summary>
/// Calls store activate-license Edge Function with claim token (from signup or protocol handler).
/// </summary>
public sealed class OnlineLicenseClient
{
    /// <summary>
    /// One static client is shared by all instances, with a 45-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private readonly string _activateUrl;
    private readonly string _anonKey;

    /// <summary>
    /// Null arguments fall back to the built-in endpoint and key.
    /// </summary>
    public OnlineLicenseClient(string? activateUrl = null, string? anonKey = null)
    {
        _activateUrl = activateUrl ??
                       "https://PROJECT_REF.supabase.co/functions/v1/activate-license";
        _anonKey = anonKey ??
                   "SUPABASE_ANON_KEY_PLACEHOLDER";
    }

    /// <summary>Activate by claim token.</summary>
    public async Task<OnlineActivationResult> ActivateAsync(string claimToken, string hardwareId,
        CancellationToken ct = default)
    {
        claimToken = claimToken.Trim();
        // The hardware ID is upper-cased before sending; the local check in LicenseService ignores
        // case anyway.
        hardwareId = hardwareId.Trim().ToUpperInvariant();
        // Empty checks run after trimming, so a whitespace-only token returns an error without any
        // network call.
        if (string.IsNullOrEmpty(claimToken))
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.InvalidResponse,
                Message = "Claim token is required. Complete free signup or paid checkout on the store first.",
                StoreUrl = "https://monitor.vendor.example/#pricing"
            };
        if (string.IsNullOrEmpty(hardwareId))
            return new OnlineActivationResult { Code = OnlineActivationCode.InvalidResponse, Message = "Hardware ID missing." };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _activateUrl);
            // The same key goes into both the apikey header and the Bearer authorization header.
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _anonKey);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { claimToken, hardwareId }),
                Encoding.UTF8,
                "application/json");

            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body is parsed as an empty object, so all three fields come back null and
            // FromServer decides by status alone.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            var err = root.TryGetProperty("error", out var eEl) ? eEl.GetString() : null;
            var code = root.TryGetProperty("code", out var cEl) ? cEl.GetString() : null;
            var lic = root.TryGetProperty("licenseText", out var lEl) ? lEl.GetString() : null;
            // Non-JSON bodies and non-string fields throw here and are reported as NetworkError by
            // the catch below.
            return OnlineActivationResult.FromServer((int)res.StatusCode, code, err, lic);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.NetworkError,
                Message = "Could not reach the license server. Check internet connection, then try again.\n" + ex.Message,
                StoreUrl = "https://monitor.vendor.example/#pricing"
            };
        }
    }

    public async Task<OnlineActivationResult> ActivateAndApplyAsync(ILicenseService license, string claimToken,
        CancellationToken ct = default)
    {
        var activated = await ActivateAsync(claimToken, license.HardwareId, ct).ConfigureAwait(false);
        // A server failure, or a success with no text, is returned unchanged.
        if (!activated.Ok || string.IsNullOrWhiteSpace(activated.LicenseText))
            return activated;
        // The text gets the same signature, product, hardware and expiry checks as a file. With
        // LicenseService it is stored on success, and a rejection resets the current license to
        // unlicensed.
        var local = license.ActivateFromText(activated.LicenseText);
        if (!local.IsValid)
            return new OnlineActivationResult
            {
                Code = OnlineActivationCode.LocalActivateFailed,
                Message = local.StatusMessage ?? "Server license failed local validation.",
                LicenseText = activated.LicenseText
            };
        return new OnlineActivationResult
        {
            Ok = true, Code = OnlineActivationCode.Success,
            Message = local.StatusMessage ?? "Licensed.", LicenseText = activated.LicenseText, License = local
        };
    }
}
