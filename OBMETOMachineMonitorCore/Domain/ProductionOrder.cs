namespace OBMETO.MachineMonitor.Core.Domain;

/// <summary>
/// A schedulable, persisted unit of production work — the job that a machine runs and
/// that produces good parts and rejected parts.
/// </summary>
public sealed class ProductionOrder
{
    public long Id { get; set; }
    public string OrderNumber { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>Good‑part goal for the order.</summary>
    public int TargetQty { get; set; }
    /// <summary>Sum of recorded good parts.</summary>
    public int GoodQty { get; set; }
    /// <summary>Sum of recorded rejects.</summary>
    public int ScrapQty { get; set; }
    /// <summary>Machine this order is scheduled on; null until one is assigned.</summary>
    public long? AssignedMachineId { get; set; }
    /// <summary>Queued | Running | Completed | Cancelled.</summary>
    public string Status { get; set; } = "Queued";
    /// <summary>Per‑order ideal cycle time (s/part).</summary>
    public double? IdealCycleSeconds { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// A rejected‑part entry. Entered per machine and optionally per order.
/// </summary>
public sealed class ScrapEntry
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    /// <summary>
    /// Null records a reject against the machine only, with no order attached.
    /// </summary>
    public long? OrderId { get; set; }
    /// <summary>
    /// No sign or range check is made here, so a zero or negative quantity is stored as given.
    /// </summary>
    public int Qty { get; set; }
    /// <summary>Short reason code.</summary>
    public string ReasonCode { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>
    /// Despite the name, DateTimeOffset carries any offset; nothing here forces UTC.
    /// </summary>
    public DateTimeOffset TsUtc { get; set; }
    /// <summary>Free‑text operator name.</summary>
    public string Operator { get; set; } = "";
}
