namespace OBMETO.MachineMonitor.Core.Integrations;

/// <summary>
/// Future engineering estimates based on actual G-code — not implemented in MVP UI.
/// </summary>
public interface IProgramAnalysisService
{
    /// <summary>Whether program text is available for analysis.</summary>
    bool CanAnalyze(string programName, string? programText);

    /// <summary>
    /// Future: parse G-code for rapids, feeds, tool changes, pallet moves — never overclaim.
    /// </summary>
    ProgramAnalysisResult Analyze(string programName, string programText);
}

public sealed class ProgramAnalysisResult
{
    public bool Available { get; init; }
    /// <summary>
    /// The default message is what callers see whenever no program text was given.
    /// </summary>
    public string Message { get; init; } = "Program text unavailable — G-code analysis disabled.";
    public double? EstimatedCuttingSeconds { get; init; }
    public double? EstimatedNonCuttingSeconds { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>Architecture stub — UI must not claim analysis without real program text.</summary>
public sealed class UnavailableProgramAnalysisService : IProgramAnalysisService
{
    /// <summary>
    /// Only whitespace-free emptiness matters; the program name is not checked.
    /// </summary>
    public bool CanAnalyze(string programName, string? programText) =>
        !string.IsNullOrWhiteSpace(programText);

    /// <summary>
    /// Both paths return Available = false, so no caller ever receives cutting-time estimates from
    /// this service.
    /// </summary>
    public ProgramAnalysisResult Analyze(string programName, string programText)
    {
        // Empty or whitespace text yields the default result with the "unavailable" message.
        if (!CanAnalyze(programName, programText))
            return new ProgramAnalysisResult();

        // Estimates stay null so no caller can read a fabricated time.
        return new ProgramAnalysisResult
        {
            Available = false,
            Message = "Program text present but full G-code parser not implemented yet.",
            Notes = new[] { "Architecture ready; do not claim cutting-time analysis." }
        };
    }
}

public interface IToolingIntelligence
{
    /// <summary>Describe tooling signals actually available — do not invent tool numbers.</summary>
    IReadOnlyList<string> DescribeAvailableSignals(IEnumerable<string> observedKeys);
}

public sealed class BasicToolingIntelligence : IToolingIntelligence
{
    public IReadOnlyList<string> DescribeAvailableSignals(IEnumerable<string> observedKeys)
    {
        var keys = observedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        // Any key containing "TOOL" counts, including names like TOOL_NUMBER or unrelated tool-ish
        // keys; matching is case-insensitive.
        if (keys.Any(k => k.Contains("TOOL", StringComparison.OrdinalIgnoreCase)))
            lines.Add("Tool number/identifier OBSERVED — change duration analysis possible.");
        else
            lines.Add("No tool identifier in telemetry — tool-life claims disabled.");
        return lines;
    }
}
