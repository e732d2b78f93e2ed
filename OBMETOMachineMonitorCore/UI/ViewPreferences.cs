using OBMETO.MachineMonitor.Core.Data;

namespace OBMETO.MachineMonitor.Core.UI;

/// <summary>
/// Per-user(per-machine) preferences for how the operator wants to view the data.
/// These do NOT required any license token — they're purely UI affordances and
/// persist locally in the same SQLite settings table the rest of the app uses.
/// </summary>
public sealed class ViewPreferences
{
    /// <summary>
    /// Dashboard widget density (number of columns per KPI row).
    /// </summary>
    public int CardColumns { get; set; } = 4;

    public DashboardLayoutMode LayoutMode { get; set; }
    public DashboardDensity Density { get; set; }

    public KpiDisplayStyle KpiStyle { get; set; }
    public AccentTheme Accent { get; set; }

    /// <summary>
    /// Whether to show each card on the dashboard grid.
    /// </summary>
    public bool ShowProgram       { get; set; } = true;
    public bool ShowParts         { get; set; } = true;
    public bool ShowCycle         { get; set; } = true;
    public bool ShowUtilization   { get; set; } = true;
    public bool ShowOee           { get; set; } = true;
    public bool ShowAlarm         { get; set; } = true;
    public bool ShowDowntime      { get; set; } = true;
    public bool ShowConnectivity  { get; set; } = true;
    public bool ShowInsightLists  { get; set; } = true;
    public bool ShowHealthStrip   { get; set; } = true;
    public bool ShowStateCounts   { get; set; } = true;

    /// <summary>
    /// A fresh instance has 4 columns, every card shown, and each enum at its zero value.
    /// </summary>
    public static ViewPreferences CreateDefault() => new();

    /// <summary>Defensive defaults so old saved blobs never crash the UI.</summary>
    public void Clamp()
    {
        // Keeps the column count between 2 and 6, so a saved 1 becomes 2 and a saved 9 becomes 6.
        CardColumns = Math.Clamp(CardColumns, 2, 6);
        // Enum values read from JSON may be numbers that no member defines; these fall back to
        // fixed members instead of reaching the layout code.
        if (!Enum.IsDefined(LayoutMode)) LayoutMode = DashboardLayoutMode.GaugeBoard;
        if (!Enum.IsDefined(Density))    Density    = DashboardDensity.Comfortable;
        if (!Enum.IsDefined(KpiStyle))   KpiStyle   = KpiDisplayStyle.Gauges;
        if (!Enum.IsDefined(Accent))     Accent     = AccentTheme.Emerald;
    }
}
