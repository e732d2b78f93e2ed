namespace OBMETO.MachineMonitor.Core.Intelligence;

public interface ILlmClient
{
    /// <summary>
    /// When false, callers skip the AI call entirely.
    /// </summary>
    bool IsEnabled { get; }
    string ProviderName { get; }

    /// <summary>Structured factual enrichment only — never invent telemetry.</summary>
    Task<string?> EnrichSummaryAsync(string factualSummary, CancellationToken ct = default);

    /// <summary>Prefer the structured <see cref="InsightReport"/> over pre-joined summary text.</summary>
    Task<string?> AnalyzeAsync(InsightReport factualReport, CancellationToken ct = default)
        => EnrichSummaryAsync(factualReport.Summary, ct);
}

/// <summary>Default — no cloud calls. Fully offline.</summary>
public sealed class NoOpLlmClient : ILlmClient
{
    public bool IsEnabled => false;
    public string ProviderName => "None (offline rule-based)";

    public Task<string?> EnrichSummaryAsync(string factualSummary, CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    public Task<string?> AnalyzeAsync(InsightReport factualReport, CancellationToken ct = default)
        => Task.FromResult<string?>(null);
}
