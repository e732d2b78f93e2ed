/*
 * Holds the one current license state for the process and decides what is licensed. The
 * constructor fixes the store path and this PC's hardware ID, then tries a saved license. Every
 * activation path ends in ActivateFromText, which checks format, signature, product, hardware
 * binding and expiry in that order. Set then replaces the state with either a valid LicenseInfo or
 * an unlicensed one carrying the reason. IsLicensed, HasFeature and CanAddMachine all read that
 * state.
 */
using System.IO;

namespace OBMETO.MachineMonitor.Core.Licensing;

public sealed class LicenseService : ILicenseService
{
    private LicenseInfo _current;

    public LicenseService(string? storeDirectory = null)
    {
        // This is computed before the first Unlicensed call, because Unlicensed copies HardwareId
        // into its record.
        HardwareId = HardwareIdProvider.GetHardwareId();
        var dir = storeDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBMETO", "MachineMonitor");
        // The directory is created up front so a later persist in ActivateFromText can write
        // license.lic.
        Directory.CreateDirectory(dir);
        LicenseStorePath = Path.Combine(dir, "license.lic");

        // This must be set before TryLoadSaved, which returns _current unchanged when nothing
        // loads or an error is swallowed.
        _current = Unlicensed("No license activated.");
        TryLoadSaved();
    }

    public string HardwareId { get; }
    public string LicenseStorePath { get; }
    public LicenseInfo Current => _current;
    /// <summary>
    /// Expiry is checked again here because ActivateFromText checks it only at activation, so a
    /// license loaded at startup stops counting once IsExpired is true.
    /// </summary>
    public bool IsLicensed => _current.IsValid && !_current.IsExpired;

    public bool HasFeature(LicenseFeatures feature) => _current.HasFeature(feature);
    /// <summary>
    /// The comparison is strict: with MaxMachines 5, a count of 4 allows one more machine and a
    /// count of 5 does not.
    /// </summary>
    public bool CanAddMachine(int currentMachineCount) =>
        IsLicensed && currentMachineCount < _current.MaxMachines;

    /// <summary>User-facing message when machine cap is hit (2 free vs paid caps).</summary>
    public string MachineLimitReachedMessage()
    {
        // The free-tier text needs both a cap of 2 or less and an edition containing Free in any
        // case. An edition of Standard with a cap of 2 gets the generic text with the number.
        var max = _current.MaxMachines;
        var ed = _current.Edition ?? "";
        if (max <= 2 && ed.Contains("Free", StringComparison.OrdinalIgnoreCase))
            return "You've reached the 2-machine free limit. Monitor up to 5 machines with OBMETO Shop for $99/month. Upgrade at https://monitor.vendor.example/#pricing — existing machines and history are kept.";
        return
            $"Machine limit reached ({max}). Upgrade your plan at https://monitor.vendor.example/#pricing to monitor more machines. Existing machines and history are kept.";
    }

    /// <summary>Derive features from edition name when payload has no explicit features.</summary>
    public static LicenseFeatures FeaturesForEditionName(string? edition)
    {
        // Names are trimmed and matched ignoring case. For example, " pro " gives Pro, while null
        // or an unlisted name gives Standard.
        var e = edition?.Trim() ?? "";
        if (e.Equals("Pro", StringComparison.OrdinalIgnoreCase) ||
            e.Equals("Growth", StringComparison.OrdinalIgnoreCase) ||
            e.Equals("Scale", StringComparison.OrdinalIgnoreCase) ||
            e.Equals("Enterprise", StringComparison.OrdinalIgnoreCase))
            return LicenseFeatures.Pro;
        return LicenseFeatures.Standard;
    }

    public LicenseInfo TryLoadSaved()
    {
        try
        {
            // The stored copy is re-read without persist. If it exists but fails validation, the
            // fallback paths below are not tried.
            if (File.Exists(LicenseStorePath))
                return ActivateFromText(File.ReadAllText(LicenseStorePath), persist: false);

            // Fallback files beside the executable and in the working directory go through
            // ActivateFromFile, which persists. A valid one is therefore copied into the store and
            // found there on the next start.
            foreach (var path in new[]
                     {
                         Path.Combine(AppContext.BaseDirectory, "license.lic"),
                         Path.Combine(Directory.GetCurrentDirectory(), "license.lic")
                     })
            {
                if (File.Exists(path))
                    return ActivateFromFile(path);
            }
        }
        catch
        {
            // fail closed — stay unlicensed
        }
        return _current;
    }

