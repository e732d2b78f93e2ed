/*
 * Turns one period analytics snapshot into a report document for a chosen report kind, optionally
 * narrowed to one machine id. Build filters the machine rows, decides whether the data is
 * insufficient, and works out the empty message. It then either emits a single status section or
 * hands off to a per-kind builder that assembles sections from shared helpers. Those helpers
 * supply the machine, improvement and shift tables, the verified-savings and estimated-opportunity
 * sections, and the number formatting used everywhere. Each table falls back to one placeholder
 * row, as wide as its headers, when it has no rows, and all numbers are formatted with the
 * invariant culture.
 */
using System.Globalization;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Domain;

namespace OBMETO.MachineMonitor.Core.Reporting;

/// <summary>Builds a <see cref="ReportDocument"/> from a period analytics snapshot.</summary>
public static class ReportBuilder
{
    /// <summary>
    /// Used both as the document's brand field and as the first part of every subtitle.
    /// </summary>
    public const string BrandName = "OBMETO Machine Monitor";
    /// <summary>
    /// Copied unchanged into each document's company field.
    /// </summary>
    public const string CompanyName = "Northwind Machining Group";

    /// <summary>
    /// A null machineId reports on every machine row in the snapshot. A value keeps only rows whose
    /// MachineId matches it. The same filtered list feeds every section builder below.
    /// </summary>
    public static ReportDocument Build(
        PeriodAnalyticsSnapshot snap,
        ReportKind kind,
        long? machineId = null)
    {
        // When machineId is set and no row matches, this list is empty, which later forces the
        // insufficient-data path.
        var machines = FilterMachines(snap, machineId);
        // The focus name stays null when no machineId is given or no row carries that id. It
        // drives the subtitle and the document's MachineName.
        var focusName = machineId is { } mid
            ? machines.FirstOrDefault(m => m.MachineId == mid)?.MachineName
                ?? snap.Machines.FirstOrDefault(m => m.MachineId == mid)?.MachineName
            : null;

        // Data counts as insufficient if the snapshot says so, or if a machine was requested but
        // none matched. For example, machineId 42 with no row 42 gives insufficient even when
        // HasEnoughData is true.
        var insufficient = !snap.HasEnoughData || (machineId is not null && machines.Count == 0);
        // The noMachine flag mirrors the second half of the insufficient test, so a missing
        // machine gets its own message before the snapshot's reason is considered.
        var emptyMessage = ResolveEmptyMessage(snap, insufficient, noMachine: machines.Count == 0 && machineId is not null);

        // GeneratedAt uses local time. DateRangeLabel falls back to the range's ToString when its
        // display label is empty. A blank mode is shown as "EMPTY".
        return new ReportDocument
        {
            Kind = kind,
            Title = TitleFor(kind),
            BrandName = BrandName,
            CompanyName = CompanyName,
            Subtitle = SubtitleFor(kind, snap, focusName),
            DateRangeLabel = snap.Range.DisplayLabel.Length > 0
                ? snap.Range.DisplayLabel
                : snap.Range.ToString(),
            GeneratedAt = DateTimeOffset.Now,
            ModeLabel = string.IsNullOrWhiteSpace(snap.Mode) ? "EMPTY" : snap.Mode,
            MachineId = machineId,
            MachineName = focusName,
            InsufficientData = insufficient,
            EmptyMessage = emptyMessage,
            Disclaimers = DisclaimersFor(kind, snap),
            Footer = "OBMETO Machine Monitor — Northwind Machining Group",
            Sections = insufficient
                ? [EmptySection(emptyMessage)]
                : BuildSections(snap, kind, machines, machineId),
        };
    }

    /// <summary>
    /// The checks run in priority order. A missing requested machine wins. Then sufficient data
    /// yields an empty string. Then the snapshot's own reason is used, then "No data yet." for a
    /// shop with zero machines, and otherwise a generic message.
    /// </summary>
    private static string ResolveEmptyMessage(PeriodAnalyticsSnapshot snap, bool insufficient, bool noMachine)
    {
        if (noMachine)
            return "Not enough data for this report.";

        if (!insufficient)
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(snap.InsufficientReason))
            return snap.InsufficientReason!;

