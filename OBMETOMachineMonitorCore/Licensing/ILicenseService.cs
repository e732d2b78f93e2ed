namespace OBMETO.MachineMonitor.Core.Licensing;

public interface ILicenseService
{
    string HardwareId { get; }

    /// <summary>Current license, or null if none activated.</summary>
    LicenseInfo? Current { get; }

    /// <summary>True when a valid license is loaded.</summary>
    bool IsLicensed { get; }

    bool HasFeature(LicenseFeatures feature);

    /// <summary>
    /// Takes the number of machines already present.
    /// </summary>
    bool CanAddMachine(int currentMachineCount);

    /// <summary>User-facing copy explaining the current machine-slot limit.</summary>
    string MachineLimitReachedMessage();

    /// <summary>
    /// Both activation methods return the license; TryLoadSaved returns null when none is loaded.
    /// </summary>
    LicenseInfo ActivateFromText(string licenseText);
    LicenseInfo ActivateFromFile(string path);
    LicenseInfo? TryLoadSaved();
    void ClearLicense();

    string LicenseStorePath { get; }
}