    public LicenseInfo ActivateFromFile(string path)
    {
        // Read errors reach the caller here; only TryLoadSaved catches them.
        var text = File.ReadAllText(path);
        return ActivateFromText(text, persist: true);
    }

    public LicenseInfo ActivateFromText(string licenseText) => ActivateFromText(licenseText, persist: true);

    /// <summary>
    /// Each rejected check replaces the current state with an unlicensed one, so a failed
    /// activation also drops a previously valid license.
    /// </summary>
    public LicenseInfo ActivateFromText(string licenseText, bool persist)
    {
        var doc = LicenseCrypto.DecodeDocument(licenseText);
        if (doc is null)
            return Set(Unlicensed("Invalid license format."));

        if (!LicenseCrypto.Verify(doc, null))
            return Set(Unlicensed("License signature verification failed."));

        var payload = doc.Payload;
        if (!string.Equals(payload.Product, "OBMETO-Machine-Monitor", StringComparison.OrdinalIgnoreCase))
            return Set(Unlicensed("License is for a different product."));

        // Only the exact values *, ANY and empty accept any PC. A null binding compares unequal
        // and is rejected; any other value must match this PC's ID, ignoring case.
        if (payload.HardwareId is not ("*" or "ANY" or "") &&
            !string.Equals(payload.HardwareId, HardwareId, StringComparison.OrdinalIgnoreCase))
        {
            return Set(Unlicensed($"License bound to {payload.HardwareId}, this PC is {HardwareId}."));
        }

        // A missing expiry means the license never expires.
        if (payload.ExpiresAt.HasValue && payload.ExpiresAt.Value < DateTimeOffset.UtcNow)
            return Set(Unlicensed($"License expired on {payload.ExpiresAt:u}."));

        var edition = string.IsNullOrWhiteSpace(payload.Edition) ? "Standard" : payload.Edition!.Trim();
        var customer = string.IsNullOrWhiteSpace(payload.Customer) ? "Customer" : payload.Customer!.Trim();
        // A result of None covers both absent and empty features. For example, edition Growth with
        // no features gets Pro.
        var features = LicenseCrypto.ParseFeatures(payload.Features);
        // If payload doesn't declare features (or none), derive from edition name
        if (features == LicenseFeatures.None)
            features = FeaturesForEditionName(edition);

        // The machine and seat caps are clamped to at least 1, so a payload value of 0 becomes 1,
        // in the status text as well.
        var info = new LicenseInfo
        {
            LicenseId = payload.LicenseId ?? "",
            Product = string.IsNullOrWhiteSpace(payload.Product) ? "OBMETO-Machine-Monitor" : payload.Product!,
            Edition = edition,
            Customer = customer,
            HardwareId = payload.HardwareId ?? "",
            MaxMachines = Math.Max(1, payload.MaxMachines),
            MaxSeats = Math.Max(1, payload.MaxSeats),
            Features = features,
            IssuedAt = payload.IssuedAt,
            ExpiresAt = payload.ExpiresAt,
            Sku = payload.Sku,
            IsValid = true,
            StatusMessage = $"Licensed: {customer} — {edition} ({Math.Max(1, payload.MaxMachines)} machines)"
        };

        // The file is written only after every check passes, so rejected text never overwrites a
        // stored license. If the write throws, Set is skipped and the previous state stays.
        if (persist)
            File.WriteAllText(LicenseStorePath, licenseText.Trim());

        return Set(info);
    }

    public void ClearLicense()
    {
        // Delete failures are ignored, and the in-memory state is cleared either way.
        try { if (File.Exists(LicenseStorePath)) File.Delete(LicenseStorePath); } catch { }
        Set(Unlicensed("License cleared."));
    }

    /// <summary>
    /// This is the only place _current changes. Returning the argument lets callers write return
    /// Set(...).
    /// </summary>
    private LicenseInfo Set(LicenseInfo info)
    {
        _current = info;
        return info;
    }

    /// <summary>
    /// The record has a zero machine cap and no features, and IssuedAt is the time of the failure.
    /// </summary>
    private LicenseInfo Unlicensed(string message) => new()
    {
        LicenseId = "",
        Product = "OBMETO-Machine-Monitor",
        Edition = "Unlicensed",
        HardwareId = HardwareId,
        MaxMachines = 0,
        Features = LicenseFeatures.None,
        IssuedAt = DateTimeOffset.UtcNow,
        IsValid = false,
        StatusMessage = message
    };
}
