/*
 * Writes CSV reports into a given directory, creating the directory if needed, and returns the
 * path of the new file. ExportPeriodCsv turns a precomputed period snapshot into a header row and
 * fixed disclaimer lines, then adds the sections chosen by report kind from the shared static
 * Write* helpers. ExportDailyCsv instead queries the database for today's figures through
 * OeeEngine and AnalyticsOrchestrator, and ExportEventsCsv lists stored events for one machine.
 * Most numbers go through F, N or invariant-culture formatting so decimals use a dot in any
 * locale, and text values go through Csv for quoting. Each file name carries a local timestamp to
 * the second.
 */
using System.Text;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Data;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Engines;

namespace OBMETO.MachineMonitor.Core.Reporting;

public sealed class ReportExporter
{
    /// <summary>
    /// Used only by the daily and event exports; the period export and its helpers read nothing but
    /// the snapshot passed in.
    /// </summary>
    private readonly MonitorDatabase _db;

    public ReportExporter(MonitorDatabase db) => _db = db;

    /// <summary>
    /// Throws ArgumentNullException for a null snapshot before it creates the directory or writes
    /// anything. File.WriteAllText replaces any existing file at the computed path.
    /// </summary>
    public string ExportPeriodCsv(PeriodAnalyticsSnapshot snap, ReportKind kind, string directory)
    {
        ArgumentNullException.ThrowIfNull(snap);
        Directory.CreateDirectory(directory);
        // The enum name in lower case becomes part of the file name, so ReportKind.Oee gives
        // "oee".
        var slug = kind.ToString().ToLowerInvariant();
        var path = Path.Combine(directory, $"obmeto-period-{slug}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var sb = new StringBuilder();
        sb.AppendLine("Brand,ReportKind,Mode,DateRange,GeneratedLocal,InsufficientData");
        // The range column falls back to Range.ToString() when DisplayLabel is empty. The last
        // column is the inverse of HasEnoughData: "1" means insufficient data. The generated time
        // is taken now, not from the snapshot.
        sb.AppendLine(string.Join(",",
            Csv("OBMETO Machine Monitor"),
            Csv(kind.ToString()),
            Csv(snap.Mode),
            Csv(snap.Range.DisplayLabel.Length > 0 ? snap.Range.DisplayLabel : snap.Range.ToString()),
            Csv(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss")),
            snap.HasEnoughData ? "0" : "1"));
        sb.AppendLine();
        sb.AppendLine("Disclaimer");
        sb.AppendLine(Csv("Analytical estimates are not guaranteed savings."));
        sb.AppendLine(Csv("Verified Savings are measured improvements. Estimated Opportunity values are analytical projections only."));

        // Returns early with only the header, the disclaimers and one status row, so no
        // kind-specific section is written. A null or whitespace reason is replaced by the default
        // message.
        if (!snap.HasEnoughData)
        {
            sb.AppendLine();
            sb.AppendLine("Status,Message");
            sb.AppendLine(string.Join(",", Csv("InsufficientData"),
                Csv(string.IsNullOrWhiteSpace(snap.InsufficientReason) ? "Not enough data for this report." : snap.InsufficientReason)));
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        // Any ReportKind value without its own case falls back to the executive layout.
        switch (kind)
        {
            case ReportKind.Executive:
                WriteExecutiveCsv(sb, snap);
                break;
            case ReportKind.Production:
                WriteProductionCsv(sb, snap);
                break;
            case ReportKind.Oee:
                WriteOeeCsv(sb, snap);
                break;
            case ReportKind.Downtime:
                WriteDowntimeCsv(sb, snap);
                break;
            case ReportKind.Machine:
                WriteMachineCsv(sb, snap);
                break;
            case ReportKind.Intelligence:
                WriteIntelligenceCsv(sb, snap);
                break;
            case ReportKind.Opportunity:
                WriteOpportunityCsv(sb, snap);
                break;
            default:
                WriteExecutiveCsv(sb, snap);
                break;
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Covers the span from local midnight today up to now. The file has three blocks: per-machine
    /// OEE rows, a downtime-by-category list, and an opportunity and scorecard block built from
    /// live analytics.
    /// </summary>
    public string ExportDailyCsv(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"obmeto-daily-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        // This is a DateTime with unspecified kind, so the ToUniversalTime calls below treat it as
        // local time.
        var from = DateTimeOffset.Now.Date;
        var to = DateTimeOffset.Now;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Machine,State,Program,PartCount,RunMin,IdleMin,DownMin,Availability,Performance,Quality,Oee,Notes");
        // One engine instance serves both the per-machine rows and the orchestrator below.
        var oeeEngine = new OeeEngine(_db);
        foreach (var m in _db.GetMachines())
        {
            var o = oeeEngine.ComputeForMachine(m, from.ToUniversalTime(), to.ToUniversalTime(), "day");
            // Seconds become minutes with one decimal, for example 5430 run seconds is written as
            // "90.5".
            sb.AppendLine(string.Join(",",
                Csv(m.Name), Csv(m.CurrentState.ToString()), Csv(m.CurrentProgram), Csv(m.PartCount),
                (o.RunSeconds / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                (o.IdleSeconds / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                (o.DownSeconds / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                F(o.Availability), F(o.Performance), F(o.Quality), F(o.Oee), Csv(o.Notes)));
        }

        sb.AppendLine();
        sb.AppendLine("DowntimeCategory,Minutes");
        var pareto = _db.DowntimePareto(from.ToUniversalTime(), to.ToUniversalTime());
        foreach (var row in pareto)
        {
            sb.AppendLine($"{Csv(row.Category)},{(row.Seconds / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        sb.AppendLine();
        sb.AppendLine("OpportunityRank,Machine,Category,MinutesPerDay,Confidence,Provenance,Summary");
        // Any exception in this block leaves whatever rows were already appended and then adds a
        // single "unavailable" line. The machine and downtime blocks above are kept either way.
        try
        {
            var analytics = new AnalyticsOrchestrator(_db, oeeEngine);
            // A single non-demo machine switches the label to "LIVE SHOP". With no machines, or
            // with demo machines only, the label is "DEMO".
            var hasLive = _db.GetMachines().Any(m => !m.IsDemo);
            var bundle = analytics.BuildCommandCenter(hasLive ? "LIVE SHOP" : "DEMO", hasLive);
            // Rank numbers start at 1 and follow the order in which the orchestrator returns
            // opportunities.
            var rank = 1;
            foreach (var o in bundle.TopOpportunities)
            {
                sb.AppendLine(string.Join(",",
                    rank++, Csv(o.MachineName), Csv(o.Category),
                    o.PotentialMinutesPerDay.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    Csv(o.Confidence.ToString()), Csv(o.Provenance.ToString()), Csv(o.Summary)));
            }

            sb.AppendLine();
            sb.AppendLine("ScorecardMachine,Overall,Availability,Performance,Quality,BiggestIssue");
            foreach (var sc in bundle.Scorecards)
            {
                sb.AppendLine(string.Join(",", Csv(sc.MachineName), sc.Overall, sc.Availability, sc.Performance, sc.Quality, Csv(sc.BiggestIssue)));
            }
        }
        catch
        {
            sb.AppendLine("Intelligence section unavailable");
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Falls back to the numeric id as the name when the database returns no machine for it.
    /// </summary>
    public string ExportEventsCsv(long machineId, string directory)
    {
        Directory.CreateDirectory(directory);
        var machineName = _db.GetMachine(machineId)?.Name ?? machineId.ToString();
        // Characters that are invalid in a file name, path separators among them, become '_' so
        // the file stays in the directory.
        foreach (var c in Path.GetInvalidFileNameChars()) machineName = machineName.Replace(c, '_');
        var path = Path.Combine(directory, $"obmeto-events-{machineName}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("TimestampLocal,EventType,FromState,ToState,Program,Detail");
        // Writes at most 5000 rows, in the order GetEvents returns them. Each UTC timestamp is
        // converted to local time before formatting.
        foreach (var row in _db.GetEvents(machineId, 5000))
        {
            sb.AppendLine(string.Join(",",
                Csv(row.TsUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                Csv(row.EventType),
                Csv(row.FromState),
                Csv(row.ToState),
                Csv(row.Program),
                Csv(row.Detail)));
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Writes a metric/value block, then the machine table, verified savings and estimated
    /// opportunities. Null health or data-quality objects give an empty cell, and quality reads
    /// "Unavailable" when it was not measured.
    /// </summary>
    private static void WriteExecutiveCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("Metric,Value");
        sb.AppendLine($"Machines,{snap.MachineCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"ShopUtilizationPercent,{N(snap.ShopUtilizationPercent)}");
        sb.AppendLine($"ShopOee,{F(snap.ShopOee)}");
        sb.AppendLine($"ShopAvailability,{F(snap.ShopAvailability)}");
        sb.AppendLine($"ShopPerformance,{F(snap.ShopPerformance)}");
        sb.AppendLine($"ShopQuality,{(snap.QualityAvailable ? F(snap.ShopQuality) : "Unavailable")}");
        sb.AppendLine($"ProductionMinutes,{N(snap.ProductionMinutes)}");
        sb.AppendLine($"IdleMinutes,{N(snap.IdleMinutes)}");
        sb.AppendLine($"DowntimeMinutes,{N(snap.DowntimeMinutes)}");
        sb.AppendLine($"CycleCount,{snap.CycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"ShopHealth,{Csv(snap.ShopHealth?.Label)}");
        sb.AppendLine($"DataQuality,{Csv(snap.DataQuality?.Label)}");
        WriteMachineRows(sb, snap);
        WriteVerifiedSavings(sb, snap);
        WriteEstimatedOpportunities(sb, snap);
    }

    /// <summary>
    /// Writes minute totals and counts, the shared machine table and a per-shift table.
    /// </summary>
    private static void WriteProductionCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("ProductionMetric,Value");
        sb.AppendLine($"ProductionMinutes,{N(snap.ProductionMinutes)}");
        sb.AppendLine($"IdleMinutes,{N(snap.IdleMinutes)}");
        sb.AppendLine($"DowntimeMinutes,{N(snap.DowntimeMinutes)}");
        sb.AppendLine($"AlarmMinutes,{N(snap.AlarmMinutes)}");
        sb.AppendLine($"CycleCount,{snap.CycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"MicroStopEvents,{snap.MicroStopEvents.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"UtilizationPercent,{N(snap.ShopUtilizationPercent)}");
        WriteMachineRows(sb, snap);
        sb.AppendLine();
        sb.AppendLine("Shift,AvgAvailability,AvgOee,DownMinutes,MachineCount");
        // The placeholder row carries four trailing commas so it has the same five columns as the
        // header.
        if (snap.Shifts.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,");
            return;
        }

        foreach (var s in snap.Shifts)
        {
            sb.AppendLine(string.Join(",", Csv(s.ShiftName), F(s.AverageAvailability), F(s.AverageOee),
                N(s.TotalDownMinutes), s.MachineCount.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Writes the shop-wide OEE row, then one row per machine, or a placeholder row padded to seven
    /// columns.
    /// </summary>
    private static void WriteOeeCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("ShopOee,Availability,Performance,Quality");
        sb.AppendLine(string.Join(",", F(snap.ShopOee), F(snap.ShopAvailability), F(snap.ShopPerformance),
            snap.QualityAvailable ? F(snap.ShopQuality) : "Unavailable"));
        sb.AppendLine();
        sb.AppendLine("Machine,Availability,Performance,Quality,Oee,QualityAvailable,Notes");
        if (snap.Machines.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,,");
            return;
        }

        foreach (var m in snap.Machines)
        {
            // The notes cell prefers QualityNote and falls back to Notes when QualityNote is null
            // or whitespace.
            sb.AppendLine(string.Join(",", Csv(m.MachineName),
                F(m.Availability), F(m.Performance),
                m.QualityAvailable ? F(m.Quality) : "Unavailable",
                F(m.Oee), m.QualityAvailable ? "1" : "0", Csv(string.IsNullOrWhiteSpace(m.QualityNote) ? m.Notes : m.QualityNote)));
        }
    }

    /// <summary>
    /// Writes the totals, the category Pareto, the daily series and the per-machine breakdown.
    /// Unlike the other lists, the per-machine list has no placeholder row, so an empty Machines
    /// list leaves only its header.
    /// </summary>
    private static void WriteDowntimeCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("TotalDowntimeMinutes,IdleMinutes,AlarmMinutes,MicroStopEvents");
        sb.AppendLine(string.Join(",", N(snap.DowntimeMinutes), N(snap.IdleMinutes), N(snap.AlarmMinutes),
            snap.MicroStopEvents.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        sb.AppendLine();
        sb.AppendLine("DowntimeCategory,Minutes");
        if (snap.DowntimePareto.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},");
        }
        else
        {
            foreach (var (cat, min) in snap.DowntimePareto)
            {
                sb.AppendLine($"{Csv(cat)},{N(min)}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Day,DowntimeMinutes");
        if (snap.DowntimeByDay.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},");
        }
        else
        {
            foreach (var (day, min) in snap.DowntimeByDay)
            {
                // The day is written unquoted, as for example 2-digit month and day with '-'
                // separators.
                sb.AppendLine($"{day:yyyy-MM-dd},{N(min)}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Machine,DownMinutes,IdleMinutes,AlarmMinutes,MicroStops");
        foreach (var m in snap.Machines)
        {
            sb.AppendLine(string.Join(",", Csv(m.MachineName), N(m.DownMinutes), N(m.IdleMinutes),
                N(m.AlarmMinutes), m.MicroStopEvents.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Writes the shared machine table, then scorecards with their weekly potential minutes.
    /// </summary>
    private static void WriteMachineCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        WriteMachineRows(sb, snap);
        sb.AppendLine();
        sb.AppendLine("ScorecardMachine,Overall,Availability,Performance,Quality,BiggestIssue,PotentialMinPerWeek");
        if (snap.Scorecards.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,,");
            return;
        }

        foreach (var s in snap.Scorecards)
        {
            sb.AppendLine(string.Join(",", Csv(s.MachineName), s.Overall.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.Availability.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.Performance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(s.BiggestIssue), N(s.PotentialMinutesPerWeek)));
        }
    }

    /// <summary>
    /// Writes the insights, waste and data-quality tables, each with its own placeholder when
    /// empty. It then writes estimated opportunities before verified savings, which is the reverse
    /// of the executive order.
    /// </summary>
    private static void WriteIntelligenceCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("InsightSeverity,Category,Title,Machines,Confidence,AiAssisted,RecommendedAction");
        if (snap.Insights.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,,");
        }
        else
        {
            foreach (var i in snap.Insights)
            {
                sb.AppendLine(string.Join(",", Csv(i.Severity), Csv(i.Category), Csv(i.Title), Csv(i.Machines),
                    Csv(i.Confidence), i.AiAssisted ? "1" : "0", Csv(i.RecommendedAction)));
            }
        }

        sb.AppendLine();
        sb.AppendLine("WasteMachine,Kind,Message,TotalMinutes,Frequency,Confidence");
        if (snap.Waste.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,");
        }
        else
        {
            foreach (var w in snap.Waste)
            {
                sb.AppendLine(string.Join(",", Csv(w.MachineName), Csv(w.Kind), Csv(w.Message), N(w.TotalMinutes),
                    w.Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture), Csv(w.Confidence.ToString())));
            }
        }

        sb.AppendLine();
        sb.AppendLine("DqMachine,Kind,Message");
        if (snap.DataQualityIssues.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,");
        }
        else
        {
            foreach (var q in snap.DataQualityIssues)
            {
                sb.AppendLine(string.Join(",", Csv(q.MachineName), Csv(q.Kind), Csv(q.Message)));
            }
        }

        WriteEstimatedOpportunities(sb, snap);
        WriteVerifiedSavings(sb, snap);
    }

    /// <summary>
    /// Writes verified savings, estimated opportunities and then all potential improvements.
    /// </summary>
    private static void WriteOpportunityCsv(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        WriteVerifiedSavings(sb, snap);
        WriteEstimatedOpportunities(sb, snap);
        sb.AppendLine();
        sb.AppendLine("PotentialImprovement,Category,Stage,RecoveredMinPerWeek,UsdPerMonth");
        if (snap.PotentialImprovements.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,");
            return;
        }

        foreach (var imp in snap.PotentialImprovements)
        {
            // The USD cell prefers the measured monthly value, then the estimated one, and is
            // otherwise empty. For example, a null measured value with an estimate of 125.5 gives
            // "125.50". A null RecoveredMinutesPerWeek likewise leaves its cell empty.
            sb.AppendLine(string.Join(",",
                Csv(imp.Title),
                Csv(imp.Category),
                Csv(imp.Stage.ToString()),
                imp.RecoveredMinutesPerWeek is { } rw ? N(rw) : "",
                imp.MeasuredUsdPerMonth?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                ?? imp.EstimatedUsdPerMonth?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        }
    }

    /// <summary>
    /// Shared by the executive, production and machine layouts. The 14 header columns are matched
    /// by the 13 commas of the placeholder row.
    /// </summary>
    private static void WriteMachineRows(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("Machine,UtilizationPercent,RunMin,IdleMin,DownMin,AlarmMin,Availability,Performance,Quality,Oee,Cycles,MicroStops,BenchmarkTier,Notes");
        if (snap.Machines.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,,,,,,,,,");
            return;
        }

        foreach (var m in snap.Machines)
        {
            sb.AppendLine(string.Join(",", Csv(m.MachineName), N(m.UtilizationPercent),
                N(m.RunMinutes), N(m.IdleMinutes), N(m.DownMinutes), N(m.AlarmMinutes),
                F(m.Availability), F(m.Performance), m.QualityAvailable ? F(m.Quality) : "Unavailable", F(m.Oee),
                m.CycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m.MicroStopEvents.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(m.BenchmarkTier), Csv(m.Notes)));
        }
    }

    /// <summary>
    /// Unlike WriteOpportunityCsv, this writes only the measured USD value and never an estimate.
    /// </summary>
    private static void WriteVerifiedSavings(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("VerifiedSavingsTitle,Category,Stage,RecoveredMinPerWeek,MeasuredUsdPerMonth");
        if (snap.VerifiedSavings.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,");
            return;
        }

        foreach (var imp in snap.VerifiedSavings)
        {
            sb.AppendLine(string.Join(",",
                Csv(imp.Title),
                Csv(imp.Category),
                Csv(imp.Stage.ToString()),
                imp.RecoveredMinutesPerWeek is { } rw ? N(rw) : "",
                imp.MeasuredUsdPerMonth?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        }
    }

    /// <summary>
    /// A null EstimatedUsdPerDay leaves an empty cell rather than a zero.
    /// </summary>
    private static void WriteEstimatedOpportunities(StringBuilder sb, PeriodAnalyticsSnapshot snap)
    {
        sb.AppendLine();
        sb.AppendLine("EstimatedOpportunityMachine,Category,Title,MinutesPerDay,UsdPerDay,Confidence,Provenance,Summary");
        if (snap.Opportunities.Count == 0)
        {
            sb.AppendLine($"{Csv("No data yet.")},,,,,,,");
            return;
        }

        foreach (var o in snap.Opportunities)
        {
            sb.AppendLine(string.Join(",",
                Csv(o.MachineName), Csv(o.Category), Csv(o.Title),
                N(o.PotentialMinutesPerDay),
                o.EstimatedUsdPerDay?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Csv(o.Confidence.ToString()), Csv(o.Provenance.ToString()), Csv(o.Summary)));
        }
    }

    /// <summary>
    /// A null value becomes an empty cell. Otherwise the value is rounded to three decimals, so
    /// 0.85674 becomes "0.857".
    /// </summary>
    private static string F(double? v) => v.HasValue ? v.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// Rounds to one decimal, so 12.34 becomes "12.3".
    /// </summary>
    private static string N(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes an empty string. A value containing a double quote, a comma or a line feed is
    /// wrapped in quotes with inner quotes doubled, so `Say "hi", ok` becomes `"Say ""hi"", ok"`.
    /// </summary>
    private static string Csv(string? v)
    {
        v ??= "";
        if (v.Contains('"') || v.Contains(',') || v.Contains('\n'))
        {
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        return v;
    }
}
