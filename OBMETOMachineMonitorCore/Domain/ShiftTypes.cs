/*
 * Settable types for a named shift with local start and end times, and for a shop-wide snapshot of
 * state counts, machines, active alerts, top downtime and a loss banner.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

public sealed class ShiftDefinition
{
    public long Id { get; set; }
    public string Name { get; set; } = "Day";
    /// <summary>
    /// Defaults give 06:00 to 14:30 local, an 8.5-hour span. Nothing here checks that the end falls
    /// after the start.
    /// </summary>
    public TimeSpan StartLocal { get; set; } = new(6, 0, 0);
    public TimeSpan EndLocal { get; set; } = new(14, 30, 0);
    public bool Enabled { get; set; } = true;
}

public sealed class ShopSnapshot
{
    public int Running { get; set; }
    public int Idle { get; set; }
    public int Down { get; set; }
    public int Alarm { get; set; }
    public int Offline { get; set; }
    public IReadOnlyList<MachineRecord> Machines { get; set; } = Array.Empty<MachineRecord>();
    public IReadOnlyList<AlertRecord> ActiveAlerts { get; set; } = Array.Empty<AlertRecord>();
    /// <summary>
    /// Each entry pairs a downtime category key with its total seconds.
    /// </summary>
    public IReadOnlyList<(string Category, double Seconds)> TopDowntime { get; set; } = Array.Empty<(string, double)>();
    public string LossBanner { get; set; } = "";
}