        if (snap.MachineCount == 0)
            return "No data yet.";

        return "Not enough data for this report.";
    }

    /// <summary>
    /// Produces the lone "Status" section used when data is insufficient or no machine rows exist.
    /// A blank message is replaced with "No data yet.".
    /// </summary>
    private static ReportSection EmptySection(string message) =>
        new()
        {
            Title = "Status",
            Summary = string.IsNullOrWhiteSpace(message) ? "No data yet." : message,
        };

    /// <summary>
    /// Returns the snapshot's list as-is for the whole shop, and a new filtered list, possibly
    /// empty, when an id is given.
    /// </summary>
    private static IReadOnlyList<MachinePerformanceRow> FilterMachines(
        PeriodAnalyticsSnapshot snap, long? machineId) =>
        machineId is { } mid
            ? snap.Machines.Where(m => m.MachineId == mid).ToList()
            : snap.Machines;

    /// <summary>
    /// Any kind not listed here gets a generic title instead of throwing.
    /// </summary>
    private static string TitleFor(ReportKind kind) =>
        kind switch
        {
            ReportKind.Executive => "Executive Summary Report",
            ReportKind.Production => "Production Report",
            ReportKind.Oee => "OEE Report",
            ReportKind.Downtime => "Downtime Report",
            ReportKind.Machine => "Machine Report",
            ReportKind.Intelligence => "Intelligence Report",
            ReportKind.Opportunity => "Opportunity Report",
            _ => "OBMETO Report",
        };

    /// <summary>
    /// The brand always comes first, then the machine name if known. Only a Machine report with no
    /// focus machine gets the all-machines note. For example, machine "Lathe 3" gives the brand, "
    /// · ", then "Lathe 3".
    /// </summary>
    private static string SubtitleFor(ReportKind kind, PeriodAnalyticsSnapshot snap, string? machineName)
    {
        var parts = new List<string> { BrandName };
        if (!string.IsNullOrWhiteSpace(machineName))
            parts.Add(machineName!);
        if (kind == ReportKind.Machine && string.IsNullOrWhiteSpace(machineName))
            parts.Add("All machines in scope");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The two base lines appear on every report. Executive, Oee and Machine add an OEE note, and
    /// Executive, Opportunity and Intelligence add an opportunity note. Each of these uses the
    /// snapshot's text when it is non-blank and a built-in default otherwise.
    /// </summary>
    private static IReadOnlyList<string> DisclaimersFor(ReportKind kind, PeriodAnalyticsSnapshot snap)
    {
        var lines = new List<string>
        {
            "Analytical estimates are not guaranteed savings.",
            "Verified Savings are measured improvements. Estimated Opportunity values are analytical projections only.",
        };

        if (kind is ReportKind.Executive or ReportKind.Oee or ReportKind.Machine)
        {
            lines.Add(string.IsNullOrWhiteSpace(snap.OeeDisclaimer)
                ? "OEE is calculated from the machine data available to OBMETO and may differ from shop-floor or ERP calculations when different definitions or data sources are used."
                : snap.OeeDisclaimer!);
        }

        if (kind is ReportKind.Executive or ReportKind.Opportunity or ReportKind.Intelligence)
        {
            lines.Add(string.IsNullOrWhiteSpace(snap.OpportunityDisclaimer)
                ? "Opportunity estimates are analytical estimates based on available machine data. Actual results vary by shop, machine, process, scheduling, labor, and other operating conditions."
                : snap.OpportunityDisclaimer!);
        }

        // The quality message is added only when quality data is unavailable.
        if (!snap.QualityAvailable)
            lines.Add(snap.QualityMessage);

        // Ordinal de-duplication drops a snapshot override or quality message that repeats a line
        // already present.
        return lines.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Only reached when data is sufficient. The machine list is already filtered, and machineId is
    /// passed on so the Machine report can tell the single-machine case from the all-machines case.
    /// </summary>
    private static List<ReportSection> BuildSections(
        PeriodAnalyticsSnapshot snap,
        ReportKind kind,
        IReadOnlyList<MachinePerformanceRow> machines,
        long? machineId)
    {
        return kind switch
        {
            ReportKind.Executive => BuildExecutive(snap, machines),
            ReportKind.Production => BuildProduction(snap, machines),
            ReportKind.Oee => BuildOee(snap, machines),
            ReportKind.Downtime => BuildDowntime(snap, machines),
            ReportKind.Machine => BuildMachine(snap, machines, machineId),
            ReportKind.Intelligence => BuildIntelligence(snap, machines),
            ReportKind.Opportunity => BuildOpportunity(snap, machines),
            _ => [EmptySection("No data yet.")],
        };
    }

    /// <summary>
    /// Sections come in a fixed order: shop overview, optional highlights, machine table, verified
    /// savings, then estimated opportunity.
    /// </summary>
    private static List<ReportSection> BuildExecutive(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        var sections = new List<ReportSection>();
        // Quality shows "Unavailable" rather than a percentage when the snapshot lacks quality
        // data. Missing health or data-quality objects show a dash.
        var summary = new ReportSection
        {
            Title = "Shop overview",
            KeyValues =
            [
                Kv("Mode", snap.Mode),
                Kv("Machines in scope", snap.MachineCount.ToString(CultureInfo.InvariantCulture)),
                Kv("Shop utilization", UtilPct(snap.ShopUtilizationPercent)),
                Kv("Shop OEE", NullablePct(snap.ShopOee)),
                Kv("Availability", NullablePct(snap.ShopAvailability)),
                Kv("Performance", NullablePct(snap.ShopPerformance)),
                Kv("Quality", snap.QualityAvailable ? NullablePct(snap.ShopQuality) : "Unavailable"),
                Kv("Production minutes", Min(snap.ProductionMinutes)),
                Kv("Idle minutes", Min(snap.IdleMinutes)),
                Kv("Downtime minutes", Min(snap.DowntimeMinutes)),
                Kv("Cycles", snap.CycleCount.ToString(CultureInfo.InvariantCulture)),
                Kv("Shop health", snap.ShopHealth?.Label ?? "—"),
                Kv("Data quality", snap.DataQuality?.Label ?? "—"),
            ],
            Bullets = snap.WhatChanged.Count > 0
                ? snap.WhatChanged.ToList()
                : ["No period-over-period changes available."],
        };
        sections.Add(summary);

        // Highlights appear only if a best-OEE machine, a worst-OEE machine or a top opportunity
        // exists. A needs-attention machine alone does not add the section.
        if (snap.BestOeeMachine is not null || snap.WorstOeeMachine is not null || snap.TopOpportunity is not null)
        {
            sections.Add(new ReportSection
            {
                Title = "Highlights",
                KeyValues =
                [
                    Kv("Best OEE machine", snap.BestOeeMachine is null
                        ? "—"
                        : $"{snap.BestOeeMachine.MachineName} ({NullablePct(snap.BestOeeMachine.Oee)})"),
                    Kv("Lowest OEE machine", snap.WorstOeeMachine is null
                        ? "—"
                        : $"{snap.WorstOeeMachine.MachineName} ({NullablePct(snap.WorstOeeMachine.Oee)})"),
                    Kv("Needs attention", snap.NeedsAttentionMachine?.MachineName ?? "—"),
                    Kv("Top opportunity", snap.TopOpportunity is null
                        ? "—"
                        : $"{snap.TopOpportunity.MachineName}: {snap.TopOpportunity.Title}"),
                ],
            });
        }

        sections.Add(MachineTableSection("Machine performance", machines));
        sections.Add(VerifiedSavingsSection(snap));
        sections.Add(EstimatedOpportunitySection(snap));
        return sections;
    }

    /// <summary>
    /// Produces four sections: totals, per-machine table, capacity and shifts.
    /// </summary>
    private static List<ReportSection> BuildProduction(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        return
        [
            new ReportSection
            {
                // Utilization goes through UtilPct, so the snapshot value must already be a
                // percentage. It is not scaled from a fraction.
                Title = "Production totals",
                KeyValues =
                [
                    Kv("Production minutes", Min(snap.ProductionMinutes)),
                    Kv("Idle minutes", Min(snap.IdleMinutes)),
                    Kv("Downtime minutes", Min(snap.DowntimeMinutes)),
                    Kv("Alarm minutes", Min(snap.AlarmMinutes)),
                    Kv("Cycle count", snap.CycleCount.ToString(CultureInfo.InvariantCulture)),
                    Kv("Micro-stop events", snap.MicroStopEvents.ToString(CultureInfo.InvariantCulture)),
                    Kv("Utilization", UtilPct(snap.ShopUtilizationPercent)),
                    Kv("Part count note", "Part counts are snapshots; deltas may be unavailable."),
                ],
            },
            MachineTableSection("By machine", machines),
            new ReportSection
            {
                Title = "Capacity",
                KeyValues = snap.Capacity is null
                    ? [Kv("Status", "No data yet.")]
                    :
                    [
                        Kv("Available hours", Hours(snap.Capacity.AvailableHours)),
                        Kv("Running hours", Hours(snap.Capacity.RunningHours)),
                        Kv("Lost hours", Hours(snap.Capacity.LostHours)),
                        Kv("Top recoverable machine", string.IsNullOrWhiteSpace(snap.Capacity.TopRecoverableMachine)
                            ? "—"
                            : snap.Capacity.TopRecoverableMachine!),
                        Kv("Top recoverable hours", Hours(snap.Capacity.TopRecoverableHours)),
                        Kv("Confidence", snap.Capacity.Confidence.ToString()),
                    ],
                Bullets = snap.Capacity?.Evidence.ToList() ?? new List<string>(),
            },
            ShiftSection(snap),
        ];
    }

    /// <summary>
    /// Rows are built first so that an empty machine list can be swapped for the placeholder row
    /// below.
    /// </summary>
    private static List<ReportSection> BuildOee(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        // The Notes column prefers the machine's quality note when it is non-empty, and otherwise
        // falls back to its general notes.
        var oeeRows = machines.Select(m => (IReadOnlyList<string>)new[]
        {
            m.MachineName,
            NullablePct(m.Availability),
            NullablePct(m.Performance),
            m.QualityAvailable ? NullablePct(m.Quality) : "Unavailable",
            NullablePct(m.Oee),
            m.QualityNote.Length > 0 ? m.QualityNote : m.Notes,
        }).ToList();

        return
        [
            new ReportSection
            {
                // The change row is filled only when a delta exists and reports itself available.
                // It shows the absolute change followed by the percent in parentheses, or "N/A"
                // otherwise.
                Title = "Shop OEE",
                KeyValues =
                [
                    Kv("OEE", NullablePct(snap.ShopOee)),
                    Kv("Availability", NullablePct(snap.ShopAvailability)),
                    Kv("Performance", NullablePct(snap.ShopPerformance)),
                    Kv("Quality", snap.QualityAvailable ? NullablePct(snap.ShopQuality) : "Unavailable"),
                    Kv("OEE change vs previous", snap.OeeDelta?.IsAvailable == true
                        ? $"{snap.OeeDelta.DisplayAbsolute} ({snap.OeeDelta.DisplayPercent})"
                        : "N/A"),
                ],
                Summary = snap.QualityAvailable ? null : snap.QualityMessage,
            },
            new ReportSection
            {
                Title = "Machine OEE",
                Tables =
                [
                    new ReportTable
                    {
                        // The placeholder row has six cells to match the six headers, with the
                        // message in the Notes column.
                        Title = "OEE by machine",
                        Headers = ["Machine", "Availability", "Performance", "Quality", "OEE", "Notes"],
                        Rows = oeeRows.Count > 0
                            ? oeeRows
                            : [new List<string> { "—", "—", "—", "—", "—", "No data yet." }],
                    },
                ],
            },
        ];
    }

    /// <summary>
    /// Pareto and daily rows come from the snapshot's precomputed lists. The machine rows come from
    /// the filtered machine list, so they reflect any machine filter.
    /// </summary>
    private static List<ReportSection> BuildDowntime(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        var pareto = snap.DowntimePareto.Select(p => (IReadOnlyList<string>)new[] { p.Reason, Min(p.Minutes) }).ToList();
        // Days are written as yyyy-MM-dd with the invariant culture, so the output does not depend
        // on the host locale.
        var byDay = snap.DowntimeByDay.Select(d => (IReadOnlyList<string>)new[]
        {
            d.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Min(d.Minutes),
        }).ToList();
        var byMachine = machines.Select(m => (IReadOnlyList<string>)new[]
        {
            m.MachineName,
            Min(m.DownMinutes),
            Min(m.IdleMinutes),
            Min(m.AlarmMinutes),
            m.MicroStopEvents.ToString(CultureInfo.InvariantCulture),
        }).ToList();

        return
        [
            new ReportSection
            {
                // Unlike the OEE delta, the downtime delta gets a " min" unit after its absolute
                // value.
                Title = "Downtime summary",
                KeyValues =
                [
                    Kv("Total downtime minutes", Min(snap.DowntimeMinutes)),
                    Kv("Idle minutes", Min(snap.IdleMinutes)),
                    Kv("Alarm minutes", Min(snap.AlarmMinutes)),
                    Kv("Micro-stop events", snap.MicroStopEvents.ToString(CultureInfo.InvariantCulture)),
                    Kv("Downtime change vs previous", snap.DowntimeDelta?.IsAvailable == true
                        ? $"{snap.DowntimeDelta.DisplayAbsolute} min ({snap.DowntimeDelta.DisplayPercent})"
                        : "N/A"),
                ],
                Bullets = snap.RecurringDowntimePatterns.Count > 0
                    ? snap.RecurringDowntimePatterns.ToList()
                    : ["No recurring downtime patterns identified."],
            },
            new ReportSection
            {
                Title = "Downtime Pareto",
                Tables =
                [
                    new ReportTable
                    {
                        // Rows keep the snapshot's order. No sorting happens here.
                        Title = "By category",
                        Headers = ["Category", "Minutes"],
                        Rows = pareto.Count > 0 ? pareto : [new List<string> { "—", "No data yet." }],
                    },
                ],
            },
            new ReportSection
            {
                Title = "Downtime by day",
                Tables =
                [
                    new ReportTable
                    {
                        Title = "Daily downtime",
                        Headers = ["Day", "Minutes"],
                        Rows = byDay.Count > 0 ? byDay : [new List<string> { "—", "No data yet." }],
                    },
                ],
            },
            new ReportSection
            {
                Title = "Machine downtime",
                Tables =
                [
                    new ReportTable
                    {
                        // The five placeholder cells match the five headers.
                        Title = "By machine",
                        Headers = ["Machine", "Down min", "Idle min", "Alarm min", "Micro-stops"],
                        Rows = byMachine.Count > 0 ? byMachine : [new List<string> { "—", "—", "—", "—", "No data yet." }],
                    },
                ],
            },
        ];
    }

    /// <summary>
    /// Builds one section per machine row. For the all-machines case, a summary table is added in
    /// front of them.
    /// </summary>
    private static List<ReportSection> BuildMachine(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines,
        long? machineId)
    {
        // This path is reached when sufficient data still leaves no machine rows, such as a
        // shop-wide report on an empty machine list.
        if (machines.Count == 0)
            return [EmptySection("Not enough data for this report.")];

        var sections = new List<ReportSection>();
        foreach (var m in machines)
        {
            // The scorecard is matched by machine id, and the first match is used. Without one,
            // the scorecard field shows a dash and the biggest issue falls back to the machine's
            // notes.
            var score = snap.Scorecards.FirstOrDefault(s => s.MachineId == m.MachineId);
            sections.Add(new ReportSection
            {
                Title = m.MachineName,
                KeyValues =
                [
                    Kv("Utilization", UtilPct(m.UtilizationPercent)),
                    Kv("Run minutes", Min(m.RunMinutes)),
                    Kv("Idle minutes", Min(m.IdleMinutes)),
                    Kv("Down minutes", Min(m.DownMinutes)),
                    Kv("Alarm minutes", Min(m.AlarmMinutes)),
                    Kv("Availability", NullablePct(m.Availability)),
                    Kv("Performance", NullablePct(m.Performance)),
                    Kv("Quality", m.QualityAvailable ? NullablePct(m.Quality) : "Unavailable"),
                    Kv("OEE", NullablePct(m.Oee)),
                    Kv("Cycles", m.CycleCount.ToString(CultureInfo.InvariantCulture)),
                    Kv("Micro-stops", m.MicroStopEvents.ToString(CultureInfo.InvariantCulture)),
                    Kv("Part count snapshot", m.PartCountSnapshot ?? "—"),
                    Kv("Benchmark tier", m.BenchmarkTier),
                    Kv("Scorecard", score?.Overall.ToString(CultureInfo.InvariantCulture) ?? "—"),
                    Kv("Biggest issue", score?.BiggestIssue ?? (string.IsNullOrWhiteSpace(m.Notes) ? "—" : m.Notes)),
                ],
                Bullets = score?.Evidence.ToList() ?? (string.IsNullOrWhiteSpace(m.Notes)
                    ? new List<string>()
                    : [m.Notes]),
                Summary = m.QualityAvailable ? null : (string.IsNullOrWhiteSpace(m.QualityNote)
                    ? snap.QualityMessage
                    : m.QualityNote),
            });
        }

        // The insert happens after the loop so the overview table ends up first, ahead of the
        // per-machine sections.
        if (machineId is null)
            sections.Insert(0, MachineTableSection("All machines", machines));

        return sections;
    }

    /// <summary>
    /// Data-quality and health come first, then the insight, waste and issue tables, then estimated
    /// opportunity before verified savings.
    /// </summary>
    private static List<ReportSection> BuildIntelligence(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        // A null confidence shows as a dash, and the source column distinguishes AI-assisted
        // insights from rule-based ones.
        var insightRows = snap.Insights.Select(i => (IReadOnlyList<string>)new[]
        {
            i.Severity,
            i.Category,
            i.Title,
            string.IsNullOrWhiteSpace(i.Machines) ? "—" : i.Machines,
            i.Confidence ?? "—",
            i.AiAssisted ? "AI-assisted" : "Rules",
        }).ToList();

        var wasteRows = snap.Waste.Select(w => (IReadOnlyList<string>)new[]
        {
            w.MachineName,
            w.Kind,
            w.Message,
            Min(w.TotalMinutes),
            w.Frequency.ToString(CultureInfo.InvariantCulture),
            w.Confidence.ToString(),
        }).ToList();

        var dqRows = snap.DataQualityIssues.Select(d => (IReadOnlyList<string>)new[]
        {
            d.MachineName,
            d.Kind,
            d.Message,
        }).ToList();

        return
        [
            new ReportSection
            {
                // When DataQuality is null, the conditional access yields null, so the count test
                // is false and the bullets fall back to the shop-health drivers, or to none.
                Title = "Data quality & health",
                KeyValues =
                [
                    Kv("Data quality", snap.DataQuality?.Label ?? "—"),
                    Kv("Shop health", snap.ShopHealth?.Label ?? "—"),
                    Kv("Shop health note", snap.ShopHealth?.Explanation ?? "—"),
                ],
                Bullets = snap.DataQuality?.Reasons.Count > 0
                    ? snap.DataQuality.Reasons.ToList()
                    : (snap.ShopHealth?.Drivers ?? []).ToList(),
            },
            new ReportSection
            {
                Title = "Surfaced insights",
                Tables =
                [
                    new ReportTable
                    {
                        Title = "Insights",
                        Headers = ["Severity", "Category", "Title", "Machines", "Confidence", "Source"],
                        Rows = insightRows.Count > 0
                            ? insightRows
                            : [new List<string> { "—", "—", "No data yet.", "—", "—", "—" }],
                    },
                ],
                Bullets = snap.Insights.Take(5).Select(i =>
                    $"{i.Title}{(string.IsNullOrWhiteSpace(i.RecommendedAction) ? "" : " → " + i.RecommendedAction)}").ToList(),
            },
            new ReportSection
            {
                Title = "Waste findings",
                Tables =
                [
                    new ReportTable
                    {
                        Title = "Waste",
                        Headers = ["Machine", "Kind", "Message", "Minutes", "Frequency", "Confidence"],
                        Rows = wasteRows.Count > 0
                            ? wasteRows
                            : [new List<string> { "—", "—", "No data yet.", "—", "—", "—" }],
                    },
                ],
            },
            new ReportSection
            {
                Title = "Data quality issues",
                Tables =
                [
                    new ReportTable
                    {
                        Title = "Issues",
                        Headers = ["Machine", "Kind", "Message"],
                        Rows = dqRows.Count > 0
                            ? dqRows
                            : [new List<string> { "—", "—", "No data yet." }],
                    },
                ],
            },
            EstimatedOpportunitySection(snap),
            VerifiedSavingsSection(snap),
        ];
    }

    /// <summary>
    /// Verified savings lead the report, keeping measured results ahead of the estimated
    /// opportunity table and bullets that follow.
    /// </summary>
    private static List<ReportSection> BuildOpportunity(
        PeriodAnalyticsSnapshot snap,
        IReadOnlyList<MachinePerformanceRow> machines)
    {
        // The USD cell is formatted to two decimals, or shows a dash when there is no estimate.
        // For example, 120 becomes "120.00".
        var oppRows = snap.Opportunities.Select(o => (IReadOnlyList<string>)new[]
        {
            o.MachineName,
            o.Category,
            o.Title,
            Min(o.PotentialMinutesPerDay),
            o.EstimatedUsdPerDay is { } u
                ? u.ToString("0.00", CultureInfo.InvariantCulture)
                : "—",
            o.Confidence.ToString(),
            o.Provenance.ToString(),
        }).ToList();

        return
        [
            VerifiedSavingsSection(snap),
            new ReportSection
            {
                Title = "Estimated opportunity",
                Summary = "Opportunity estimates are analytical estimates based on available machine data. Actual results vary by shop, machine, process, scheduling, labor, and other operating conditions.",
                Tables =
                [
                    new ReportTable
                    {
                        Title = "Ranked opportunities",
                        Headers = ["Machine", "Category", "Title", "Min/day (est.)", "USD/day (est.)", "Confidence", "Provenance"],
                        Rows = oppRows.Count > 0
                            ? oppRows
                            : [new List<string> { "—", "—", "No data yet.", "—", "—", "—", "—" }],
                    },
                ],
            },
            EstimatedOpportunitySection(snap),
            new ReportSection
            {
                Title = "Potential improvements (tracked)",
                Tables =
                [
                    ImprovementTable("Potential / proposed", snap.PotentialImprovements),
                ],
            },
        ];
    }

    /// <summary>
    /// Shared by the Executive, Production and Machine reports. The table title repeats the section
    /// title.
    /// </summary>
    private static ReportSection MachineTableSection(string title, IReadOnlyList<MachinePerformanceRow> machines)
    {
        var rows = machines.Select(m => (IReadOnlyList<string>)new[]
        {
            m.MachineName,
            UtilPct(m.UtilizationPercent),
            Min(m.RunMinutes),
            Min(m.IdleMinutes),
            Min(m.DownMinutes),
            NullablePct(m.Oee),
            m.CycleCount.ToString(CultureInfo.InvariantCulture),
            m.BenchmarkTier,
        }).ToList();

        return new ReportSection
        {
            Title = title,
            Tables =
            [
                new ReportTable
                {
                    // The eight placeholder cells line up with the eight headers, with the message
                    // in the Tier column.
                    Title = title,
                    Headers = ["Machine", "Util %", "Run min", "Idle min", "Down min", "OEE", "Cycles", "Tier"],
                    Rows = rows.Count > 0
                        ? rows
                        : [new List<string> { "—", "—", "—", "—", "—", "—", "—", "No data yet." }],
                },
            ],
        };
    }

    /// <summary>
    /// Every verified-savings section is built from the snapshot's VerifiedSavings records through
    /// the shared improvement table.
    /// </summary>
    private static ReportSection VerifiedSavingsSection(PeriodAnalyticsSnapshot snap) =>
        new()
        {
            Title = "Verified Savings",
            Summary = "Measured improvements only — not estimates.",
            Tables = [ImprovementTable("Verified", snap.VerifiedSavings)],
        };

    /// <summary>
    /// At most eight opportunities become bullets. For example, 42.5 minutes and 120 USD give
    /// "Lathe 3: Reduce idle (42.5/day, est. $120.00/day; " followed by the confidence and
    /// provenance.
    /// </summary>
    private static ReportSection EstimatedOpportunitySection(PeriodAnalyticsSnapshot snap)
    {
        var bullets = snap.Opportunities.Take(8).Select(o =>
            $"{o.MachineName}: {o.Title} ({Min(o.PotentialMinutesPerDay)}/day" +
            (o.EstimatedUsdPerDay is { } usd ? $", est. ${usd.ToString("0.00", CultureInfo.InvariantCulture)}/day" : "") +
            $"; {o.Confidence}, {o.Provenance})").ToList();

        // The "No data yet." fallback keeps the bullet list from ever being empty.
        if (bullets.Count == 0)
            bullets.Add("No data yet.");

        return new ReportSection
        {
            Title = "Estimated Opportunity",
            Summary = "Analytical estimates are not guaranteed savings.",
            Bullets = bullets,
        };
    }

    /// <summary>
    /// The USD/month column prefers a measured value. Failing that it shows an estimate prefixed
    /// "est.", so a null measured value and an estimate of 350 give "est. 350.00". With neither, it
    /// shows a dash.
    /// </summary>
    private static ReportTable ImprovementTable(string title, IReadOnlyList<ImprovementRecord> items)
    {
        var rows = items.Select(i => (IReadOnlyList<string>)new[]
        {
            i.Title,
            i.Category,
            i.Stage.ToString(),
            i.RecoveredMinutesPerWeek is { } rm ? Min(rm) : "—",
            i.MeasuredUsdPerMonth is { } mu
                ? mu.ToString("0.00", CultureInfo.InvariantCulture)
                : i.EstimatedUsdPerMonth is { } eu
                    ? $"est. {eu.ToString("0.00", CultureInfo.InvariantCulture)}"
                    : "—",
        }).ToList();

        return new ReportTable
        {
            Title = title,
            Headers = ["Title", "Category", "Stage", "Recovered min/wk", "USD/month"],
            Rows = rows.Count > 0 ? rows : [new List<string> { "—", "—", "—", "—", "No data yet." }],
        };
    }

    /// <summary>
    /// Each shift row shows its averages as percentages, its total down minutes and its machine
    /// count, with a placeholder row when the snapshot has no shifts.
    /// </summary>
    private static ReportSection ShiftSection(PeriodAnalyticsSnapshot snap)
    {
        var rows = snap.Shifts.Select(s => (IReadOnlyList<string>)new[]
        {
            s.ShiftName,
            NullablePct(s.AverageAvailability),
            NullablePct(s.AverageOee),
            Min(s.TotalDownMinutes),
            s.MachineCount.ToString(CultureInfo.InvariantCulture),
        }).ToList();

        return new ReportSection
        {
            Title = "Shifts",
            Tables =
            [
                new ReportTable
                {
                    Title = "Shift comparison",
                    Headers = ["Shift", "Avg availability", "Avg OEE", "Down min", "Machines"],
                    Rows = rows.Count > 0 ? rows : [new List<string> { "—", "—", "—", "—", "No data yet." }],
                },
            ],
        };
    }

    private static ReportKeyValue Kv(string label, string value) => new() { Label = label, Value = value };

    /// <summary>
    /// Values at or below 1.5 are treated as fractions and multiplied by 100, while larger values
    /// are taken as percentages already. So 0.853 gives "85.3%", 87 gives "87.0%", and 1.2 gives
    /// "120.0%".
    /// </summary>
    private static string Pct(double v)
    {
        var x = v <= 1.5 ? v * 100 : v;
        return x.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// A null value shows as a dash instead of a percentage.
    /// </summary>
    private static string NullablePct(double? v) => v is { } x ? Pct(x) : "—";

    /// <summary>
    /// This is never scaled, so 0.85 renders as "0.9%". Utilization inputs must therefore already
    /// be percentages.
    /// </summary>
    private static string UtilPct(double v) =>
        v.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Minutes get one decimal and no unit suffix, because the unit lives in the labels and
    /// headers. For example, 12.36 gives "12.4".
    /// </summary>
    private static string Min(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hours get two decimals, for example 3.5 gives "3.50".
    /// </summary>
    private static string Hours(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
