/*
 * Holds the result shapes of one period's shop analytics. PeriodAnalyticsSnapshot aggregates
 * shop-level totals, comparisons with a previous range, per-machine rows and lists of findings,
 * and the smaller row and summary types here are what it refers to. All members are init-only, so
 * each instance is filled in one object initializer and not changed afterwards. Collections
 * default to empty lists and text fields to fixed strings, so a sparsely built snapshot still has
 * usable values, apart from the two summaries noted below.
 */
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Analytics;

/// <summary>All numbers come from <see cref="PeriodAnalyticsService"/>; UI must not invent them.</summary>
public sealed class PeriodAnalyticsSnapshot
{
    /// <summary>
    /// The compiler requires Range in every initializer, while PreviousRange stays null unless a
    /// comparison period is supplied.
    /// </summary>
    public required AnalyticsDateRange Range { get; init; }
    public AnalyticsDateRange? PreviousRange { get; init; }
    /// <summary>
    /// These defaults describe an empty snapshot: mode EMPTY, not demo, not enough data and an
    /// empty reason.
    /// </summary>
    public string Mode { get; init; } = "EMPTY";
    public bool IsDemo { get; init; }
    public bool HasEnoughData { get; init; }
    public string InsufficientReason { get; init; } = "";

    public int MachineCount { get; init; }
    /// <summary>
    /// The four shop ratios are nullable so a missing value stays distinct from a real zero, unlike
    /// utilization and the minute totals, which default to 0.
    /// </summary>
    public double? ShopOee { get; init; }
    public double? ShopAvailability { get; init; }
    public double? ShopPerformance { get; init; }
    public double? ShopQuality { get; init; }
    public bool QualityAvailable { get; init; }
    /// <summary>
    /// The default message states quality is unavailable, matching QualityAvailable's default of
    /// false.
    /// </summary>
    public string QualityMessage { get; init; } = "Quality unavailable — required quality/reject data is not available.";
    public double ShopUtilizationPercent { get; init; }
    public double ProductionMinutes { get; init; }
    public double IdleMinutes { get; init; }
    public double DowntimeMinutes { get; init; }
    public double AlarmMinutes { get; init; }
    public int MicroStopEvents { get; init; }
    public int CycleCount { get; init; }
    public int PartCountDeltaUnavailable { get; init; }

    /// <summary>
    /// Each delta is null until set, so a consumer cannot assume a comparison exists.
    /// </summary>
    public PeriodDelta? OeeDelta { get; init; }
    public PeriodDelta? UtilizationDelta { get; init; }
    public PeriodDelta? DowntimeDelta { get; init; }

    public IReadOnlyList<string> WhatChanged { get; init; } = [];
    public CapacitySummary? Capacity { get; init; }
    /// <summary>
    /// Unlike the lists, these two summaries start as null despite their non-nullable types, so
    /// reading them from a snapshot that never set them gives null at run time.
    /// </summary>
    public DataQualitySummary DataQuality { get; init; } = null!;
    public ShopHealthSummary ShopHealth { get; init; } = null!;

    public IReadOnlyList<MachinePerformanceRow> Machines { get; init; } = [];
    /// <summary>
    /// Best, worst and needs-attention picks are separate nullable references; the last is a
    /// scorecard, not a performance row.
    /// </summary>
    public MachinePerformanceRow? BestOeeMachine { get; init; }
    public MachinePerformanceRow? WorstOeeMachine { get; init; }
    public MachineScorecard? NeedsAttentionMachine { get; init; }

    /// <summary>
    /// The Pareto and by-day series are tuple lists pairing a reason or a day with its downtime
    /// minutes.
    /// </summary>
    public IReadOnlyList<(string Reason, double Minutes)> DowntimePareto { get; init; } = [];
    public IReadOnlyList<(DateTime Day, double Minutes)> DowntimeByDay { get; init; } = [];
    public IReadOnlyList<string> RecurringDowntimePatterns { get; init; } = [];

