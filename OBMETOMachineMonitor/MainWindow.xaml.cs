/*
 * Fills the main window's performance, downtime, insights, opportunities and report panels from a
 * PeriodAnalyticsSnapshot supplied through App.Shop. The insights and opportunities refreshes
 * fetch the Today snapshot themselves and pass their force flag through. The performance binder
 * and the downtime grid use a snapshot handed to them. Opportunities and report exports check
 * license features first. The opportunities refresh keeps its snapshot in _lastOppSnap and selects
 * the first item, so the selection handler writes the detail text. All report handlers build
 * through TryBuildReport, and the preview keeps its document in _lastReportDoc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using OBMETO.MachineMonitor.Core.Domain;
using OBMETO.MachineMonitor.Core.Collection;
using OBMETO.MachineMonitor.Core.Analytics;
using OBMETO.MachineMonitor.Core.Licensing;
using OBMETO.MachineMonitor.Core.Reporting;
using OBMETO.MachineMonitor.Core.Services;
using OBMETO.MachineMonitor.Core.Support;

namespace OBMETO.MachineMonitor;

public partial class MainWindow
{
/// <summary>
/// The headline text has three cases. With too little data and no machines it shows a prompt to
/// connect a machine. With too little data but at least one machine it shows the snapshot's reason,
/// or "No data yet." when that is blank. Otherwise it shows mode, range label and machine count.
/// </summary>
private void BindPerformance(PeriodAnalyticsSnapshot snap)
    {
        if (!snap.HasEnoughData && snap.MachineCount == 0)
        {
            PerfEmptyText.Text = string.IsNullOrWhiteSpace(snap.InsufficientReason)
                ? "Connect a machine to begin collecting production data."
                : snap.InsufficientReason;
        }
        else if (!snap.HasEnoughData)
        {
            PerfEmptyText.Text = string.IsNullOrWhiteSpace(snap.InsufficientReason)
                ? "No data yet."
                : snap.InsufficientReason;
        }
        else
        {
            PerfEmptyText.Text = $"{snap.Mode} · {snap.Range.DisplayLabel} · {snap.MachineCount} machine(s)";
        }

        PerfKpiOee.Text = PctOrNa(snap.ShopOee);
        PerfKpiAvail.Text = PctOrNa(snap.ShopAvailability);
        PerfKpiPerf.Text = PctOrNa(snap.ShopPerformance);
        // When quality data is unavailable, the tile shows a message instead of a percentage. The
        // snapshot's own QualityMessage is preferred over the fixed fallback.
        PerfKpiQuality.Text = snap.QualityAvailable
            ? PctOrNa(snap.ShopQuality)
            : string.IsNullOrWhiteSpace(snap.QualityMessage)
                ? "Quality unavailable — required quality/reject data is not available."
                : snap.QualityMessage;
        // Utilization is already a percentage, so it is formatted directly: 72.5 shows "72.5%".
        PerfKpiUtil.Text = $"{snap.ShopUtilizationPercent:0.0}%";
        PerfKpiTimes.Text = $"Run {snap.ProductionMinutes:0.0} · Idle {snap.IdleMinutes:0.0} · Down {snap.DowntimeMinutes:0.0} min";
        PerfKpiMicro.Text = snap.MicroStopEvents.ToString(CultureInfo.InvariantCulture);
        PerfKpiCycles.Text = snap.CycleCount.ToString(CultureInfo.InvariantCulture);
        PerfOeeDisclaimer.Text = snap.OeeDisclaimer;
        // Gauges take percentages, so the fractional KPIs are scaled: a ShopOee of 0.85 becomes
        // 85. A missing value stays null, and the OEE and performance gauges then show a hint in
        // place of a reading.
        PerfGaugeOee.Value = snap.ShopOee.HasValue ? snap.ShopOee * 100 : null;
        PerfGaugeAvail.Value = snap.ShopAvailability.HasValue ? snap.ShopAvailability * 100 : null;
        // Utilization goes to its gauge unscaled because it is already in percent.
        PerfGaugeUtil.Value = snap.ShopUtilizationPercent;
        PerfGaugePerf.Value = snap.ShopPerformance.HasValue ? snap.ShopPerformance * 100 : null;
        PerfGaugeOee.Hint = snap.ShopOee.HasValue ? "" : "No data yet.";
        PerfGaugePerf.Hint = snap.ShopPerformance.HasValue
            ? ""
            : "Ideal cycle / parts needed";

        // Each machine is wrapped in a row view model for the grid. A null best or worst machine
        // gives a "No data yet." line instead.
        PerfMachineGrid.ItemsSource = snap.Machines.Select(m => new MachinePerfRowVm(m)).ToList();
        PerfBestOee.Text = snap.BestOeeMachine is { } best
            ? $"Best: {best.MachineName} · OEE {PctOrNa(best.Oee)}"
            : "Best: No data yet.";
        PerfWorstOee.Text = snap.WorstOeeMachine is { } worst
            ? $"Worst: {worst.MachineName} · OEE {PctOrNa(worst.Oee)}"
            : "Worst: No data yet.";

        // Each list gets a single placeholder row when its source is empty, so it never renders
        // blank.
        ParetoList.ItemsSource = snap.DowntimePareto.Count > 0
            ? snap.DowntimePareto.Select(p => $"{p.Reason}: {p.Minutes:0.0} min").ToList()
            : new List<string> { "No data yet." };
        // The total uses the snapshot's DowntimeMinutes, not a sum of the Pareto rows.
        DowntimeSummary.Text = $"{snap.DowntimePareto.Count} categories · {snap.DowntimeMinutes:0.0} total down minutes";
        PerfRecurringList.ItemsSource = snap.RecurringDowntimePatterns.Count > 0
            ? snap.RecurringDowntimePatterns.ToList()
            : new List<string> { "No data yet." };
        PerfDowntimeByDay.ItemsSource = snap.DowntimeByDay.Count > 0
            ? snap.DowntimeByDay.Select(d => $"{d.Day:MMM d}: {d.Minutes:0.0} min").ToList()
            : new List<string> { "No data yet." };
        PerfShiftList.ItemsSource = snap.Shifts.Count > 0
            ? snap.Shifts.Select(s =>
                $"{s.ShiftName}: OEE {PctOrNa(s.AverageOee)} · A {PctOrNa(s.AverageAvailability)} · Down {s.TotalDownMinutes:0.0} min · {s.MachineCount} machines").ToList()
            : new List<string> { "No configured shifts or no data yet." };

        // Capacity is optional on the snapshot. Without it, the panel shows the placeholder.
        if (snap.Capacity is { } cap)
        {
            PerfCapacityText.Text =
                $"Potential capacity opportunity: {cap.LostHours:0.0} lost hours of {cap.AvailableHours:0.0} available " +
                $"(running {cap.RunningHours:0.0}). Top recoverable: {cap.TopRecoverableMachine} (~{cap.TopRecoverableHours:0.0} h). {cap.Provenance} · {cap.Confidence}";
        }
        else
        {
            PerfCapacityText.Text = "No data yet.";
        }

        PerfBenchmarkList.ItemsSource = snap.Machines.Count > 0
            ? snap.Machines.Select(m => $"{m.MachineName}: {m.BenchmarkTier}").ToList()
            : new List<string> { "No data yet." };
        PerfJobRiskList.ItemsSource = snap.JobRisks.Count > 0
            ? snap.JobRisks.Select(j => $"{j.RiskLevel} · {j.JobNumber} ({j.PartNumber}): {j.PrimaryDriver} · remaining {j.Remaining}").ToList()
            : new List<string> { "No data yet." };
    }

    /// <summary>
    /// Downtime rows are read straight from the database for the snapshot's range and the machine
    /// chosen in PerfMachineFilter, not taken from the snapshot.
    /// </summary>
    private void RefreshDowntimeGrid(PeriodAnalyticsSnapshot snap)
    {
        var r = snap.Range;
        var mid = SelectedMachineId(PerfMachineFilter);
        var rows = App.Shop.Db.GetDowntime(mid, r.From, r.To);
        // Times are shown in local time with the short "g" format. An open event with no
        // DurationSeconds is measured up to now: one started 90 seconds ago shows "1.5" minutes
        // and "(open)" as its end.
        DowntimeGrid.ItemsSource = rows.Select(r => new
        {
            r.MachineId,
            Category = r.Category,
            Started = r.StartedAt.ToLocalTime().ToString("g"),
            Ended = r.EndedAt?.ToLocalTime().ToString("g") ?? "(open)",
            Minutes = ((r.DurationSeconds ?? (DateTimeOffset.UtcNow - r.StartedAt).TotalSeconds) / 60.0).ToString("0.0"),
            r.AutoReason
        }).ToList();
    }

    /// <summary>
    /// The gate text appears only without the Intelligence feature. The panel is still filled with
    /// Today's findings either way.
    /// </summary>
    internal void RefreshInsightsPanel(bool force)
    {
        bool hasPro = App.Shop.License.HasFeature(LicenseFeatures.Intelligence);
        InsightsGateText.Text = hasPro
            ? ""
            : "Full Analyze shop is on Growth and higher. You can still review today’s basic findings below.";

        try
        {
            // force is passed through to GetPeriodAnalytics unchanged.
            var snap = App.Shop.GetPeriodAnalytics(DateRangePreset.Today, force: force);
            InsightShopHealth.Text = snap.ShopHealth is { } sh
                ? $"{sh.Label} — {sh.Explanation}"
                : "No data yet — collect machine history or run Demo Shop.";
            WhatChangedList.ItemsSource = snap.WhatChanged.Count > 0
                ? snap.WhatChanged.ToList()
                : new List<string> { "Nothing notable vs the previous period yet." };
            // With no insights, one guidance entry is shown so the list explains how to get
            // findings.
            InsightsList.ItemsSource = snap.Insights.Count > 0
                ? snap.Insights.Select(SurfacedInsightVm.From).ToList()
                : new[] {
                    new SurfacedInsightVm {
                        Title = "Nothing to show yet",
                        Severity = "INFO",
                        Machines = "Shop",
                        EvidenceText = "Collect production data, then tap Analyze shop.",
                        WhyItMatters = "Insights need machine history to explain what happened.",
                        RecommendedAction = "Start Demo Shop or Connect a machine, then Analyze shop.",
                        Confidence = ""
                    }
                };
            // The summary is overwritten only while it is blank, shows a "Nothing…" placeholder or
            // the text this refresh wrote last, so an Analyze shop summary is kept.
            if (string.IsNullOrWhiteSpace(InsightSummary.Text) || InsightSummary.Text == _insightSummaryAuto ||
                InsightSummary.Text.StartsWith("Nothing", StringComparison.OrdinalIgnoreCase))
            {
                // The written text is also stored in _insightSummaryAuto. The next refresh then
                // sees it as its own text and may replace it. Example: live data with 3 insights
                // gives "Live · 3 finding(s) for" followed by the range label.
                InsightSummary.Text = _insightSummaryAuto = !snap.HasEnoughData
                    ? (string.IsNullOrWhiteSpace(snap.InsufficientReason)
                        ? "No data yet — tap Analyze shop after machines are collecting."
                        : snap.InsufficientReason)
                    : $"{(snap.IsDemo ? "Practice" : "Live")} · {snap.Insights.Count} finding(s) for {snap.Range.DisplayLabel}";
            }
        }
        catch (Exception ex)
        {
            // Any failure is shown in the shop health line. The lists keep whatever they held
            // before.
            InsightShopHealth.Text = ex.Message;
        }
    }

    internal void RefreshOpportunities(bool force)
    {
        // Opportunities are gated by the same Intelligence feature as the Analyze shop panel.
        bool hasGrowth = App.Shop.License.HasFeature(LicenseFeatures.Intelligence);
        OppGateText.Text = hasGrowth
            ? ""
            : "Opportunities need a Growth (or higher) plan. Activate or upgrade on the License tab — you can still browse the rest of the app.";
        OppLicenseButton.Visibility = hasGrowth ? Visibility.Collapsed : Visibility.Visible;

        // Without the feature, the tiles are reset to dashes and the detail repeats the gate text.
        // The method returns before any analytics are requested.
        if (!hasGrowth)
        {
            OpportunityList.ItemsSource = null;
            OppTotalText.Text = "—";
            OppHighCount.Text = "—";
            OppMediumCount.Text = "—";
            OppWatchCount.Text = "—";
            OpportunityDetail.Text = OppGateText.Text;
            VerifiedSavingsList.ItemsSource = new[] { "No verified savings recorded yet." };
            return;
        }

        try
        {
            var snap = App.Shop.GetPeriodAnalytics(DateRangePreset.Today, force: force);
            // The snapshot is kept in _lastOppSnap.
            _lastOppSnap = snap;
            var items = snap.Opportunities.ToList();
            OpportunityList.ItemsSource = items;

            // Dollar totals count only items that carry an estimate, while minutes count every
            // item. If no dollars add up above zero, only minutes are shown, marked ESTIMATED. For
            // example, 12.0 and 8.5 min with no prices give "20.5 min/day (ESTIMATED)".
            decimal totalUsd = items.Where(i => i.EstimatedUsdPerDay.HasValue).Sum(i => i.EstimatedUsdPerDay!.Value);
            double totalMin = items.Sum(i => i.PotentialMinutesPerDay);
            OppTotalText.Text = totalUsd > 0
                ? $"${totalUsd:0}/day · {totalMin:0.0} min/day"
                : $"{totalMin:0.0} min/day (ESTIMATED)";
            OppHighCount.Text = items.Count(i => i.Confidence == ConfidenceLevel.High).ToString();
            OppMediumCount.Text = items.Count(i => i.Confidence == ConfidenceLevel.Medium).ToString();
            // Low-confidence items are counted in the Watch tile.
            OppWatchCount.Text = items.Count(i => i.Confidence == ConfidenceLevel.Low).ToString();
            OppDisclaimer.Text = snap.OpportunityDisclaimer;

            // Only Verified entries are listed. Entries at any other stage are left
            // out.
            var verified = snap.VerifiedSavings.Where(v => v.Stage == SavingsStage.Verified).ToList();
            // Machine names are looked up by Id. ToDictionary throws on a duplicate Id, which
            // lands in the catch below. An unknown MachineId gives a null name, which prints as
            // empty.
            var names = App.Shop.Db.GetMachines().ToDictionary(m => m.Id, m => m.Name);
            VerifiedSavingsList.ItemsSource = verified.Count > 0
                ? verified.Select(v => $"{names.GetValueOrDefault(v.MachineId)} · {v.Title} · ${v.MeasuredUsdPerMonth:0}/mo attributed · {v.Notes}").ToList()
                : new List<string> { "No verified savings recorded yet." };

            // With an empty list, the detail gets a hint. Otherwise an existing selection is kept;
            // with none, index 0 is selected, and OpportunityList_SelectionChanged then writes the
            // detail text.
            if (items.Count == 0)
            {
                OpportunityDetail.Text = "No ranked opportunities yet. Keep collecting production data, then refresh.";
            }
            else if (OpportunityList.SelectedItem == null)
            {
                OpportunityList.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            OpportunityDetail.Text = ex.Message;
        }
    }

    private void OpportunityList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, or an item that is not an OpportunityItem, resets the detail to a
        // prompt.
        if (OpportunityList.SelectedItem is not OpportunityItem o)
        {
            OpportunityDetail.Text = "Select an opportunity.";
            return;
        }

        // The dollar part is appended only when EstimatedUsdPerDay has a value. A null
        // Recommendation prints as an em dash.
        OpportunityDetail.Text =
            $"{o.Title}\n\n" +
            $"Machine: {o.MachineName}\n" +
            $"Category: {o.Category}\n" +
            $"Opportunity Score: {o.RankScore:0.0}\n" +
            $"Potential: {o.PotentialMinutesPerDay:0.0} min/day" +
            (o.EstimatedUsdPerDay is { } u ? $" · ~${u:0}/day ESTIMATED" : "") +
            "\n" +
            $"Confidence: {o.Confidence} · {o.Provenance}\n\n" +
            o.Summary +
            "\n\nEvidence:\n- " + string.Join("\n- ", o.Evidence) +
            "\n\nRecommended action:\n" + (o.Recommendation ?? "—");
    }

    /// <summary>
    /// Preview has no license check. On success, TryBuildReport may still return a non-empty error,
    /// which then replaces "Preview ready" in the status line.
    /// </summary>
    private void ReportPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryBuildReport(out var doc, out var analytics, out var error))
            {
                ReportPreviewBox.Text = error;
                return;
            }

            // The built document is kept in _lastReportDoc.
            _lastReportDoc = doc;
            ReportPreviewBox.Text = FormatReportPreview(doc, analytics);
            StatusText.Text = (error.Length > 0 ? error : "Preview ready") + " · " + doc.ModeLabel + " · " + doc.Title;
        }
        catch (Exception ex)
        {
            ReportPreviewBox.Text = ex.Message;
        }
    }

    /// <summary>
    /// When RequireLicense returns false for the Reports feature, the handler stops before anything
    /// is built.
    /// </summary>
    private void ReportExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireLicense(LicenseFeatures.Reports))
        {
            return;
        }

        try
        {
            if (!TryBuildReport(out var doc, out var analytics, out var err))
            {
                MessageBox.Show(err, "Export CSV");
                return;
            }

            var dir = ReportsDir();
            // CSV export receives both the document and the analytics. The returned path is shown
            // in the path box and in the status line.
            var path = App.Shop.ExportReportCsv(doc, analytics, dir);
            ReportPathText.Text = path;
            StatusText.Text = "Exported CSV: " + path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Export CSV");
        }
    }

    private void ReportExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // PDF export is gated by the Reports feature.
        if (!RequireLicense(LicenseFeatures.Reports))
        {
            return;
        }

        try
        {
            // PDF export needs only the document, so the analytics output is discarded.
            if (!TryBuildReport(out var doc, out _, out var error))
            {
                MessageBox.Show(error, "Export PDF");
                return;
            }

            var dir = ReportsDir();
            // The file goes into the folder from ReportsDir. Failures in building or exporting are
            // shown in a message box.
            var path = App.Shop.ExportReportPdf(doc, dir);
            ReportPathText.Text = path;
            StatusText.Text = "Exported PDF: " + path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Export PDF");
        }
    }
}
