using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.MtConnect;

namespace OBMETO.MachineMonitor.Core.Intelligence;

public interface IInsightEngine
{
    /// <summary>
    /// current is optional and defaults to null.
    /// </summary>
    Task<InsightReport> AnalyzeProbeAsync(MtConnectProbeResult probe, MtConnectCurrentResult? current = null, CancellationToken ct = default);
}

/// <summary>
/// Extends IInsightEngine, so every implementation must also analyse single probe results.
/// </summary>
public interface IObmetoIntelligenceService : IInsightEngine
{
    bool IsAvailable { get; }

    string StatusMessage { get; }

    Task<InsightReport> AnalyzeShopAsync(CancellationToken ct = default);
}

/// <summary>
/// Kind of insight produced by the OBMETO Intelligence Engine.
/// </summary>
public enum InsightKind
{
    /// <summary>
    /// Detect is 0, the value of an unset InsightKind.
    /// </summary>
    Detect,
    Explain,
    Recommend,
    Measure,
    CapabilityGap,
    Info
}