    public IReadOnlyList<OpportunityItem> Opportunities { get; init; } = [];
    public OpportunityItem? TopOpportunity { get; init; }
    public IReadOnlyList<WasteFinding> Waste { get; init; } = [];
    public IReadOnlyList<CycleBenchmark> Benchmarks { get; init; } = [];
    public IReadOnlyList<MachineScorecard> Scorecards { get; init; } = [];
    public IReadOnlyList<JobRiskAssessment> JobRisks { get; init; } = [];
    public IReadOnlyList<InsightLikeShift> Shifts { get; init; } = [];
    /// <summary>
    /// Verified savings and potential improvements share the ImprovementRecord type and are told
    /// apart only by which list holds them.
    /// </summary>
    public IReadOnlyList<ImprovementRecord> VerifiedSavings { get; init; } = [];
    public IReadOnlyList<ImprovementRecord> PotentialImprovements { get; init; } = [];
    public IReadOnlyList<SurfacedInsight> Insights { get; init; } = [];
    public IReadOnlyList<DataQualityIssue> DataQualityIssues { get; init; } = [];
    /// <summary>
    /// Both disclaimers carry fixed default text that an initializer may replace.
    /// </summary>
    public string OeeDisclaimer { get; init; } =
        "OEE is calculated from the machine data available to OBMETO and may differ from shop-floor or ERP calculations " +
        "when different definitions or data sources are used.";
    public string OpportunityDisclaimer { get; init; } =
        "Opportunity estimates are analytical estimates based on available machine data. " +
        "Actual results vary by shop, machine, process, scheduling, labor, and other operating conditions.";
}

/// <summary>
/// One machine's figures for the period; its OEE ratios are nullable like the shop-level ones, and
/// the benchmark tier reads Insufficient data until set.
/// </summary>
public sealed class MachinePerformanceRow
{
    public long MachineId { get; init; }
    public required string MachineName { get; init; }
    public double RunMinutes { get; init; }
    public double IdleMinutes { get; init; }
    public double DownMinutes { get; init; }
    public double AlarmMinutes { get; init; }
    public double UtilizationPercent { get; init; }
    public double? Availability { get; init; }
    public double? Performance { get; init; }
    public double? Quality { get; init; }
    public double? Oee { get; init; }
    public bool QualityAvailable { get; init; }
    public string QualityNote { get; init; } = "";
    public int CycleCount { get; init; }
    public int MicroStopEvents { get; init; }
    public string BenchmarkTier { get; init; } = "Insufficient data";
    public string? PartCountSnapshot { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class SurfacedInsight
{
    /// <summary>
    /// Id, Title, Severity and Category are required, so an insight cannot be created without them;
    /// severity and confidence are free strings, not enums.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Severity { get; init; }
    public required string Category { get; init; }
    public long? MachineId { get; init; }
    public string Machines { get; init; } = "";
    public IReadOnlyList<string> Evidence { get; init; } = [];
    public string? Confidence { get; init; }
    public string TimePeriod { get; init; } = "";
    public string WhyItMatters { get; init; } = "";
    public string RecommendedAction { get; init; } = "";
    public bool AiAssisted { get; init; }
}

public sealed class DataQualitySummary
{
    /// <summary>
    /// Grade holds its enum default unless set, while Label is required text.
    /// </summary>
    public DataQualityGrade Grade { get; init; }
    public required string Label { get; init; }
    public int MachineIssueCount { get; init; }
    public bool QualityDataAvailable { get; init; }
    public bool ShiftConfigurationPresent { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = [];
}

public sealed class ShopHealthSummary
{
    /// <summary>
    /// ScorecardAverage is a nullable whole number, so having no value stays distinct from an
    /// average of 0.
    /// </summary>
    public ShopHealthStatus Status { get; init; }
    public required string Label { get; init; }
    public int? ScorecardAverage { get; init; }
    public IReadOnlyList<string> Drivers { get; init; } = [];
    public string Explanation { get; init; } = "";
}
