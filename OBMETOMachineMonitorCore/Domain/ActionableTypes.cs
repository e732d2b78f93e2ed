/*
 * Plain data carriers for analysis results: a stored production cycle, ranked opportunities, waste
 * findings, cycle benchmarks, job and machine scores, setup analysis, target status, capacity, job
 * risk, improvement tracking and data-quality issues. CommandCenterSnapshot gathers lists of
 * these, plus MachineRecord lists, into one view. Properties marked required must be given in the
 * object initializer. Collection properties default to empty arrays, so an unfilled list reads as
 * empty rather than null. None of the classes compute or check anything, so their ranges and units
 * depend entirely on the code that fills them.
 */
namespace OBMETO.MachineMonitor.Core.Domain;

/// <summary>
/// Uses get/set properties, so an instance can be changed after it is built. ImprovementRecord is
/// the only other class in this file that does this; the rest are init-only.
/// </summary>
public sealed class ProductionCycleRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public string? Program { get; set; }
    public string? PartNumber { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    /// <summary>
    /// Stored on its own. Nothing here keeps it equal to EndedAt minus StartedAt, so code that
    /// changes one must update the other.
    /// </summary>
    public double DurationSeconds { get; set; }
    /// <summary>
    /// Nullable, so a cycle can exist without an end part count.
    /// </summary>
    public int? PartCountEnd { get; set; }
    public bool IsOutlier { get; set; }
    /// <summary>
    /// Defaults to DataProvenance.Calculated when the creator does not set it.
    /// </summary>
    public DataProvenance Provenance { get; set; } = DataProvenance.Calculated;
}

