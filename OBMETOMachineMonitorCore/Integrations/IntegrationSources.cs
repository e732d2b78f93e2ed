/*
 * Interfaces for optional external sources that return per-part records as read-only tuple lists.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Integrations;

/// <summary>
/// Optional external data sources.
/// </summary>
public interface IProductMasterSource
{
    /// <summary>
    /// The nullable seconds mean a part can come back with no standard cycle time.
    /// </summary>
    Task<IReadOnlyList<(string PartNumber, double? StandardCycleSeconds)>> GetProductsAsync(CancellationToken ct = default);
}

public interface IDeliveryScheduleSource
{
    Task<IReadOnlyList<(string PartNumber, DateTimeOffset DueAt)>> GetDueDatesAsync(CancellationToken ct = default);
}
