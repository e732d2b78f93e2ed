/*
 * Holds the verified state of a license for the rest of the program to query. HasFeature needs
 * IsValid as well as the flag, so an invalid license grants nothing even when features are set.
 * IsExpired compares ExpiresAt with the current UTC time, and a null ExpiresAt never expires.
 */
namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>Active license after verification.</summary>
public sealed class LicenseInfo
{
    public required string LicenseId { get; init; }
    public required string Product { get; init; }
    public required string Edition { get; init; }
    public LicenseFeatures Features { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }

    public string Customer { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public int MaxMachines { get; init; } = 1;
    public int MaxSeats { get; init; } = 1;
    /// <summary>B2B SKU, e.g. MM-SHOP-5-MONTHLY or MM-FREE-2.</summary>
    public string? Sku { get; init; }

    public bool IsValid { get; init; }
    public string? StatusMessage { get; init; }

    public bool HasFeature(LicenseFeatures feature) =>
        IsValid && Features.HasFlag(feature);

    public bool IsExpired =>
        ExpiresAt is { } exp && exp < DateTimeOffset.UtcNow;
}
