namespace OBMETO.MachineMonitor.Core.Telemetry;

/// <summary>A parts goal for one machine (or the shop when MachineId is null) over a scope such as a shift.</summary>
public sealed class ProductionTarget
{
    public long? MachineId { get; set; }
    public double Target { get; set; }
    public string Scope { get; set; } = "shift";
    public string? Name { get; set; }
}
