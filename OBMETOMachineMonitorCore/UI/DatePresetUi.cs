namespace OBMETO.MachineMonitor.Core.UI;

public static class DatePresetUi
{
    public static bool IsCustomLabel(string selectedContent) =>
        string.Equals(selectedContent, "Custom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Custom date range is only enabled when UI widgets are ready AND preset is Custom.
    /// </summary>
    public static bool TryResolveCustomEnabled(
        string selectedContent,
        bool filtersReady,
        bool presetReady,
        bool fromPickerReady,
        bool toPickerReady,
        out bool enableCustom)
    {
        // Cleared before the readiness check so callers always get false in the out value when
        // this returns false.
        enableCustom = false;
        // Returns false while any widget is still missing, so callers can skip updating the
        // enabled state rather than disabling the range during startup.
        if (!filtersReady || !presetReady || !fromPickerReady || !toPickerReady)
        {
            return false;
        }

        // Matching ignores case, so "custom" and "CUSTOM" also enable the range; a null label
        // compares unequal and gives false.
        enableCustom = IsCustomLabel(selectedContent);
        return true;
    }
}
