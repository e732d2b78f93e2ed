using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Integrations;

/// <summary>Open/release manufacturing orders from ERP — implement per customer adapter.</summary>
public interface IJobSource
{
    Task<IReadOnlyList<ProductionOrder>> GetOpenJobsAsync(CancellationToken ct = default);
}

/// <summary>Static/local job list until ERP wired.</summary>
public sealed class LocalJobSource : IJobSource
{
    /// <summary>
    /// Called on every GetOpenJobsAsync, so the list reflects whatever the delegate returns at call
    /// time.
    /// </summary>
    private readonly Func<IReadOnlyList<ProductionOrder>> _load;

    public LocalJobSource(Func<IReadOnlyList<ProductionOrder>> load) => _load = load;

    /// <summary>
    /// Runs synchronously and ignores the cancellation token; exceptions from the delegate surface
    /// as a faulted task only if thrown inside FromResult's argument, which here throws directly.
    /// </summary>
    public Task<IReadOnlyList<ProductionOrder>> GetOpenJobsAsync(CancellationToken ct = default) =>
        Task.FromResult(_load());
}