/// <summary>Ranked action the operator should take next.</summary>
public sealed class OpportunityItem
{
    /// <summary>
    /// A string, unlike the numeric long ids used by the other records.
    /// </summary>
    public required string Id { get; init; }
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public double PotentialMinutesPerDay { get; init; }
    /// <summary>
    /// A nullable decimal keeps money out of floating point. An opportunity can have no dollar
    /// estimate while PotentialMinutesPerDay is still filled.
    /// </summary>
    public decimal? EstimatedUsdPerDay { get; init; }
    public ConfidenceLevel Confidence { get; init; }
    public DataProvenance Provenance { get; init; }
    public string? Recommendation { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only a stored number. The class does nothing to order items by it, so ordering is up to
    /// whatever builds or reads the list.
    /// </summary>
    public double RankScore { get; init; }
}

public sealed class WasteFinding
{
    public required string Kind { get; init; }
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public required string Message { get; init; }
    public int Frequency { get; init; }
    public double TotalMinutes { get; init; }
    public ConfidenceLevel Confidence { get; init; }
    public DataProvenance Provenance { get; init; } = DataProvenance.Calculated;
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

public sealed class CycleBenchmark
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public string? Program { get; init; }
    public int SampleCount { get; init; }
    /// <summary>
    /// All statistics are nullable, so a benchmark with SampleCount 0 can leave every one of them
    /// null.
    /// </summary>
    public double? BestSeconds { get; init; }
    public double? P10Seconds { get; init; }
    public double? MedianSeconds { get; init; }
    public double? AverageSeconds { get; init; }
    public double? P90Seconds { get; init; }
    public double? P95Seconds { get; init; }
    public double? CurrentAverageSeconds { get; init; }
    /// <summary>How far current average is above best (%).</summary>
    public double? GapVsBestPercent { get; init; }
    public ConfidenceLevel Confidence { get; init; }
    public DataProvenance Provenance { get; init; } = DataProvenance.Calculated;
}

public sealed class JobPerformanceScore
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public string? Program { get; init; }
    /// <summary>
    /// Whole-number scores, while MachineScorecard.Oee and the benchmark figures are doubles.
    /// </summary>
    public int Overall { get; init; }
    public int CycleScore { get; init; }
    public int AvailabilityScore { get; init; }
    public int QualityScore { get; init; }
    public int SetupScore { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so readers need not null-check it.
    /// </summary>
    public string PrimaryIssue { get; init; } = "";
    public IReadOnlyList<string> Breakdown { get; init; } = Array.Empty<string>();
    public ConfidenceLevel Confidence { get; init; }
}

public sealed class MachineScorecard
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public int Overall { get; init; }
    public int Availability { get; init; }
    public int Performance { get; init; }
    public int Quality { get; init; }
    /// <summary>
    /// Nullable while the three component scores are plain ints. A scorecard can carry component
    /// scores with no OEE figure.
    /// </summary>
    public double? Oee { get; init; }
    public double PotentialMinutesPerWeek { get; init; }
    /// <summary>
    /// Defaults to a right-arrow symbol, not an empty string, so a scorecard built without a trend
    /// still shows that symbol.
    /// </summary>
    public string Trend { get; init; } = "→";
    public string BiggestIssue { get; init; } = "";
    public string RecurringIssue { get; init; } = "";
    public ConfidenceLevel Confidence { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

public sealed class SetupAnalysis
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public double? CurrentSetupMinutes { get; init; }
    public double? HistoricalAverageMinutes { get; init; }
    public double? BestMinutes { get; init; }
    public double? WorstMinutes { get; init; }
    public double? VariancePercent { get; init; }
    public bool Flagged { get; init; }
    public ConfidenceLevel Confidence { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to DataProvenance.Inferred, unlike the Calculated default on most other results
    /// here.
    /// </summary>
    public DataProvenance Provenance { get; init; } = DataProvenance.Inferred;
}

public sealed class ProductionTargetStatus
{
    /// <summary>
    /// Nullable, so a status can exist without a single machine. Scope then tells what it covers,
    /// defaulting to "shift".
    /// </summary>
    public long? MachineId { get; init; }
    public string? Name { get; init; }
    public double Target { get; init; }
    public double Actual { get; init; }
    public double Projected { get; init; }
    public double Gap { get; init; }
    public bool AtRisk { get; init; }
    public string Scope { get; init; } = "shift";
    public string ProjectionBasis { get; init; } = "";
    public DataProvenance Provenance { get; init; } = DataProvenance.Calculated;
}

public sealed class CapacitySummary
{
    public double AvailableHours { get; init; }
    public double RunningHours { get; init; }
    public double LostHours { get; init; }
    public double TopRecoverableHours { get; init; }
    public string TopRecoverableMachine { get; init; } = "";
    public ConfidenceLevel Confidence { get; init; }
    public DataProvenance Provenance { get; init; } = DataProvenance.Calculated;
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

public sealed class JobRiskAssessment
{
    public long OrderId { get; init; }
    public long? MachineId { get; init; }
    public string? MachineName { get; init; }
    public string JobNumber { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public int Quantity { get; init; }
    public int Completed { get; init; }
    public int Remaining { get; init; }
    public DateTimeOffset? DueAt { get; init; }
    public DateTimeOffset? ProjectedCompletion { get; init; }
    /// <summary>
    /// A free string defaulting to "UNKNOWN", not an enum, so any caller comparing it must match
    /// the exact text.
    /// </summary>
    public string RiskLevel { get; init; } = "UNKNOWN";
    public string PrimaryDriver { get; init; } = "";
    public ConfidenceLevel Confidence { get; init; }
    /// <summary>
    /// Defaults to DataProvenance.Estimated.
    /// </summary>
    public DataProvenance Provenance { get; init; } = DataProvenance.Estimated;
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

public sealed class ImprovementRecord
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public double BaselineValue { get; set; }
    /// <summary>
    /// Unit for BaselineValue and AfterValue, defaulting to "min".
    /// </summary>
    public string BaselineUnit { get; set; } = "min";
    public string? ActionTaken { get; set; }
    public double? AfterValue { get; set; }
    public SavingsStage Stage { get; set; }
    public double? RecoveredMinutesPerWeek { get; set; }
    /// <summary>
    /// Estimated and measured monthly savings are separate nullable decimals, so either can be set
    /// without the other.
    /// </summary>
    public decimal? EstimatedUsdPerMonth { get; set; }
    public decimal? MeasuredUsdPerMonth { get; set; }
    public string Notes { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class DataQualityIssue
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public required string Kind { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Defaults to ConfidenceLevel.Medium when not given.
    /// </summary>
    public ConfidenceLevel Confidence { get; init; } = ConfidenceLevel.Medium;
}

public sealed class CommandCenterSnapshot
{
    public int Running { get; init; }
    public int Idle { get; init; }
    public int Down { get; init; }
    public int Alarm { get; init; }
    public double? ShopOee { get; init; }
    public double TodayRecoverableMinutes { get; init; }
    /// <summary>
    /// Defaults to "EMPTY" for a snapshot whose mode was never set.
    /// </summary>
    public string Mode { get; init; } = "EMPTY";
    /// <summary>
    /// Evaluated in UTC when each instance is constructed, unless the initializer sets it.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<OpportunityItem> TopOpportunities { get; init; } = Array.Empty<OpportunityItem>();
    /// <summary>
    /// Holds whole MachineRecord objects, not ids, so list entries show the machine's fields as
    /// they were when placed there.
    /// </summary>
    public IReadOnlyList<MachineRecord> CurrentlyDown { get; init; } = Array.Empty<MachineRecord>();
    public IReadOnlyList<MachineRecord> CurrentlyIdle { get; init; } = Array.Empty<MachineRecord>();
    public IReadOnlyList<CycleBenchmark> PerformanceOutliers { get; init; } = Array.Empty<CycleBenchmark>();
    public IReadOnlyList<WasteFinding> RecurringProblems { get; init; } = Array.Empty<WasteFinding>();
    public IReadOnlyList<ProductionTargetStatus> AtRiskTargets { get; init; } = Array.Empty<ProductionTargetStatus>();
    public IReadOnlyList<JobRiskAssessment> JobsAtRisk { get; init; } = Array.Empty<JobRiskAssessment>();
    public IReadOnlyList<MachineScorecard> Scorecards { get; init; } = Array.Empty<MachineScorecard>();
    public IReadOnlyList<DataQualityIssue> DataQuality { get; init; } = Array.Empty<DataQualityIssue>();
    public string LossBanner { get; init; } = "";
}
