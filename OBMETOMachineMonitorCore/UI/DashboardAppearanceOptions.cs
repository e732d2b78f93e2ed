namespace OBMETO.MachineMonitor.Core.UI;

/// <summary>
/// Emerald is 0, the theme an unset AccentTheme takes.
/// </summary>
public enum AccentTheme
{
    Emerald,
    Steel,
    HighContrast
}

public enum DashboardDensity
{
    Comfortable,
    Compact
}

public enum KpiDisplayStyle
{
    Gauges,
    NumberTiles
}

/// <summary>Gauge board vs compact tiles vs dense table.</summary>
public enum DashboardLayoutMode
{
    GaugeBoard,
    CompactTiles,
    DenseTable
}
